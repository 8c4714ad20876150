/*
 * Refit client for the hire module: assets and their servicing, material units, settings,
 * availability, bookings, stickers, place lookup, venue placements and agreements. A booking moves
 * through create, out, payments, and return or cancel, and each of these calls answers the booking
 * as it now stands. Venue placements follow their own path of place, update, collections and
 * take-back. Agreements take payments and take-back by agreement id. Every route is scoped by the
 * shop id in the path.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Hire bookings, equipment and venues.</summary>
public interface IHireApi
{
    /// <summary>
    /// availableOnly is always sent on the query and narrows the list when true.
    /// </summary>
    [Get("/api/shops/{shopId}/hire/assets")]
    Task<ApiResponse<List<HireAssetDto>>> GetAssetsAsync(string shopId, bool availableOnly);

    /// <summary>
    /// Looks up one asset by its number, which is passed on the query rather than in the path.
    /// </summary>
    [Get("/api/shops/{shopId}/hire/assets/find")]
    Task<ApiResponse<HireAssetDto>> FindAssetAsync(string shopId, string number);

    /// <summary>Adds (Quantity copies) or changes an asset; answers the first one.</summary>
    [Post("/api/shops/{shopId}/hire/assets")]
    Task<ApiResponse<HireAssetDto>> SaveAssetAsync(string shopId, [Body] HireAssetInput input);

    /// <summary>
    /// A service plan is set here and then recorded with MarkServicedAsync, and both answer the
    /// updated asset.
    /// </summary>
    [Put("/api/shops/{shopId}/hire/assets/{assetId}/service-plan")]
    Task<ApiResponse<HireAssetDto>> SetServicePlanAsync(string shopId, string assetId, [Body] HireServicePlanInput input);

    [Post("/api/shops/{shopId}/hire/assets/{assetId}/serviced")]
    Task<ApiResponse<HireAssetDto>> MarkServicedAsync(string shopId, string assetId, [Body] HireServicedInput input);

    /// <summary>
    /// Materials are addressed by product id, not asset id.
    /// </summary>
    [Put("/api/shops/{shopId}/hire/materials/{productId}/unit")]
    Task<ApiResponse<HireMaterialDto>> SetMaterialUnitAsync(string shopId, string productId, [Body] HireMaterialUnitInput input);

    [Get("/api/shops/{shopId}/hire/settings")]
    Task<ApiResponse<HireSettingsDto>> GetSettingsAsync(string shopId);

    [Put("/api/shops/{shopId}/hire/settings")]
    Task<ApiResponse<HireSettingsDto>> SaveSettingsAsync(string shopId, [Body] HireSettingsInput input);

    /// <summary>
    /// from and to go on the query as strings, passed through unchanged.
    /// </summary>
    [Get("/api/shops/{shopId}/hire/availability")]
    Task<ApiResponse<List<HireAvailabilityDto>>> GetAvailabilityAsync(string shopId, string from, string to);

    /// <summary>
    /// Paged by skip and take. status and search are optional filters, left off the query when
    /// null.
    /// </summary>
    [Get("/api/shops/{shopId}/hire/bookings")]
    Task<ApiResponse<HireBookingPageDto>> GetBookingsAsync(string shopId, string? status, string? search, int skip, int take);

    [Get("/api/shops/{shopId}/hire/bookings/{id}")]
    Task<ApiResponse<HireBookingDto>> GetBookingAsync(string shopId, string id);

    [Post("/api/shops/{shopId}/hire/bookings")]
    Task<ApiResponse<HireBookingDto>> CreateAsync(string shopId, [Body] HireCreateInput input);

    [Post("/api/shops/{shopId}/hire/bookings/{id}/out")]
    Task<ApiResponse<HireBookingDto>> OutAsync(string shopId, string id, [Body] HireOutInput input);

    [Post("/api/shops/{shopId}/hire/bookings/{id}/payments")]
    Task<ApiResponse<HireBookingDto>> PayAsync(string shopId, string id, [Body] HirePaymentInput input);

    [Post("/api/shops/{shopId}/hire/bookings/{id}/return")]
    Task<ApiResponse<HireBookingDto>> ReturnAsync(string shopId, string id, [Body] HireReturnInput input);

    [Post("/api/shops/{shopId}/hire/bookings/{id}/cancel")]
    Task<ApiResponse<HireBookingDto>> CancelAsync(string shopId, string id, [Body] HireCancelInput input);

    /// <summary>
    /// Sends no body, so the booking id alone selects the booking.
    /// </summary>
    [Post("/api/shops/{shopId}/hire/bookings/{id}/remind")]
    Task<ApiResponse<HireBookingDto>> RemindAsync(string shopId, string id);

    /// <summary>
    /// ids travels as a single query string rather than a list, and is left off when null.
    /// </summary>
    [Get("/api/shops/{shopId}/hire/stickers")]
    Task<ApiResponse<List<HireStickerDto>>> GetStickersAsync(string shopId, string? ids);

    [Get("/api/shops/{shopId}/hire/places")]
    Task<ApiResponse<List<PlaceFoundDto>>> FindPlacesAsync(string shopId, string q);

    [Get("/api/shops/{shopId}/hire/venues")]
    Task<ApiResponse<List<HirePlacementDto>>> GetVenuesAsync(string shopId);

    [Get("/api/shops/{shopId}/hire/venues/{id}")]
    Task<ApiResponse<HirePlacementDto>> GetVenueAsync(string shopId, string id);

    /// <summary>
    /// PlaceAsync and UpdateVenueAsync share HirePlacementInput. The first adds a placement and the
    /// second changes one by id.
    /// </summary>
    [Post("/api/shops/{shopId}/hire/venues")]
    Task<ApiResponse<HirePlacementDto>> PlaceAsync(string shopId, [Body] HirePlacementInput input);

    [Put("/api/shops/{shopId}/hire/venues/{id}")]
    Task<ApiResponse<HirePlacementDto>> UpdateVenueAsync(string shopId, string id, [Body] HirePlacementInput input);

    [Post("/api/shops/{shopId}/hire/venues/{id}/collections")]
    Task<ApiResponse<HirePlacementDto>> CollectAsync(string shopId, string id, [Body] HireCollectInput input);

    [Post("/api/shops/{shopId}/hire/venues/{id}/take-back")]
    Task<ApiResponse<HirePlacementDto>> TakeBackAsync(string shopId, string id, [Body] HireTakeBackInput input);

    /// <summary>
    /// Agreement payments reuse the booking payment body, HirePaymentInput.
    /// </summary>
    [Post("/api/shops/{shopId}/hire/agreements/{id}/payments")]
    Task<ApiResponse<HireAgreementDto>> PayAgreementAsync(string shopId, string id, [Body] HirePaymentInput input);

    [Post("/api/shops/{shopId}/hire/agreements/{id}/take-back")]
    Task<ApiResponse<HireAgreementDto>> TakeBackAgreementAsync(string shopId, string id, [Body] HireAgreementEndInput input);
}
