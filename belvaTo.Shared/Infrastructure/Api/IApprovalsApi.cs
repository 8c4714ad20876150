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

    /// <summary>The shop's requests, newest first; only those still waiting when asked.</summary>
    [Get("/api/shops/{shopId}/approvals")]
    Task<ApiResponse<List<ApprovalDto>>> ListAsync(string shopId, bool pendingOnly);

    [Post("/api/approvals/{id}/decide")]
    Task<ApiResponse<ApprovalDto>> DecideAsync(string id, [Body] DecideApprovalRequest request);

    [Post("/api/approvals/{id}/cancel")]
    Task<ApiResponse<ApprovalDto>> CancelAsync(string id);
}
