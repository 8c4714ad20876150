using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The till's cash drawer: float, cash in and out, counts.</summary>
public interface ICashDrawerService
{
    /// <summary>The drawer the user has open, or null.</summary>
    Task<CashDrawerDto?> GetActiveAsync(string userId);

    /// <summary>Cash in and out of a drawer as recorded on this device, oldest first.</summary>
    Task<List<LocalCashMovement>> GetLocalMovementsAsync(string drawerId);

    /// <summary>
    /// Records cash in or out on this device first, so it counts even offline, then sends it to
    /// the cloud (or leaves it queued). The error is why it could not be recorded at all.
    /// </summary>
    Task<(bool Ok, string? Error)> RecordMovementOfflineFirstAsync(CashMovementRequest request, string managerId, string managerName);
}
