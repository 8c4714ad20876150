using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Ble;

namespace belvaTo.Shared.Sync;

/// <summary>The device's friendly name, shown to other devices when pairing.</summary>
public interface IDeviceNameProvider
{
    string Name { get; }
}

/// <summary>What one device-to-device sync session did.</summary>
public sealed class PeerSyncResult
{
    public bool Success { get; init; }
    public string? PeerName { get; init; }
    public int Sent { get; init; }
    public int Received { get; init; }
    public Dictionary<string, int> Counts { get; init; } = [];
    public string? Error { get; init; }
}

/// <summary>Device-to-device sync sessions over the shop's local network.</summary>
public interface IPeerSyncService
{
    /// <summary>Raised after each session, with what it moved.</summary>
    event Action<PeerSyncResult>? OnSessionCompleted;
    /// <summary>Raised as a session moves on, for a progress bar.</summary>
    event Action<PeerSyncProgress>? OnProgress;
    /// <summary>Pulls the shop's data from the device serving at <paramref name="peerUrl"/>.</summary>
    Task<PeerSyncResult> SyncWithPeerAsync(string peerUrl);
}

/// <summary>Finds the shop's other devices and keeps syncing with them while signed in.</summary>
public interface IPeerSyncCoordinator
{
    bool IsRunning { get; }
    /// <summary>Raised after each sync with a peer.</summary>
    event Action<PeerSyncResult>? OnSynced;
    /// <summary>A status line: "Connecting…", then "Syncing…".</summary>
    event Action<string>? OnStatus;
    Task StartAsync();
    /// <summary>Reaches the shop's admin device just paired with and runs the first sync.</summary>
    Task<PeerSyncResult> SyncWithAdminAsync(NearbyShop shop);
}

/// <summary>Seeds a device's local data and shop settings.</summary>
public interface ISyncBootstrapper
{
    /// <summary>Keeps the shop's locale on the device and applies it, so offline screens and peers use it.</summary>
    Task PublishLocaleAsync(ShopLocaleDto locale);
    /// <summary>Arms the shop's sync key on the device before its first sync.</summary>
    Task OnSessionReadyAsync(string? syncKey);
}

/// <summary>Keeps sync running while the app is in the background, showing a status line.</summary>
public interface ISyncKeepAlive
{
    void Update(string status);
}
