namespace belvaTo.Shared.Infrastructure.State;

/// <summary>The shop's trading day: it starts at local midnight.</summary>
public static class ShopDay
{
    /// <summary>The start, in UTC, of the trading day <paramref name="daysBack"/> days before today.</summary>
    public static DateTime StartUtc(int daysBack) => DateTime.Today.AddDays(-daysBack).ToUniversalTime();

    /// <summary>The start, in UTC, of today's trading day.</summary>
    public static DateTime StartUtc() => StartUtc(0);

    /// <summary>The shop's clock now.</summary>
    public static DateTime Now => DateTime.Now;

    /// <summary>A stored (UTC) time on the shop's clock.</summary>
    public static DateTime ToShop(DateTime utc) =>
        (utc.Kind == DateTimeKind.Local ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToLocalTime();

    /// <summary>A time on the shop's clock, as stored (UTC).</summary>
    public static DateTime ToUtc(DateTime shop) =>
        (shop.Kind == DateTimeKind.Utc ? shop : DateTime.SpecifyKind(shop, DateTimeKind.Local)).ToUniversalTime();
}
