// Stands in for the Windows App SDK windowing surface (Microsoft.UI.Xaml.Window, AppWindow, DisplayArea, Win32Interop) that the
// apps call to place a window. Each window MauiHost serves has its own address, which any screen can show: two displays.
using System.Collections.Concurrent;

namespace Microsoft.UI
{
    public struct WindowId { public ulong Value; }
    public struct DisplayId { public ulong Value; }

    public static class Win32Interop
    {
        public static WindowId GetWindowIdFromWindow(nint hwnd) => new() { Value = (ulong)hwnd };
    }
}

namespace Microsoft.UI.Xaml
{
    /// <summary>The platform view of a window MauiHost opens; its handle is a per-process counter.</summary>
    public class Window
    {
        static int _count;
        internal readonly nint Handle = Interlocked.Increment(ref _count);
        internal int Activations;
        public Window() => Windowing.AppWindow.Register(Handle);
        public void Activate() => Interlocked.Increment(ref Activations);
        internal void Closed() => Windowing.AppWindow.Forget(Handle);
    }
}

namespace Microsoft.UI.Windowing
{
    using Windows.Graphics;

    public enum DisplayAreaFallback { None, Primary, Nearest }
    public enum AppWindowPresenterKind { Default, CompactOverlay, FullScreen, Overlapped }

    /// <summary>A screen: the till's and a second one, 1920x1080 side by side.</summary>
    public class DisplayArea
    {
        static readonly IReadOnlyList<DisplayArea> All = Array.AsReadOnly([new DisplayArea(1, 0), new DisplayArea(2, 1920)]);
        DisplayArea(ulong id, int x) { DisplayId = new() { Value = id }; WorkArea = new(x, 0, 1920, 1080); }

        public DisplayId DisplayId { get; }
        public RectInt32 WorkArea { get; }
        public static DisplayArea Primary => All[0];
        public static IReadOnlyList<DisplayArea> FindAll() => All;

        /// <summary>The display the window was last moved into, else the primary one.</summary>
        public static DisplayArea GetFromWindowId(WindowId windowId, DisplayAreaFallback fallback) =>
            All.LastOrDefault(d => AppWindow.GetFromWindowId(windowId)?.Position?.X >= d.WorkArea.X) ?? Primary;
    }

    /// <summary>A window's placement: Move, Resize and SetPresenter record it, as there is no screen to change.</summary>
    public class AppWindow
    {
        static readonly ConcurrentDictionary<ulong, AppWindow> ById = new();
        internal PointInt32? Position;
        internal SizeInt32? Size;
        internal AppWindowPresenterKind Presenter = AppWindowPresenterKind.Overlapped;

        internal static void Register(nint handle) => ById[(ulong)handle] = new();
        internal static void Forget(nint handle) => ById.TryRemove((ulong)handle, out _);
        public static AppWindow GetFromWindowId(WindowId windowId) => ById.TryGetValue(windowId.Value, out var w) ? w : null!;
        public void Move(PointInt32 position) => Position = position;
        public void Resize(SizeInt32 size) => Size = size;
        public void SetPresenter(AppWindowPresenterKind kind) => Presenter = kind;
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static nint GetWindowHandle(object target) =>
            (target as Microsoft.UI.Xaml.Window)?.Handle ?? throw new ArgumentException("Not a window.", nameof(target));
    }
}

namespace Windows.Graphics
{
    public record struct PointInt32(int X, int Y);
    public record struct SizeInt32(int Width, int Height);
    public record struct RectInt32(int X, int Y, int Width, int Height);
}
