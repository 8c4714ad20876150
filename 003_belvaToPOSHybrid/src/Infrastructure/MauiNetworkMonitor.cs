/*
 * Adapts MAUI connectivity to INetworkMonitor by delegating to a ConnectivityNetworkMonitor. That
 * monitor is given a probe that reports internet access, Wi-Fi and cellular. Platform
 * ConnectivityChanged events trigger a Refresh, and the inner Changed event is re-raised as this
 * class's own.
 */
using System.Linq;
using belvaTo.Shared.Sync;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// MAUI adapter for INetworkMonitor — bridges Microsoft.Maui.Networking.Connectivity
/// events into the shared INetworkMonitor contract.
/// </summary>
public sealed class MauiNetworkMonitor : INetworkMonitor
{
    /// <summary>
    /// The probe reads the connection profiles afresh each time it runs, so a device on both Wi-Fi
    /// and cellular reports both flags as true.
    /// </summary>
    private readonly ConnectivityNetworkMonitor _inner = new(() =>
    {
        var conn = Connectivity.Current;
        bool wifi     = conn.ConnectionProfiles.Contains(ConnectionProfile.WiFi);
        bool cellular = conn.ConnectionProfiles.Contains(ConnectionProfile.Cellular);
        return (conn.NetworkAccess == NetworkAccess.Internet, wifi, cellular);
    });

    public MauiNetworkMonitor()
    {
        _inner.Changed += k => Changed?.Invoke(k);

        // Bridge native Connectivity.Current events into our shared contract.
        Connectivity.Current.ConnectivityChanged += (_, _) => _inner.Refresh();

        // Runs the probe once at construction instead of waiting for the first platform event.
        _inner.Refresh();
    }

    public NetworkKind Kind          => _inner.Kind;
    public bool        IsMetered     => _inner.IsMetered;
    public bool        HasInternet   => _inner.HasInternet;

    public event Action<NetworkKind>? Changed;

    public void Refresh() => _inner.Refresh();
}
