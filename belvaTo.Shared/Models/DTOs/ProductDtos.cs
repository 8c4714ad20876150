namespace belvaTo.Shared.Models.DTOs;

public class ProductDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string SKU { get; set; } = "";
    public string? Barcode { get; set; }
    public string? CategoryId { get; set; }
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    /// <summary>Deliveries don't change the cost when it is locked.</summary>
    public bool CostLocked { get; set; }
    public decimal? LastGrnUnitCost { get; set; }
    public DateTime? LastGrnReceivedAt { get; set; }
    /// <summary>The product's own target margin; empty takes the category's or the shop's.</summary>
    public decimal? TargetMarginPercent { get; set; }
    /// <summary>"Standard", "ZeroRated" or "Exempt".</summary>
    public string TaxCategory { get; set; } = "Standard";
    public decimal StockQuantity { get; set; }
    /// <summary>At or below this the product counts as low on stock.</summary>
    public int LowStockThreshold { get; set; }
    /// <summary>Ordered from suppliers and not yet received.</summary>
    public int OnOrder { get; set; }
    public int ReorderLevel { get; set; }
    public int ReorderQuantity { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDiscontinued { get; set; }
    /// <summary>A picture's address, or "emoji:" and one emoji.</summary>
    public string? ImageUrl { get; set; }
    public List<string> Tags { get; set; } = [];
    /// <summary>The kitchen station the item is made at, for hospitality.</summary>
    public string? PrepStation { get; set; }
    public int PrepTimeMinutes { get; set; }
    public string? Brand { get; set; }
    public string? PartNumber { get; set; }
    public string? Location { get; set; }
    public List<string> AlternativePartNumbers { get; set; } = [];
    public List<string> OemNumbers { get; set; } = [];
    public List<string> ExtraBarcodes { get; set; } = [];
    public List<VehicleFitmentDto> Fitments { get; set; } = [];
    public DateTime UpdatedAt { get; set; }
    /// <summary>Whether the shop counts this product's stock (services and made-to-order items aren't).</summary>
    public bool TrackInventory { get; set; } = true;
    /// <summary>The category's name, as the server lists products.</summary>
    public string? CategoryName { get; set; }
    /// <summary>Whole units on hand.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int CurrentStock { get => (int)Math.Floor(StockQuantity); set => StockQuantity = value; }
    public bool IsOutOfStock => TrackInventory && StockQuantity <= 0;
    public bool IsLowStock => TrackInventory && StockQuantity > 0 && StockQuantity <= LowStockThreshold;
}

public class ProductTaxDto
{
    public string TaxType { get; set; } = "Standard";
}

public record CreateProductRequest(string ShopId, string Name, string SKU, decimal Price, decimal CostPrice, string CategoryId,
    string? Barcode, string? Description, int InitialStock, int ReorderThreshold = 0, string? PrepStation = null, int PrepTimeMinutes = 0,
    string? TaxCategory = null, string? ImageUrl = null, decimal? TargetMarginPercent = null, string? Brand = null, string? PartNumber = null,
    List<string>? AlternativePartNumbers = null, List<string>? OemNumbers = null, List<string>? ExtraBarcodes = null,
    List<VehicleFitmentDto>? Fitments = null, bool IsDiscontinued = false, string? Location = null, int ReorderLevel = 0, int ReorderQuantity = 0);

/// <summary>A product's edit; a target margin of 0 clears the product's own.</summary>
public record UpdateProductRequest(string Name, decimal Price, decimal CostPrice, string CategoryId, string? Barcode, string? Description,
    bool IsActive, string? PrepStation, int PrepTimeMinutes, ProductTaxDto Tax, bool CostLocked, string? ImageUrl, decimal? TargetMarginPercent,
    string Brand, string PartNumber, List<string> AlternativePartNumbers, List<string> OemNumbers, List<string> ExtraBarcodes,
    List<VehicleFitmentDto> Fitments, bool IsDiscontinued, string Location, int ReorderLevel, int ReorderQuantity);

/// <summary>Sets a product's stock to a new level, with why.</summary>
public record UpdateStockRequest(decimal Quantity, string Reason, StockCorrectionApproval? Approval = null, string? ProductId = null);

/// <summary>The manager's PIN that allows a count correction, and the plain reason.</summary>
public record StockCorrectionApproval(string ManagerPin, string Reason);

/// <summary>A vehicle a spare part fits.</summary>
public class VehicleFitmentDto
{
    public string Make { get; set; } = "";
    public string Model { get; set; } = "";
    public int? YearFrom { get; set; }
    public int? YearTo { get; set; }
    public string? EngineSize { get; set; }
    public string? EngineCode { get; set; }
    public string? FuelType { get; set; }
    public string? Variant { get; set; }
    public string? Notes { get; set; }
}

/// <summary>A product whose price no longer keeps its target margin on its cost, and the price that would.</summary>
public class PriceSuggestionDto
{
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal CostPrice { get; set; }
    public decimal Price { get; set; }
    /// <summary>The margin the current price gives, net of tax.</summary>
    public decimal? MarginPercent { get; set; }
    public decimal SuggestedPrice { get; set; }
    public decimal TargetMarginPercent { get; set; }
    /// <summary>Where the target comes from: "product", "category" or "shop".</summary>
    public string TargetSource { get; set; } = "";
}

public record PriceReviewRequest(string ShopId, List<string> ProductIds);

public record PriceReviewUpdate(string ProductId, decimal NewPrice);

public record ApplyPriceReviewRequest(string ShopId, List<PriceReviewUpdate> Updates);

public class PriceReviewResultDto
{
    public int Updated { get; set; }
}

/// <summary>What the cloud knows of a scanned barcode: the shop's own product, or a name and price from the shops that sell it.</summary>
public class BarcodeLookupDto
{
    public string Code { get; set; } = "";
    public bool Found { get; set; }
    public string? Name { get; set; }
    public string? Emoji { get; set; }
    public string? CategoryName { get; set; }
    public decimal? SuggestedPrice { get; set; }
    public decimal? PriceLow { get; set; }
    public decimal? PriceHigh { get; set; }
    /// <summary>Where the suggested price came from, e.g. "From 3 other shops".</summary>
    public string? PriceBasis { get; set; }
    public bool IsAiPrice { get; set; }
    public string? ExistingProductId { get; set; }
    public string? ExistingName { get; set; }
    public decimal? ExistingPrice { get; set; }
}

/// <summary>One scanned product to create; a new category is named when no id is chosen.</summary>
public record ScanBulkItemRequest(string Code, string Name, decimal Price, decimal? CostPrice, string? CategoryId, string? NewCategoryName,
    int? Stock, string? Emoji);

public record BulkFromScanRequest(string ShopId, List<ScanBulkItemRequest> Items);

/// <summary>What became of one scanned product: "Created", "Skipped" (the shop already sells it) or "Failed".</summary>
public class ScanBulkItemResultDto
{
    public string Code { get; set; } = "";
    public string Status { get; set; } = "";
    public string? ProductId { get; set; }
    public string Name { get; set; } = "";
    public string? Error { get; set; }
}

public class BulkFromScanResultDto
{
    public int Created { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public List<ScanBulkItemResultDto> Items { get; set; } = [];
}

/// <summary>A catalogue import from a CSV or Excel file: "Queued", "Running", "Completed" or "Failed".</summary>
public class ImportJobDto
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
    public int TotalRows { get; set; }
    public int ProcessedRows { get; set; }
    public int SuccessCount { get; set; }
    public int UpdatedCount { get; set; }
    public int SkippedCount { get; set; }
    public int FailedCount { get; set; }
    public string? ErrorMessage { get; set; }
    public List<ImportRowResultDto>? Results { get; set; }
}

public class ImportRowResultDto
{
    public int RowNumber { get; set; }
    public string? ProductName { get; set; }
    public bool IsFailed { get; set; }
    public string Message { get; set; } = "";
}
