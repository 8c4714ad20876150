/*
 * Implements IWifiDirectService as a permanently disconnected link: ConnectAsync always fails with
 * a message, AdminIp is null and Disconnect does nothing. Subscribers to OnConnected or
 * OnDisconnected receive no calls from this class.
 */
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>No-op Wi-Fi Direct stub for platforms that don't support it.</summary>
public class WifiDirectStub : IWifiDirectService
{
    public bool IsConnected => false;
    public string? AdminIp => null;
    public event Action<string>? OnConnected;
    public event Action? OnDisconnected;

    public Task<WifiDirectResult> ConnectAsync(string ssid, string password, CancellationToken ct = default)
        => Task.FromResult(new WifiDirectResult(false, null, "Wi-Fi Direct not supported on this platform"));

    public void Disconnect() { }
}
