using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Sync;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Network guard built on the platform-agnostic INetworkMonitor +
/// ICloudSyncPolicy pair.
///
/// Network-change events wire into the sync engine via INetworkMonitor directly
/// (not through this class) to avoid two-way coupling at the higher layers.
/// </summary>
public sealed class MauiNetworkGuardService : INetworkGuardService
{
    private readonly INetworkMonitor   _monitor;
    private readonly ICloudSyncPolicy  _policy;

    public event Action<NetworkType>? OnNetworkChanged;

    public MauiNetworkGuardService(INetworkMonitor monitor, ICloudSyncPolicy policy)
    {
        _monitor = monitor;
        _policy  = policy;
        // The type is recomputed from the monitor at raise time and the event argument is ignored.
        _monitor.Changed += _ => OnNetworkChanged?.Invoke(CurrentNetworkType);
    }

    /// <summary>
    /// Metered Wi-Fi is reported as plain Wifi3, so metering shows only through
    /// INetworkMonitor.IsMetered, not through this type.
    /// </summary>
    public NetworkType CurrentNetworkType => _monitor.Kind switch
    {
        NetworkKind.Offline    => NetworkType.Offline,
        NetworkKind.Wifi3      => NetworkType.Wifi3,
        NetworkKind.Wifi3Metered => NetworkType.Wifi3,
        NetworkKind.Cellular   => NetworkType.Cellular,
        NetworkKind.Other      => NetworkType.Cellular, // conservative default
        NetworkKind.Ethernet   => NetworkType.Ethernet,
        _                      => NetworkType.Offline,
    };

    /// <summary>
    /// Internet reachability is separate from Kind: a Wi-Fi link with no internet gives IsOnWifi
    /// true and IsOnline false.
    /// </summary>
    public bool IsOnline    => _monitor.HasInternet;
    public bool IsOnWifi    => _monitor.Kind is NetworkKind.Wifi3 or NetworkKind.Wifi3Metered;

    /// <summary>
    /// Synchronous policy answer: true when sync is quiet (no user prompt or
    /// banner needed).
    /// </summary>
    public bool CanCloudSync => _policy.CanUploadSilently;

    /// <summary>
    /// Only takes a fresh reading; event wiring already exists from construction.
    /// </summary>
    public void StartMonitoring() => _monitor.Refresh();
    public void StopMonitoring()  { /* monitor lives for app lifetime */ }

    public void Dispose() { /* nothing to dispose */ }
}
