using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.Admin.Shared.Features.Hire;

/// <summary>How hire money reads on screen.</summary>
public static class HireText
{
    /// <summary>A day rate: "R350.00 / day".</summary>
    public static string Rate(decimal dailyRate) => Money.F(dailyRate, 2) + " / day";

    /// <summary>A venue's deal: "Coin share 40% to you, collect every 7 days" or "Rent R500.00 a Month, collect every 30 days".</summary>
    public static string Deal(belvaTo.Shared.Models.DTOs.HirePlacementDto p) =>
        (p.IsCoinShare ? $"Coin share {p.OurSharePercent:0.#}% to you" : $"Rent {Money.F(p.RentAmount, 2)} a {p.RentEvery.ToLowerInvariant()}") + $", collect every {p.CollectEveryDays} days";
}

/// <summary>Asset numbers as staff type or scan them.</summary>
public static class HireQty
{
    /// <summary>"3", "a3" or "A-0003" as the asset number "A-0003"; null when it holds no number.</summary>
    public static string? NumberFrom(string? text)
    {
        var t = (text ?? "").Trim().ToUpperInvariant();
        if (t.StartsWith('A')) t = t[1..].TrimStart('-');
        return t.Length is > 0 and <= 9 && t.All(char.IsDigit) ? "A-" + int.Parse(t).ToString("0000") : null;
    }
}
