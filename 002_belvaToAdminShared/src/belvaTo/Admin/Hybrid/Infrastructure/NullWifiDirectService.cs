/*
 * Implements the Wi-Fi Direct interface as a no-op that is never connected, whose connect attempts
 * fail at once and whose disconnect does nothing.
 */
namespace belvaTo.Admin.Hybrid.Infrastructure;

/// <summary>Stub — Wi-Fi Direct client is not supported on this device.</summary>
public sealed class NullWifiDirectService : belvaTo.Shared.Services.Interfaces.IWifiDirectService
{
    public bool    IsConnected => false;
    public string? AdminIp     => null;

    /// <summary>
    /// Unlike the hotspot stub's discard accessors, these events store subscribers, but nothing
    /// here raises them.
    /// </summary>
    public event Action<string>? OnConnected;

    public event Action? OnDisconnected;

    /// <summary>
    /// Ignores the SSID, password and token and returns a completed failure result.
    /// </summary>
    public Task<belvaTo.Shared.Services.Interfaces.WifiDirectResult> ConnectAsync(
        string ssid, string password, CancellationToken ct = default)
        => Task.FromResult(new belvaTo.Shared.Services.Interfaces.WifiDirectResult(
            false, null, "Not supported on this device"));

    public void Disconnect() { }
}
