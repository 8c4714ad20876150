using System.Text.Json;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Services.Realtime;

namespace belvaTo.POS.Hybrid.Shared.Versioning;

/// <summary>
/// Keeps the till's catalogue at the shop's current version: when products or categories change
/// elsewhere, the device cache is refreshed, open screens reload, and the bell says what changed.
/// A manager's new notice goes into the bell as it arrives.
/// </summary>
public sealed class CatalogRealtimeHandler(IProductService products, ICategoryService categories, IPosNotificationCenter notes,
    UserSession session, AppState state) : IRealtimeEventHandler
{
    public async Task HandleAsync(string eventType, JsonElement payload)
    {
        if (string.IsNullOrEmpty(session.ShopId)) return;
        if (eventType == "notice.created" && payload.Deserialize<NoticeDto>(JsonSerializerOptions.Web) is { } notice)
        {
            await notes.AddAsync(PosNotificationCenter.FromNotice(notice));
            return;
        }
        if (eventType.StartsWith("product.", StringComparison.Ordinal))
        {
            await products.SyncCacheAsync(session.ShopId);
            var names = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("names", out var n) ? n.GetString() : null;
            await notes.AddAsync(new LocalNotification
            {
                ShopId = session.ShopId, Kind = "catalog", Title = "Products changed",
                Body = names is null ? "The product list was updated." : $"Updated: {names}", ProductNames = names,
            });
        }
        else if (eventType.StartsWith("category.", StringComparison.Ordinal))
            await categories.SyncCacheAsync(session.ShopId);
        else return;
        state.NotifyCatalogChanged();
    }
}
