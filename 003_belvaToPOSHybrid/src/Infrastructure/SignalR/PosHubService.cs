/*
 * Keeps one SignalR connection to the pos hub for the till. StartAsync builds it once, starts it
 * when disconnected and joins the session shop's group; StopAsync disposes it and forgets the
 * group, so a later start builds a new one. Incoming events arrive as a JSON envelope: a completed
 * transaction also raises OnTransactionSynced, and every event goes to each IRealtimeEventHandler
 * in a fresh scope.
 */
using System.Text.Json;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Realtime;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace belvaTo.POS.Hybrid.Infrastructure.SignalR;

/// <summary>
/// The till's realtime link to <c>/hubs/pos</c>: joins the shop's group, hands each shop event
/// to the registered <see cref="IRealtimeEventHandler"/>s, and publishes this till's cart.
/// </summary>
public sealed class PosHubService(string apiBase, UserSession session, IServiceProvider services, ILogger<PosHubService> log) : IAsyncDisposable
{
    private HubConnection? _hub;
    /// <summary>
    /// The shop whose group this connection has joined, or null; JoinAsync compares against it to
    /// skip a repeat join.
    /// </summary>
    private string? _joinedShop;

    public bool IsStarted => _hub is not null;
    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    /// <summary>Raised when the connection comes up, drops or comes back.</summary>
    public event Action? StateChanged;

    /// <summary>Raised with the sale's id when a sale of this shop reaches the cloud.</summary>
    public event Action<string>? OnTransactionSynced;

    public async Task StartAsync()
    {
        if (_hub is null)
        {
            _hub = new HubConnectionBuilder()
                .WithUrl(apiBase.TrimEnd('/') + "/hubs/pos", o =>
                {
                    // Each connect asks for a token: the AuthHandler's fresh one when it can be
                    // resolved, otherwise the session's stored token.
                    o.AccessTokenProvider = async () => services.GetService(typeof(AuthHandler)) is AuthHandler h
                        ? await h.FreshTokenAsync() : session.AccessToken;
                    // The app header is sent only when ClientApp.Name is non-empty.
                    if (ClientApp.Name.Length > 0) o.Headers["X-iNdex-App"] = ClientApp.Name;
                })
                .WithAutomaticReconnect()
                .Build();
            _hub.On<JsonElement>("ReceiveEvent", OnEventAsync);
            _hub.Reconnected += async _ => { await JoinAsync(); StateChanged?.Invoke(); };
            _hub.Closed += _ => { StateChanged?.Invoke(); return Task.CompletedTask; };
        }
        // Calling again while connected does not restart the hub, and JoinAsync returns early when
        // the group is already joined.
        if (_hub.State == HubConnectionState.Disconnected) await _hub.StartAsync();
        await JoinAsync();
        StateChanged?.Invoke();
    }

    public async Task StopAsync()
    {
        if (_hub is null) return;
        var hub = _hub;
        // Cleared before disposal, so IsStarted reads false at once.
        _hub = null;
        _joinedShop = null;
        await hub.DisposeAsync();
        StateChanged?.Invoke();
    }

    /// <summary>Sends what this till's screen shows to the owner and the customer display.</summary>
    public async Task PublishCartAsync(TillCartSnapshotDto snapshot)
    {
        // Snapshots sent while not connected are dropped; a failed send is logged at debug level
        // only.
        if (!IsConnected) return;
        try { await _hub!.InvokeAsync("PublishTillCart", snapshot); }
        catch (Exception ex) { log.LogDebug(ex, "PublishTillCart failed"); }
    }

    private async Task JoinAsync()
    {
        if (!IsConnected || string.IsNullOrEmpty(session.ShopId) || _joinedShop == session.ShopId) return;
        // When the session has moved to another shop, the old group is left before the new one is
        // joined.
        if (_joinedShop is not null) await _hub!.InvokeAsync("LeaveShop", _joinedShop);
        await _hub!.InvokeAsync("JoinShop", session.ShopId);
        _joinedShop = session.ShopId;
    }

    private async Task OnEventAsync(JsonElement envelope)
    {
        var type = envelope.TryGetProperty("eventType", out var t) ? t.GetString() : null;
        if (type is null) return;
        var payload = envelope.TryGetProperty("payload", out var p) ? p : default;
        // Raised before the handlers run; a transactionId that is JSON null gives an empty string.
        if (type == "transaction.completed" && payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("transactionId", out var id))
            OnTransactionSynced?.Invoke(id.GetString() ?? "");
        // One scope per event, so scoped handlers get new instances; a handler that throws is
        // logged and the rest still run.
        using var scope = services.CreateScope();
        foreach (var handler in scope.ServiceProvider.GetServices<IRealtimeEventHandler>())
        {
            try { await handler.HandleAsync(type, payload); }
            catch (Exception ex) { log.LogWarning(ex, "Realtime handler failed for {type}", type); }
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
