using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The till's cash drawer: float, cash in and out, counts.</summary>
public interface ICashDrawerService
{
    /// <summary>The drawer the user has open, or null; offline, as last known on this device.</summary>
    Task<CashDrawerDto?> GetActiveAsync(string userId);

    /// <summary>The user has an open drawer and this till is working on it.</summary>
    Task<bool> HasActiveDrawerAsync(string userId);

    /// <summary>Every drawer open in the shop, on any till.</summary>
    Task<List<CashDrawerDto>> GetOpenByShopAsync(string shopId);

    /// <summary>The drawers opened on a shift, open or closed.</summary>
    Task<List<CashDrawerDto>> GetByShiftAsync(string shiftId);

    /// <summary>Opens a drawer with its float; offline it is opened on this device and queued. The error is why it could not open.</summary>
    Task<(CashDrawerDto? Drawer, string? Error)> OpenAsync(OpenDrawerRequest request);

    /// <summary>Carries on with a drawer already open: this till works on it from now.</summary>
    Task ContinueAsync(CashDrawerDto drawer);

    /// <summary>Closes a drawer with the cash counted, after sending what this device still has queued; offline the close is queued.</summary>
    Task<(CashDrawerDto? Drawer, string? Error)> CloseAsync(CloseDrawerRequest request);

    /// <summary>Cash in and out of a drawer as recorded on this device, oldest first.</summary>
    Task<List<LocalCashMovement>> GetLocalMovementsAsync(string drawerId);

    /// <summary>Records cash in or out of a drawer straight with the cloud (the back office); false when it was refused.</summary>
    Task<bool> RecordMovementAsync(CashMovementRequest request);

    /// <summary>
    /// Records cash in or out on this device first, so it counts even offline, then sends it to
    /// the cloud (or leaves it queued). The error is why it could not be recorded at all.
    /// </summary>
    Task<(bool Ok, string? Error)> RecordMovementOfflineFirstAsync(CashMovementRequest request, string managerId, string managerName);
}
