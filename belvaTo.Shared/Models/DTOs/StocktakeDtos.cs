namespace belvaTo.Shared.Models.DTOs;

public record StockCountLineDto(string ProductId, decimal CountedQuantity);

public record StockCountRequest(List<StockCountLineDto> Lines, DateTime CountedAt);

/// <summary>A count of the shelves: "Open" while counts come in.</summary>
public class StocktakeSessionDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public DateTime? CountDate { get; set; }
    public string? CategoryId { get; set; }
    public string? Notes { get; set; }
    public string Status { get; set; } = "Open";
    public List<StocktakeItemDto> Items { get; set; } = [];
}

/// <summary>One product in a count: what the system holds and what was counted (null until counted).</summary>
public class StocktakeItemDto
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? SKU { get; set; }
    public int SystemQty { get; set; }
    public int? CountedQty { get; set; }
    public string? VarianceReason { get; set; }
}

/// <summary>Starts a count of the shop, or of one category.</summary>
public record OpenStocktakeRequest(string ShopId, DateTime? CountDate, string? CategoryId, string? Notes);

public record RecordCountRequest(string ProductId, int CountedQty, string? VarianceReason);
