/*
 * Reports a hotspot that cannot start: StartAsync returns a failed HotspotResult and leaves all
 * state untouched. Stop clears the state and raises OnHotspotStopped even when nothing was
 * started, and Dispose calls it, so disposing also fires that event.
 */
using Microsoft.Extensions.Logging;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// MAUI hotspot service — no-op stub; starting a hotspot is not supported
/// on this platform.
/// </summary>
public class MauiHotspotService : IHotspotService
{
    private readonly ILogger<MauiHotspotService> _log;

    public bool   IsHotspotActive  { get; private set; }
    public string? HotspotSsid     { get; private set; }
    public string? HotspotPassword { get; private set; }
    public string? GatewayIp       { get; private set; }

    public event Action<string>? OnHotspotStarted;
    public event Action?         OnHotspotStopped;

    public MauiHotspotService(ILogger<MauiHotspotService> log)
    {
        _log = log;
    }

    /// <summary>
    /// There is no await inside, so the task completes synchronously, and OnHotspotStarted is not
    /// raised anywhere in this class.
    /// </summary>
    public async Task<HotspotResult> StartAsync(CancellationToken ct = default)
    {
        return new HotspotResult(false, null, null, null, "Not supported on this platform");
    }

    public void Stop()
    {
        IsHotspotActive  = false;
        HotspotSsid      = null;
        HotspotPassword  = null;
        GatewayIp        = null;
        OnHotspotStopped?.Invoke();
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}
