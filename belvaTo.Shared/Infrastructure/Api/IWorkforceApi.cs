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

    [Get("/api/workforce/{shopId}/settings")]
    Task<ApiResponse<WorkforceSettingsDto>> GetSettingsAsync(string shopId);

    [Put("/api/workforce/settings")]
    Task<ApiResponse<WorkforceSettingsDto>> SaveSettingsAsync([Body] WorkforceSettingsDto settings);

    [Get("/api/workforce/{shopId}/employees")]
    Task<ApiResponse<List<EmployeeDto>>> GetEmployeesAsync(string shopId);

    /// <summary>The shop's time entries worked between two dates (yyyy-MM-dd), both included.</summary>
    [Get("/api/workforce/{shopId}/entries")]
    Task<ApiResponse<List<TimeEntryDto>>> GetEntriesAsync(string shopId, string from, string to);

    /// <summary>How someone is paid: frequency, hourly rate and recurring items.</summary>
    [Put("/api/workforce/employees/{employeeId}/pay")]
    Task<ApiResponse<EmployeePayDto>> SavePayAsync(string employeeId, [Body] EmployeePayDto pay);

    /// <summary>A manager's own entry for someone (the reason is kept on it).</summary>
    [Post("/api/workforce/entries")]
    Task<ApiResponse<TimeEntryDto>> AddManualEntryAsync([Body] ManualEntryRequest request);

    /// <summary>A manager's correction; saving approves the entry.</summary>
    [Put("/api/workforce/entries/{entryId}")]
    Task<ApiResponse<TimeEntryDto>> EditEntryAsync(string entryId, [Body] EditEntryRequest request);

    [Get("/api/workforce/photos/{photoId}")]
    Task<ApiResponse<ClockPhotoDto>> GetClockPhotoAsync(string photoId, string shopId);

    /// <summary>Working days between two dates (yyyy-MM-dd), both included, for one person.</summary>
    [Get("/api/workforce/employees/{employeeId}/working-days")]
    Task<ApiResponse<WorkingDaysDto>> WorkingDaysAsync(string employeeId, string from, string to);

    /// <summary>A manager records leave for someone (400 when it is more than their balance).</summary>
    [Post("/api/workforce/leave")]
    Task<ApiResponse<LeaveRequestDto>> CreateLeaveAsync([Body] LeaveRequestBody body);

    /// <summary>The signed-in employee asks for leave; it waits for a manager.</summary>
    [Post("/api/workforce/me/leave")]
    Task<ApiResponse<LeaveRequestDto>> RequestMyLeaveAsync([Body] LeaveRequestBody body);

    /// <summary>Approves or declines a waiting request (400 when approving it is more than the balance left).</summary>
    [Post("/api/workforce/leave/{leaveId}/decide")]
    Task<ApiResponse<LeaveRequestDto>> DecideLeaveAsync(string leaveId, LeaveRequestStatus status);

    [Post("/api/workforce/leave/adjust")]
    Task<ApiResponse<LeaveBalanceDto>> AdjustLeaveAsync([Body] LeaveAdjustRequest request);

    [Post("/api/workforce/loans")]
    Task<ApiResponse<LoanDto>> CreateLoanAsync([Body] LoanRequestBody body);

    /// <summary>The signed-in employee asks for a loan; a manager decides.</summary>
    [Post("/api/workforce/me/loans")]
    Task<ApiResponse<LoanDto>> RequestMyLoanAsync([Body] LoanRequestBody body);
}
