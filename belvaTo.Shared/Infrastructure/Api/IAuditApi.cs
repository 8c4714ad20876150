using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's audit trail.</summary>
public interface IAuditApi
{
    /// <summary>A page of the trail, newest first; each filter left null matches everything.</summary>
    [Get("/api/shops/{shopId}/audit-logs")]
    Task<ApiResponse<PagedResult<AuditLogDto>>> GetLogsAsync(string shopId, string? userId, string? action, string? entityType,
        string? entityId, DateTime? from, DateTime? to, int page, int pageSize);
}
