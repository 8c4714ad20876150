/*
 * Defines the SQLite tables that hold a shop's products and categories on the device. Each row is
 * keyed by its id and carries ShopId, which is indexed so one shop's rows can be read or replaced
 * together. Products also index Barcode so lookups by barcode use the index.
 */
using SQLite;

namespace belvaTo.Shared.Models.Offline;

/// <summary>A product as cached on the device for offline selling and editing.</summary>
public class LocalProduct
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? SKU { get; set; }
    [Indexed] public string? Barcode { get; set; }
    public string? CategoryId { get; set; }
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    public decimal StockQuantity { get; set; }
    public decimal ReorderLevel { get; set; }
    public bool IsActive { get; set; } = true;
    public string? ImageUrl { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A product category as cached on the device.</summary>
public class LocalCategory
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Null for a top-level category; the cached tree also treats a category whose parent is not in
    /// the cache as top-level.
    /// </summary>
    public string? ParentId { get; set; }
    public int SortOrder { get; set; }
    public DateTime UpdatedAt { get; set; }
}
