/*
 * Renders a full-screen bar station board for one shop. It lists the active orders whose prep
 * station is the bar as cards that staff move from new to making to ready to collected. Orders
 * come from ISmartDineService and are reloaded in full on every change signal: the service's
 * placed and status-changed events, any message on the SignalR hub, a button press, or a 60-second
 * polling timer that keeps the board current when the hub is down. A 30-second timer updates the
 * header clock and, by re-rendering, the due countdowns. Initialization must load and connect
 * before the timers start, and the _closed flag set on disposal stops that sequence so nothing is
 * created after teardown.
 */
using belvaTo.Admin.Shared.Shared.Layouts;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;

namespace belvaTo.Admin.Shared.Features.SmartDine.Pages;

/// <summary>
/// Reached with the shop id in the path and no sign-in. The empty layout leaves the page to fill
/// the whole screen with its own root element and styles.
/// </summary>
[Route("/smart-dine/bar/{ShopId}")]
[Layout(typeof(EmptyLayout))]
[AllowAnonymous]
public class BarDisplayPage : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Bound from the route. An empty value sends the user to the site root before any
    /// subscription, load or connection happens.
    /// </summary>
    [Parameter] public string ShopId { get; set; } = "";

    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] ISmartDineService SmartDine { get; set; } = null!;

    /// <summary>
    /// Bar-only subset of the shop's active orders. Each LoadOrdersAsync call replaces it as a
    /// whole rather than patching it, so every event simply triggers a full reload.
    /// </summary>
    List<SmartDineOrderDto> _orders = [];
    /// <summary>
    /// Local wall-clock time shown in the header. It is set here first, then rewritten by the clock
    /// timer every 30 seconds.
    /// </summary>
    string _clock = DateTime.Now.ToString("HH:mm");
    HubConnection? _hub;
    System.Threading.Timer? _clockTimer;
    System.Threading.Timer? _refreshTimer;
    /// <summary>
    /// Becomes true only after the hub has started and JoinShop has been sent. While it is false
    /// the reconnect banner is shown.
    /// </summary>
    bool _hubConnected;
    /// <summary>
    /// Set first in DisposeAsync. OnInitializedAsync checks it after each await so timers are never
    /// created for a page that has already been torn down.
    /// </summary>
    bool _closed;

    /// <summary>
    /// Builds the markup directly with the render tree builder. The numbers passed to each call are
    /// sequence numbers Blazor uses to match frames between renders, and each call site keeps a
    /// fixed number. The card numbers 42 to 125 repeat for every card in the loop, and the trailing
    /// markup uses 126 and 127 so numbers keep rising in source order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Bar display — Tillway Smart Dine")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "bar-root");

        // Header: logo, counters and clock
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "bar-header");
        builder.AddMarkupContent(8, "<div class=\"bar-logo\"><span aria-hidden=\"true\">🍹</span> <span>Bar station</span></div>\r\n\r\n        ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "bar-stat-row");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "bar-stat");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "bar-num bar-new");
        // Header counters group statuses the same way as the card labels: Pending counts as New,
        // Accepted and Preparing together count as Making, and Ready counts as Ready. An order in
        // any other status still gets a card but adds to no counter.
        builder.AddContent(15, _orders.Count(o => o.Status == "Pending"));
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n                ");
        builder.AddMarkupContent(17, "<span class=\"bar-label\">New</span>");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n            ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "bar-stat");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "bar-num bar-making");
        builder.AddContent(23, _orders.Count(o => o.Status is "Accepted" or "Preparing"));
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n                ");
        builder.AddMarkupContent(25, "<span class=\"bar-label\">Making</span>");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n            ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "bar-stat");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "bar-num bar-ready");
        builder.AddContent(31, _orders.Count(o => o.Status == "Ready"));
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n                ");
        builder.AddMarkupContent(33, "<span class=\"bar-label\">Ready</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n\r\n        ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "bar-clock");
        builder.AddContent(37, _clock);
        builder.CloseElement();
        builder.CloseElement();

        // Shown whenever the hub is not connected, including after a failed first start. The
        // 60-second refresh timer keeps running either way, which is what the banner text
        // promises.
        if (!_hubConnected)
            builder.AddMarkupContent(38, "<div class=\"bar-reconnect\" role=\"status\">Reconnecting to the live feed… orders still refresh every minute.</div>");

        // An empty list shows the all-clear panel instead of the grid. This includes the first
        // render, which happens while the initial load is still awaited.
        if (!_orders.Any())
        {
            builder.AddMarkupContent(39, "<div class=\"bar-empty\" role=\"status\"><div class=\"bar-empty-icon\" aria-hidden=\"true\">🍹</div>\r\n            <div class=\"bar-empty-text\">All clear — no drink orders</div>\r\n            <div class=\"bar-empty-sub\">Tab and QR bar orders appear here straight away</div></div>");
        }
        else
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "bar-grid");
            // The oldest placed order comes first, so cards read from longest waiting. The sort
            // runs on every render and leaves _orders itself unordered.
            foreach (var order in _orders.OrderBy(o => o.PlacedAt))
                RenderOrderCard(builder, order);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(126, "\r\n\r\n");
        // The style block is a constant emitted as raw markup after the root element on every
        // render.
        builder.AddMarkupContent(127, BarStyles);
    }

    /// <summary>
    /// Emits one card in this order: number, age and table; status and source badges; customer;
    /// item lines; optional special note and due countdown; then the action buttons for the current
    /// status. The status string drives both the left border color and the tag color through
    /// BarStatusClass.
    /// </summary>
    void RenderOrderCard(RenderTreeBuilder builder, SmartDineOrderDto order)
    {
        builder.OpenElement(42, "div");
        // The overdue class adds the pulsing border. When IsOverdue is false an empty class slot
        // is left, which the browser ignores.
        builder.AddAttribute(43, "class", $"bar-card {BarStatusClass(order)} {(order.IsOverdue ? "bar-overdue" : "")}");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "bar-card-header");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "bar-order-num");
        builder.AddContent(48, "#");
        builder.AddContent(49, order.OrderNumber);
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n                        ");
        builder.OpenElement(51, "span");
        // The age badge color steps with ElapsedMinutes via BarAgeClass; for example, 7 minutes
        // gives the warn style.
        builder.AddAttribute(52, "class", $"bar-age {BarAgeClass(order)}");
        builder.AddContent(53, order.ElapsedMinutes);
        builder.AddContent(54, " min");
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n                        ");
        builder.OpenElement(56, "span");
        builder.AddAttribute(57, "class", "bar-table");
        // An order with no table number is shown as a counter order.
        builder.AddContent(58, order.TableNumber != null ? $"Table {order.TableNumber}" : "Counter");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\r\n\r\n                    ");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "bar-source-row");
        builder.OpenElement(62, "span");
        builder.AddAttribute(63, "class", $"bar-state {BarStatusClass(order)}-tag");
        builder.AddContent(64, BarStatusLabel(order.Status));
        builder.CloseElement();
        if (order.IsOverdue)
            builder.AddMarkupContent(65, "<span class=\"bar-state bar-state-overdue\">Overdue</span>");
        builder.OpenElement(66, "span");
        // Lowercasing the source picks the badge style; for example, Cashier becomes
        // bar-source-cashier and is labelled POS. Any source other than QR or Cashier falls
        // through to the third label, while its class still follows its own lowercased name.
        builder.AddAttribute(67, "class", $"bar-source-badge bar-source-{order.OrderSource.ToLower()}");
        builder.AddContent(68, order.OrderSource == "QR" ? "QR" : order.OrderSource == "Cashier" ? "POS" : "WhatsApp");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(69, "\r\n\r\n                    ");

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "bar-customer");
        builder.AddContent(72, order.CustomerName);
        builder.CloseElement();
        builder.AddMarkupContent(73, "\r\n\r\n                    ");

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "bar-items");
        // Each item row shows the quantity and name, with optional size, note and customisation
        // lines stacked under the name.
        foreach (var item in order.Items)
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "bar-item-row");
            builder.OpenElement(78, "span");
            builder.AddAttribute(79, "class", "bar-qty");
            builder.AddContent(80, item.Quantity);
            builder.AddMarkupContent(81, "×");
            builder.CloseElement();
            builder.AddMarkupContent(82, "\r\n                                ");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "bar-item-detail");
            builder.OpenElement(85, "span");
            builder.AddAttribute(86, "class", "bar-item-name");
            builder.AddContent(87, item.ProductName);
            builder.CloseElement();
            // The size tag is skipped only for the exact string Regular. Any other value,
            // including a different casing of it, is shown.
            if (item.Size != "Regular")
            {
                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "class", "bar-size-tag");
                builder.AddContent(90, item.Size);
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(item.Notes))
            {
                builder.OpenElement(91, "span");
                builder.AddAttribute(92, "class", "bar-item-note");
                builder.AddContent(93, "Note: ");
                builder.AddContent(94, item.Notes);
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(item.Customisation))
            {
                builder.OpenElement(95, "span");
                builder.AddAttribute(96, "class", "bar-item-note");
                builder.AddContent(97, item.Customisation);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrEmpty(order.SpecialInstructions))
        {
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "bar-special");
            builder.AddMarkupContent(100, "<strong>Note:</strong> ");
            builder.AddContent(101, order.SpecialInstructions);
            builder.CloseElement();
        }

        if (order.PromisedReadyAt.HasValue)
        {
            // Minutes left is truncated toward zero against UtcNow, so PromisedReadyAt is read as
            // UTC. For example, 4.9 minutes gives 4 and the warn style, and 1.5 gives 1 and the
            // urgent style. Under one minute or already past gives 0 or less and the text Overdue.
            // The value is computed only at render time, so it moves when the clock timer
            // re-renders every 30 seconds.
            var minutesLeft = (int)(order.PromisedReadyAt.Value - DateTime.UtcNow).TotalMinutes;
            var dueClass = minutesLeft < 2 ? "bar-due-urgent" : minutesLeft < 5 ? "bar-due-warn" : "bar-due-ok";
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", $"bar-due {dueClass}");
            builder.AddContent(104, minutesLeft <= 0 ? "Overdue" : $"Due in {minutesLeft} min");
            builder.CloseElement();
        }

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "bar-actions");
        // Pending orders go straight to Preparing, skipping Accepted, and are the only ones that
        // can be cancelled from this screen. A status with no branch here leaves the action row
        // empty.
        if (order.Status == "Pending")
        {
            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "class", "bar-btn bar-btn-start");
            // The lambda captures this order object but only its Id is sent, so a reload that
            // replaces _orders does not affect the call. Because the callback is created with this
            // component as receiver, Blazor re-renders the page after the handler completes. That
            // is how the reloaded list appears without an explicit StateHasChanged.
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateStatus(order, "Preparing")));
            builder.AddContent(110, "Start making");
            builder.CloseElement();
            builder.AddMarkupContent(111, "\r\n                            ");
            builder.OpenElement(112, "button");
            builder.AddAttribute(113, "class", "bar-btn bar-btn-cancel");
            builder.AddAttribute(114, "aria-label", "Cancel order");
            builder.AddAttribute(115, "title", "Cancel order");
            builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelOrder(order)));
            builder.AddMarkupContent(117, "<span aria-hidden=\"true\">✕</span>");
            builder.CloseElement();
        }
        else if (order.Status is "Accepted" or "Preparing")
        {
            builder.OpenElement(118, "button");
            builder.AddAttribute(119, "class", "bar-btn bar-btn-ready");
            builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateStatus(order, "Ready")));
            builder.AddContent(121, "Mark ready");
            builder.CloseElement();
        }
        else if (order.Status == "Ready")
        {
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "class", "bar-btn bar-btn-collected");
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateStatus(order, "Collected")));
            builder.AddContent(125, "Collected");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs in a fixed order: subscribe to service events, load orders, connect the hub, then start
    /// the timers. The page first renders at the first await, still with an empty list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Returns before subscribing or loading, so no service calls are made without a shop id.
        if (string.IsNullOrEmpty(ShopId)) { Nav.NavigateTo("/"); return; }
        // Both service events share one handler, which ignores the order passed in and reloads
        // everything.
        SmartDine.OnOrderPlaced        += OnOrderEvent;
        SmartDine.OnOrderStatusChanged += OnOrderEvent;

        await LoadOrdersAsync();
        if (_closed) return;
        await ConnectHubAsync();

        // The user may have navigated away during the connect handshake.
        // Timers are only started once we know the page is still alive.
        if (_closed) return;

        // Timer callbacks run on a thread-pool thread, so the state change and StateHasChanged are
        // marshalled onto the renderer through InvokeAsync. The first tick comes after 30 seconds;
        // until then the clock shows the time the component was created.
        _clockTimer = new System.Threading.Timer(_ =>
        {
            InvokeAsync(() => { _clock = DateTime.Now.ToString("HH:mm"); StateHasChanged(); });
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

        // Polls every 60 seconds, first after 60, regardless of hub state. This keeps the board
        // current even when the live feed never connects.
        _refreshTimer = new System.Threading.Timer(_ =>
        {
            InvokeAsync(async () =>
            {
                // The load and render run inside the scope returned by ClientApp.Background().
                // That scope is disposed when the lambda finishes.
                using var background = ClientApp.Background();
                await LoadOrdersAsync();
                StateHasChanged();
            });
        }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Fetches all active orders for the shop and keeps only those whose PrepStation is exactly
    /// Bar, a case-sensitive match. Every refresh path in the page ends here.
    /// </summary>
    async Task LoadOrdersAsync()
    {
        var orders = await SmartDine.GetActiveOrdersAsync(ShopId);
        _orders = orders
            .Where(o => o.PrepStation == "Bar")
            .ToList();
    }

    async Task ConnectHubAsync()
    {
        // The hub address is made absolute from the app's base URI. Automatic reconnect only
        // covers drops after a successful start, so a failed first start is left to polling.
        _hub = new HubConnectionBuilder()
            .WithUrl(Nav.ToAbsoluteUri("/hubs/smart-dine"))
            .WithAutomaticReconnect()
            .Build();
        // Hub groups belong to a connection, and a reconnect yields a new connection. JoinShop
        // must therefore be sent again before the page counts itself connected.
        _hub.Reconnected += async _ => { await _hub!.SendAsync("JoinShop", ShopId); _hubConnected = true; await InvokeAsync(StateHasChanged); };
        _hub.Reconnecting += _ => { _hubConnected = false; return InvokeAsync(StateHasChanged); };
        _hub.Closed       += _ => { _hubConnected = false; return InvokeAsync(StateHasChanged); };
        // Both event arguments are ignored. Any dine event causes a full reload and a re-render
        // through InvokeAsync.
        _hub.On<string, string>("ReceiveDineEvent", async (_, _) =>
        {
            await LoadOrdersAsync();
            await InvokeAsync(StateHasChanged);
        });
        // A failure to start or to join is swallowed and leaves the banner showing. The page keeps
        // working on polling, service events and button presses.
        try
        {
            await _hub.StartAsync();
            await _hub.SendAsync("JoinShop", ShopId);
            _hubConnected = true;
        }
        catch (Exception)
        {
            _hubConnected = false;
        }
    }

    /// <summary>
    /// The returned task is not awaited. The reload and render run on the renderer's context
    /// through InvokeAsync.
    /// </summary>
    void OnOrderEvent(SmartDineOrderDto order)
        => InvokeAsync(async () => { await LoadOrdersAsync(); StateHasChanged(); });

    /// <summary>
    /// Sends the new status with no reason, then reloads. The card then moves or disappears
    /// according to what the service now reports as active.
    /// </summary>
    async Task UpdateStatus(SmartDineOrderDto order, string newStatus)
    {
        await SmartDine.UpdateStatusAsync(order.Id, newStatus, null);
        await LoadOrdersAsync();
    }

    /// <summary>
    /// Cancelling uses the same status call, with a fixed reason text.
    /// </summary>
    async Task CancelOrder(SmartDineOrderDto order)
    {
        await SmartDine.UpdateStatusAsync(order.Id, "Cancelled", "Cancelled by bar");
        await LoadOrdersAsync();
    }

    /// <summary>
    /// Builds the status class from the lowercased status; for example, Preparing gives
    /// bar-card-preparing. The styles must define that class for the colored left border to show.
    /// </summary>
    static string BarStatusClass(SmartDineOrderDto o) => $"bar-card-{o.Status.ToLower()}";
    /// <summary>
    /// Maps statuses to the same groups as the header counters. Any other status is shown under its
    /// own name; for example, Ready stays Ready.
    /// </summary>
    static string BarStatusLabel(string s) => s switch
    {
        "Pending"              => "New",
        "Accepted" or "Preparing" => "Making",
        _                      => s,
    };
    /// <summary>
    /// Thresholds are inclusive: 10 minutes or more is late, 5 to 9 is warn, and below 5 is ok.
    /// </summary>
    static string BarAgeClass(SmartDineOrderDto o) =>
        o.ElapsedMinutes >= 10 ? "bar-age-late" :
        o.ElapsedMinutes >= 5  ? "bar-age-warn" : "bar-age-ok";

    /// <summary>
    /// Sets _closed first so an initialization still awaiting the load or hub connect stops before
    /// starting timers. It then stops both timers, removes the service subscriptions and disposes
    /// the hub if one was built.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _closed = true;
        _clockTimer?.Dispose();
        _refreshTimer?.Dispose();
        SmartDine.OnOrderPlaced        -= OnOrderEvent;
        SmartDine.OnOrderStatusChanged -= OnOrderEvent;
        if (_hub is not null) await _hub.DisposeAsync();
    }

    /// <summary>
    /// Page-wide styles, including html and body rules that hide overflow and set the background
    /// while the page is shown. Class names here must match those built in the render methods, such
    /// as the bar-card- status classes, their -tag variants and the bar-source- badge classes.
    /// </summary>
    const string BarStyles =
        "<style>\r\n" +
        "    /* Bar display palette — dark teal identity. All text pairs checked for WCAG AA on --bar-surface. */\r\n" +
        "    :root {\r\n" +
        "        --bar-bg:         #020D18;\r\n" +
        "        --bar-surface:    #071826;\r\n" +
        "        --bar-raised:     rgba(255,255,255,.07);\r\n" +
        "        --bar-line:       rgba(255,255,255,.08);\r\n" +
        "        --bar-text:       #E2E8F0;\r\n" +
        "        --bar-muted:      #94A3B8;   /* 7.0:1 */\r\n" +
        "        --bar-ink:        #020D18;   /* dark text on bright buttons */\r\n" +
        "        --bar-accent:     #00D4AA;   /* 9.4:1 */\r\n" +
        "        --bar-new:        #F59E0B;\r\n" +
        "        --bar-making:     #60A5FA;   /* 6.3:1 (was #3B82F6 4.3:1) */\r\n" +
        "        --bar-late:       #F87171;   /* 5.4:1 on red tint (was #EF4444 4.0:1) */\r\n" +
        "        --bar-note:       #FCD34D;\r\n" +
        "        --bar-alert-text: #FCA5A5;\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    *, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }\r\n" +
        "    html, body { height: 100%; overflow: hidden; background: var(--bar-bg); }\r\n" +
        "\r\n" +
        "    .bar-root { height: 100vh; display: flex; flex-direction: column; font-family: system-ui, sans-serif; color: var(--bar-text); background: var(--bar-bg); }\r\n" +
        "\r\n" +
        "    .bar-header { display: flex; align-items: center; justify-content: space-between; flex-wrap: wrap; padding: 10px 20px; background: var(--bar-surface); border-bottom: 2px solid rgba(0,212,170,.35); flex-shrink: 0; gap: 12px 16px; }\r\n" +
        "    .bar-logo { font-size: 1.1rem; font-weight: 900; white-space: nowrap; color: var(--bar-accent); }\r\n" +
        "    .bar-clock { font-size: 1.5rem; font-weight: 700; font-family: monospace; color: var(--bar-accent); white-space: nowrap; }\r\n" +
        "\r\n" +
        "    .bar-stat-row { display: flex; flex-wrap: wrap; gap: 12px; }\r\n" +
        "    .bar-stat { display: flex; flex-direction: column; align-items: center; background: rgba(255,255,255,.05); border-radius: 10px; padding: 6px 14px; min-width: 64px; }\r\n" +
        "    .bar-num   { font-size: 1.6rem; font-weight: 900; line-height: 1; font-variant-numeric: tabular-nums; }\r\n" +
        "    .bar-label { font-size: .75rem; font-weight: 600; color: var(--bar-muted); }\r\n" +
        "    .bar-new    { color: var(--bar-new); }\r\n" +
        "    .bar-making { color: var(--bar-making); }\r\n" +
        "    .bar-ready  { color: var(--bar-accent); }\r\n" +
        "\r\n" +
        "    .bar-reconnect { background: rgba(239,68,68,.15); border-bottom: 1px solid rgba(239,68,68,.3); text-align: center; padding: 6px; font-size: .9rem; color: var(--bar-alert-text); flex-shrink: 0; }\r\n" +
        "\r\n" +
        "    .bar-empty { flex: 1; display: flex; flex-direction: column; align-items: center; justify-content: center; gap: 10px; text-align: center; padding: 24px; }\r\n" +
        "    .bar-empty-icon { font-size: 5rem; }\r\n" +
        "    .bar-empty-text { font-size: 1.6rem; font-weight: 700; }\r\n" +
        "    .bar-empty-sub  { color: var(--bar-muted); }\r\n" +
        "\r\n" +
        "    .bar-grid { flex: 1; display: grid; grid-template-columns: repeat(auto-fill, minmax(min(270px, 100%), 1fr)); gap: 12px; padding: 12px; overflow-y: auto; align-content: start; }\r\n" +
        "\r\n" +
        "    .bar-card { background: var(--bar-surface); border-radius: 14px; padding: 14px; display: flex; flex-direction: column; gap: 8px; border: 2px solid var(--bar-line); transition: border-color .3s; }\r\n" +
        "    .bar-card-pending  { border-left: 4px solid var(--bar-new); }\r\n" +
        "    .bar-card-accepted,\r\n" +
        "    .bar-card-preparing{ border-left: 4px solid var(--bar-making); }\r\n" +
        "    .bar-card-ready    { border-left: 4px solid var(--bar-accent); }\r\n" +
        "    .bar-overdue { animation: barOverdue 1.4s ease-in-out infinite; }\r\n" +
        "    @keyframes barOverdue { 0%,100% { border-color: rgba(239,68,68,.35); } 50% { border-color: #EF4444; } }\r\n" +
        "\r\n" +
        "    .bar-card-header { display: flex; align-items: center; gap: 8px; }\r\n" +
        "    .bar-order-num { font-size: 1.6rem; font-weight: 900; flex: 1; color: var(--bar-accent); }\r\n" +
        "    .bar-age  { font-size: .8rem; font-weight: 700; padding: 3px 9px; border-radius: 99px; }\r\n" +
        "    .bar-age-ok   { background: rgba(0,212,170,.2);  color: var(--bar-accent); }\r\n" +
        "    .bar-age-warn { background: rgba(245,158,11,.2); color: var(--bar-new); }\r\n" +
        "    .bar-age-late { background: rgba(239,68,68,.2);  color: var(--bar-late); }\r\n" +
        "    .bar-table { font-size: .8rem; background: var(--bar-raised); border-radius: 8px; padding: 3px 8px; white-space: nowrap; }\r\n" +
        "\r\n" +
        "    .bar-source-row { display: flex; flex-wrap: wrap; gap: 6px; margin-top: -4px; }\r\n" +
        "    .bar-state { font-size: .75rem; font-weight: 800; text-transform: uppercase; letter-spacing: .04em; padding: 2px 8px; border-radius: 6px; background: var(--bar-raised); color: var(--bar-text); }\r\n" +
        "    .bar-card-pending-tag   { color: var(--bar-new); }\r\n" +
        "    .bar-card-accepted-tag,\r\n" +
        "    .bar-card-preparing-tag { color: var(--bar-making); }\r\n" +
        "    .bar-card-ready-tag     { color: var(--bar-accent); }\r\n" +
        "    .bar-state-overdue      { color: var(--bar-alert-text); background: rgba(239,68,68,.2); }\r\n" +
        "    .bar-source-badge { font-size: .75rem; font-weight: 700; padding: 2px 8px; border-radius: 8px; }\r\n" +
        "    .bar-source-qr       { background: rgba(59,130,246,.15);  color: #93C5FD; }\r\n" +
        "    .bar-source-cashier  { background: rgba(255,107,0,.15);   color: #FDBA74; }\r\n" +
        "    .bar-source-whatsapp { background: rgba(0,212,170,.15);   color: #6EE7B7; }\r\n" +
        "\r\n" +
        "    .bar-customer { font-size: 1.05rem; font-weight: 700; }\r\n" +
        "\r\n" +
        "    .bar-items { display: flex; flex-direction: column; gap: 5px; }\r\n" +
        "    .bar-item-row { display: flex; align-items: flex-start; gap: 8px; }\r\n" +
        "    .bar-qty { font-size: 1.1rem; font-weight: 900; color: var(--bar-accent); min-width: 28px; }\r\n" +
        "    .bar-item-detail { display: flex; flex-direction: column; gap: 2px; min-width: 0; }\r\n" +
        "    .bar-item-name { font-weight: 600; font-size: .95rem; }\r\n" +
        "    .bar-size-tag  { font-size: .75rem; font-weight: 700; background: rgba(0,212,170,.18); color: var(--bar-accent); border-radius: 4px; padding: 1px 6px; display: inline-block; align-self: flex-start; }\r\n" +
        "    .bar-item-note { font-size: .82rem; color: var(--bar-note); font-style: italic; }\r\n" +
        "\r\n" +
        "    .bar-special { background: rgba(245,158,11,.12); border: 1px solid rgba(245,158,11,.3); border-radius: 8px; padding: 7px 10px; font-size: .85rem; color: var(--bar-note); }\r\n" +
        "    .bar-due { text-align: center; font-size: .8rem; font-weight: 700; padding: 4px 8px; border-radius: 7px; }\r\n" +
        "    .bar-due-ok     { background: rgba(0,212,170,.12);  color: var(--bar-accent); }\r\n" +
        "    .bar-due-warn   { background: rgba(245,158,11,.15); color: var(--bar-new); }\r\n" +
        "    .bar-due-urgent { background: rgba(239,68,68,.18);  color: var(--bar-late); animation: barOverdue 1s ease-in-out infinite; }\r\n" +
        "\r\n" +
        "    /* Buttons: dark ink on bright fills (white on #3B82F6 was 3.7:1) */\r\n" +
        "    .bar-actions { display: flex; gap: 7px; margin-top: 2px; }\r\n" +
        "    .bar-btn { flex: 1; min-height: 48px; padding: 11px 6px; border-radius: 10px; border: none; font-weight: 800; font-size: .95rem; cursor: pointer; color: var(--bar-ink); transition: transform .1s; }\r\n" +
        "    .bar-btn:active { transform: scale(.96); }\r\n" +
        "    .bar-btn:focus-visible { outline: 3px solid var(--bar-text); outline-offset: 2px; }\r\n" +
        "    .bar-btn-start     { background: #3B82F6; }\r\n" +
        "    .bar-btn-cancel    { background: rgba(239,68,68,.25); color: var(--bar-alert-text); flex: 0 0 48px; }\r\n" +
        "    .bar-btn-ready     { background: var(--bar-accent); }\r\n" +
        "    .bar-btn-collected { background: rgba(255,255,255,.08); color: var(--bar-muted); }\r\n" +
        "\r\n" +
        "    @media (prefers-reduced-motion: reduce) {\r\n" +
        "        .bar-overdue, .bar-due-urgent { animation: none; border-color: #EF4444; }\r\n" +
        "    }\r\n" +
        "</style>";
}
