/*
 * Renders the bottom navigation bar: buttons for a set of nav items chosen by which till modules
 * are on, followed by a More button that opens a panel through PosUiService. The current page is
 * matched to an item by Id, and the cart item count and new-order count appear as badges on the
 * SELL and ORDERS items. It re-renders when AppState or TillModules raise their change events,
 * subscribing in OnInitialized and unsubscribing in Dispose.
 */
#pragma warning disable CS1591
namespace belvaTo.POS.Hybrid.Shared.Pos
{
    using belvaTo.Shared.Infrastructure.State;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using System;
    using System.Linq;

    public class PosBottomNav : ComponentBase, IDisposable
    {
        /// <summary>
        /// Highlights the item with the same Id; when it isn't among Items, the More button is
        /// highlighted instead.
        /// </summary>
        [Parameter]
        public PosNav.Item Active { get; set; }

        [Inject]
        private AppState AppState { get; set; }

        [Inject]
        private TillModules Mods { get; set; }

        [Inject]
        private PosUiService Ui { get; set; }

        [Inject]
        private CartState Cart { get; set; }

        [Inject]
        private PosLiveState Live { get; set; }

        [Inject]
        private NavigationManager Nav { get; set; }

        /// <summary>
        /// Laundry takes priority over online orders: laundry gives Sell, Laundry, Transactions,
        /// Money; online orders gives PosNav.Bottom; otherwise Sell, Manage, Transactions, Money. A
        /// fresh array is built on each access.
        /// </summary>
        private PosNav.Item[] Items
        {
            get
            {
                if (Mods.Laundry)
                {
                    return new[] { PosNav.Sell, PosNav.Laundry, PosNav.Transactions, PosNav.Money };
                }
                if (Mods.OnlineOrders)
                {
                    return PosNav.Bottom;
                }
                return new[] { PosNav.Sell, PosNav.Manage, PosNav.Transactions, PosNav.Money };
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "nav");
            builder.AddAttribute(1, "class", "pos-bottomnav");
            builder.AddAttribute(2, "aria-label", "Navigation");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "pos-bottomnav__inner no-scrollbar");
            foreach (PosNav.Item item in Items)
            {
                // A null Active leaves every item unhighlighted.
                bool isActive = Active?.Id == item.Id;
                // Every loop pass reuses sequence numbers 5–25 and no key is set, so buttons are
                // diffed by position.
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "type", "button");
                builder.AddAttribute(7, "class", "pos-bottomnav__btn " + (isActive ? "pos-bottomnav__btn--active" : ""));
                // foreach gives each pass its own item variable, so every button navigates to its
                // own Href.
                builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(item.Href, false, false)));
                builder.AddAttribute(9, "aria-label", item.Label);
                // A null value makes Blazor omit aria-current on inactive buttons.
                builder.AddAttribute(10, "aria-current", isActive ? "page" : null);
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "pos-bottomnav__icon");
                builder.OpenComponent<PosIcon>(13);
                builder.AddComponentParameter(14, "Name", item.Icon);
                builder.AddComponentParameter(15, "Size", 14);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(16, "\n                ");
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "pos-bottomnav__label");
                builder.AddContent(19, item.Short);
                builder.CloseElement();
                // Badges appear only for positive counts; this component doesn't subscribe to Cart
                // or Live, so counts refresh when it re-renders for another reason.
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
                    builder.AddAttribute(24, "class", "pos-badge");
                    builder.AddContent(25, Live.NewOrders);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // Example: with the laundry module on and Active set to Manage, Manage isn't in Items,
            // so More shows as active.
            bool moreActive = Ui.IsMoreOpen || (Active != null && !Items.Contains(Active));
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "type", "button");
            builder.AddAttribute(28, "class", "pos-bottomnav__btn " + (moreActive ? "pos-bottomnav__btn--active" : ""));
            // Only opens the panel; nothing here sets IsMoreOpen back to false.
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.IsMoreOpen = true));
            builder.AddAttribute(30, "aria-label", "More");
            builder.AddAttribute(31, "aria-haspopup", "dialog");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "pos-bottomnav__icon");
            builder.OpenComponent<PosIcon>(34);
            builder.AddComponentParameter(35, "Name", "layout-grid");
            builder.AddComponentParameter(36, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n            ");
            builder.AddMarkupContent(38, "<span class=\"pos-bottomnav__label\">More</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            AppState.OnChange += Refresh;
            Mods.Changed += Refresh;
        }

        private void Refresh()
        {
            // Routed through InvokeAsync so events raised off the renderer's context can still
            // trigger a render.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Removes the same handlers added in OnInitialized; otherwise the services would keep the
        /// disposed component referenced and keep calling Refresh on it.
        /// </summary>
        public void Dispose()
        {
            AppState.OnChange -= Refresh;
            Mods.Changed -= Refresh;
        }
    }
}
