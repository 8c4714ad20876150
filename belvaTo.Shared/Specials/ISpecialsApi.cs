using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Specials;

/// <summary>Specials and discounts, and whether the shop uses them.</summary>
public interface ISpecialsApi
{
    /// <summary>Every special of the shop, each with its phase as of now.</summary>
    [Refit.Get("/api/shops/{shopId}/specials")]
    Task<ApiResponse<List<SpecialView>>> GetAllAsync(string shopId);

    /// <summary>The products a special would touch, with their normal and special prices; nothing is saved.</summary>
    [Refit.Post("/api/shops/{shopId}/specials/preview")]
    Task<ApiResponse<SpecialPreview>> PreviewAsync(string shopId, [Refit.Body] SpecialInput input);

    [Refit.Post("/api/shops/{shopId}/specials")]
    Task<ApiResponse<SpecialView>> CreateAsync(string shopId, [Refit.Body] SpecialInput input);

    [Refit.Put("/api/shops/{shopId}/specials/{specialId}")]
    Task<ApiResponse<SpecialView>> UpdateAsync(string shopId, string specialId, [Refit.Body] SpecialInput input);

    /// <summary>"pause", "resume" or "cancel"; the server decides whether the change is allowed.</summary>
    [Refit.Post("/api/shops/{shopId}/specials/{specialId}/{action}")]
    Task<ApiResponse<SpecialView>> ChangeAsync(string shopId, string specialId, string action);
}
