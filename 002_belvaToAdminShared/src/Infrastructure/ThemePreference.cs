/*
 * Reads and writes the theme choice in localStorage and sets the data-theme attribute through JS
 * interop; every JS failure is swallowed, so the in-memory AppState value stands.
 */
using Microsoft.JSInterop;
using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>
/// Persists the dark/light choice and mirrors it onto <c>&lt;html data-theme&gt;</c>,
/// the attribute the CSS keys off.
/// </summary>
public static class ThemePreference
{
    const string Key = "ix-admin-theme";

    /// <summary>Load the saved choice and apply it.</summary>
    public static async Task RestoreAsync(IJSRuntime js, AppState state)
    {
        try
        {
            var saved = await js.InvokeAsync<string?>("localStorage.getItem", Key);
            // Any stored value other than light or dark is ignored, and the current IsDarkMode is
            // still mirrored to the page.
            if (saved is "light" or "dark")
                state.IsDarkMode = saved == "dark";
            await MirrorAsync(js, state.IsDarkMode);
        }
        catch { /* storage/JS unavailable (prerender) — keep the default */ }
    }

    public static async Task SetAsync(IJSRuntime js, AppState state, bool dark)
    {
        // Set before the JS calls so the state changes even when storage fails.
        state.IsDarkMode = dark;
        try
        {
            await js.InvokeVoidAsync("localStorage.setItem", Key, dark ? "dark" : "light");
            await MirrorAsync(js, dark);
        }
        catch { }
    }

    public static async Task MirrorAsync(IJSRuntime js, bool dark)
    {
        try { await js.InvokeVoidAsync("document.documentElement.setAttribute", "data-theme", dark ? "dark" : "light"); }
        catch { }
    }
}
