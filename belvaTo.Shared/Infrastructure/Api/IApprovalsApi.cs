using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Maker-checker approvals: a till asks, a manager decides.</summary>
public interface IApprovalsApi
{
    [Post("/api/approvals")]
    Task<ApiResponse<ApprovalDto>> CreateAsync([Body] CreateApprovalRequest request);

    [Get("/api/approvals/{id}")]
    Task<ApiResponse<ApprovalDto>> GetAsync(string id);

    [Post("/api/approvals/{id}/cancel")]
    Task<ApiResponse<ApprovalDto>> CancelAsync(string id);
}
