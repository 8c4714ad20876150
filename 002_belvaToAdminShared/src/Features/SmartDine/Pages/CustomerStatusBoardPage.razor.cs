/*
 * Renders an unauthenticated, full-screen board for one shop that shows its active orders in two
 * columns, one for orders still in progress and one for orders ready to collect.
 * OnInitializedAsync loads the orders through ISmartDineService, then opens a SignalR connection
 * and joins the shop's group, then starts a one-minute timer. Every hub event triggers a full
 * reload and re-render. When a reload finds a ready order whose id has not been seen yet, it plays
 * a chime through JS interop. DisposeAsync sets _closed, and OnInitializedAsync checks that flag
 * between its awaits so it stops before connecting or starting the timer once the page is gone.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;

namespace belvaTo.Admin.Shared.Features.SmartDine.Pages;

/// <summary>
/// Customer-facing TV board listing orders being prepared and orders ready for collection.
/// It refreshes on live hub events and redraws the clock every minute.
/// </summary>
[AllowAnonymous]
[Layout(typeof(belvaTo.Admin.Shared.Shared.Layouts.EmptyLayout))]
[Route("/smart-dine/display/{ShopId}")]
public class CustomerStatusBoardPage : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Route segment naming the shop; it is passed unchanged both to GetActiveOrdersAsync and to
    /// the hub's JoinShop call.
    /// </summary>
    [Parameter] public string ShopId { get; set; } = "";
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] ISmartDineService SmartDine { get; set; } = null!;

    /// <summary>
    /// Both lists are replaced with new lists on each LoadAsync rather than edited in place, so a
    /// render always sees one consistent snapshot.
    /// </summary>
    List<SmartDineOrderDto> _preparing = [];
    List<SmartDineOrderDto> _ready = [];
    /// <summary>
    /// Set only by DisposeAsync; OnInitializedAsync reads it after each await so that setup stops
    /// partway once the component is disposed.
    /// </summary>
    bool _closed;
    string? _shopName;
    HubConnection? _hub;
    Timer? _clockTimer;
    /// <summary>
    /// Ids of ready orders already chimed for. Nothing removes ids from it, so an order chimes at
    /// most once per page lifetime, even if it leaves Ready and comes back.
    /// </summary>
    HashSet<string> _knownReadyIds = [];

    /// <summary>
    /// The sequence numbers are hand-written constants tied to each source position, which the
    /// renderer's diff relies on. Inside the loops the same numbers repeat on every iteration, and
    /// the gaps between them are allowed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title, and its ChildContent fragment uses its own
        // sequence numbers 2 and 3.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Order status — ");
            title.AddContent(3, _shopName ?? "Live orders");
        }));
        builder.CloseComponent();

        // Root flex column: a header, the two columns, then the ticker. The audio element and the
        // style block are emitted after this root closes.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "tv-root");

        // Header: shop name and clock
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "tv-header");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "tv-brand");
        builder.AddContent(11, _shopName ?? "Order status");
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "tv-clock");
        // Uses local time, read only when a render happens. Renders come from the one-minute timer
        // and from hub events, so the shown minute changes only then.
        builder.AddContent(15, DateTime.Now.ToString("HH:mm"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "tv-columns");

        // Preparing column
        builder.OpenElement(19, "section");
        builder.AddAttribute(20, "class", "tv-col");
        builder.AddAttribute(21, "aria-label", "Orders being prepared");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "tv-col-header preparing-header");
        builder.AddMarkupContent(24, "<span class=\"tv-col-icon\" aria-hidden=\"true\">👨\u200D🍳</span>");
        builder.AddMarkupContent(25, "<span class=\"tv-col-title\">Preparing your order</span>");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "tv-col-count");
        builder.AddContent(28, _preparing.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "tv-chips");
        // One chip per preparing order, shown in the order the service returned them. The header
        // count above uses the same list.
        foreach (var c in _preparing)
        {
            builder.OpenElement(32, "div");
            // When IsOverdue, chip-urgent is added. Its !important rules in BoardStyles override
            // the preparing-chip border, background and animation.
            builder.AddAttribute(33, "class", "tv-chip preparing-chip " + (c.IsOverdue ? "chip-urgent" : ""));
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "tv-chip-num");
            builder.AddContent(36, "#");
            builder.AddContent(37, c.OrderNumber);
            builder.CloseElement();
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "tv-chip-name");
            builder.AddContent(41, c.CustomerName);
            builder.CloseElement();
            // The table line is shown only when TableNumber is non-null; orders without a table
            // get no third line in this column.
            if (c.TableNumber != null)
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "tv-chip-sub");
                builder.AddContent(44, "Table ");
                builder.AddContent(45, c.TableNumber);
                builder.CloseElement();
            }
            // An overdue order shows the apology line instead of an estimate. A non-overdue order
            // shows the estimate only when PredictedWaitMinutes has a value, which MinutesLeft
            // requires when PromisedReadyAt is null. If neither holds, no line is shown.
            if (c.IsOverdue)
            {
                builder.AddMarkupContent(46, "<div class=\"tv-chip-late\">Taking a little longer — thanks for waiting</div>");
            }
            else if (c.PredictedWaitMinutes.HasValue)
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "tv-chip-wait");
                builder.AddContent(49, "About ");
                builder.AddContent(50, MinutesLeft(c));
                builder.AddContent(51, " min");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // The placeholder is added after the empty loop, so it sits inside the chips container and
        // spans its full width through tv-col-empty.
        if (!_preparing.Any())
            builder.AddMarkupContent(52, "<div class=\"tv-col-empty\">All caught up!</div>");
        builder.CloseElement();
        builder.CloseElement();

        // Thin bar between the two sections inside the tv-columns flex row. The small-screen media
        // query turns it into a horizontal rule when the columns stack.
        builder.AddMarkupContent(53, "<div class=\"tv-divider\" aria-hidden=\"true\"></div>");

        // Ready column
        builder.OpenElement(54, "section");
        builder.AddAttribute(55, "class", "tv-col");
        builder.AddAttribute(56, "aria-label", "Orders ready for collection");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "tv-col-header ready-header");
        builder.AddMarkupContent(59, "<span class=\"tv-col-icon\" aria-hidden=\"true\">✅</span>");
        builder.AddMarkupContent(60, "<span class=\"tv-col-title\">Ready for collection</span>");
        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "tv-col-count ready-count");
        builder.AddContent(63, _ready.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "tv-chips");
        // Ready chips carry no urgency class; all of them pulse through ready-chip unless reduced
        // motion is requested.
        foreach (var h in _ready)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "tv-chip ready-chip");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "tv-chip-num ready-num");
            builder.AddContent(71, "#");
            builder.AddContent(72, h.OrderNumber);
            builder.CloseElement();
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "tv-chip-name");
            builder.AddContent(76, h.CustomerName);
            builder.CloseElement();
            // For an order with a table, the chip says it is being brought over. An order without
            // a table is told to collect at the counter.
            if (h.TableNumber != null)
            {
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "tv-chip-sub");
                builder.AddContent(79, "On its way to table ");
                builder.AddContent(80, h.TableNumber);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(81, "<div class=\"tv-chip-sub\">Please collect at the counter</div>");
            }
            builder.CloseElement();
        }
        if (!_ready.Any())
            builder.AddMarkupContent(82, "<div class=\"tv-col-empty\">Nothing ready just yet</div>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Constant ticker text. Its scrolling comes entirely from the ticker keyframes in
        // BoardStyles.
        builder.AddMarkupContent(84,
            "<div class=\"tv-ticker-wrap\"><div class=\"tv-ticker\">" +
            "Scan the QR code on your table to order · No app needed · Pay at the counter &nbsp;&nbsp;&nbsp;&nbsp;&nbsp; " +
            "All prices include VAT · Thank you for your order!" +
            "</div></div>");
        builder.CloseElement();

        // Target of PlayChimeAsync, found by the id kds-chime. It is rendered on every pass so the
        // element exists whenever a chime is requested.
        builder.AddMarkupContent(86, "<audio id=\"kds-chime\" preload=\"auto\"><source src=\"/sounds/order-ready.mp3\" type=\"audio/mpeg\"></audio>");
        // The stylesheet is injected as markup on every render. Its :root and html/body rules
        // affect the whole document while this page is open.
        builder.AddMarkupContent(87, BoardStyles);
    }

    /// <summary>
    /// Whole minutes until the order is expected, never negative. Example: PromisedReadyAt 12:30:00
    /// UTC and now 12:21:40 gives 8.33 minutes, shown as 8. If the promise time has passed, the
    /// difference is negative and is clamped to 0.
    /// </summary>
    static int MinutesLeft(SmartDineOrderDto o)
    {
        // PromisedReadyAt is compared against UtcNow. Without it, the deadline is built from
        // PredictedWaitMinutes, and the ! assumes the caller checked HasValue, as the render
        // branch does.
        var promised = o.PromisedReadyAt ?? DateTime.UtcNow.AddMinutes(o.PredictedWaitMinutes!.Value);
        // The int cast truncates toward zero after the clamp, so 0.9 minutes left displays as 0.
        return (int)Math.Max(0, (promised - DateTime.UtcNow).TotalMinutes);
    }

    /// <summary>
    /// The order of steps is load, connect, then timer. The hub is only joined after the first
    /// snapshot exists, and the timer is only started if the page is still alive after both awaits.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        if (_closed) return;
        await ConnectHubAsync();
        if (_closed) return;
        // The first tick comes one minute after setup and then one every minute, counted from
        // initialization. Each tick re-renders through InvokeAsync so the clock and MinutesLeft
        // values refresh without new data.
        _clockTimer = new Timer(_ => InvokeAsync(StateHasChanged),
            null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    async Task LoadAsync()
    {
        var active = await SmartDine.GetActiveOrdersAsync(ShopId);
        // Only these four status strings count as preparing and only Ready counts as ready. An
        // order with any other status appears in neither column, and status matching is exact and
        // case-sensitive.
        _preparing = active.Where(o => o.Status is "Pending" or "Accepted" or "Preparing" or "InOven").ToList();
        _ready = active.Where(o => o.Status == "Ready").ToList();
        // On the first load every ready order is new, so each one chimes. Several orders turning
        // ready between two loads give one play call each.
        foreach (var r in _ready.Where(r => !_knownReadyIds.Contains(r.Id)))
        {
            _knownReadyIds.Add(r.Id);
            // Fire-and-forget: the load does not wait for audio, and PlayChimeAsync swallows its
            // own failures.
            _ = PlayChimeAsync();
        }
    }

    async Task ConnectHubAsync()
    {
        // The hub path is resolved against the app's base URI. With WithAutomaticReconnect, the
        // client retries on its default schedule after the connection drops.
        _hub = new HubConnectionBuilder()
            .WithUrl(Nav.ToAbsoluteUri("/hubs/smart-dine"))
            .WithAutomaticReconnect().Build();

        // Both string arguments of the event are ignored. Any event causes a full refetch, and the
        // re-render is marshalled onto the renderer's dispatcher through InvokeAsync.
        _hub.On<string, string>("ReceiveDineEvent", async (_, __) =>
        {
            await LoadAsync();
            await InvokeAsync(StateHasChanged);
        });
        // Group membership is tied to a connection id on the server, so JoinShop is sent again on
        // each successful automatic reconnect.
        _hub.Reconnected += _ => _hub!.SendAsync("JoinShop", ShopId);
        await _hub.StartAsync();
        // The join is sent after the first start and again after every automatic reconnect, since
        // a reconnect brings a new connection id.
        await _hub.SendAsync("JoinShop", ShopId);
    }

    async Task PlayChimeAsync()
    {
        // Evaluates a one-line script that plays the audio element. The ?. skips the call if the
        // element is absent, and any interop exception, such as the browser blocking autoplay, is
        // discarded.
        try { await JS.InvokeVoidAsync("eval", "document.getElementById('kds-chime')?.play()"); }
        catch { /* TV audio may be muted until the browser allows sound */ }
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is set before any await so that an OnInitializedAsync still in flight sees it
        // at its next check.
        _closed = true;
        _clockTimer?.Dispose();
        // Disposing the connection stops it and its reconnect attempts. _hub stays null if
        // disposal happened before ConnectHubAsync ran.
        if (_hub is not null) await _hub.DisposeAsync();
    }

    /// <summary>
    /// Raw string literal holding the page's CSS. Inside it, the ticker starts off-screen through
    /// padding-left: 100% and slides left by half its own width over 35 s. Widths up to 700px stack
    /// the two columns. When reduced motion is requested, the pulses stop and the ticker text wraps
    /// in place instead of scrolling.
    /// </summary>
    const string BoardStyles = """
        <style>
            /* Customer TV palette — all text pairs checked for WCAG AA against --tv-bg / --tv-surface. */
            :root {
                --tv-bg:        #050E1A;
                --tv-surface:   #0D1B2A;
                --tv-line:      rgba(255,255,255,.08);
                --tv-text:      #E2E8F0;
                --tv-soft:      #CBD5E1;   /* secondary lines on chips, 11.7:1 */
                --tv-muted:     #94A3B8;   /* 7.5:1 (empty text was #475569 at 2.6:1) */
                --tv-accent:    #FF6B00;   /* brand orange, clock only — 6.1:1 on surface */
                --tv-preparing: #F59E0B;
                --tv-ready:     #10B981;
                --tv-late:      #FCA5A5;
            }

            *, *::before, *::after {
                box-sizing: border-box;
                margin: 0;
                padding: 0;
            }

            html, body {
                height: 100%;
                overflow: hidden;
                background: var(--tv-bg);
            }

            .tv-root {
                height: 100vh;
                display: flex;
                flex-direction: column;
                font-family: system-ui, sans-serif;
                color: var(--tv-text);
                background: var(--tv-bg);
            }

            .tv-header {
                display: flex;
                justify-content: space-between;
                align-items: center;
                gap: 16px;
                padding: 18px 40px;
                background: var(--tv-surface);
                border-bottom: 3px solid color-mix(in srgb, var(--tv-accent) 40%, transparent);
                flex-shrink: 0;
            }

            .tv-brand {
                font-size: 2rem;
                font-weight: 900;
                min-width: 0;
                overflow: hidden;
                text-overflow: ellipsis;
                white-space: nowrap;
            }

            .tv-clock {
                font-size: 2rem;
                font-weight: 700;
                font-family: monospace;
                color: var(--tv-accent);
            }

            .tv-columns {
                flex: 1;
                display: flex;
                overflow: hidden;
            }

            .tv-col {
                flex: 1;
                display: flex;
                flex-direction: column;
                padding: 20px 24px;
                overflow: hidden;
                min-width: 0;
            }

            .tv-divider {
                width: 3px;
                background: rgba(255,255,255,.06);
                flex-shrink: 0;
            }

            .tv-col-header {
                display: flex;
                align-items: center;
                gap: 12px;
                margin-bottom: 18px;
                padding-bottom: 14px;
                border-bottom: 2px solid var(--tv-line);
                flex-shrink: 0;
            }

            .preparing-header { border-bottom-color: rgba(245,158,11,.4); }
            .ready-header     { border-bottom-color: rgba(16,185,129,.4); }

            .tv-col-icon {
                font-size: 2rem;
            }

            .tv-col-title {
                font-size: 1.7rem;
                font-weight: 800;
                flex: 1;
            }

            .tv-col-count {
                font-size: 1.4rem;
                font-weight: 900;
                background: rgba(255,255,255,.09);
                border-radius: 12px;
                padding: 4px 14px;
                font-variant-numeric: tabular-nums;
            }

            .ready-count {
                background: rgba(16,185,129,.2);
                color: var(--tv-ready);
            }

            .tv-chips {
                display: flex;
                flex-wrap: wrap;
                gap: 12px;
                align-content: flex-start;
                overflow-y: auto;
                flex: 1;
            }

            .tv-col-empty {
                color: var(--tv-muted);
                font-size: 1.3rem;
                padding: 24px;
                width: 100%;
                text-align: center;
            }

            .tv-chip {
                display: flex;
                flex-direction: column;
                gap: 4px;
                padding: 16px 20px;
                border-radius: 16px;
                min-width: 170px;
                max-width: 100%;
                border: 2px solid transparent;
            }

            .preparing-chip {
                background: rgba(245,158,11,.08);
                border-color: rgba(245,158,11,.25);
            }

            .ready-chip {
                background: rgba(16,185,129,.09);
                border-color: rgba(16,185,129,.32);
                animation: readyPulse 2.2s ease-in-out infinite;
            }

            .chip-urgent {
                border-color: rgba(239,68,68,.8) !important;
                background: rgba(239,68,68,.1) !important;
                animation: urgentPulse 1s ease-in-out infinite !important;
            }

            @keyframes readyPulse {
                0%, 100% { border-color: rgba(16,185,129,.32); }
                50%      { border-color: rgba(16,185,129,.75); }
            }

            @keyframes urgentPulse {
                0%, 100% { border-color: rgba(239,68,68,.45); }
                50%      { border-color: #EF4444; }
            }

            .tv-chip-num {
                font-size: 2.2rem;
                font-weight: 900;
                line-height: 1;
            }

            .ready-num {
                color: var(--tv-ready);
            }

            .tv-chip-name {
                font-size: 1.15rem;
                font-weight: 600;
            }

            .tv-chip-sub {
                font-size: .95rem;
                color: var(--tv-soft);
            }

            .tv-chip-wait {
                font-size: .9rem;
                color: var(--tv-preparing);
                font-weight: 700;
                margin-top: 2px;
            }

            .tv-chip-late {
                font-size: .9rem;
                color: var(--tv-late);
                font-weight: 700;
                margin-top: 2px;
            }

            .tv-ticker-wrap {
                padding: 10px 0;
                background: var(--tv-surface);
                border-top: 2px solid rgba(255,255,255,.06);
                overflow: hidden;
                flex-shrink: 0;
            }

            .tv-ticker {
                white-space: nowrap;
                animation: ticker 35s linear infinite;
                font-size: 1.1rem;
                color: var(--tv-muted);
                padding-left: 100%;
            }

            @keyframes ticker {
                from { transform: translateX(0); }
                to   { transform: translateX(-50%); }
            }

            /* Small screens (a phone or portrait tablet): stack the two columns */
            @media (max-width: 700px) {
                .tv-header { padding: 12px 16px; }
                .tv-brand, .tv-clock { font-size: 1.4rem; }
                .tv-columns { flex-direction: column; overflow-y: auto; }
                .tv-col { overflow: visible; padding: 16px; }
                .tv-divider { width: auto; height: 3px; }
                .tv-col-title { font-size: 1.3rem; }
            }

            @media (prefers-reduced-motion: reduce) {
                .ready-chip, .chip-urgent { animation: none !important; }
                .tv-ticker { animation: none; padding-left: 16px; white-space: normal; }
            }
        </style>
        """;
}
