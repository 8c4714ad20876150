using System;
using belvaTo.POS.Hybrid.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace belvaTo.POS.Hybrid;

/// Page that hosts CustomerDisplayRoot in the second native window.
public partial class CustomerDisplayPage : ContentPage
{
    /// <summary>
    /// Only one customer window exists at a time; the Destroying handler resets this to null, so a
    /// closed window is never reused.
    /// </summary>
    static Window _window;
    /// <summary>
    /// Set once and never cleared, so AutoOpenIfConfigured opens the window at most once per
    /// process, even if the cashier closes it.
    /// </summary>
    static bool _autoOpened;

    /// Preference behind AutoOpen.
    public const string AutoOpenKey = "customer-display.auto";

    public static bool AutoOpen
    {
        // With no stored value the display opens automatically, so only an explicit false turns it
        // off.
        get => Preferences.Default.Get(AutoOpenKey, true);
        set => Preferences.Default.Set(AutoOpenKey, value);
    }

    /// <summary>
    /// Placement uses WinUI windowing calls, so every other platform reports no support and Open
    /// returns false.
    /// </summary>
    public static bool IsSupported => DeviceInfo.Platform == DevicePlatform.WinUI;

    /// True while the window is actually on screen.
    public static bool IsOpen
        => _window != null && Microsoft.Maui.Controls.Application.Current?.Windows.Contains(_window) == true;

    public CustomerDisplayPage()
    {
        InitializeComponent();
    }

    /// Opens the customer display, or brings it to the front if it is already
    /// open.
    public static bool Open()
    {
        if (!IsSupported || Microsoft.Maui.Controls.Application.Current == null)
            return false;

        if (IsOpen)
        {
            Focus();
            return true;
        }

        _window = new Window(new CustomerDisplayPage())
        {
            Title = "belvaTo — Customer display",
            Width = 1024,
            Height = 700
        };
        // Without this, IsOpen would keep finding a stale reference after the user closes the
        // window with its own button.
        _window.Destroying += (_, _) => _window = null;

        // OpenWindow shows the window asynchronously, which is the difference
        // from a content dialog: it does not make the page busy.
        //
        // It does, however, open it on the same display the page is on, and a
        // fullscreen presenter then covers the till. So once the window has a
        // handler the window is moved onto the other display.
        Microsoft.Maui.Controls.Application.Current.OpenWindow(_window);
        // Not awaited: Open returns at once and placement finishes later on the UI thread, or is
        // logged as failed.
        PlaceWhenReadyAsync(_window);

        return true;
    }

    /// Closes the window if it is open.
    public static void Close()
    {
        if (_window != null && Microsoft.Maui.Controls.Application.Current != null)
        {
            try { Microsoft.Maui.Controls.Application.Current.CloseWindow(_window); }
            catch { /* already gone */ }
            _window = null;
        }
    }

    /// Opens the customer display if the cashier has asked for that and there is
    /// a display to open it on.
    ///
    /// A second window on a machine with no second monitor is not a customer
    /// display — it is a window that appears on top of the till and has to be
    /// fought to get out from under. Checking at the point of use rather than at
    /// startup means a monitor that appears later, or disappears, is noticed.
    public static void AutoOpenIfConfigured()
    {
        // Checked before the preference and the display count, so a disabled setting or a missing
        // monitor leaves the flag unset and a later call can still open the window.
        if (_autoOpened || !IsSupported)
            return;

        if (!AutoOpen || !HasSecondDisplay())
            return;

        _autoOpened = true;
        // Deferred to the main thread because windows can only be created there and callers may be
        // on another thread.
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => Open());
    }

    /// Whether a display other than the one the till is on is attached.
    ///
    /// Windows numbers only what is active, so a monitor that has been switched
    /// off is not there to be counted. That errs towards no window, which is the
    /// side to err on: a floating window cannot be told apart from the till by
    /// anything but its contents.
    public static bool HasSecondDisplay()
    {
        try
        {
            // One active display or fewer, or any failure, counts as no second display.
            return Microsoft.UI.Windowing.DisplayArea.FindAll().Count > 1;
        }
        catch
        {
            return false;
        }
    }

    static void Focus()
    {
        try
        {
            if (_window?.Handler?.PlatformView is Microsoft.UI.Xaml.Window w)
                w.Activate();
        }
        catch { /* a window that cannot be activated is no use anyway */ }
    }

    // Waits briefly for the native window to exist, then places it.
    static async System.Threading.Tasks.Task PlaceWhenReadyAsync(Window window)
    {
        // Polls 50 times at 100 ms, giving about 5 s for the handler to create the native window
        // before giving up.
        for (int i = 0; i < 50; i++)
        {
            if (window.Handler?.PlatformView != null)
            {
                Log("platform view after " + i + ": " + window.Handler.PlatformView.GetType().FullName);
                PlaceOnSecondDisplay(window);
                return;
            }
            await System.Threading.Tasks.Task.Delay(100);
        }

        Log("no platform view after 5 s");
    }

    static void Log(string m)
    {
        try
        {
            System.IO.File.AppendAllText(System.IO.Path.Combine(FileSystem.AppDataDirectory, "customer-display.log"),
                DateTime.Now.ToString("HH:mm:ss ") + m + Environment.NewLine);
        }
        catch { }
    }

    /// Moves the window onto the display that is not the main window's.
    ///
    /// Done in native code rather than through MAUI's cross-platform Window API,
    /// which has nothing to say about which display a window lands on. Best
    /// effort throughout: a window left where it fell is still usable, a thrown
    /// exception on the cashier's till is not.
    static void PlaceOnSecondDisplay(Window window)
    {
        try
        {
            if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window native)
                return;

            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
              Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(native)));

            var displays = Microsoft.UI.Windowing.DisplayArea.FindAll();

            // Where is the main window? The display the till is on is not
            // necessarily display number zero, and "the other one" has to mean
            // "not the till", not "display zero".
            nint mainHandle = IntPtr.Zero;
            // The first window that is not the customer display and has a native WinUI window is
            // taken as the till; with none, the primary display stands in.
            foreach (var main in Microsoft.Maui.Controls.Application.Current?.Windows ?? Array.Empty<Window>())
            {
                if (!ReferenceEquals(main, window) && main.Handler?.PlatformView is Microsoft.UI.Xaml.Window mainNative)
                {
                    mainHandle = WinRT.Interop.WindowNative.GetWindowHandle(mainNative);
                    break;
                }
            }

            var mainArea = mainHandle != IntPtr.Zero
                ? Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(mainHandle), Microsoft.UI.Windowing.DisplayAreaFallback.Primary)
                : Microsoft.UI.Windowing.DisplayArea.Primary;

            Microsoft.UI.Windowing.DisplayArea target = null;
            for (int i = 0; i < displays.Count; i++)
            {
                // Displays are compared by id, so on a setup with three or more monitors the first
                // non-till display in FindAll order is picked.
                if (displays[i].DisplayId.Value != mainArea.DisplayId.Value)
                {
                    target = displays[i];
                    break;
                }
            }

            Log($"displays={displays.Count} main={mainArea.DisplayId.Value} target={target?.DisplayId.Value}");
            // With a single display nothing moves, so the window stays where it opened rather than
            // going full screen over the till.
            if (target == null)
                return;

            var work = target.WorkArea;
            // Moved and resized to the target's work area before the fullscreen presenter is set,
            // because the presenter fills whichever display the window is on at that moment.
            appWindow.Move(new Windows.Graphics.PointInt32(work.X, work.Y));
            appWindow.Resize(new Windows.Graphics.SizeInt32(work.Width, work.Height));
            appWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
        }
        catch (Exception ex)
        {
            Log("placement failed: " + ex);
        }
    }
}
