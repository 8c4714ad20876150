/*
 * Renders a full-screen, kitchen-facing board of one shop's active orders, built by hand with a
 * RenderTreeBuilder instead of Razor markup. OnInitializedAsync first loads the orders, then opens
 * a SignalR connection that joins the shop, then starts a 30-second clock timer and a 60-second
 * polling timer. Every hub message, service event or poll replaces the whole order list rather
 * than patching it. Each card's action button posts the next status through the injected service
 * and then reloads. DisposeAsync sets a closed flag that stops an unfinished initialisation, then
 * releases the timers, the service event handlers and the hub connection.
 */
#pragma warning disable CA1861
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using belvaTo.Shared.Infrastructure.Http;

namespace belvaTo.Admin.Shared.Features.SmartDine.Pages;

/// <summary>
/// The page is served without requiring an authenticated user, and the ShopId route segment alone
/// picks the shop. With EmptyLayout, the header and style block built below are the only page
/// chrome.
/// </summary>
[AllowAnonymous]
[Layout(typeof(Shared.Layouts.EmptyLayout))]
[Route("/smart-dine/kitchen/{ShopId}")]
public class KitchenDisplayPage : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Bound from the route. An empty value sends the user home in OnInitializedAsync before any
    /// subscription, connection or timer is created.
    /// </summary>
    [Parameter]
    public string ShopId
    {
        get;
        set;
    } = "";

    [Inject]
    private NavigationManager Nav
    {
        get;
        set;
    } = default!;

    [Inject]
    private ISmartDineService SmartDine
    {
        get;
        set;
    } = default!;

    /// <summary>
    /// Replaced as a whole by LoadOrdersAsync and never edited in place. The header counts and the
    /// cards are recomputed from it on each render.
    /// </summary>
    private List<SmartDineOrderDto> _orders = new();
    /// <summary>
    /// Local time as HH:mm. It is set at construction and refreshed by the clock timer, so a minute
    /// change can appear up to 30 seconds late.
    /// </summary>
    private string _clock = DateTime.Now.ToString("HH:mm");
    /// <summary>
    /// Set only by DisposeAsync. OnInitializedAsync checks it after each await, so a page torn down
    /// mid-load does not go on to create a hub or timers that nothing would dispose.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Created in ConnectHubAsync. It stays null when ShopId was empty or the page closed during
    /// the first load.
    /// </summary>
    private HubConnection? _hub;
    /// <summary>
    /// These are System.Threading.Timer instances, whose callbacks run on the thread pool; that is
    /// why both callbacks go through InvokeAsync before touching component state.
    /// </summary>
    private Timer? _clockTimer, _refreshTimer;
    /// <summary>
    /// Starts false, so the reconnect banner shows until the first JoinShop call succeeds.
    /// </summary>
    private bool _hubConnected;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match frames between
    /// renders. The header uses 10–57, the body containers 60–63, the cards 70 and up, and the
    /// style block 300. Loop iterations reuse the same numbers, which the renderer accepts.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Kitchen display — Larkspur Smart Dine")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "kds-root");
        RenderHeader(builder);

        // Shown whenever the hub is not joined: before the first join, while reconnecting, after
        // Closed, or when the start failed.
        if (!_hubConnected)
        {
            builder.AddMarkupContent(60, "<div class=\"kds-banner-reconnect\" role=\"status\">Reconnecting to the live feed… orders still refresh every minute.</div>");
        }

        if (!_orders.Any())
        {
            builder.AddMarkupContent(61,
                                     "<div class=\"kds-empty\" role=\"status\">"
                                     + "<div class=\"kds-empty-icon\" aria-hidden=\"true\">👨\u200D🍳</div>"
                                     + "<div class=\"kds-empty-text\">All clear — no active orders</div>"
                                     + "<div class=\"kds-empty-sub\">New QR and tab orders appear here straight away</div>"
                                     + "</div>");
        }
        else
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "kds-grid");
            foreach (SmartDineOrderDto order in _orders)
            {
                RenderOrderCard(builder, order);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        // The style block is emitted after the root div on every render. Its :root and html/body
        // rules apply to the whole document while this page is shown.
        builder.AddMarkupContent(300, KitchenStyles);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "kds-header");
        builder.AddMarkupContent(12, "<div class=\"kds-logo\"><span aria-hidden=\"true\">👨\u200D🍳</span> <span>Kitchen display</span></div>");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "kds-stat-row");
        // Each stat consumes six sequence numbers (start to start+5), so the starts 15, 25, 35 and
        // 45 never overlap. Accepted and Preparing are counted together as Cooking. Any other
        // status value is not counted in any stat.
        RenderStat(builder, 15, "kds-pending", _orders.Count(o => o.Status == "Pending"), "New");
        RenderStat(builder, 25, "kds-cooking", _orders.Count(o => o.Status is "Accepted" or "Preparing"), "Cooking");
        RenderStat(builder, 35, "kds-oven", _orders.Count(o => o.Status == "InOven"), "In oven");
        RenderStat(builder, 45, "kds-ready", _orders.Count(o => o.Status == "Ready"), "Ready");
        builder.CloseElement();

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "kds-clock");
        builder.AddContent(57, _clock);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The label is written as raw markup without encoding, so callers pass only fixed strings. The
    /// count goes through AddContent.
    /// </summary>
    private static void RenderStat(RenderTreeBuilder builder, int sequence, string numberClass, int count, string label)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "kds-stat");
        builder.OpenElement(sequence + 2, "span");
        builder.AddAttribute(sequence + 3, "class", "kds-stat-num " + numberClass);
        builder.AddContent(sequence + 4, count);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 5, $"<span class=\"kds-stat-label\">{label}</span>");
        builder.CloseElement();
    }

    private void RenderOrderCard(RenderTreeBuilder builder, SmartDineOrderDto order)
    {
        builder.OpenElement(70, "div");
        // The status class sets the card's left border colour in KitchenStyles, and kds-overdue
        // adds the flashing border. IsOverdue comes from the DTO and is not computed here.
        builder.AddAttribute(71, "class", $"kds-card {StatusClass(order)} {(order.IsOverdue ? "kds-overdue" : "")}");

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "kds-card-header");
        builder.OpenElement(74, "span");
        builder.AddAttribute(75, "class", "kds-order-num");
        builder.AddContent(76, "#" + order.OrderNumber);
        builder.CloseElement();
        builder.OpenElement(77, "span");
        // AgeClass turns ElapsedMinutes into a badge colour, while the number itself is shown
        // unchanged.
        builder.AddAttribute(78, "class", "kds-age-badge " + AgeClass(order));
        builder.AddContent(79, $"{order.ElapsedMinutes} min");
        builder.CloseElement();
        builder.OpenElement(80, "span");
        builder.AddAttribute(81, "class", "kds-source");
        // A null TableNumber is treated as a takeaway order.
        builder.AddContent(82, order.TableNumber != null ? "Table " + order.TableNumber : "Takeaway");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "kds-state-row");
        builder.OpenElement(85, "span");
        // The -tag suffix pairs with the tag colour rules; for example, InOven gives
        // kds-status-inoven-tag.
        builder.AddAttribute(86, "class", $"kds-state {StatusClass(order)}-tag");
        builder.AddContent(87, StatusLabel(order.Status));
        builder.CloseElement();
        // This tag follows the DTO's overdue flag and is independent of the due countdown computed
        // further down.
        if (order.IsOverdue)
        {
            builder.AddMarkupContent(88, "<span class=\"kds-state kds-state-overdue\">Overdue</span>");
        }
        builder.CloseElement();

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "kds-customer");
        // The customer name and the note below go through AddContent, so their text is
        // HTML-encoded.
        builder.AddContent(91, order.CustomerName);
        builder.CloseElement();

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "kds-items");
        // Item rows use sequence numbers 100–115, which sit inside the card's 70–131 range and are
        // repeated for each item.
        foreach (SmartDineItemDto item in order.Items)
        {
            RenderItem(builder, item);
        }
        builder.CloseElement();

        if (!string.IsNullOrEmpty(order.SpecialInstructions))
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "kds-special");
            builder.AddMarkupContent(122, "<strong>Note:</strong> ");
            builder.AddContent(123, order.SpecialInstructions);
            builder.CloseElement();
        }

        if (order.PromisedReadyAt.HasValue)
        {
            // The cast truncates toward zero. With 4.9 minutes left it gives 4 (warn, "Due in 4
            // min"); 1.5 gives 1 (urgent); 0.9 gives 0, which shows "Overdue" before the promised
            // time has passed; -3.2 gives -3 (urgent, "Overdue"). The subtraction uses UtcNow, so
            // PromisedReadyAt is read as UTC. The value is recomputed only on render, which the
            // clock timer forces every 30 seconds.
            int minsLeft = (int)(order.PromisedReadyAt.Value - DateTime.UtcNow).TotalMinutes;
            // Below 2 minutes is urgent and also flashes. 2 to 4 minutes is warn, and 5 or more is
            // ok.
            string dueClass = minsLeft < 2 ? "kds-due-urgent" : (minsLeft < 5 ? "kds-due-warn" : "kds-due-ok");
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "kds-due " + dueClass);
            builder.AddContent(126, minsLeft <= 0 ? "Overdue" : $"Due in {minsLeft} min");
            builder.CloseElement();
        }

        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "kds-actions");
        RenderActions(builder, order);
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderItem(RenderTreeBuilder builder, SmartDineItemDto item)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "kds-item-row");
        builder.OpenElement(102, "span");
        builder.AddAttribute(103, "class", "kds-qty");
        builder.AddContent(104, $"{item.Quantity}×");
        builder.CloseElement();

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "kds-item-detail");
        builder.OpenElement(107, "span");
        builder.AddAttribute(108, "class", "kds-item-name");
        builder.AddContent(109, item.ProductName);
        builder.CloseElement();
        // Only a Size other than "Regular" gets a tag; for example, "Large" shows one and
        // "Regular" shows nothing.
        if (item.Size != "Regular")
        {
            builder.OpenElement(110, "span");
            builder.AddAttribute(111, "class", "kds-size-tag");
            builder.AddContent(112, item.Size);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(item.Customisation))
        {
            builder.OpenElement(113, "span");
            builder.AddAttribute(114, "class", "kds-custom");
            builder.AddContent(115, item.Customisation);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each status maps to the one button that moves it a step forward: Pending→Accepted,
    /// Accepted→Preparing, Preparing→InOven, InOven→Ready, Ready→Collected. Any other status leaves
    /// the actions row empty. The starting sequence numbers 140, 155, 160, 165 and 170 each leave
    /// room for the four numbers a button uses.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder, SmartDineOrderDto order)
    {
        switch (order.Status)
        {
            case "Pending":
                // Pending is the only status with a cancel option. That button is built inline
                // because it shows an icon with an aria-label instead of text.
                RenderActionButton(builder, 140, "kds-btn-accept", "Accept", () => UpdateStatus(order, "Accepted"));
                builder.OpenElement(145, "button");
                builder.AddAttribute(146, "class", "kds-btn kds-btn-cancel");
                builder.AddAttribute(147, "aria-label", "Cancel order");
                builder.AddAttribute(148, "title", "Cancel order");
                // The lambda captures the order from this render, so a click acts on that order's
                // Id even if the list has been reloaded since.
                builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelOrder(order)));
                builder.AddMarkupContent(150, "<span aria-hidden=\"true\">✕</span>");
                builder.CloseElement();
                break;
            case "Accepted":
                RenderActionButton(builder, 155, "kds-btn-cooking", "Start cooking", () => UpdateStatus(order, "Preparing"));
                break;
            case "Preparing":
                RenderActionButton(builder, 160, "kds-btn-oven", "Send to oven", () => UpdateStatus(order, "InOven"));
                break;
            case "InOven":
                RenderActionButton(builder, 165, "kds-btn-ready", "Mark ready", () => UpdateStatus(order, "Ready"));
                break;
            case "Ready":
                RenderActionButton(builder, 170, "kds-btn-collected", "Collected", () => UpdateStatus(order, "Collected"));
                break;
        }
    }

    /// <summary>
    /// Because the EventCallback is created with this component as receiver, the component
    /// re-renders once onClick's task completes. That is why UpdateStatus and CancelOrder do not
    /// call StateHasChanged.
    /// </summary>
    private void RenderActionButton(RenderTreeBuilder builder, int sequence, string buttonClass, string label, Func<Task> onClick)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "class", "kds-btn " + buttonClass);
        builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(sequence + 3, label);
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Returning here skips subscriptions, the hub and the timers; DisposeAsync copes with all
        // of them being absent.
        if (string.IsNullOrEmpty(ShopId))
        {
            Nav.NavigateTo("/");
            return;
        }

        // Both events are hooked before the first load, so an order placed during that load still
        // triggers a reload. DisposeAsync removes both handlers.
        SmartDine.OnOrderPlaced += OnOrderEvent;
        SmartDine.OnOrderStatusChanged += OnOrderEvent;
        await LoadOrdersAsync();
        // DisposeAsync may have run while the load was awaited; stopping here keeps a hub and
        // timers from being created for a page that is gone.
        if (_closed)
        {
            return;
        }
        await ConnectHubAsync();
        if (_closed)
        {
            return;
        }
        // First fires after 30 seconds and then every 30 seconds. The re-render also refreshes the
        // due countdowns and age styling, but no data is reloaded.
        _clockTimer = new Timer(_ =>
                                    InvokeAsync(() =>
                                                {
                                                    _clock = DateTime.Now.ToString("HH:mm");
                                                    StateHasChanged();
                                                }),
                                null,
                                TimeSpan.FromSeconds(30),
                                TimeSpan.FromSeconds(30));

        // A polling fallback every 60 seconds, matching the banner's promise. It runs whether or
        // not the hub is connected. The ClientApp.Background() scope is held for the load and
        // released when the lambda ends.
        _refreshTimer = new Timer(_ =>
                                  {
                                      _ = InvokeAsync(async () =>
                                                      {
                                                          using IDisposable backgroundRequest = ClientApp.Background();
                                                          await LoadOrdersAsync();
                                                          StateHasChanged();
                                                      });
                                  },
                                  null,
                                  TimeSpan.FromSeconds(60),
                                  TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Every reload path goes through here and swaps in the service's result for this shop; no
    /// incremental changes are merged.
    /// </summary>
    private async Task LoadOrdersAsync() => _orders = await SmartDine.GetActiveOrdersAsync(ShopId);

    private async Task ConnectHubAsync()
    {
        // The hub path is resolved against the app's base URI. WithAutomaticReconnect retries
        // after a dropped connection; once its default attempts are exhausted, Closed fires and
        // only the 60-second poll keeps the list current.
        _hub = new HubConnectionBuilder().WithUrl(Nav.ToAbsoluteUri("/hubs/smart-dine")).WithAutomaticReconnect().Build();

        // A reconnect yields a new connection that is no longer in the shop's group, so JoinShop
        // is sent again before the banner is cleared.
        _hub.Reconnected += async _ =>
                            {
                                await _hub!.SendAsync("JoinShop", ShopId);
                                _hubConnected = true;
                                await InvokeAsync(StateHasChanged);
                            };
        _hub.Reconnecting += _ =>
                             {
                                 _hubConnected = false;
                                 return InvokeAsync(StateHasChanged);
                             };
        _hub.Closed += _ =>
                       {
                           _hubConnected = false;
                           return InvokeAsync(StateHasChanged);
                       };
        // Both string arguments are ignored and the list is reloaded in full. Hub callbacks run
        // outside the renderer's context, so the render is routed through InvokeAsync.
        _hub.On<string, string>("ReceiveDineEvent", async (_, __) =>
                                                    {
                                                        await LoadOrdersAsync();
                                                        await InvokeAsync(StateHasChanged);
                                                    });

        // If the start or the join throws, the page carries on with the banner showing and polling
        // running. Automatic reconnect only covers connections that started, so no further hub
        // attempt is made here.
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
    /// The order argument is ignored; any placed or changed order triggers a full reload. The work
    /// is queued on the component's dispatcher and not awaited.
    /// </summary>
    private void OnOrderEvent(SmartDineOrderDto order)
    {
        _ = InvokeAsync(async () =>
                        {
                            await LoadOrdersAsync();
                            StateHasChanged();
                        });
    }

    private async Task UpdateStatus(SmartDineOrderDto order, string newStatus)
    {
        // Posts the new status and then refreshes, so the card moves to its next button only once
        // the service has returned the updated list.
        await SmartDine.UpdateStatusAsync(order.Id, newStatus);
        await LoadOrdersAsync();
    }

    private async Task CancelOrder(SmartDineOrderDto order)
    {
        // Passes a fixed reason along with the Cancelled status. Once reloaded, the order appears
        // in the list only if the service still returns it.
        await SmartDine.UpdateStatusAsync(order.Id, "Cancelled", "Cancelled by kitchen");
        await LoadOrdersAsync();
    }

    /// <summary>
    /// Lower-cases the status to build the CSS class; for example, InOven gives kds-status-inoven,
    /// matching the rules in KitchenStyles.
    /// </summary>
    private static string StatusClass(SmartDineOrderDto o) => "kds-status-" + o.Status.ToLower();

    /// <summary>
    /// Accepted and Ready fall through and are shown as their raw status text.
    /// </summary>
    private static string StatusLabel(string s) => s switch
                                                   {
                                                       "Pending"   => "New",
                                                       "Preparing" => "Cooking",
                                                       "InOven"    => "In oven",
                                                       _           => s
                                                   };

    /// <summary>
    /// Ages 0–9 minutes are ok, 10–19 warn (for example, 15), and 20 or more late.
    /// </summary>
    private static string AgeClass(SmartDineOrderDto o)
    {
        if (o.ElapsedMinutes < 10)
        {
            return "age-ok";
        }

        return o.ElapsedMinutes < 20 ? "age-warn" : "age-late";
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is set first so an initialisation still awaiting stops before creating
        // anything. Removing handlers that were never added, as on the empty-ShopId path, has no
        // effect.
        _closed = true;
        _clockTimer?.Dispose();
        _refreshTimer?.Dispose();
        SmartDine.OnOrderPlaced -= OnOrderEvent;
        SmartDine.OnOrderStatusChanged -= OnOrderEvent;
        if (_hub is not null)
        {
            await _hub.DisposeAsync();
        }
    }

    /// <summary>
    /// A raw string literal holding the page's entire stylesheet. Its custom properties define the
    /// palette that the class names generated above refer to. The reduced-motion media query turns
    /// off both flashing animations and leaves a steady red border.
    /// </summary>
    private const string KitchenStyles = """
<style>
    /* Kitchen display palette — dark, high-visibility. All text pairs checked for WCAG AA on --kds-surface. */
    :root {
        --kds-bg:        #050E1A;
        --kds-surface:   #0D1B2A;
        --kds-raised:    rgba(255,255,255,.07);
        --kds-line:      rgba(255,255,255,.08);
        --kds-text:      #E2E8F0;   /* 14.1:1 */
        --kds-muted:     #94A3B8;   /* 6.8:1 */
        --kds-ink:       #0A1929;   /* dark text on bright buttons */
        --kds-accent:    #FF6B00;   /* Larkspur orange, 6.1:1 as text */
        --kds-new:       #F59E0B;   /* 8.1:1 */
        --kds-accepted:  #60A5FA;   /* 6.8:1 */
        --kds-cooking:   #FF6B00;
        --kds-oven:      #F87171;   /* 6.3:1 (was #EF4444) */
        --kds-ready:     #10B981;   /* 6.9:1 */
        --kds-note:      #FCD34D;
        --kds-alert-text:#FCA5A5;
    }

    *, *::before, *::after {
        box-sizing: border-box;
        margin: 0;
        padding: 0;
    }

    html, body {
        height: 100%;
        overflow: hidden;
        background: var(--kds-bg);
    }

    .kds-root {
        height: 100vh;
        display: flex;
        flex-direction: column;
        font-family: system-ui, sans-serif;
        color: var(--kds-text);
        background: var(--kds-bg);
    }

    /* Header */
    .kds-header {
        display: flex;
        align-items: center;
        justify-content: space-between;
        flex-wrap: wrap;
        padding: 10px 20px;
        background: var(--kds-surface);
        border-bottom: 2px solid color-mix(in srgb, var(--kds-accent) 40%, transparent);
        flex-shrink: 0;
        gap: 12px 16px;
    }

    .kds-logo {
        font-size: 1.1rem;
        font-weight: 900;
        white-space: nowrap;
    }

    .kds-clock {
        font-size: 1.5rem;
        font-weight: 700;
        font-family: monospace;
        color: var(--kds-accent);
        white-space: nowrap;
    }

    .kds-stat-row {
        display: flex;
        flex-wrap: wrap;
        gap: 12px;
    }

    .kds-stat {
        display: flex;
        flex-direction: column;
        align-items: center;
        background: rgba(255,255,255,.05);
        border-radius: 10px;
        padding: 6px 14px;
        min-width: 64px;
    }

    .kds-stat-num {
        font-size: 1.6rem;
        font-weight: 900;
        line-height: 1;
        font-variant-numeric: tabular-nums;
    }

    .kds-stat-label {
        font-size: .75rem;
        font-weight: 600;
        color: var(--kds-muted);
    }

    .kds-pending { color: var(--kds-new); }
    .kds-cooking { color: var(--kds-cooking); }
    .kds-oven    { color: var(--kds-oven); }
    .kds-ready   { color: var(--kds-ready); }

    .kds-banner-reconnect {
        background: rgba(239,68,68,.15);
        border-bottom: 1px solid rgba(239,68,68,.3);
        text-align: center;
        padding: 6px;
        font-size: .9rem;
        color: var(--kds-alert-text);
        flex-shrink: 0;
    }

    /* Empty */
    .kds-empty {
        flex: 1;
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        gap: 10px;
        text-align: center;
        padding: 24px;
    }

    .kds-empty-icon {
        font-size: 5rem;
    }

    .kds-empty-text {
        font-size: 1.6rem;
        font-weight: 700;
    }

    .kds-empty-sub {
        color: var(--kds-muted);
    }

    /* Grid */
    .kds-grid {
        flex: 1;
        display: grid;
        grid-template-columns: repeat(auto-fill, minmax(min(290px, 100%), 1fr));
        gap: 12px;
        padding: 12px;
        overflow-y: auto;
        align-content: start;
    }

    /* Cards */
    .kds-card {
        background: var(--kds-surface);
        border-radius: 14px;
        padding: 14px;
        display: flex;
        flex-direction: column;
        gap: 8px;
        border: 2px solid var(--kds-line);
        transition: border-color .3s;
    }

    .kds-status-pending   { border-left: 4px solid var(--kds-new); }
    .kds-status-accepted  { border-left: 4px solid var(--kds-accepted); }
    .kds-status-preparing { border-left: 4px solid var(--kds-cooking); }
    .kds-status-inoven    { border-left: 4px solid var(--kds-oven); }
    .kds-status-ready     { border-left: 4px solid var(--kds-ready); }

    /* Status word on each ticket */
    .kds-state-row { display: flex; gap: 6px; flex-wrap: wrap; }
    .kds-state {
        font-size: .78rem;
        font-weight: 800;
        text-transform: uppercase;
        letter-spacing: .04em;
        padding: 2px 8px;
        border-radius: 6px;
        background: var(--kds-raised);
        color: var(--kds-text);
    }
    .kds-status-pending-tag   { color: var(--kds-new); }
    .kds-status-accepted-tag  { color: var(--kds-accepted); }
    .kds-status-preparing-tag { color: var(--kds-cooking); }
    .kds-status-inoven-tag    { color: var(--kds-oven); }
    .kds-status-ready-tag     { color: var(--kds-ready); }
    .kds-state-overdue        { color: var(--kds-alert-text); background: rgba(239,68,68,.2); }

    .kds-overdue {
        animation: overdueFlash 1.4s ease-in-out infinite;
    }

    @keyframes overdueFlash {
        0%, 100% {
            border-color: rgba(239,68,68,.35);
        }

        50% {
            border-color: #EF4444;
        }
    }

    .kds-card-header {
        display: flex;
        align-items: center;
        gap: 8px;
    }

    .kds-order-num {
        font-size: 1.6rem;
        font-weight: 900;
        flex: 1;
    }

    .kds-age-badge {
        font-size: .8rem;
        font-weight: 700;
        padding: 3px 9px;
        border-radius: 99px;
    }

    .age-ok   { background: rgba(16,185,129,.2);  color: var(--kds-ready); }
    .age-warn { background: rgba(245,158,11,.2);  color: var(--kds-new); }
    .age-late { background: rgba(239,68,68,.2);   color: var(--kds-oven); }   /* 5.2:1 (was #EF4444 3.8:1) */

    .kds-source {
        font-size: .8rem;
        background: var(--kds-raised);
        border-radius: 8px;
        padding: 3px 8px;
        white-space: nowrap;
    }

    .kds-customer {
        font-size: 1.05rem;
        font-weight: 700;
    }

    .kds-items {
        display: flex;
        flex-direction: column;
        gap: 5px;
    }

    .kds-item-row {
        display: flex;
        align-items: flex-start;
        gap: 8px;
    }

    .kds-qty {
        font-size: 1.1rem;
        font-weight: 900;
        color: var(--kds-accent);
        min-width: 28px;
    }

    .kds-item-detail {
        display: flex;
        flex-direction: column;
        gap: 2px;
        min-width: 0;
    }

    .kds-item-name {
        font-weight: 600;
        font-size: .95rem;
    }

    .kds-size-tag {
        font-size: .75rem;
        font-weight: 700;
        background: rgba(255,107,0,.18);
        color: #FF8A3D;   /* 5.9:1 on the tint (orange on orange tint was 4.85) */
        border-radius: 4px;
        padding: 1px 6px;
        display: inline-block;
        align-self: flex-start;
    }

    .kds-custom {
        font-size: .82rem;
        color: var(--kds-muted);
        font-style: italic;
    }

    .kds-special {
        background: rgba(245,158,11,.12);
        border: 1px solid rgba(245,158,11,.3);
        border-radius: 8px;
        padding: 7px 10px;
        font-size: .85rem;
        color: var(--kds-note);
    }

    .kds-due {
        text-align: center;
        font-size: .8rem;
        font-weight: 700;
        padding: 4px 8px;
        border-radius: 7px;
    }

    .kds-due-ok     { background: rgba(16,185,129,.12); color: var(--kds-ready); }
    .kds-due-warn   { background: rgba(245,158,11,.15); color: var(--kds-new); }
    .kds-due-urgent { background: rgba(239,68,68,.18);  color: var(--kds-oven); animation: overdueFlash 1s ease-in-out infinite; }

    /* Action buttons — dark ink on bright fills (white on these fails AA) */
    .kds-actions {
        display: flex;
        gap: 7px;
        margin-top: 2px;
    }

    .kds-btn {
        flex: 1;
        min-height: 48px;
        padding: 11px 6px;
        border-radius: 10px;
        border: none;
        font-weight: 800;
        font-size: .95rem;
        cursor: pointer;
        color: var(--kds-ink);
        transition: transform .1s;
    }

        .kds-btn:active {
            transform: scale(.96);
        }

        .kds-btn:focus-visible {
            outline: 3px solid var(--kds-text);
            outline-offset: 2px;
        }

    .kds-btn-accept  { background: #3B82F6; }   /* ink 4.8:1 (white was 3.7) */
    .kds-btn-cooking { background: var(--kds-accent); } /* ink 6.2:1 (white was 2.9) */
    .kds-btn-oven    { background: #F87171; }   /* ink 6.3:1 (white on #EF4444 was 3.8) */
    .kds-btn-ready   { background: var(--kds-ready); } /* ink 7.0:1 (white was 2.5) */

    .kds-btn-cancel {
        background: rgba(239,68,68,.25);
        color: var(--kds-alert-text);
        flex: 0 0 48px;
    }

    .kds-btn-collected {
        background: rgba(255,255,255,.08);
        color: var(--kds-muted);
    }

    @media (prefers-reduced-motion: reduce) {
        .kds-overdue, .kds-due-urgent { animation: none; border-color: #EF4444; }
    }
</style>
""";
}
