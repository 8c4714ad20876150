namespace belvaTo.Shared.Infrastructure.State;

/// <summary>
/// Features that exist only in some countries: SARS's monthly EMP201 declaration and Eskom's load
/// shedding in South Africa. A feature not listed here is offered everywhere.
/// </summary>
public static class CountryFeatures
{
    private static readonly Dictionary<string, string[]> Countries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["emp201"] = ["ZA"],
        ["loadshedding"] = ["ZA"],
    };

    /// <summary>True when the feature is offered in the country (ISO code); an unknown country gets only the unlisted features.</summary>
    public static bool Allows(string feature, string? countryIso) =>
        !Countries.TryGetValue(feature, out var only) || only.Contains(countryIso ?? "", StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the feature is offered in the signed-in shop's country.</summary>
    public static bool For(UserSession session, string feature) => Allows(feature, session.Locale?.CountryIsoCode);
}
