using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Staff shifts: open, close, read.</summary>
public interface IShiftService
{
    /// <summary>The open shift a person works on, or null.</summary>
    Task<ShiftDto?> GetActiveByStaffAsync(string userId);

    /// <summary>The shop's open shift as last known on this device, or null.</summary>
    Task<ShiftDto?> GetActiveAsync(string shopId);

    Task<List<ShiftDto>> GetByShopAsync(string shopId);

    /// <summary>Starts the shop's shift; offline it is started on this device and queued. The error is why it could not start.</summary>
    Task<(ShiftDto? Shift, string? Error)> StartAsync(StartShiftRequest request);

    Task<ShiftDto?> AddStaffAsync(string shiftId, AddStaffToShiftRequest request);

    Task ClockOutStaffAsync(string shiftId, string userId);

    /// <summary>Logs an incident on a shift; null when the server did not take it.</summary>
    Task<ShiftIncidentDto?> AddIncidentAsync(string shiftId, AddIncidentRequest request);

    /// <summary>Ends the shop's shift; offline the close is queued.</summary>
    Task<(ShiftDto? Shift, string? Error)> CloseAsync(string shiftId, CloseShiftRequest request);
}
