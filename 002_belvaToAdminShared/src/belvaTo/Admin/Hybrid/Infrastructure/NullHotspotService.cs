/*
 * Implements the hotspot interface as a no-op: every property reports inactive or null, starting
 * always fails immediately, and stopping does nothing.
 */
namespace belvaTo.Admin.Hybrid.Infrastructure;

/// <summary>Stub — hotspot is not available in the browser.</summary>
public sealed class NullHotspotService : belvaTo.Shared.Services.Interfaces.IHotspotService
{
    public bool        IsHotspotActive => false;
    public string?     HotspotSsid     => null;
    public string?     HotspotPassword => null;
    public string?     GatewayIp       => null;

    /// <summary>
    /// Empty add and remove accessors discard subscriptions, so handlers are never stored or
    /// invoked.
    /// </summary>
    public event Action<string>? OnHotspotStarted { add { } remove { } }
    public event Action?         OnHotspotStopped { add { } remove { } }

    /// <summary>
    /// Returns an already completed failure result without observing the cancellation token.
    /// </summary>
    public Task<belvaTo.Shared.Services.Interfaces.HotspotResult> StartAsync(CancellationToken ct = default)
        => Task.FromResult(new belvaTo.Shared.Services.Interfaces.HotspotResult(false, null, null, null, "Not available in browser"));

    public void Stop() { }
}
