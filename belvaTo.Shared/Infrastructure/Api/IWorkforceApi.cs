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
}
