/*
 * Contract for paging through a shop's audit trail, narrowed by user, action, entity and time
 * range.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's audit trail.</summary>
public interface IAuditService
{
    Task<PagedResult<AuditLogDto>> GetLogsAsync(string shopId, string? userId, string? action, string? entityType, string? entityId,
        DateTime? from, DateTime? to, int page, int pageSize);
}
