using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Hire: equipment, bookings through their life, venues, rent-to-own and stickers.</summary>
public interface IHireService
{
    Task<CreditResult<List<HireAssetDto>>> GetAssetsAsync(string shopId, bool availableOnly = false);
    /// <summary>The asset with this number (or id) in the shop.</summary>
    Task<CreditResult<HireAssetDto>> FindAssetAsync(string shopId, string number);
    Task<CreditResult<HireAssetDto>> SaveAssetAsync(string shopId, HireAssetInput input);
    Task<CreditResult<HireAssetDto>> SetServicePlanAsync(string shopId, string assetId, HireServicePlanInput input);
    Task<CreditResult<HireAssetDto>> MarkServicedAsync(string shopId, string assetId, HireServicedInput input);
    Task<CreditResult<HireMaterialDto>> SetMaterialUnitAsync(string shopId, string productId, HireMaterialUnitInput input);
    Task<CreditResult<HireSettingsDto>> GetSettingsAsync(string shopId);
    Task<CreditResult<HireSettingsDto>> SaveSettingsAsync(string shopId, HireSettingsInput input);
    /// <summary>Each asset and whether it is free from <paramref name="from"/> to <paramref name="to"/>, both days included.</summary>
    Task<CreditResult<List<HireAvailabilityDto>>> GetAvailabilityAsync(string shopId, DateOnly from, DateOnly to);
    /// <summary>Bookings, newest dates first; "open" is every booking not closed or cancelled.</summary>
    Task<CreditResult<HireBookingPageDto>> GetBookingsAsync(string shopId, string? status = null, string? search = null, int skip = 0, int take = 50);
    Task<CreditResult<HireBookingDto>> GetBookingAsync(string shopId, string id);
    Task<CreditResult<HireBookingDto>> CreateAsync(string shopId, HireCreateInput input);
    Task<CreditResult<HireBookingDto>> OutAsync(string shopId, string id, HireOutInput input);
    Task<CreditResult<HireBookingDto>> PayAsync(string shopId, string id, HirePaymentInput input);
    Task<CreditResult<HireBookingDto>> ReturnAsync(string shopId, string id, HireReturnInput input);
    Task<CreditResult<HireBookingDto>> CancelAsync(string shopId, string id, HireCancelInput input);
    Task<CreditResult<HireBookingDto>> RemindAsync(string shopId, string id);
    /// <summary>Stickers for the given asset ids, or for every asset.</summary>
    Task<CreditResult<List<HireStickerDto>>> GetStickersAsync(string shopId, IEnumerable<string>? assetIds);
    Task<CreditResult<List<PlaceFoundDto>>> FindPlacesAsync(string shopId, string query);
    /// <summary>The shop's placements at venues, newest first.</summary>
    Task<CreditResult<List<HirePlacementDto>>> GetVenuesAsync(string shopId);
    Task<CreditResult<HirePlacementDto>> GetVenueAsync(string shopId, string placementId);
    Task<CreditResult<HirePlacementDto>> PlaceAsync(string shopId, HirePlacementInput input);
    Task<CreditResult<HirePlacementDto>> UpdateVenueAsync(string shopId, string placementId, HirePlacementInput input);
    Task<CreditResult<HirePlacementDto>> CollectAsync(string shopId, string placementId, HireCollectInput input);
    Task<CreditResult<HirePlacementDto>> TakeBackAsync(string shopId, string placementId, HireTakeBackInput input);
    Task<CreditResult<HireAgreementDto>> PayAgreementAsync(string shopId, string agreementId, HirePaymentInput input);
    Task<CreditResult<HireAgreementDto>> TakeBackAgreementAsync(string shopId, string agreementId, HireAgreementEndInput input);
}
