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
}
