using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Admin.Shared.Features.Workforce;

/// <summary>
/// The per-country wording of the payroll statutory deductions.
///
/// <para>Payroll statutory names differ by country — SA's PAYE/UIF/SDL,
/// other countries their own funds and levies. The engine treats all of
/// them identically (PAYE + pension + one levy); only the labels change,
/// and they come from the country, not from hard-coded "SA" strings.</para>
///
/// <para>Reads the country from <see cref="ModuleState.CountryCode"/>
/// (every module store now carries it, the same way they carry the
/// currency symbol), and asks the backend for the countries' statutory
/// names, so a new country is a row of data, not an app release.</para>
/// </summary>
public sealed class PayrollTerms(IPayrollApi api, ModuleState modules)
{
    private IPayrollApi Api { get; } = api;
    private ModuleState Modules { get; } = modules;

    private List<PayrollCountryDto>? _countries;

    /// <summary>Load the country list once (and ensure the store knows
    /// its own country). Call from <c>OnInitializedAsync</c>; safe to
    /// call repeatedly.</summary>
    public async Task EnsureAsync()
    {
        // Runs on every call, even once the country list is cached, so a store that loads late
        // still gets its country code; a failure keeps whatever country the store already had.
        try { await Modules.EnsureLoadedAsync(false); } catch { /* keep what we have */ }
        if (_countries is not null) return;
        try
        {
            var res = await Api.GetCountriesAsync();
            // A null payload is cached as an empty list, so later calls skip the request and every
            // label falls back to the country-free defaults.
            _countries = res.Data ?? [];
        }
        catch
        {
            // Offline/unreachable: fall back to nothing — the UI still
            // shows the generic "PAYE" with no named levies, which is
            // still correct, just less explicit.
            _countries = [];
        }
    }

    /// <summary>
    /// Null when the list is empty or has no row for the store's country, which switches the
    /// properties below to their South African or generic fallbacks.
    /// </summary>
    private PayrollCountryDto? Country =>
        _countries?.FirstOrDefault(c => c.CountryCode == Modules.CountryCode);

    /// <summary>
    /// A blank, "—" or "-" counts as no name, so a country row can state that it has no fund or
    /// levy.
    /// </summary>
    private static string? Named(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : (s.Trim() is "—" or "-" ? null : s.Trim());

    public bool IsSouthAfrica => Modules.CountryCode == "ZA";

    public string TaxAuthority => Named(Country?.TaxAuthority)
        ?? (IsSouthAfrica ? "SARS" : "tax office");

    /// <summary>The social-security fund, or null where the country's
    /// data names none.</summary>
    public string? SocialSecurity => Country is not null
        ? Named(Country.SocialSecurityName)
        : (IsSouthAfrica ? "UIF" : null);

    /// <summary>The employer's payroll levy, or null where the country's
    /// data names none.</summary>
    public string? Levy => Country is not null
        ? Named(Country.PayrollLevyName)
        : (IsSouthAfrica ? "SDL" : null);

    /// <summary>The deductions heading — the statutory lines the engine
    /// withholds, in this country's wording (e.g. "PAYE, UIF, SDL" in SA).</summary>
    public string DeductionsHeading =>
        string.Join(", ", new[] { "PAYE", SocialSecurity, Levy }.Where(s => s is not null));
}
