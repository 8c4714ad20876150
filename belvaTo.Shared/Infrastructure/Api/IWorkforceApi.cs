using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IWorkforceApi
{
    [Get("/api/workforce/{shopId}/board")]
    Task<ApiResponse<BoardDto>> GetBoardAsync(string shopId);

    [Get("/api/workforce/{shopId}/leave")]
    Task<ApiResponse<List<LeaveRequestDto>>> GetLeaveAsync(string shopId, LeaveRequestStatus? status = null);

    [Get("/api/workforce/{shopId}/loans")]
    Task<ApiResponse<List<LoanDto>>> GetLoansAsync(string shopId, bool activeOnly = false);

    /// <summary>The kiosk: who an employee number and PIN belong to (401 wrong, 403 clocking off, 429 too many tries).</summary>
    [Post("/api/workforce/kiosk/identify")]
    Task<ApiResponse<KioskIdentifyResponse>> KioskIdentifyAsync([Body] KioskIdentifyRequest request);

    /// <summary>The kiosk: clock in or out, or a break (409 with a message when the state does not allow it).</summary>
    [Post("/api/workforce/kiosk/clock")]
    Task<ApiResponse<ClockResultDto>> KioskClockAsync([Body] KioskClockRequest request);
}
