using Microsoft.AspNetCore.Components;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The second-display customer screen's seam — every call is handed on to
/// `CustomerDisplayPage` (`IsSupported` false hides the menu entry).
/// </summary>
public static class CustomerScreen
{
    /// <summary>
    /// Each member forwards to CustomerDisplayPage, so its state and rules are the only source of
    /// truth.
    /// </summary>
    public static bool IsSupported => CustomerDisplayPage.IsSupported;

    public static bool IsOpen => CustomerDisplayPage.IsOpen;

    /// <summary>
    /// The setter writes straight through; whether it persists depends on CustomerDisplayPage.
    /// </summary>
    public static bool AutoOpen
    {
        get => CustomerDisplayPage.AutoOpen;
        set => CustomerDisplayPage.AutoOpen = value;
    }

    public static bool Open() => CustomerDisplayPage.Open();

    public static void Close() => CustomerDisplayPage.Close();

    public static bool HasSecondDisplay() => CustomerDisplayPage.HasSecondDisplay();
}
