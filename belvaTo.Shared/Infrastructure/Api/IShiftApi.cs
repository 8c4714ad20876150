/*
 * Refit client for shifts. A shift is started, staff are added and clocked out one at a time,
 * incidents are logged against it, and it is closed with a request body. Later calls address the
 * shift by the id that the start call answers.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Staff shifts at the till.</summary>
public interface IShiftApi
{
    /// <summary>The shop's open shift; 404 when there is none.</summary>
    [Get("/api/shops/{shopId}/shifts/active")]
    Task<ApiResponse<ShiftDto>> GetActiveAsync(string shopId);

    /// <summary>The open shift a person works on; 404 when there is none.</summary>
    [Get("/api/shops/{shopId}/shifts/active-by-staff/{userId}")]
    Task<ApiResponse<ShiftDto>> GetActiveByStaffAsync(string shopId, string userId);

    [Get("/api/shops/{shopId}/shifts")]
    Task<ApiResponse<List<ShiftDto>>> GetByShopAsync(string shopId);

    [Post("/api/shifts")]
    Task<ApiResponse<ShiftDto>> StartAsync([Body] StartShiftRequest request);

    [Post("/api/shifts/{shiftId}/staff")]
    Task<ApiResponse<ShiftDto>> AddStaffAsync(string shiftId, [Body] AddStaffToShiftRequest request);

    /// <summary>
    /// Clock-out sends no body; the shift and user ids in the path are all it needs.
    /// </summary>
    [Post("/api/shifts/{shiftId}/staff/{userId}/clock-out")]
    Task<ApiResponse<ShiftDto>> ClockOutStaffAsync(string shiftId, string userId);

    /// <summary>
    /// Answers the incident alone, not the whole shift.
    /// </summary>
    [Post("/api/shifts/{shiftId}/incidents")]
    Task<ApiResponse<ShiftIncidentDto>> AddIncidentAsync(string shiftId, [Body] AddIncidentRequest request);

    [Post("/api/shifts/{shiftId}/close")]
    Task<ApiResponse<ShiftDto>> CloseAsync(string shiftId, [Body] CloseShiftRequest request);
}
