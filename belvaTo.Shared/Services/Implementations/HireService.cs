/*
 * Passes every hire call straight to the hire API and wraps each one in ApiCalls.ResultAsync, so
 * callers get a CreditResult rather than a raw response. The calls fall into three groups under
 * one shop id. The first is assets with their service plans and material units. The second is
 * bookings moving through create, out, pay, return, cancel and remind. The third is venue
 * placements and their agreements. The only work done here is shaping arguments: dates become text
 * and sticker asset ids become one string.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class HireService(IHireApi api) : IHireService
{
    /// <summary>
    /// availableOnly defaults to false, so a plain call sends the API no availability filter.
    /// </summary>
    public Task<CreditResult<List<HireAssetDto>>> GetAssetsAsync(string shopId, bool availableOnly = false) =>
        ApiCalls.ResultAsync(() => api.GetAssetsAsync(shopId, availableOnly));
    /// <summary>
    /// The lookup uses the number text the caller passes, not an asset id.
    /// </summary>
    public Task<CreditResult<HireAssetDto>> FindAssetAsync(string shopId, string number) =>
        ApiCalls.ResultAsync(() => api.FindAssetAsync(shopId, number));
    /// <summary>
    /// The input goes out unchanged; this class adds no checks of its own.
    /// </summary>
    public Task<CreditResult<HireAssetDto>> SaveAssetAsync(string shopId, HireAssetInput input) =>
        ApiCalls.ResultAsync(() => api.SaveAssetAsync(shopId, input));
    public Task<CreditResult<HireAssetDto>> SetServicePlanAsync(string shopId, string assetId, HireServicePlanInput input) =>
        ApiCalls.ResultAsync(() => api.SetServicePlanAsync(shopId, assetId, input));
    public Task<CreditResult<HireAssetDto>> MarkServicedAsync(string shopId, string assetId, HireServicedInput input) =>
        ApiCalls.ResultAsync(() => api.MarkServicedAsync(shopId, assetId, input));
    public Task<CreditResult<HireMaterialDto>> SetMaterialUnitAsync(string shopId, string productId, HireMaterialUnitInput input) =>
        ApiCalls.ResultAsync(() => api.SetMaterialUnitAsync(shopId, productId, input));
    public Task<CreditResult<HireSettingsDto>> GetSettingsAsync(string shopId) =>
        ApiCalls.ResultAsync(() => api.GetSettingsAsync(shopId));
    public Task<CreditResult<HireSettingsDto>> SaveSettingsAsync(string shopId, HireSettingsInput input) =>
        ApiCalls.ResultAsync(() => api.SaveSettingsAsync(shopId, input));
    /// <summary>
    /// Both days are written as a four-digit year, two-digit month and two-digit day joined by
    /// hyphens. DateOnly carries no time of day, so no time-zone shift can move either end.
    /// </summary>
    public Task<CreditResult<List<HireAvailabilityDto>>> GetAvailabilityAsync(string shopId, DateOnly from, DateOnly to) =>
        ApiCalls.ResultAsync(() => api.GetAvailabilityAsync(shopId, from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd")));
    /// <summary>
    /// Paging works by skip and take: skip 0 with take 50 is the first page, and skip 50 is the
    /// next. A null status or search is sent as null.
    /// </summary>
    public Task<CreditResult<HireBookingPageDto>> GetBookingsAsync(string shopId, string? status = null, string? search = null, int skip = 0, int take = 50) =>
        ApiCalls.ResultAsync(() => api.GetBookingsAsync(shopId, status, search, skip, take));
    public Task<CreditResult<HireBookingDto>> GetBookingAsync(string shopId, string id) =>
        ApiCalls.ResultAsync(() => api.GetBookingAsync(shopId, id));
    public Task<CreditResult<HireBookingDto>> CreateAsync(string shopId, HireCreateInput input) =>
        ApiCalls.ResultAsync(() => api.CreateAsync(shopId, input));
    /// <summary>
    /// No booking state is kept on this side. Each step sends only the id and its input, so nothing
    /// here stops steps being called out of order.
    /// </summary>
    public Task<CreditResult<HireBookingDto>> OutAsync(string shopId, string id, HireOutInput input) =>
        ApiCalls.ResultAsync(() => api.OutAsync(shopId, id, input));
    public Task<CreditResult<HireBookingDto>> PayAsync(string shopId, string id, HirePaymentInput input) =>
        ApiCalls.ResultAsync(() => api.PayAsync(shopId, id, input));
    public Task<CreditResult<HireBookingDto>> ReturnAsync(string shopId, string id, HireReturnInput input) =>
        ApiCalls.ResultAsync(() => api.ReturnAsync(shopId, id, input));
    public Task<CreditResult<HireBookingDto>> CancelAsync(string shopId, string id, HireCancelInput input) =>
        ApiCalls.ResultAsync(() => api.CancelAsync(shopId, id, input));
    public Task<CreditResult<HireBookingDto>> RemindAsync(string shopId, string id) =>
        ApiCalls.ResultAsync(() => api.RemindAsync(shopId, id));
    /// <summary>
    /// A null list sends null, and ids "a" and "b" become "a,b". An empty list becomes an empty
    /// string, which is not the same as null.
    /// </summary>
    public Task<CreditResult<List<HireStickerDto>>> GetStickersAsync(string shopId, IEnumerable<string>? assetIds) =>
        ApiCalls.ResultAsync(() => api.GetStickersAsync(shopId, assetIds is null ? null : string.Join(',', assetIds)));
    /// <summary>
    /// The query is passed on as given, without trimming.
    /// </summary>
    public Task<CreditResult<List<PlaceFoundDto>>> FindPlacesAsync(string shopId, string query) =>
        ApiCalls.ResultAsync(() => api.FindPlacesAsync(shopId, query));
    public Task<CreditResult<List<HirePlacementDto>>> GetVenuesAsync(string shopId) =>
        ApiCalls.ResultAsync(() => api.GetVenuesAsync(shopId));
    public Task<CreditResult<HirePlacementDto>> GetVenueAsync(string shopId, string placementId) =>
        ApiCalls.ResultAsync(() => api.GetVenueAsync(shopId, placementId));
    public Task<CreditResult<HirePlacementDto>> PlaceAsync(string shopId, HirePlacementInput input) =>
        ApiCalls.ResultAsync(() => api.PlaceAsync(shopId, input));
    public Task<CreditResult<HirePlacementDto>> UpdateVenueAsync(string shopId, string placementId, HirePlacementInput input) =>
        ApiCalls.ResultAsync(() => api.UpdateVenueAsync(shopId, placementId, input));
    /// <summary>
    /// Placement calls are keyed by placementId; the agreement calls below use a separate
    /// agreementId.
    /// </summary>
    public Task<CreditResult<HirePlacementDto>> CollectAsync(string shopId, string placementId, HireCollectInput input) =>
        ApiCalls.ResultAsync(() => api.CollectAsync(shopId, placementId, input));
    public Task<CreditResult<HirePlacementDto>> TakeBackAsync(string shopId, string placementId, HireTakeBackInput input) =>
        ApiCalls.ResultAsync(() => api.TakeBackAsync(shopId, placementId, input));
    /// <summary>
    /// Agreement payment reuses HirePaymentInput, the same input type used for booking payment.
    /// </summary>
    public Task<CreditResult<HireAgreementDto>> PayAgreementAsync(string shopId, string agreementId, HirePaymentInput input) =>
        ApiCalls.ResultAsync(() => api.PayAgreementAsync(shopId, agreementId, input));
    public Task<CreditResult<HireAgreementDto>> TakeBackAgreementAsync(string shopId, string agreementId, HireAgreementEndInput input) =>
        ApiCalls.ResultAsync(() => api.TakeBackAgreementAsync(shopId, agreementId, input));
}
