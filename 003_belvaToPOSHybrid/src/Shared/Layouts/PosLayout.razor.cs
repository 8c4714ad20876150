/*
 * Wraps every POS page. When the session is authenticated it renders the full shell (top bar, nav
 * rail, page body, bottom nav and overlay panels); otherwise it renders only the page body and
 * toasts. On initialization it subscribes to change events from the session, app, cart, UI and
 * live-state services and re-renders through Refresh, which also redirects to /login once the
 * session is no longer authenticated. Timers refresh modules and shop settings every 10 minutes
 * and, after the first authenticated render, the order queue every 20 seconds. JS interop binds
 * keyboard shortcuts that call back into OnShortcut, and DisposeAsync removes the handlers, stops
 * both timers and unbinds the shortcuts.
 */
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Extentions;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Services.Realtime;
using belvaTo.Shared.Sync;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Web;
namespace belvaTo.POS.Hybrid.Shared.Layouts;

/// <summary>
/// LayoutComponentBase supplies Body, the routed page rendered inside the shell; IAsyncDisposable
/// lets disposal await the JS unbind call.
/// </summary>
public class PosLayout : LayoutComponentBase, IAsyncDisposable
{
    [Inject]
    private IStockAlerts StockAlerts { get; set; }

    [Inject]
    private ShopLocaleRefresher Settings { get; set; }
    [Inject] private TillModules Mods { get; set; }

    [Inject]
    private PosSignOut SignOut { get; set; }

    [Inject]
    private IPosNotificationCenter Notes { get; set; }

    [Inject] private IJSRuntime JS { get; set; }
    [Inject]
    private PosLiveState Live { get; set; }



    [Inject]
    private PosUiService Ui { get; set; }


    [Inject]
    protected NavigationManager Nav { get; set; } = default!;
    [Inject]
    protected IAuthService Auth { get; set; } = default!;
    [Inject]
    protected CartState Cart { get; set; } = default!;

    [Inject]
    protected AppState AppState { get; set; } = default!;

    [Inject]
    protected UserSession Session { get; set; } = default!;

    /// <summary>
    /// Nav item matching the current URI, passed to the top bar, rail and bottom nav; read with ?.
    /// when building the main element's class.
    /// </summary>
    private PosNav.Item _active;
    /// <summary>
    /// Value of the filter query parameter on the current URI, or null when there is no query or no
    /// filter key.
    /// </summary>
    private string _orderFilter;

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's diff can match elements across renders;
    /// the signed-in branch uses 0–35 and the signed-out branch 36–40, so switching branches
    /// replaces the tree rather than patching it.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Session.IsAuthenticated)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "pos-root pos-app");
            __builder.OpenComponent<PosTopBar>(2);
            __builder.AddComponentParameter(3, "Active", _active);
            __builder.CloseComponent();
            __builder.AddMarkupContent(4, "\r\n        ");
            __builder.OpenComponent<PosReconnectBar>(5);
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\r\n\r\n        ");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "pos-body");
            __builder.OpenComponent<PosNavRail>(9);
            __builder.AddComponentParameter(10, "Active", _active);
            __builder.AddComponentParameter(11, "OrderFilter", _orderFilter);
            __builder.AddComponentParameter(12, "OnLogout", EventCallback.Factory.Create(this, Logout));
            __builder.CloseComponent();
            __builder.AddMarkupContent(13, "\r\n            ");
            __builder.OpenElement(14, "main");
            // Only the SELL item adds pos-main--fixed; for any other item the class is just
            // "pos-main " with a trailing space.
            __builder.AddAttribute(15, "class", "pos-main " + (_active?.Id == "SELL" ? "pos-main--fixed" : ""));
            __builder.AddContent(16, Body);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\r\n\r\n        ");
            __builder.OpenComponent<PosBottomNav>(18);
            __builder.AddComponentParameter(19, "Active", _active);
            __builder.CloseComponent();
            __builder.AddMarkupContent(20, "\r\n\r\n        ");
            __builder.OpenComponent<PosCommandSearch>(21);
            __builder.CloseComponent();
            __builder.AddMarkupContent(22, "\r\n        ");
            __builder.OpenComponent<PosCashDrawerPanel>(23);
            __builder.CloseComponent();
            __builder.AddMarkupContent(24, "\r\n        ");
            __builder.OpenComponent<PosNotificationsPanel>(25);
            __builder.CloseComponent();
            __builder.AddMarkupContent(26, "\r\n        ");
            __builder.OpenComponent<PosMoreSheet>(27);
            __builder.CloseComponent();
            __builder.AddMarkupContent(28, "\r\n        ");
            __builder.OpenComponent<PosManagerPinModal>(29);
            __builder.CloseComponent();
            __builder.AddMarkupContent(30, "\r\n        ");
            __builder.OpenComponent<PosConfirmModal>(31);
            __builder.CloseComponent();
            __builder.AddMarkupContent(32, "\r\n        ");
            __builder.OpenComponent<PosProfileMenu>(33);
            __builder.CloseComponent();
            __builder.AddMarkupContent(34, "\r\n        ");
            __builder.OpenComponent<PosToasts>(35);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "pos-root");
            __builder.AddContent(38, Body);
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\r\n    ");
            __builder.OpenComponent<PosToasts>(40);
            __builder.CloseComponent();
        }
        // Rendered after either branch, so the signing-out overlay appears whether or not the
        // session is still authenticated.
        if (Ui.IsSigningOut)
        {
            __builder.AddMarkupContent(41, "<div class=\"pos-signout\" role=\"status\" aria-live=\"polite\"><div class=\"pos-signout__card\"><span class=\"pos-spinner\"></span> Signing out…</div></div>");
        }
    }

    /// <summary>
    /// The overselling flag is copied from the session here, then again on every Refresh and
    /// catalog change, so the cart never keeps a stale value.
    /// </summary>
    protected override void OnInitialized()
    {
        Session.OnChange += Refresh;
        AppState.OnChange += Refresh;
        Cart.OnChange += Refresh;
        Ui.OnChange += Refresh;
        Live.OnChange += Refresh;
        Notes.Arrived += OnNotificationArrived;
        Cart.StockNotice += OnStockNotice;
        Cart.PriceNotice += OnPriceNotice;
        StockAlerts.Alert += OnStockAlert;
        StockAlerts.Start();
        AppState.CatalogChanged += OnCatalogOrSettings;
        Cart.AllowOverselling = Session.AllowNegativeStock;
        _ = Mods.RefreshAsync();                       // OnInitialized is sync — not awaited
        _ = Settings.RefreshAsync();
        // The callback runs on a thread-pool thread, so it only starts the refreshes and does not
        // touch component state; the first tick is after 10 minutes because both refreshes were
        // started just above.
        _modsTimer = new System.Threading.Timer(_ =>
        {
            using (ClientApp.Background())
            {
                _ = Mods.RefreshAsync();
                _ = Settings.RefreshAsync();
            }
        }, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
        Nav.LocationChanged += OnLocation;
        // Resolves the starting URI so the first render already has the active item and filter,
        // without waiting for a LocationChanged event.
        Resolve(Nav.Uri);
    }

    /// <summary>
    /// The argument is ignored; the target comes from PendingNavigation.Consume(). InvokeAsync
    /// moves the work onto the renderer's context because the event may be raised from elsewhere.
    /// </summary>
    private void OnPushTapped(string tapped)
    {
        _ = InvokeAsync(() =>
        {
            var target = PendingNavigation.Consume();
            if (string.IsNullOrEmpty(target) || !Session.IsAuthenticated)
            {
                return;
            }
            // For example "/admin/users" opens the notifications panel, while "/orders/42"
            // navigates normally.
            if (target.StartsWith("/notifications", StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith("/admin", StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith("/analytics", StringComparison.OrdinalIgnoreCase))
            {
                Ui.IsNotificationsOpen = true;   // open the in-app panel, not a CRUD page
            }
            else
            {
                Nav.NavigateTo(target);
            }
        });
    }

    private DotNetObjectReference<PosLayout> _ref;
    private System.Threading.Timer _ordersTimer;
    /// <summary>
    /// Guards the boot refresh and order timer so they run once, even though OnAfterRenderAsync
    /// runs after every render.
    /// </summary>
    private bool _booted;
    private System.Threading.Timer _modsTimer;
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first)
        {
            // Subscribes first, then calls once with an empty string to act on any target already
            // pending when the layout first renders.
            PendingNavigation.NavigationRequested += OnPushTapped;
            OnPushTapped("");
            // Interop failures are swallowed so a missing JS function cannot stop the first
            // render.
            try { await JS.InvokeVoidAsync("posInterop.setBodyClass", "pos-body-reset", true); } catch { }
            // Kept in a field so JS can call OnShortcut later; it is released in DisposeAsync only
            // after the shortcuts are unbound.
            _ref = DotNetObjectReference.Create(this);
            try { await JS.InvokeVoidAsync("posInterop.bindShortcuts", _ref); } catch { }
        }
        // Checked on every render, so if sign-in happens after the first render, boot runs on the
        // first render after authentication.
        if (Session.IsAuthenticated && !_booted)
        {
            _booted = true;
            _ = Live.RefreshAllAsync();
            // The order queue is the cashier's live feed ("what just came in").
            // Refresh it on a steady 20 s clock while signed in — in the BACKGROUND
            // profile so it yields to the cashier's clicks.
            _ordersTimer = new System.Threading.Timer(_ =>
            {
                using (ClientApp.Background())
                {
                    _ = Live.RefreshOrdersAsync();
                }
            },
            null,
            dueTime: 20000,     // first tick after 20 s (boot already did a full refresh)
            period: 20000); // then every 20 s
        }
    }

    [JSInvokable]
    public void OnShortcut(string key)
    {
        // Keys other than these three are ignored. For "pay", any URI containing "/pos" (for
        // example "/pos/checkout") stays put; anything else goes to "/pos".
        switch (key)
        {
            case "search":
                Ui.IsSearchOpen = true;
                break;
            case "cash":
                Ui.IsCashPanelOpen = true;
                break;
            case "pay":
                if (!Nav.Uri.Contains("/pos")) Nav.NavigateTo("/pos");
                break;
        }
    }

    private void OnLocation(object s, LocationChangedEventArgs e)
    {
        // LocationChanged may fire outside the renderer's context, so the re-render is marshalled
        // through InvokeAsync.
        Resolve(e.Location);
        _ = InvokeAsync(StateHasChanged);
    }

    private void Resolve(string uri)
    {
        _active = PosNav.Resolve(uri);
        // /orders?filter= is resolved here so the rail can highlight the pinned filter.
        Uri uriValue = new Uri(uri);
        string query = uriValue.Query;
        // Reset first so a later URI without a filter clears the old one. For example
        // "…/orders?filter=open" gives "open", while "…/orders?page=2" gives null, because the
        // collection returns null for a missing key.
        _orderFilter = null;
        if (!string.IsNullOrEmpty(query))
        {
            NameValueCollection qs = HttpUtility.ParseQueryString(query);
            _orderFilter = qs["filter"];
        }
    }

    private void OnNotificationArrived(LocalNotification n)
    {
        // Read notifications produce no toast.
        if (n.IsRead)
        {
            return;
        }
        // For a "notice" titled "Stock" with body "Low", the line is "Stock: Low"; other kinds
        // show the body alone.
        string line = n.Kind == "notice" ? $"{n.Title}: {n.Body}" : n.Body;
        if (n.Priority == "urgent")
        {
            Ui.Warn(line);
        }
        else
        {
            Ui.Info(line);
        }
    }

    private void OnStockNotice(string text)
    {
        Ui.Warn(text);
    }

    private void OnCatalogOrSettings()
    {
        // A catalog or shop-settings change may flip AllowNegativeStock — keep
        // the cart's overselling flag in step with the session.
        Cart.AllowOverselling = Session.AllowNegativeStock;
    }

    private void OnPriceNotice(string text)
    {
        _ = InvokeAsync(() => Ui.Info(text));
    }

    private void OnStockAlert(StockAlert a)
    {
        // Urgent alerts show a 6000 ms warning toast, others a 5000 ms default toast tagged
        // "package"; in both cases the catalog is then marked as changed.
        _ = InvokeAsync(() =>
        {
            if (a.Urgent)
            {
                Ui.Toast(a.Text, PosToastKind.Warning, 6000);
            }
            else
            {
                Ui.Toast(a.Text, PosToastKind.Default, 5000, "package");
            }
            AppState.NotifyCatalogChanged();
        });
    }

    /// <summary>
    /// Shared handler for the five OnChange events, marshalled onto the renderer's context.
    /// </summary>
    private void Refresh()
    {
        _ = InvokeAsync(() =>
        {
            Cart.AllowOverselling = Session.AllowNegativeStock;
            // Login, register and QR-scanner pages stay reachable while signed out; any other page
            // sends the user to /login.
            if (!Session.IsAuthenticated && !Nav.Uri.Contains("/login") && !Nav.Uri.Contains("/register") && !Nav.Uri.Contains("/qr-scanner"))
            {
                // The third argument replaces the history entry, so Back does not return to the
                // page that required a session.
                Nav.NavigateTo("/login", false, true);
            }

            StateHasChanged();
        });
    }
    private async Task Logout()
    {
        // With an open drawer or shift, sign-out does not happen here; the user is sent to close
        // the shift instead.
        if (Session.HasActiveDrawer || Session.HasActiveShift)
        {
            // With an open drawer or shift, closing it is the way out.
            Nav.NavigateTo("/shift/close"); return;
        }
        await SignOut.SignOutAsync();
    }

    public async ValueTask DisposeAsync()
    {

        // Handlers are removed first so no event can call back into a disposed component; the
        // unbind runs before _ref is disposed so JS stops using the reference before it is
        // released.
        Session.OnChange -= Refresh;
        AppState.OnChange -= Refresh;
        Cart.OnChange -= Refresh;
        Ui.OnChange -= Refresh;
        Live.OnChange -= Refresh;
        Notes.Arrived -= OnNotificationArrived;
        Cart.StockNotice -= OnStockNotice;
        Cart.PriceNotice -= OnPriceNotice;
        StockAlerts.Alert -= OnStockAlert;
        AppState.CatalogChanged -= OnCatalogOrSettings;
        Nav.LocationChanged -= OnLocation;
        PendingNavigation.NavigationRequested -= OnPushTapped;
        _ordersTimer?.Dispose();
        _modsTimer?.Dispose();
        try { await JS.InvokeVoidAsync("posInterop.unbindShortcuts"); } catch { }
        _ref?.Dispose();
    }
}
