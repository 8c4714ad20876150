using System.Globalization;

namespace belvaTo.Shared.Infrastructure;

/// <summary>
/// The app-wide culture: English number and date formats with the shop's money symbol, so
/// every <c>ToString("C")</c> shows the shop's currency.
/// </summary>
public static class AppCulture
{
    /// <summary>The money symbol in effect.</summary>
    public static string Symbol { get; private set; } = "R";

    /// <summary>Makes a culture carrying <paramref name="currencySymbol"/> the default for every thread.</summary>
    public static void Apply(string currencySymbol)
    {
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("en-ZA").Clone();
        culture.NumberFormat.CurrencySymbol = Symbol = string.IsNullOrWhiteSpace(currencySymbol) ? "R" : currencySymbol;
        culture.NumberFormat.CurrencyDecimalSeparator = culture.NumberFormat.NumberDecimalSeparator = ".";
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
    }
}
