// Stands in for the platform implementations of MAUI Essentials (Preferences, SecureStorage, FileSystem, DeviceInfo,
// AppInfo, Connectivity, Battery, Share, Launcher, Browser, Geolocation) that Android, iOS or Windows would supply.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Microsoft.Maui.Hosting;

/// <summary>Named sections of string values kept in one JSON file, written through on every change.</summary>
sealed class JsonStore(string path)
{
    readonly Dictionary<string, Dictionary<string, string>> _sections = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? new()
        : new();

    public string? Get(string section, string key)
    {
        lock (_sections) return _sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : null;
    }

    public bool Set(string section, string key, string? value)
    {
        lock (_sections)
        {
            var s = _sections.TryGetValue(section, out var found) ? found : _sections[section] = new();
            if (s.GetValueOrDefault(key) == value) return false;
            if (value is null) s.Remove(key); else s[key] = value;
            Save();
            return true;
        }
    }

    public void Clear(string? section)
    {
        lock (_sections)
        {
            if (section is null) _sections.Clear(); else _sections.Remove(section);
            Save();
        }
    }

    void Save()
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_sections));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, path, true);
    }
}

sealed class FilePreferences(JsonStore store) : IPreferences
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public bool ContainsKey(string key, string? sharedName) => store.Get(sharedName ?? "", key) != null;
    public void Remove(string key, string? sharedName) => store.Set(sharedName ?? "", key, null);
    public void Clear(string? sharedName) => store.Clear(sharedName ?? "");

    public void Set<T>(string key, T value, string? sharedName) => store.Set(sharedName ?? "", key, value switch
    {
        null => null,
        DateTime d => d.ToBinary().ToString(Inv),
        DateTimeOffset o => o.ToString("O", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => value.ToString(),
    });

    public T Get<T>(string key, T defaultValue, string? sharedName)
    {
        if (store.Get(sharedName ?? "", key) is not { } s) return defaultValue;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            return (T)(type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(s, Inv))
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(s, Inv)
                : Convert.ChangeType(s, type, Inv));
        }
        catch (FormatException) { return defaultValue; }
    }
}

sealed class FileSecureStorage(JsonStore store) : ISecureStorage
{
    public Task<string?> GetAsync(string key) => Task.FromResult(store.Get("", key));
    public Task SetAsync(string key, string value) { store.Set("", key, value ?? throw new ArgumentNullException(nameof(value))); return Task.CompletedTask; }
    public bool Remove(string key) => store.Set("", key, null);
    public void RemoveAll() => store.Clear(null);
}

sealed class FolderFileSystem(string data) : IFileSystem
{
    public string AppDataDirectory => data;
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(data, "cache")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

sealed class LinuxDevice : IDeviceInfo, IBattery
{
    public string Model => "PC";
    public string Manufacturer => "Linux";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    // A desktop windowing platform: each MAUI Window is served at its own address, so any screen can show it (see WinUI.cs).
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;

    /// <summary>
    /// In this stub the battery always reads full and on mains, and neither change event is ever
    /// raised, unlike MAUI on a device, which reports the real battery.
    /// </summary>
    public double ChargeLevel => 1;
    public BatteryState State => BatteryState.Full;
    public BatteryPowerSource PowerSource => BatteryPowerSource.AC;
    public EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;
    public event EventHandler<BatteryInfoChangedEventArgs>? BatteryInfoChanged;
    public event EventHandler<EnergySaverStatusChangedEventArgs>? EnergySaverStatusChanged;
}

sealed class EntryAppInfo : IAppInfo
{
    static readonly Assembly App = Assembly.GetEntryAssembly() ?? typeof(EntryAppInfo).Assembly;
    public string PackageName => App.GetName().Name!;
    public string Name => App.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? PackageName;
    public string VersionString => App.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? Version.ToString();
    public Version Version => App.GetName().Version ?? new Version(1, 0);
    public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

sealed class HostConnectivity : IConnectivity
{
    NetworkAccess _access = NetworkAccess.Internet;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    public NetworkAccess NetworkAccess
    {
        get => _access;
        set
        {
            if (_access == value) return;
            _access = value;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(value, ConnectionProfiles));
        }
    }
}

/// <summary>Share, launch and browse have no screen here: each request is written to the console.</summary>
sealed class ConsoleDesktop : IShare, ILauncher, IBrowser
{
    static Task<bool> Say(string what) { Console.WriteLine("[MauiHost] " + what); return Task.FromResult(true); }
    public Task RequestAsync(ShareTextRequest r) => Say($"share text '{r.Title}': {r.Text} {r.Uri}");
    public Task RequestAsync(ShareFileRequest r) => Say($"share file '{r.Title}': {r.File?.FullPath}");
    public Task RequestAsync(ShareMultipleFilesRequest r) => Say($"share files '{r.Title}': {string.Join(", ", r.Files?.Select(f => f.FullPath) ?? [])}");
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Say("open " + uri);
    public Task<bool> OpenAsync(OpenFileRequest r) => Say("open file " + r.File?.FullPath);
    public Task<bool> TryOpenAsync(Uri uri) => Say("open " + uri);
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Say("browse " + uri);
}

/// <summary>
/// A desktop has no GPS: its position is the one set in BELVATO_LOCATION ("latitude,longitude"), as a
/// computer's location settings give it; without one there is no fix.
/// </summary>
sealed class SetLocation : IGeolocation
{
    static Location? Here() =>
        Environment.GetEnvironmentVariable("BELVATO_LOCATION")?.Split(',') is [var lat, var lon]
        && double.TryParse(lat, CultureInfo.InvariantCulture, out var la) && double.TryParse(lon, CultureInfo.InvariantCulture, out var lo)
            ? new Location(la, lo) { Accuracy = 50, Timestamp = DateTimeOffset.UtcNow } : null;

    public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(Here());
    public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Here());
    public bool IsListeningForeground => false;
    public bool IsEnabled => Here() is not null;
    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged { add { } remove { } }
    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed { add { } remove { } }
    /// <summary>
    /// In this stub foreground listening never starts: the request gives false and LocationChanged
    /// is never raised, unlike MAUI on a phone.
    /// </summary>
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
    public void StopListeningForeground() { }
}
