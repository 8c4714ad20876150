// Stand-in for the cloud API's audit trail: what the shop's people changed, kept as the routes change it.
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class AuditRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/audit-logs", (string shopId, string? userId, string? action, string? entityType, string? entityId,
            DateTime? from, DateTime? to, int? page, int? pageSize, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var rows = s.AuditLogs.Where(l => (userId is null || l.UserId == userId) && (action is null || l.Action == action)
                    && (entityType is null || l.EntityType == entityType) && (entityId is null || l.EntityId == entityId)
                    && (from is null || l.CreatedAt >= from) && (to is null || l.CreatedAt <= to))
                .OrderByDescending(l => l.CreatedAt).ToList();
            int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 50, 1, 500);
            return Api.Ok(new PagedResult<AuditLogDto> { Items = rows.Skip((p - 1) * size).Take(size).ToList(), TotalCount = rows.Count, Page = p, PageSize = size });
        }));
    }

    /// <summary>Notes that <paramref name="user"/> did <paramref name="action"/> to a record of the shop.</summary>
    public static void Log(ShopData shop, StoredUser user, string action, string entityType, string entityId) =>
        shop.AuditLogs.Add(new AuditLogDto
        {
            Id = Guid.NewGuid().ToString("N"), ShopId = shop.Id, UserId = user.Id, Username = user.FullName, Action = action,
            EntityType = entityType, EntityId = entityId, CreatedAt = DateTime.UtcNow,
        });
}
