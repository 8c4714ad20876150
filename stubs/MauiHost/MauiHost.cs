// Stands in for a MAUI platform head (Platforms/Android/MainApplication.cs, Platforms/Windows/App.xaml.cs, ...): installs the
// Essentials implementations and a UI thread, builds the app, opens its windows and serves each BlazorWebView on 127.0.0.1.
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui.Hosting;

/// <summary>Runs a MAUI app on plain .NET: Essentials kept in files under a data folder, one UI thread, every BlazorWebView served over HTTP.</summary>
public static class MauiHost
{
    static readonly object Gate = new();
    static UiDispatcher? _ui;
    static HostConnectivity _connectivity = null!;
    static string _data = null!;
    static IServiceProvider? _services;
    static readonly object ServeOrder = new();
    static Task _serving = Task.CompletedTask; // windows are served one at a time in the order they open, so ports follow it

    /// <summary>Where Preferences, SecureStorage and FileSystem.AppDataDirectory live: <c>BELVATO_DATA</c>, else a folder named
    /// after the entry assembly in the user's local data directory. Fixed by the first <see cref="InstallPlatform"/>.</summary>
    public static string DataDirectory { get { InstallPlatform(); return _data; } }

    /// <summary>What Connectivity reports (Internet at start); a change raises ConnectivityChanged.</summary>
    public static NetworkAccess NetworkAccess
    {
        get { InstallPlatform(); return _connectivity.NetworkAccess; }
        set { InstallPlatform(); _connectivity.NetworkAccess = value; }
    }

    /// <summary>Installs the Essentials implementations, the dispatcher and the main thread, once per process; later calls do nothing.</summary>
    public static void InstallPlatform()
    {
        lock (Gate)
        {
            if (_ui != null) return;
            _data = Environment.GetEnvironmentVariable("BELVATO_DATA") is { Length: > 0 } data ? data
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Assembly.GetEntryAssembly()?.GetName().Name ?? "MauiHost");
            Directory.CreateDirectory(_data);
            var device = new LinuxDevice();
            var desktop = new ConsoleDesktop();
            Install(typeof(Preferences), "SetDefault", new FilePreferences(new JsonStore(Path.Combine(_data, "preferences.json"))));
            Install(typeof(SecureStorage), "SetDefault", new FileSecureStorage(new JsonStore(Path.Combine(_data, "secure-storage.json"))));
            Install(typeof(FileSystem), "SetCurrent", new FolderFileSystem(_data));
            Install(typeof(DeviceInfo), "SetCurrent", device);
            Install(typeof(Battery), "SetDefault", device);
            Install(typeof(AppInfo), "SetCurrent", new EntryAppInfo());
            Install(typeof(Connectivity), "SetCurrent", _connectivity = new HostConnectivity());
            Install(typeof(Share), "SetDefault", desktop);
            Install(typeof(Launcher), "SetDefault", desktop);
            Install(typeof(Browser), "SetDefault", desktop);
            Install(typeof(Geolocation), "SetDefault", new SetLocation());
            var ui = new UiDispatcher();
            DispatcherProvider.SetCurrent(ui);
            Install(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => !ui.IsDispatchRequired), (Action<Action>)(a => ui.Dispatch(a)));
            _ui = ui;
        }
    }

    // MAUI takes platform implementations through internal static setters.
    static void Install(Type type, string setter, params object[] args) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    /// <summary>Builds the app on the UI thread, opens its window, serves its web views and prints their addresses,
    /// then runs until Ctrl+C or SIGTERM.</summary>
    public static void Run(Func<MauiApp> createMauiApp, string[] args)
    {
        InstallPlatform();
        using var stop = new CancellationTokenSource();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
        var app = _ui!.Invoke(() =>
        {
            var app = createMauiApp();
            _services = app.Services;
            var application = app.Services.GetRequiredService<IApplication>();
            var context = new MauiContext(app.Services);
            if (application is Application controls)
            {
                Application.Current ??= controls;
                controls.Handler = new ApplicationHandler(context);
            }
            Open(application.CreateWindow(new ActivationState(context)), context);
            return app;
        });
        stop.Token.WaitHandle.WaitOne();
        Console.WriteLine("[MauiHost] stopping");
        Task.WhenAll(BlazorWebView.Served.Select(v => v.StopAsync())).Wait(TimeSpan.FromSeconds(5));
        // Singletons such as a SignalR client dispose only asynchronously.
        ((IAsyncDisposable)app.Services).DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>Serves each BlazorWebView on the page that is not served yet, on the next free port from <c>BELVATO_PORT</c>
    /// (default 5200), and prints its address. <paramref name="services"/> defaults to the running app's.</summary>
    public static IReadOnlyList<BlazorWebView> Serve(Page page, IServiceProvider? services = null)
    {
        InstallPlatform();
        services ??= _services ?? throw new InvalidOperationException("No running app: pass its services, e.g. mauiApp.Services.");
        lock (Gate)
        {
            var views = FindWebViews(page).Where(v => v.Address is null).ToList();
            foreach (var view in views)
            {
                Task.Run(() => view.StartAsync(services)).GetAwaiter().GetResult();
                var name = string.IsNullOrEmpty(page.Title) ? view.RootComponents.FirstOrDefault()?.ComponentType?.Name : page.Title;
                Console.WriteLine($"Now serving {name}: {view.Address}");
            }
            return views;
        }
    }

    static IEnumerable<BlazorWebView> FindWebViews(object element)
    {
        if (element is BlazorWebView view) yield return view;
        IEnumerable<object> children = element is ShellContent content ? [((IShellContentController)content).GetOrCreateContent()]
            : (element as IVisualTreeElement)?.GetVisualChildren() ?? [];
        foreach (var child in children)
            foreach (var found in FindWebViews(child)) yield return found;
    }

    // What a platform does when a window comes up: a native window for its handler (see WinUI.cs), lifecycle calls on the
    // UI thread, then its web views are served. Its place in the serving order is taken first, so a window that the app
    // opens from OnStart is served after this one.
    static void Open(IWindow window, IMauiContext context)
    {
        var native = new Microsoft.UI.Xaml.Window();
        window.Handler = new WindowHandler(context, native);
        var turn = new TaskCompletionSource();
        Task before;
        lock (ServeOrder) (before, _serving) = (_serving, turn.Task);
        Page? page = null;
        try
        {
            window.Created();
            native.Activate();
            window.Activated();
            page = (window as Window)?.Page;
        }
        finally
        {
            before.ContinueWith(_ =>
            {
                try { if (page != null) Serve(page); }
                catch (Exception e) { Console.Error.WriteLine("[MauiHost] serve: " + e); }
                finally { turn.SetResult(); }
            }, TaskScheduler.Default);
        }
    }

    static void Close(IWindow window)
    {
        window.Destroying();
        if (window is Window { Page: { } page })
            foreach (var view in FindWebViews(page).Where(v => v.Address != null))
            {
                Console.WriteLine($"Stopped serving {page.Title}: {view.Address}");
                _ = view.StopAsync();
            }
    }

    /// <summary>The application's handler: opens and closes the windows the app asks for.</summary>
    sealed class ApplicationHandler(IMauiContext context) : IElementHandler
    {
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext => context;
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void DisconnectHandler() => VirtualView = null;

        public void Invoke(string command, object? args)
        {
            if (command == nameof(IApplication.OpenWindow) && VirtualView is IApplication app)
                Open(app.CreateWindow(new ActivationState(context, (args as Handlers.OpenWindowRequest)?.State ?? new PersistedState())), context);
            else if (command == nameof(IApplication.CloseWindow) && args is IWindow window)
                Close(window);
        }
    }

    /// <summary>A window's handler: its platform view is the native window that the app can place (see WinUI.cs).</summary>
    sealed class WindowHandler(IMauiContext context, Microsoft.UI.Xaml.Window native) : IElementHandler
    {
        public object? PlatformView => native;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext => context;
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args) { }
        public void DisconnectHandler() { VirtualView = null; native.Closed(); }
    }
}
