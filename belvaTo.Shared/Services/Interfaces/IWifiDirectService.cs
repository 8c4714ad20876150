/*
 * Defines the outcome of joining the hotspot, which carries the admin device's IP or an error, and
 * the contract that tracks that link and raises events when it comes and goes.
 */
namespace belvaTo.Shared.Services.Interfaces;

public record WifiDirectResult(bool Success, string? AdminIp, string? Error);

/// <summary>A till joining the manager's hotspot directly.</summary>
public interface IWifiDirectService
{
    bool IsConnected { get; }
    string? AdminIp { get; }
    event Action<string>? OnConnected;
    event Action? OnDisconnected;
    Task<WifiDirectResult> ConnectAsync(string ssid, string password, CancellationToken ct = default);
    void Disconnect();
}
