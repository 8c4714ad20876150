using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

/// <summary>
/// Fetches one page of a shop's audit log through the API, passing every filter and the paging
/// values straight through, and returns a new default PagedResult when the response carries no
/// data.
/// </summary>
public sealed class AuditService(IAuditApi api) : IAuditService
{
    public async Task<PagedResult<AuditLogDto>> GetLogsAsync(string shopId, string? userId, string? action, string? entityType, string? entityId,
        DateTime? from, DateTime? to, int page, int pageSize) =>
        (await api.GetLogsAsync(shopId, userId, action, entityType, entityId, from, to, page, pageSize)).Data ?? new();
}
