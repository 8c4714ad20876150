using System.Globalization;

namespace belvaTo.Shared.Infrastructure.State;

/// <summary>Money as the shop shows it: its symbol, then the amount with thousands separators.</summary>
public static class Money
{
    public static string Symbol => AppCulture.Symbol;

    /// <summary>E.g. F(-1234.5m, 2) is "-R1,234.50".</summary>
    public static string F(this decimal v, int decimals = 2) =>
        $"{(v < 0 ? "-" : "")}{Symbol}{Math.Abs(v).ToString("N" + decimals, CultureInfo.InvariantCulture)}";

    /// <summary>Whole money units, e.g. "R1,235".</summary>
    public static string F0(decimal v) => F(v, 0);
}
