namespace belvaTo.Shared.Models.DTOs;

public class ProductDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Name { get; set; } = "";
    public string SKU { get; set; } = "";
    public string? Barcode { get; set; }
    public string? CategoryId { get; set; }
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    public decimal StockQuantity { get; set; }
    /// <summary>At or below this the product counts as low on stock.</summary>
    public decimal ReorderLevel { get; set; }
    public bool IsActive { get; set; } = true;
    public string? ImageUrl { get; set; }
    public DateTime UpdatedAt { get; set; }
    // specials: added for the specials screens (brand specials, the brand picker)
    public string? Brand { get; set; }
}
