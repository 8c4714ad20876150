using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The Hybrid composition's platform seam: device name and model, per-device
/// preferences, and opening links in the system browser.
/// </summary>
public static class TillPlatform
{
    /// <summary>Hybrid renders from disk — assets and the shell address literally.</summary>
    public const bool IsWeb = false;

    public static string Asset(string path) => path;

    public static string DeviceName => (DeviceInfo.Current.Name ?? "").Trim();

    public static string DeviceModel => DeviceInfo.Current.Model;

    /// <summary>
    /// An empty stored string and any read failure both come back as null, so callers cannot tell
    /// "unset" from "empty".
    /// </summary>
    public static string? GetPref(string key)
    {
        try
        {
            var v = Preferences.Default.Get(key, "");
            return string.IsNullOrEmpty(v) ? null : v;
        }
        catch { return null; }
    }

    /// <summary>
    /// Write failures are silently dropped; the value is then simply not kept.
    /// </summary>
    public static void SetPref(string key, string? value)
    {
        try { Preferences.Default.Set(key, value); } catch { }
    }

    public static void RemovePref(string key)
    {
        try { Preferences.Default.Remove(key); } catch { }
    }

    /// <summary>
    /// The JS runtime is unused here; launch failures are swallowed.
    /// </summary>
    public static async Task OpenUrlAsync(IJSRuntime js, string url)
    {
        try { await Browser.Default.OpenAsync(url, BrowserLaunchMode.SystemPreferred); } catch { }
    }
}
