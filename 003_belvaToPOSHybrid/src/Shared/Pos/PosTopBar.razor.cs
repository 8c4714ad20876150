/*
 * Renders the till's top header with three parts: the brand with the shop and till line, a centre
 * pill for offline or pending-sync state, and buttons for the cash panel, the customer screen,
 * notifications and the profile menu. Most buttons only flip flags on PosUiService, and the panels
 * that react to those flags sit outside this component. The unread badge and bell styling come
 * from the notification center, whose Changed event is subscribed on initialise and removed on
 * dispose to trigger re-renders. Sync state, the session and the live drawer are only read during
 * render.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Realtime;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

public class PosTopBar : ComponentBase, IDisposable
{
    [Inject] private IPosNotificationCenter Notes { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private PosLiveState Live { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;

    [Parameter] public PosNav.Item Active { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "header");
        b.AddAttribute(1, "class", "pos-topbar");

        // Brand: logo, product name and the shop / till line.
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "pos-topbar__brand");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "pos-logo-disc pos-logo-disc--sm pos-brand-mobile");
        b.OpenElement(6, "img");
        b.AddAttribute(7, "src", TillPlatform.Asset("img/belvato-mark.jpg"));
        b.AddAttribute(8, "alt", "iNdex");
        b.CloseElement();
        b.CloseElement();

        // Two brand text blocks are always rendered; this one carries the shop plus till line, and
        // the one below carries the shop name alone in smaller type.
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "pos-brand-text");
        b.AddAttribute(12, "style", "min-width:0");
        b.AddMarkupContent(13, "<div class=\"pos-topbar__title\">belvaTo</div>");
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "pos-topbar__sub truncate");
        b.AddContent(16, ShopLine);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "pos-brand-text-xs");
        b.AddAttribute(20, "style", "min-width:0");
        b.AddMarkupContent(21, "<div class=\"pos-topbar__title\" style=\"font-size:12px\">belvaTo</div>");
        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "pos-topbar__sub");
        b.AddAttribute(24, "style", "font-size:10px");
        b.AddContent(25, Session.ShopName ?? "");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Centre: offline / syncing state.
        b.OpenElement(27, "div");
        b.AddAttribute(28, "class", "pos-topbar__center");
        // Offline takes priority and shows the pending count even when it is zero; the syncing
        // pill appears only while online with pending work, and an online till with nothing
        // pending leaves the centre empty.
        if (!AppState.IsOnline)
        {
            b.OpenElement(29, "div");
            b.AddAttribute(30, "class", "pos-livepill pos-livepill--offline");
            b.AddMarkupContent(31, "<span class=\"pos-dot pos-dot--sm pos-dot--warning\"></span> Offline • ");
            b.AddContent(32, AppState.PendingSyncCount);
            b.AddContent(33, " pending");
            b.CloseElement();
        }
        else if (AppState.HasPendingSync)
        {
            b.OpenElement(34, "div");
            b.AddAttribute(35, "class", "pos-livepill pos-livepill--syncing");
            b.AddMarkupContent(36, "<span class=\"pos-dot pos-dot--sm pos-dot--info pos-dot--pulse\"></span> Syncing • ");
            b.AddContent(37, AppState.PendingSyncCount);
            b.AddContent(38, " pending");
            b.CloseElement();
        }
        b.CloseElement();

        // Right: cash, customer screen, notifications, profile.
        b.OpenElement(40, "div");
        b.AddAttribute(41, "class", "pos-topbar__right");

        b.OpenElement(42, "button");
        b.AddAttribute(43, "type", "button");
        b.AddAttribute(44, "class", "pos-cashbtn");
        // The cash and notification buttons only ever open their panels; closing is left to
        // whatever renders those panels.
        b.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.IsCashPanelOpen = true));
        b.AddAttribute(46, "title", "Cash drawer: expected cash, cash in / out, safe drop");
        b.OpenElement(47, "span");
        b.AddAttribute(48, "class", "pos-cashbtn__r");
        b.AddContent(49, Money.Symbol);
        b.CloseElement();
        b.AddContent(50, " Cash");
        b.CloseElement();

        // The customer-screen button is left out entirely on platforms where CustomerScreen
        // reports no support.
        if (CustomerScreen.IsSupported)
        {
            b.OpenElement(51, "button");
            b.AddAttribute(52, "type", "button");
            b.AddAttribute(53, "class", "pos-iconbtn");
            b.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCustomerDisplay));
            b.AddAttribute(55, "aria-label", "Customer screen");
            b.AddAttribute(56, "title", "Customer-facing screen (opens on the second monitor)");
            b.OpenComponent<PosIcon>(57);
            b.AddComponentParameter(58, "Name", "monitor");
            b.AddComponentParameter(59, "Size", 18);
            b.CloseComponent();
            b.CloseElement();
        }

        b.OpenElement(60, "button");
        b.AddAttribute(61, "type", "button");
        // The bell gets its live class and badge only when at least one notification is unread.
        b.AddAttribute(62, "class", "pos-iconbtn pos-bell " + (Notes.UnreadCount > 0 ? "pos-bell--live" : ""));
        b.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.IsNotificationsOpen = true));
        b.AddAttribute(64, "aria-label", "Notifications");
        b.AddAttribute(65, "title", "Updates from your manager");
        b.OpenComponent<PosIcon>(66);
        b.AddComponentParameter(67, "Name", "bell");
        b.AddComponentParameter(68, "Size", 18);
        b.CloseComponent();
        if (Notes.UnreadCount > 0)
        {
            b.OpenElement(69, "span");
            b.AddAttribute(70, "class", "pos-badge pos-bell__badge");
            // Counts above 99 are capped in the badge, so 150 unread shows as "99+" and 42 shows
            // as "42".
            b.AddContent(71, Notes.UnreadCount > 99 ? "99+" : Notes.UnreadCount.ToString());
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(73, "button");
        b.AddAttribute(74, "type", "button");
        b.AddAttribute(75, "class", "pos-avatar");
        b.AddAttribute(76, "title", Session.FullName + " • " + Session.Role);
        // Unlike the other buttons, the avatar toggles its panel, and aria-expanded mirrors the
        // same flag so assistive tech sees the open state.
        b.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.IsProfileOpen = !Ui.IsProfileOpen));
        b.AddAttribute(78, "aria-label", "Your profile and sign out");
        b.AddAttribute(79, "aria-haspopup", "dialog");
        b.AddAttribute(80, "aria-expanded", Ui.IsProfileOpen ? "true" : "false");
        b.AddContent(81, Initials);
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// A false return from Open makes the click warn and stop; otherwise the success text depends
    /// on whether a second display is detected.
    /// </summary>
    private void OpenCustomerDisplay()
    {
        if (!CustomerScreen.Open()) { Ui.Warn("The customer display is available on Windows tills."); return; }
        Ui.Success(CustomerScreen.HasSecondDisplay() ? "Customer screen is on the second monitor" : "Customer screen opened — drag it to the customer's monitor");
    }

    /// <summary>
    /// Falls back to "Shop" when the session has no shop name, and adds the till name only when a
    /// live drawer exists and TillPoints returns a non-empty name for its register number.
    /// </summary>
    private string ShopLine
    {
        get
        {
            var shop = Session.ShopName ?? "Shop";
            var till = Live.Drawer is { } drawer ? TillPoints.Name(drawer.RegisterNumber) : null;
            return string.IsNullOrEmpty(till) ? shop : $"{shop} • {till}";
        }
    }

    private string Initials
    {
        get
        {
            if (string.IsNullOrEmpty(Session.FullName)) return "?";
            // Uses only the first character after trimming, upper-cased, so " alice" becomes "A".
            return Session.FullName.Trim()[0].ToString().ToUpperInvariant();
        }
    }

    protected override void OnInitialized() => Notes.Changed += OnNotes;
    /// <summary>
    /// Notification changes can arrive from outside the renderer, hence InvokeAsync before
    /// StateHasChanged.
    /// </summary>
    private void OnNotes() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribing here stops the notification center from keeping a disposed top bar alive and
    /// calling into it.
    /// </summary>
    public void Dispose() => Notes.Changed -= OnNotes;
}
