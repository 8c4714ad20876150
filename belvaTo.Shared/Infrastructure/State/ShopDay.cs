namespace belvaTo.Shared.Infrastructure.State;

/// <summary>The shop's trading day: it starts at local midnight.</summary>
public static class ShopDay
{
    /// <summary>The start, in UTC, of the trading day <paramref name="daysBack"/> days before today.</summary>
    public static DateTime StartUtc(int daysBack) => DateTime.Today.AddDays(-daysBack).ToUniversalTime();
}
