/*
 * Renders the POS navigation rail directly into a Blazor render tree. It shows a logo, one button
 * per PosNav.Rail entry that the till modules allow, WhatsApp and SmartDine shortcuts when online
 * orders are on, and a footer with More, Settings and sign-out. Which button is active comes from
 * the Active and OrderFilter parameters. Badges read counts from CartState and PosLiveState at
 * render time. The component re-renders when AppState or TillModules raise their change events,
 * which are subscribed in OnInitialized and removed in Dispose. A click navigates, opens the More
 * hub through PosUiService, or invokes the OnLogout callback.
 */
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Realtime;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The left navigation rail used by the POS. Secondary views live under the More hub
/// instead of competing with the selling surface for the main nav.
/// </summary>
public class PosNavRail : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    /// <summary>
    /// Cart and Live are only read while rendering and are not subscribed to here, so their badges
    /// change whenever this component renders for any reason.
    /// </summary>
    [Inject] private CartState Cart { get; set; } = default!;
    [Inject] private PosLiveState Live { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private TillModules Mods { get; set; } = default!;

    /// <summary>The item for the current page (shown as active).</summary>
    [Parameter] public PosNav.Item? Active { get; set; }

    /// <summary>For ORDERS, the current <c>?filter=</c> value, so the sub-view can show as active.</summary>
    [Parameter] public string? OrderFilter { get; set; }

    /// <summary>Sign out / end shift.</summary>
    [Parameter] public EventCallback OnLogout { get; set; }

    /// <summary>
    /// Shared by the rail entries and the fixed shortcuts; every click target except More and
    /// sign-out goes through this one call.
    /// </summary>
    private void Go(string href) => Navigation.NavigateTo(href);

    /// <summary>Orders and laundry only appear when their till module is switched on.</summary>
    private bool IsShown(PosNav.Item i) =>
        (i.Id != "ORDERS" || Mods.OnlineOrders) && (i.Id != "LAUNDRY" || Mods.Laundry);

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match elements between renders. The
    /// loop body uses the same numbers for every rail item, and the diff tells them apart by
    /// position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The nav element wraps the logo, the item list and the footer, and is closed by the very
        // last call in this method.
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "pos-rail");
        builder.AddAttribute(2, "aria-label", "Main navigation");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pos-rail__logo");
        builder.OpenElement(5, "img");
        builder.AddAttribute(6, "src", TillPlatform.Asset("img/belvato-mark.jpg"));
        builder.AddAttribute(7, "alt", "Brightline");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "pos-rail__items");
        // Entries keep PosNav.Rail order. Any entry IsShown rejects is skipped outright, so with
        // online orders off no ORDERS button exists at all.
        foreach (var item in PosNav.Rail.Where(IsShown))
        {
            // ORDERS counts as active only on its unfiltered view. Active ORDERS with OrderFilter
            // null, empty or "all" lights this button. With "whatsapp", this button stays plain
            // and the WhatsApp shortcut below lights instead.
            var isActive = Active?.Id == item.Id
                && (item.Id != "ORDERS" || string.IsNullOrEmpty(OrderFilter) || OrderFilter == "all");

            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "pos-rail__btn " + (isActive ? "pos-rail__btn--active" : ""));
            builder.AddAttribute(13, "title", item.Title);
            builder.AddAttribute(14, "aria-label", item.Title);
            // A null value makes Blazor leave the aria-current attribute off, so only the active
            // button carries it.
            builder.AddAttribute(15, "aria-current", isActive ? "page" : null);
            // foreach gives each iteration its own item variable, so each button's lambda
            // navigates to its own Href.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(item.Href)));
            builder.OpenComponent<PosIcon>(17);
            builder.AddComponentParameter(18, "Name", item.Icon);
            builder.AddComponentParameter(19, "Size", 20);
            builder.CloseComponent();
            // The cart badge appears on SELL only; a count of zero hides it rather than showing 0.
            if (item.Id == "SELL" && Cart.ItemCount > 0)
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "pos-badge");
                builder.AddContent(22, Cart.ItemCount);
                builder.CloseElement();
            }
            if (item.Id == "ORDERS" && Live.NewOrders > 0)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "pos-badge pos-badge--lg");
                builder.AddContent(25, Live.NewOrders);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Uses the same module flag that hides ORDERS, so the shortcuts and the Orders entry
        // appear and disappear together. They are still inside the items div.
        if (Mods.OnlineOrders)
        {
            builder.AddMarkupContent(26, "<div class=\"pos-rail__sep\"></div>");

            // Lit only on the ORDERS page with the filter exactly "whatsapp", which is the value
            // this button navigates with.
            var waActive = Active?.Id == "ORDERS" && OrderFilter == "whatsapp";
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "class", "pos-rail__btn pos-rail__btn--wa " + (waActive ? "pos-rail__btn--active" : ""));
            builder.AddAttribute(30, "title", "WhatsApp — cart sessions & orders");
            builder.AddAttribute(31, "aria-label", "WhatsApp orders");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go("/orders?filter=whatsapp")));
            builder.OpenComponent<PosIcon>(33);
            builder.AddComponentParameter(34, "Name", "message-circle");
            builder.AddComponentParameter(35, "Size", 20);
            builder.CloseComponent();
            if (Live.WhatsAppNew > 0)
            {
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "pos-badge pos-badge--success pos-badge--lg");
                builder.AddAttribute(38, "style", "font-size:9px");
                builder.AddContent(39, Live.WhatsAppNew);
                builder.CloseElement();
            }
            // The online dot depends only on AppState.IsOnline, not on whether there are new
            // WhatsApp orders.
            if (AppState.IsOnline)
            {
                builder.AddMarkupContent(40, "<span class=\"pos-rail__online\"></span>");
            }
            builder.CloseElement();

            var dineActive = Active?.Id == "ORDERS" && OrderFilter == "smartdine";
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "pos-rail__btn pos-rail__btn--uber " + (dineActive ? "pos-rail__btn--active" : ""));
            builder.AddAttribute(44, "title", "SmartDine — table & QR orders");
            builder.AddAttribute(45, "aria-label", "SmartDine orders");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go("/orders?filter=smartdine")));
            builder.OpenComponent<PosIcon>(47);
            builder.AddComponentParameter(48, "Name", "utensils");
            builder.AddComponentParameter(49, "Size", 20);
            builder.CloseComponent();
            // Counted on each render rather than read from a stored counter. For example,
            // Live.Orders holding four orders, two of them new SmartDine ones, gives a badge of 2.
            var smartDineNew = Live.Orders.Count(o => o.Source == "SmartDine" && o.IsNew);
            if (smartDineNew > 0)
            {
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "pos-badge pos-badge--white pos-badge--lg");
                builder.AddAttribute(52, "style", "font-size:9px");
                builder.AddContent(53, smartDineNew);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Closes the items div, after the shortcuts so they sit in the same column as the rail
        // entries.
        builder.CloseElement();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "pos-rail__foot");

        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "type", "button");
        // Highlighted while the More hub is open. This button only ever sets the flag to true.
        builder.AddAttribute(58, "class", "pos-rail__btn pos-rail__btn--sm " + (Ui.IsMoreOpen ? "pos-rail__btn--active" : ""));
        builder.AddAttribute(59, "title", "More — customers, tabs, receipts, sync, settings, end shift");
        builder.AddAttribute(60, "aria-label", "More");
        builder.AddAttribute(61, "aria-haspopup", "dialog");
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Ui.IsMoreOpen = true; }));
        builder.OpenComponent<PosIcon>(63);
        builder.AddComponentParameter(64, "Name", "layout-grid");
        builder.AddComponentParameter(65, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "type", "button");
        builder.AddAttribute(68, "class", "pos-rail__btn pos-rail__btn--sm");
        builder.AddAttribute(69, "title", "Settings");
        builder.AddAttribute(70, "aria-label", "Settings");
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go("/settings")));
        builder.OpenComponent<PosIcon>(72);
        builder.AddComponentParameter(73, "Name", "settings");
        builder.AddComponentParameter(74, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "type", "button");
        builder.AddAttribute(77, "class", "pos-rail__btn pos-rail__btn--sm pos-rail__btn--logout");
        builder.AddAttribute(78, "title", "End shift / sign out");
        builder.AddAttribute(79, "aria-label", "Sign out");
        // OnLogout is passed straight through. An unbound EventCallback does nothing when invoked,
        // so the button is inert without a handler.
        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLogout));
        builder.OpenComponent<PosIcon>(81);
        builder.AddComponentParameter(82, "Name", "log-out");
        builder.AddComponentParameter(83, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();

        // Closes the footer, then the nav root.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each subscription here must have a matching removal in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        AppState.OnChange += Refresh;
        Mods.Changed += Refresh;
    }

    /// <summary>
    /// The events may fire outside the renderer's context, so StateHasChanged is dispatched through
    /// InvokeAsync. The returned task is discarded.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops AppState and TillModules from holding references to a removed component
    /// and calling into it.
    /// </summary>
    public void Dispose()
    {
        AppState.OnChange -= Refresh;
        Mods.Changed -= Refresh;
    }
}
