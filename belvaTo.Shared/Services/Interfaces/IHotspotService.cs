namespace belvaTo.Shared.Services.Interfaces;

public record HotspotResult(bool Success, string? Ssid, string? Password, string? GatewayIp, string? Error);

/// <summary>A local Wi-Fi hotspot the manager's phone can open so tills can reach it.</summary>
public interface IHotspotService
{
    bool IsHotspotActive { get; }
    string? HotspotSsid { get; }
    string? HotspotPassword { get; }
    string? GatewayIp { get; }
    event Action<string>? OnHotspotStarted;
    event Action? OnHotspotStopped;
    Task<HotspotResult> StartAsync(CancellationToken ct = default);
    void Stop();
}
