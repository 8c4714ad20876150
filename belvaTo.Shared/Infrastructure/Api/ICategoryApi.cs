/*
 * Refit client for product categories. Lists are read per shop, while create and update go to
 * routes without a shop and carry everything else in the request body.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface ICategoryApi
{
    [Get("/api/shops/{shopId}/categories")]
    Task<ApiResponse<List<CategoryDto>>> GetByShopAsync(string shopId);

    [Post("/api/categories")]
    Task<ApiResponse<CategoryDto>> CreateAsync([Body] CreateCategoryRequest request);

    [Put("/api/categories/{categoryId}")]
    Task<ApiResponse<CategoryDto>> UpdateAsync(string categoryId, [Body] UpdateCategoryRequest request);
}
