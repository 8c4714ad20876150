using System.Collections.Concurrent;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

/// <summary>
/// Reads the dashboard figures for the signed-in shop. An answer is kept for a minute per period
/// start, so the page's repeated "until now" reads within that minute cost no call.
/// </summary>
public sealed class DashboardService(IDashboardApi api, UserSession session) : IDashboardService
{
    private static readonly TimeSpan Keep = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<string, (DateTime At, object Value)> _cache = new();

    public Task<DashboardSummaryDto?> GetSummaryAsync(DateTime from, DateTime to) =>
        CachedAsync($"s|{from:O}", async shop => (await api.GetSummaryAsync(shop, from, to)).Data);

    public async Task<List<TopProductDto>> GetTopProductsAsync(DateTime from, DateTime to, int take) =>
        await CachedAsync($"t|{from:O}|{take}", async shop => (await api.GetTopProductsAsync(shop, from, to, take)).Data) ?? [];

    public void InvalidateCache() => _cache.Clear();

    private async Task<T?> CachedAsync<T>(string key, Func<string, Task<T?>> load) where T : class
    {
        var shop = session.ShopId;
        if (string.IsNullOrEmpty(shop)) return null;
        key = shop + "|" + key;
        if (_cache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.At < Keep) return (T)hit.Value;
        var value = await load(shop);
        if (value is not null) _cache[key] = (DateTime.UtcNow, value);
        return value;
    }
}
