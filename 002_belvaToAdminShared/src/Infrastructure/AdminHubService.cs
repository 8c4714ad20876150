using System.Text.Json;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>
/// SignalR client service — connects to the customer-facing /hubs/pos endpoint.
/// POS terminal → this service joins its shop's group and fires events when
/// transactions complete or insights land. Owner Dashboard pages subscribe to the
/// events via the Razor pattern:
///
///     [Inject] private AdminHubService Hub { get; set; } = default!;
///     protected override async Task OnInitializedAsync() {
///       await Hub.EnsureStartedAsync();
///       Hub.OnTransactionCompleted += HandleTransactionCompleted;
///     }
///     private void HandleTransactionCompleted(string txnId) => _ = LoadAsync();
///
/// Admin shares the same JWT + API host as the POS terminal.
/// </summary>
public sealed class AdminHubService(
    string baseUrl,
    UserSession session,
    ILogger<AdminHubService> log,
    IServiceProvider? services = null) : IAsyncDisposable
{
    private static readonly JsonSerializerOptions _web = new(JsonSerializerDefaults.Web);
    private readonly string _baseUrl = baseUrl;
    private readonly UserSession _session = session;
    private readonly ILogger<AdminHubService> _log = log;
    private HubConnection? _hub;
    private CancellationTokenSource _cts = new();
    private int _started;
    private readonly IServiceProvider? _services = services;

    /// <summary>Cashier just closed a sale — Dashboard pages can refresh today's totals.</summary>
    public event Action<string>? OnTransactionCompleted;

    /// <summary>A fresh bill appeared in the live sales feed.</summary>
    public event Action? OnNewTransaction;

    /// <summary>Lightweight signal: something non-transactional worth a state refresh.</summary>
    public event Action? OnInsightUpdated;

    /// <summary>
    /// An AI watcher raised an anomaly. The owner's dashboard shows a sticky alert
    /// banner — distinct from OnInsightUpdated, which only triggers a refresh.
    /// </summary>
    public event Action<string, string, string>? OnAnomaly; // title, severity, cashierName

    /// <summary>The module-admin page was saved — refresh the sidebar's gated entries.</summary>
    public event Action? OnModulesChanged;

    /// <summary>An item dropped below its reorder level — refresh the stock badge.</summary>
    public event Action? OnLowStock;

    /// <summary>A staff member clocked in or out — refresh the attendance board.</summary>
    public event Action<string, bool>? OnAttendance; // staffId, clocked in?

    /// <summary>A leave request changed — refresh the leaves queue.</summary>
    public event Action<string>? OnLeave; // requesting staff id

    /// <summary>A till's cart changed — Dashboard page subscribes for the live till view.</summary>
    public event Action<TillCartSnapshotDto>? OnTillCart;

    /// <summary>A maker asked for approval (or a checker decided) — the approvals surface.</summary>
    public event Action<ApprovalDto>? OnApproval;

    /// <summary>"Help me log in" — the owner's phone rings.</summary>
    public event Action<PasswordHelpEventDto>? OnPasswordHelp;

    /// <summary>
    /// The tills running right now, asked of the hub. Returns an empty list while the
    /// hub is not connected or the call fails.
    /// </summary>
    public async Task<List<TillCartSnapshotDto>> GetTillCartsAsync()
    {
        // Callers get an empty list, never null, while offline or on error.
        if (_hub?.State != HubConnectionState.Connected) return [];
        try
        {
            var raw = await _hub.InvokeAsync<List<JsonElement>>("GetTillCarts", _cts.Token);
            // Entries that deserialise to null are dropped, so the result may hold fewer items
            // than the hub returned.
            return [.. raw.Select(e => JsonSerializer.Deserialize<TillCartSnapshotDto>(e.GetRawText(), _web))
                          .Where(x => x is not null)!];
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "GetTillCarts failed");
            return [];
        }
    }

    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    /// <summary>The API host this service connects to — what a mobile terminal should be told to dial.</summary>
    public string ApiBaseUrl => _baseUrl;

    /// <summary>Fires when the connection comes back after dropping.</summary>
    public event Action? OnReconnected;

    private int _keepTrying;
    private string? _joinedShop;

    /// <summary>
    /// Marks the connection as not started, so the next EnsureStartedAsync pass builds it
    /// again. The automatic reconnect can walk off into growing backoff after a sleep or a
    /// network change and never come back on its own.
    /// </summary>
    public void Reset()
    {
        // Only a 1→0 flip counts, so calling Reset twice or before any start does nothing and logs
        // nothing. The old connection is left as is, and the next EnsureStartedAsync builds a new
        // one.
        if (Interlocked.CompareExchange(ref _started, 0, 1) != 1) return;
        _log.LogInformation("AdminHub: reset for retry");
    }

    public async Task EnsureStartedAsync()
    {
        // This gate lets only the first caller through. Later or concurrent callers return at
        // once, even while the first is still waiting for a token or connecting.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;

        // Wait up to 10 s for the UserSession to receive its access token. On an
        // already-signed-in session the loop exits immediately.
        var waited = 0;
        // This polls at most 40 times at 250 ms each. The Delay throws OperationCanceledException
        // if the service is disposed mid-wait.
        while (string.IsNullOrEmpty(_session.AccessToken) && waited < 10_000)
        {
            await Task.Delay(250, _cts.Token);
            waited += 250;
        }
        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            _log.LogWarning("AdminHub: no token after {ms}ms — skipping hub start", waited);
            // Clearing the flag lets a later EnsureStartedAsync try again once a token arrives.
            // Otherwise the service would stay marked as started with no hub.
            Interlocked.Exchange(ref _started, 0);
            return;
        }

        var oldHub = _hub;
        _hub = null;
        if (oldHub is not null) await oldHub.DisposeAsync();

        _hub = new HubConnectionBuilder()
            .WithUrl(_baseUrl + "/hubs/pos",
                // Re-read the token on every connect attempt. Access tokens are short-lived,
                // so a value captured at StartAsync() time would go stale for every reconnect.
                // The connection that establishes the WebSocket does not go through the
                // HttpClient pipeline, so AuthHandler's 401 retry logic is bypassed — hence
                // the proactive refresh through AuthHandler.FreshTokenAsync.
                o =>
                {
                    o.AccessTokenProvider = TokenAsync;
                    // The header is sent only when the app name is non-empty.
                    if (ClientApp.Name.Length > 0)
                        o.Headers["X-iNdex-App"] = ClientApp.Name;
                })
            .WithAutomaticReconnect(
                reconnectDelays: [TimeSpan.Zero, TimeSpan.FromSeconds(3),
                              TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)])
            .Build();

        _hub.On<object>("ReceiveEvent", envelope =>
        {
            try
            {
                // The handler receives an untyped object, so it is round-tripped through JSON to
                // inspect it. Both camelCase and PascalCase keys are accepted because either
                // server casing may arrive.
                var el = JsonSerializer.Deserialize<JsonElement>(
                    JsonSerializer.Serialize(envelope));
                var evtType = el.TryGetProperty("eventType", out var et) ||
                              el.TryGetProperty("EventType", out et)
                    ? et.GetString() : null;

                switch (evtType)
                {
                    case "transaction.completed":
                        // A missing payload or id still raises both events, with an empty string
                        // as the id.
                        var txnId = "";
                        if (el.TryGetProperty("payload", out var p) ||
                            el.TryGetProperty("Payload", out p))
                        {
                            if (p.TryGetProperty("transactionId", out var id) ||
                                p.TryGetProperty("TransactionId", out id))
                                txnId = id.GetString() ?? "";
                        }
                        // Both events fire for every completed sale, so a page subscribed to both
                        // refreshes twice.
                        OnTransactionCompleted?.Invoke(txnId);
                        OnNewTransaction?.Invoke();
                        break;
                    case "till.cart":
                        // An event without a payload is dropped silently, and no subscriber is
                        // told.
                        if (!el.TryGetProperty("payload", out var cart) &&
                            !el.TryGetProperty("Payload", out cart)) break;
                        // A payload that deserialises to null raises nothing. A malformed one
                        // throws and is caught below.
                        var snap = JsonSerializer.Deserialize<TillCartSnapshotDto>(cart.GetRawText(), _web);
                        if (snap is not null) OnTillCart?.Invoke(snap);
                        break;
                    case "approval.requested":
                    case "approval.decided":
                        if (!el.TryGetProperty("payload", out var appr) &&
                            !el.TryGetProperty("Payload", out appr)) break;
                        var approval = JsonSerializer.Deserialize<ApprovalDto>(appr.GetRawText(), _web);
                        if (approval is not null) OnApproval?.Invoke(approval);
                        break;
                    case "password.help":
                        if (!el.TryGetProperty("payload", out var ph) &&
                            !el.TryGetProperty("Payload", out ph)) break;
                        var help = JsonSerializer.Deserialize<PasswordHelpEventDto>(ph.GetRawText(), _web);
                        if (help is not null) OnPasswordHelp?.Invoke(help);
                        break;
                    case "insight.created":
                    case "insight.updated":
                        if (el.TryGetProperty("payload", out var p2) ||
                            el.TryGetProperty("Payload", out p2))
                        {
                            if (p2.TryGetProperty("insightId", out var insightId) ||
                                p2.TryGetProperty("InsightId", out insightId))
                                _ = insightId.GetString();
                        }
                        OnInsightUpdated?.Invoke();
                        break;
                    case "inventory.low_stock":
                        OnLowStock?.Invoke();
                        break;
                    case "shop.modules_changed":
                        OnModulesChanged?.Invoke();
                        break;
                    case "anomaly.created":
                        if (el.TryGetProperty("payload", out var an) ||
                            el.TryGetProperty("Payload", out an))
                        {
                            // ToString is used rather than GetString so that a number or object
                            // value does not throw. A missing key yields "".
                            static string S(JsonElement e, string a, string b) =>
                                e.TryGetProperty(a, out var v) || e.TryGetProperty(b, out v)
                                    ? v.ToString() : "";
                            OnAnomaly?.Invoke(S(an, "title", "Title"),
                                              S(an, "severity", "Severity"),
                                              S(an, "cashierName", "CashierName"));
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // A bad envelope costs only that one event. The handler never throws back into
                // SignalR, so the connection stays up.
                _log.LogWarning(ex, "AdminHubService: failed to parse ReceiveEvent");
            }
        });

        // Re-join after auto-reconnect so the shop-scoped group membership is restored.
        _hub.Reconnected += async _ =>
        {
            _log.LogInformation("AdminHub reconnected — re-joining shop group");
            // The group is joined before OnReconnected fires. Subscribers that reload on reconnect
            // therefore already receive shop-scoped events.
            await JoinShopAsync();
            OnReconnected?.Invoke();
        };

        _hub.Closed += err =>
        {
            _log.LogWarning(err, "AdminHub connection closed");
            // Either the very first StartAsync failed, or the previously-established
            // connection died and even the configured reconnect schedule gave up. In
            // either case we MUST resume retrying here — without this, the Started flag
            // stays at 1 and no later call to EnsureStartedAsync can do anything about
            // a connection that died an hour after boot, leaving the terminal hub-less
            // until the user reloads the page.
            KeepTrying();
            return Task.CompletedTask;
        };   // fires once all auto-retries exhaust

        try
        {
            await _hub.StartAsync(_cts.Token);
            // JoinShop failures are logged inside and never reach this catch. A connected hub with
            // no group membership stays connected.
            await JoinShopAsync();
            _log.LogInformation("AdminHub connected to {url}", _baseUrl);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AdminHub initial connection failed — retrying every 15 s");
            // This also runs when the token or connection attempt was cancelled by disposal.
            // KeepTrying then exits at once because the token is cancelled.
            KeepTrying();
        }
    }

    private async Task JoinShopAsync()
    {
        // Nothing is joined without a live connection or a shop id. _joinedShop is recorded only
        // after the server accepts the join.
        if (_hub?.State != HubConnectionState.Connected) return;
        if (string.IsNullOrEmpty(_session.ShopId)) return;
        try
        {
            await _hub.InvokeAsync("JoinShop", _session.ShopId, _cts.Token);
            _joinedShop = _session.ShopId;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AdminHub JoinShop failed");
        }
    }

    /// <summary>
    /// Signing in changes which shop this session is entitled to, so the terminal rebooks
    /// its membership rather than waiting for the next reconnect. The group is what carries
    /// cart snapshots, approvals and anomalies — a till left on its startup shop is a till
    /// that never sees them.
    /// </summary>
    public async Task RejoinAsync()
    {
        if (_hub?.State != HubConnectionState.Connected) return;
        // The old shop is left only when a different one was actually joined. If LeaveShop fails,
        // the new join is still attempted.
        if (_joinedShop is not null && _joinedShop != _session.ShopId)
        {
            try { await _hub.InvokeAsync("LeaveShop", _joinedShop, _cts.Token); }
            catch (Exception ex) { _log.LogWarning(ex, "AdminHub LeaveShop failed"); }
        }
        await JoinShopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first unblocks the retry loop's Delay and any pending invoke before the hub
        // is disposed.
        await _cts.CancelAsync();
        _cts.Dispose();
        if (_hub is not null) await _hub.DisposeAsync();
    }


    /// <summary>
    /// Reads a JWT string from the <see cref="AuthHandler"/> registered in DI.
    /// <see cref="AuthHandler.FreshTokenAsync"/> proactively refreshes the access token ahead
    /// of expiry, which is what the long-lived WebSocket needs but SignalR's connection
    /// options cannot do on their own.
    /// Falls back to <see cref="UserSession.AccessToken"/> when DI isn't wired (e.g. unit tests).
    /// </summary>
    private async Task<string?> TokenAsync()
        => _services?.GetService(typeof(AuthHandler)) is AuthHandler h
            ? await h.FreshTokenAsync()
            : _session.AccessToken;

    /// <summary>
    /// Keep trying to make a connection until one holds, or the object is disposed. Every
    /// connection failure funnels here: the very first StartAsync AND a later Closed event
    /// when even the configured automatic-reconnect schedule has already been exhausted.
    /// </summary>
    private void KeepTrying()
    {
        // Only one retry loop runs at a time. The flag is cleared in finally, so a later Closed
        // event can start a fresh loop.
        if (Interlocked.Exchange(ref _keepTrying, 1) == 1) return;  // already running
        _ = Task.Run(async () =>
        {
            try
            {
                while (!_cts.IsCancellationRequested && _hub is not null
                       && _hub.State != HubConnectionState.Connected)
                {
                    // The first retry comes 15 s after the failure, not immediately.
                    await Task.Delay(TimeSpan.FromSeconds(15), _cts.Token);
                    // Connecting or Reconnecting means another attempt is already under way.
                    // StartAsync is only valid from Disconnected, so the loop waits out those
                    // states.
                    if (_hub.State == HubConnectionState.Disconnected)
                    {
                        try
                        {
                            await _hub.StartAsync(_cts.Token);
                            await JoinShopAsync();
                            _log.LogInformation("AdminHub connected again");
                            // Subscribers get the same OnReconnected signal whether the automatic
                            // reconnect or this loop restored the link.
                            OnReconnected?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            _log.LogDebug(ex, "AdminHub still away");
                        }
                    }
                }
            }
            catch (OperationCanceledException) { /* disposed */ }
            finally { Interlocked.Exchange(ref _keepTrying, 0); }
        });
    }
}
