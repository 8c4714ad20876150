using belvaTo.Shared.Infrastructure;
using Microsoft.Maui.Storage;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Where the POS talks to the API on this device.
///
/// Lives in the UI project rather than Shared: it reads <see cref="Preferences"/>, which is
/// a MAUI API, and Shared has to stay free of those.
/// </summary>
public static class ApiServerSetting
{
    public const string Key = "pos_api_base_url";

    /// <summary>The configured API base URL, or null for the default.</summary>
    public static string? Get()
    {
        try
        {
            // A blank saved value counts as unset. Callers see null and use the default.
            var v = Preferences.Default.Get<string?>(Key, null);
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        catch { return null; }
    }

    /// <summary>
    /// Sets or clears the API base URL. Clearing it restores the default.
    /// </summary>
    public static void Set(string? url)
    {
        try
        {
            // Spaces and trailing '/' characters are stripped before saving. Saving blank removes
            // the key instead of storing it.
            if (string.IsNullOrWhiteSpace(url)) Preferences.Default.Remove(Key);
            else Preferences.Default.Set(Key, url.Trim().TrimEnd('/'));
        }
        catch { /* Preferences unavailable — the setting just doesn't persist */ }
    }

    /// <summary>The address in effect: the BELVATO_API environment variable, then the saved setting, then the default.</summary>
    public static string Effective =>
        Environment.GetEnvironmentVariable("BELVATO_API") ?? Get() ?? "(default)";
}

/// <summary>Service wrapper so pages can show/change the API address.</summary>
public sealed class ApiServerSettingService : IApiServerSetting
{
    /// <summary>
    /// Always true here, since this project can read Preferences.
    /// </summary>
    public bool IsSupported => true;
    public string? Get() => ApiServerSetting.Get();
    public void Set(string? url) => ApiServerSetting.Set(url);
    /// <summary>
    /// When neither the variable nor a saved value is set, this is the label "(default)", not a
    /// URL.
    /// </summary>
    public string Effective => ApiServerSetting.Effective;
}
