namespace belvaTo.Shared.Models.DTOs;

/// <summary>A special as the list shows it: its rule, its window and where it stands now.</summary>
public class SpecialView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>A <c>SpecialScope</c> value, or "EntireTransaction" for everything.</summary>
    public string Scope { get; set; } = "";
    /// <summary>A <c>SpecialDiscountType</c> value.</summary>
    public string Type { get; set; } = "";
    public decimal? PromoPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public List<string> ProductIds { get; set; } = [];
    public List<string> Brands { get; set; } = [];
    public List<string> CategoryIds { get; set; } = [];
    /// <summary>How many of the shop's products it gives a lower price.</summary>
    public int ProductCount { get; set; }
    public DateTime StartsAt { get; set; }
    public DateTime? EndsAt { get; set; }
    /// <summary>Time-of-day window, "HH:mm" shop time; null for the whole day.</summary>
    public string? TimeStart { get; set; }
    public string? TimeEnd { get; set; }
    /// <summary>Days it applies on (0 = Sunday); empty for every day.</summary>
    public List<int> DaysOfWeek { get; set; } = [];
    public int Priority { get; set; }
    /// <summary>A <c>SpecialPhase</c> value.</summary>
    public string Phase { get; set; } = "";
}

/// <summary>A special as the form sends it, to preview, create or change.</summary>
public record SpecialInput(
    string Name,
    string Type,
    string Scope,
    decimal? PromoPrice,
    decimal? DiscountPercent,
    decimal? DiscountAmount,
    List<string> ProductIds,
    List<string> Brands,
    List<string> CategoryIds,
    DateTime StartsAt,
    DateTime? EndsAt,
    int Priority,
    string? TimeStart,
    string? TimeEnd,
    List<int>? DaysOfWeek,
    string? Notes,
    bool AllowBelowCost = false);

/// <summary>What a special would do to the catalogue.</summary>
public class SpecialPreview
{
    /// <summary>The products that get a lower price.</summary>
    public List<SpecialPreviewRow> Products { get; set; } = [];
    /// <summary>How many of them would sell below cost.</summary>
    public int BelowCost { get; set; }
}

/// <summary>One product a special touches, at its normal and special price.</summary>
public class SpecialPreviewRow
{
    public string Name { get; set; } = "";
    public string? Brand { get; set; }
    public decimal NormalPrice { get; set; }
    public decimal SpecialPrice { get; set; }
    public decimal Saving { get; set; }
    public decimal SavingPercent { get; set; }
    public decimal CostPrice { get; set; }
    public bool BelowCost { get; set; }
    /// <summary>Another special on the same product, and which of the two wins; null when none.</summary>
    public string? Clash { get; set; }
}
