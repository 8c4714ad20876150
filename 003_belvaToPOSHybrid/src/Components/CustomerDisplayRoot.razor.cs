/*
 * Customer-facing screen that renders the shared cart, the signed-in session's shop and cashier
 * names, and a thank-you panel for the most recent completed sale. It re-renders when CartState
 * changes, when PosUiService reports a completed sale, and every 30 seconds from a timer so the
 * clock stays current. Each of these paths goes through Refresh, which hands StateHasChanged to
 * the renderer's dispatcher because the events and timer may fire on other threads. A sale summary
 * is shown only while the cart is empty, and it is cleared 12 seconds after arrival unless a newer
 * sale has replaced it. Dispose unhooks both events and stops the timer.
 */
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace belvaTo.POS.Hybrid.Components;

/// <summary>
/// The customer-facing display Blazor root.
/// </summary>
public class CustomerDisplayRoot : ComponentBase, IDisposable
{
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] PosUiService Ui { get; set; } = null!;
    [Inject] UserSession Session { get; set; } = null!;
    [Inject] CartState Cart { get; set; } = null!;

    /// <summary>
    /// Set by OnSale and cleared by the delayed continuation. Render shows it only while the cart
    /// is empty.
    /// </summary>
    PosUiService.SaleSummary? _lastSale;
    /// <summary>
    /// Created in OnInitialized and disposed in Dispose. Its only job is to trigger periodic
    /// re-renders.
    /// </summary>
    System.Threading.Timer? _clock;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The height is divided by the zoom factor so the zoomed page still fills the screen
        // exactly. For example, a 1080px-tall viewport at zoom 1.45 gets about 744.8px of height,
        // which renders back to 1080px.
        __builder.AddMarkupContent(0, "<style>\r\n    /* A customer screen is usually a 22\"+ monitor seen from a metre away: scale the whole page up on big displays. */\r\n    @media (min-width: 1500px) { .cust-display { zoom: 1.45; height: calc(100vh / 1.45) !important; } }\r\n    @media (min-width: 2400px) { .cust-display { zoom: 2; height: calc(100vh / 2) !important; } }\r\n</style>\r\n");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "pos-root cust-display");
        __builder.AddAttribute(3, "style", "height:100vh;display:flex;flex-direction:column;background:var(--pos-bg)");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "row between");
        __builder.AddAttribute(6, "style", "padding:20px 28px;border-bottom:1px solid var(--pos-border-soft)");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "row gap-3");
        __builder.AddMarkupContent(9, "<div class=\"pos-logo-disc pos-logo-disc--xl\"><img src=\"img/belvato-mark.jpg\" alt></div>\r\n            ");
        __builder.OpenElement(10, "div");
        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "t-xl fw-700");
        __builder.AddAttribute(13, "style", "letter-spacing:-.01em");
        // The ?? operator falls back only when ShopName is null, so an empty name renders as
        // blank.
        __builder.AddContent(14, Session.ShopName ?? "belvaTo");
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n                ");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "t-md muted");
        // The test uses FullName, but the greeting shows FirstName.
        __builder.AddContent(18, string.IsNullOrEmpty(Session.FullName) ? (object)"Welcome" : "Served by " + Session.FirstName);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\r\n        ");
        __builder.OpenElement(20, "div");
        __builder.AddAttribute(21, "class", "t-md muted tnum");
        // Local time, read again on each render. With the 30-second timer, the minute shown is at
        // most about 30 seconds behind.
        __builder.AddContent(22, System.DateTime.Now.ToString("ddd dd MMM • HH:mm"));
        __builder.CloseElement();
        __builder.CloseElement();
        // Branch order sets precedence. An item added during the 12-second thank-you window
        // switches the view to the cart. If the cart empties again before the window ends, the
        // same summary reappears, because _lastSale has not been cleared.
        if (_lastSale is not null && Cart.IsEmpty)
        {
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "grow col center");
            __builder.AddAttribute(25, "style", "align-items:center;text-align:center;padding:40px");
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "pos-success-check");
            __builder.AddAttribute(28, "style", "width:96px;height:96px");
            __builder.OpenComponent<belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(29);
            __builder.AddComponentParameter(30, "Name", (object)"check");
            __builder.AddComponentParameter(31, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(44));
            __builder.AddComponentParameter(32, "StrokeWidth", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(2.5));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(33, "\r\n            ");
            __builder.AddMarkupContent(34, "<div style=\"font-size:36px;font-weight:800;letter-spacing:-.02em;margin-top:24px\">Thank you!</div>\r\n            ");
            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "class", "t-xl muted mt-2");
            __builder.AddContent(37, "Paid ");
            __builder.AddContent(38, Money.F(_lastSale.Total, 2));
            __builder.AddMarkupContent(39, " • ");
            __builder.AddContent(40, _lastSale.Method);
            __builder.CloseElement();
            // Shown only for positive change, so an exact card or cash payment with zero change
            // shows no change box.
            if (_lastSale.Change > 0)
            {
                __builder.OpenElement(41, "div");
                __builder.AddAttribute(42, "class", "pos-change-box mt-5");
                __builder.AddAttribute(43, "style", "min-width:280px");
                __builder.AddMarkupContent(44, "<div class=\"pos-change-box__label\">Your change</div>");
                __builder.OpenElement(45, "div");
                __builder.AddAttribute(46, "class", "pos-change-box__val");
                __builder.AddContent(47, Money.F(_lastSale.Change, 2));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else if (Cart.IsEmpty)
        {
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "grow col center");
            __builder.AddAttribute(50, "style", "align-items:center;text-align:center;padding:40px");
            __builder.AddMarkupContent(51, "<img src=\"img/belvato-logo.jpg\" alt=\"belvaTo\" style=\"width:320px;mix-blend-mode:multiply;opacity:.9\">\r\n            ");
            __builder.OpenElement(52, "div");
            __builder.AddAttribute(53, "style", "font-size:28px;font-weight:700;letter-spacing:-.02em;margin-top:24px");
            __builder.AddContent(54, "Welcome to ");
            __builder.AddContent(55, Session.ShopName ?? "our shop");
            __builder.CloseElement();
            __builder.AddMarkupContent(56, "\r\n            ");
            __builder.AddMarkupContent(57, "<div class=\"t-xl muted mt-2\">Your items will appear here</div>");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(58, "div");
            __builder.AddAttribute(59, "class", "grow pos-scroll");
            __builder.AddAttribute(60, "style", "padding:20px 28px;display:flex;flex-direction:column;gap:10px");
            // One row per cart line, in the order CartState.Items yields them.
            foreach (var c in Cart.Items)
            {
                __builder.OpenElement(61, "div");
                __builder.AddAttribute(62, "class", "pos-cartitem");
                __builder.AddAttribute(63, "style", "padding:16px 20px");
                __builder.OpenElement(64, "div");
                __builder.AddAttribute(65, "class", "pos-cartitem__icon");
                __builder.AddAttribute(66, "style", "width:48px;height:48px;font-size:18px");
                // Shows the first character of the product name as an avatar. A null or empty name
                // shows "?" instead, which also avoids indexing an empty string.
                __builder.AddContent(67, string.IsNullOrEmpty(c.ProductName) ? (object)"?" : (object)((char?)c.ProductName[0]));
                __builder.CloseElement();
                __builder.AddMarkupContent(68, "\r\n                    ");
                __builder.OpenElement(69, "div");
                __builder.AddAttribute(70, "class", "grow");
                __builder.OpenElement(71, "div");
                __builder.AddAttribute(72, "style", "font-size:20px;font-weight:500");
                __builder.AddContent(73, c.ProductName);
                __builder.CloseElement();
                __builder.OpenElement(74, "div");
                __builder.AddAttribute(75, "class", "t-lg muted tnum");
                __builder.AddContent(76, (object)c.Quantity);
                __builder.AddMarkupContent(77, " × ");
                __builder.AddContent(78, Money.F(c.UnitPrice, 2));
                // The discount suffix appears only for a positive line discount. Otherwise an
                // empty string is rendered.
                __builder.AddContent(79, c.DiscountAmount > 0 ? " • less " + Money.F(c.DiscountAmount, 2) : "");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(80, "\r\n                    ");
                __builder.OpenElement(81, "div");
                __builder.AddAttribute(82, "class", "tnum");
                __builder.AddAttribute(83, "style", "font-size:22px;font-weight:700");
                // The line total comes from the cart item itself, not from quantity times unit
                // price here, so any discount rule is applied by CartState.
                __builder.AddContent(84, Money.F(c.LineTotal, 2));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(85, "\r\n        ");
            __builder.OpenElement(86, "div");
            __builder.AddAttribute(87, "style", "padding:20px 28px;border-top:1px solid var(--pos-border-soft);background:var(--pos-surface)");
            __builder.OpenElement(88, "div");
            __builder.AddAttribute(89, "class", "row between t-lg muted tnum");
            __builder.AddMarkupContent(90, "<span>Subtotal</span>");
            __builder.OpenElement(91, "span");
            __builder.AddContent(92, Money.F(Cart.Subtotal, 2));
            __builder.CloseElement();
            __builder.CloseElement();
            // The tax row appears only when the current locale is tax-registered, and its label
            // comes from the locale's TaxName.
            if (PosLocale.Current.TaxRegistered)
            {
                __builder.OpenElement(93, "div");
                __builder.AddAttribute(94, "class", "row between t-lg muted tnum mt-1");
                __builder.OpenElement(95, "span");
                __builder.AddContent(96, PosLocale.Current.TaxName);
                __builder.CloseElement();
                __builder.OpenElement(97, "span");
                __builder.AddContent(98, Money.F(Cart.TaxAmount, 2));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Shown only for a positive cart-level discount. The amount is prefixed with a minus
            // sign.
            if (Cart.DiscountAmount > 0)
            {
                __builder.OpenElement(99, "div");
                __builder.AddAttribute(100, "class", "row between t-lg c-success tnum mt-1");
                __builder.AddMarkupContent(101, "<span>Discount</span>");
                __builder.OpenElement(102, "span");
                __builder.AddMarkupContent(103, "−");
                __builder.AddContent(104, Money.F(Cart.DiscountAmount, 2));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(105, "div");
            __builder.AddAttribute(106, "class", "row between tnum mt-3");
            __builder.AddAttribute(107, "style", "font-size:40px;font-weight:800;letter-spacing:-.02em;border-top:1px dashed var(--pos-border);padding-top:12px");
            __builder.AddMarkupContent(108, "<span>Total</span>");
            __builder.OpenElement(109, "span");
            // Taken straight from CartState. This view does not add subtotal, tax and discount
            // itself.
            __builder.AddContent(110, Money.F(Cart.Total, 2));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Both subscriptions are removed in Dispose, so the shared services do not keep calling
        // into a torn-down component.
        Cart.OnChange += Refresh;
        Ui.OnSaleCompleted += OnSale;
        // Keep the clock fresh without per-frame renders.
        _clock = new System.Threading.Timer(_ => Refresh(), null, 30_000, 30_000);
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Hides the splash once the first render is done. An interop failure here is ignored, so
        // the display still works.
        if (first) { try { await JS.InvokeVoidAsync("hideSplash"); } catch { } }
    }

    void OnSale(PosUiService.SaleSummary s)
    {
        _lastSale = s;
        Refresh();
        // Compares by reference, so only the newest sale's timer clears the panel. For example,
        // with sale A at 0s and sale B at 5s, A's continuation at 12s finds B and does nothing,
        // and B's continuation at 17s clears it.
        _ = Task.Delay(12000).ContinueWith(_ => { if (_lastSale == s) { _lastSale = null; Refresh(); } });
    }

    /// <summary>
    /// Queues StateHasChanged on the renderer's dispatcher, which makes it callable from event
    /// handlers, the timer and continuations alike.
    /// </summary>
    void Refresh() => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Cart.OnChange -= Refresh;
        Ui.OnSaleCompleted -= OnSale;
        // Uses the null-conditional operator, so Dispose also works if OnInitialized never ran and
        // the timer was never created.
        _clock?.Dispose();
    }
}
