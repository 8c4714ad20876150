using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IProductApi
{
    [Get("/api/shops/{shopId}/products")]
    Task<ApiResponse<List<ProductDto>>> GetByShopAsync(string shopId);

    /// <summary>Active products at or below their low-stock line.</summary>
    [Get("/api/shops/{shopId}/products/low-stock")]
    Task<ApiResponse<List<ProductDto>>> GetLowStockAsync(string shopId);

    [Post("/api/products")]
    Task<ApiResponse<ProductDto>> CreateAsync([Body] CreateProductRequest request);

    [Put("/api/products/{productId}")]
    Task<ApiResponse<ProductDto>> UpdateAsync(string productId, [Body] UpdateProductRequest request);

    [Put("/api/products/{productId}/stock")]
    Task<ApiResponse<ProductDto>> UpdateStockAsync(string productId, [Body] UpdateStockRequest request);

    /// <summary>Of the given products, those whose price misses their target margin, with the price that keeps it.</summary>
    [Post("/api/products/price-review")]
    Task<ApiResponse<List<PriceSuggestionDto>>> GetPriceReviewAsync([Body] PriceReviewRequest request);

    [Post("/api/products/price-review/apply")]
    Task<ApiResponse<PriceReviewResultDto>> ApplyPriceReviewAsync([Body] ApplyPriceReviewRequest request);

    /// <summary>A scanned barcode: the shop's own product, or what the shops that sell it call and charge for it.</summary>
    [Get("/api/products/lookup/{code}")]
    Task<ApiResponse<BarcodeLookupDto>> LookupBarcodeAsync(string code, string shopId, CancellationToken ct = default);

    /// <summary>Creates the scanned products; those the shop already sells are skipped.</summary>
    [Post("/api/products/bulk-from-scan")]
    Task<ApiResponse<BulkFromScanResultDto>> BulkFromScanAsync([Body] BulkFromScanRequest request);
}
