using System.Globalization;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.Offline;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Discount the cart: a percentage or a rand amount spread over the lines, with the usual manager
/// PIN as the proof. Removing a discount sets every line back to zero.
/// </summary>
public class PosDiscountModal : ComponentBase
{
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private CartState Cart { get; set; } = default!;

    [Parameter] public EventCallback OnClose { get; set; }

    private bool _percent = true;
    private decimal _value = 10;
    private string? _error;

    // ── Markup ───────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Size", "sm");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.AddComponentParameter(3, "AriaLabel", "Discount");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder b)
    {
        // Header
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pos-modal__head");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
        b.OpenComponent<PosIcon>(4);
        b.AddComponentParameter(5, "Name", "percent");
        b.AddComponentParameter(6, "Size", 18);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(7, "<div><div class=\"pos-modal__title\">Discount</div>"
            + "<div class=\"pos-modal__sub\">Whole cart • Manager PIN required</div></div>");
        b.OpenElement(8, "button");
        b.AddAttribute(9, "type", "button");
        b.AddAttribute(10, "class", "pos-iconbtn pos-iconbtn--sm pos-modal__close");
        b.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(12, "aria-label", "Close");
        b.OpenComponent<PosIcon>(13);
        b.AddComponentParameter(14, "Name", "x");
        b.AddComponentParameter(15, "Size", 14);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();

        // Percent / rand switch
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "pos-seg pos-seg--grow pos-seg--tap mb-3");
        b.OpenElement(22, "button");
        b.AddAttribute(23, "type", "button");
        b.AddAttribute(24, "class", "pos-seg__btn " + (_percent ? "pos-seg__btn--active" : ""));
        b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _percent = true; }));
        b.AddContent(26, "Percent");
        b.CloseElement();
        b.OpenElement(27, "button");
        b.AddAttribute(28, "type", "button");
        b.AddAttribute(29, "class", "pos-seg__btn " + (!_percent ? "pos-seg__btn--active" : ""));
        b.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _percent = false; }));
        b.AddContent(31, "Rand");
        b.CloseElement();
        b.CloseElement();

        // Value input
        b.OpenElement(40, "div");
        b.AddAttribute(41, "class", "pos-field");
        b.OpenElement(42, "span");
        b.AddAttribute(43, "class", "pos-field__icon fw-700");
        b.AddAttribute(44, "style", "color:var(--pos-text)");
        b.AddContent(45, _percent ? "%" : Money.Symbol);
        b.CloseElement();
        b.OpenElement(46, "input");
        b.AddAttribute(47, "class", "pos-input pos-input--lg tnum");
        b.AddAttribute(48, "type", "number");
        b.AddAttribute(49, "inputmode", "decimal");
        b.AddAttribute(50, "min", "0");
        // Percent steps by whole numbers and rand by half-units. The spinner uses this step, but
        // typed values are not limited to it.
        b.AddAttribute(51, "step", _percent ? "1" : "0.5");
        b.AddAttribute(52, "style", "padding-left:36px;font-weight:700");
        b.AddAttribute(53, "value", BindConverter.FormatValue(_value, CultureInfo.InvariantCulture));
        b.AddAttribute(54, "oninput", EventCallback.Factory.CreateBinder(this,
            (decimal v) => { _value = v; }, _value, CultureInfo.InvariantCulture));
        // This lets the binder own the input's value attribute, so typed text is not reset on
        // re-render. The invariant culture keeps the decimal point as a dot.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        // Quick picks
        b.OpenElement(60, "div");
        b.AddAttribute(61, "class", "grid-4 mt-25");
        var picks = _percent ? new decimal[] { 5, 10, 15, 20 } : new decimal[] { 5, 10, 20, 50 };
        foreach (var pick in picks)
        {
            // Each button closes over its own copy of the pick, so it sets its own value.
            var v = pick;
            b.OpenElement(62, "button");
            b.AddAttribute(63, "type", "button");
            b.AddAttribute(64, "class", "pos-chip pos-chip--soft tnum");
            b.AddAttribute(65, "style", "justify-content:center;height:32px");
            b.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _value = v; }));
            b.AddContent(67, _percent ? $"{v:0}%" : Money.F0(v));
            b.CloseElement();
        }
        b.CloseElement();

        // Totals
        b.OpenElement(70, "div");
        b.AddAttribute(71, "class", "pos-totals mt-4");
        b.OpenElement(72, "div");
        b.AddAttribute(73, "class", "pos-totals__row");
        b.AddMarkupContent(74, "<span>Cart total</span>");
        b.OpenElement(75, "strong");
        b.AddContent(76, Money.F(Cart.Subtotal, 2));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(77, "div");
        b.AddAttribute(78, "class", "pos-totals__row");
        b.AddMarkupContent(79, "<span class=\"c-success\">Discount</span>");
        b.OpenElement(80, "span");
        b.AddAttribute(81, "class", "c-success");
        b.AddMarkupContent(82, "−");
        b.AddContent(83, Money.F(Amount, 2));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(84, "div");
        b.AddAttribute(85, "class", "pos-totals__grand");
        b.AddMarkupContent(86, "<span>New total</span>");
        b.OpenElement(87, "span");
        b.AddContent(88, Money.F(Cart.Subtotal - Amount, 2));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (!string.IsNullOrEmpty(_error))
        {
            b.OpenElement(90, "div");
            b.AddAttribute(91, "class", "pos-alert pos-alert--danger mt-3");
            b.AddContent(92, _error);
            b.CloseElement();
        }

        // Actions
        b.OpenElement(100, "div");
        b.AddAttribute(101, "class", "row gap-2 mt-4");
        // Remove is offered only while the cart already carries a discount.
        if (Cart.DiscountAmount > 0)
        {
            b.OpenElement(102, "button");
            b.AddAttribute(103, "type", "button");
            b.AddAttribute(104, "class", "pos-btn");
            b.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            b.AddContent(106, "Remove");
            b.CloseElement();
        }
        b.OpenElement(107, "button");
        b.AddAttribute(108, "type", "button");
        b.AddAttribute(109, "class", "pos-btn pos-btn--primary pos-btn--lg grow");
        b.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
        // The apply button is disabled when the computed amount is zero, so an empty cart or a
        // zero value cannot ask for approval.
        b.AddAttribute(111, "disabled", Amount <= 0);
        b.OpenComponent<PosIcon>(112);
        b.AddComponentParameter(113, "Name", "shield-check");
        b.AddComponentParameter(114, "Size", 14);
        b.CloseComponent();
        b.AddMarkupContent(115, " Authorise & apply");
        b.CloseElement();
        b.CloseElement();
    }

    // ── Arithmetic ───────────────────────────────────────────────────────────

    private decimal Amount => _percent
        ? Math.Round(Cart.Items.Sum(i => i.UnitPrice * i.Quantity) * Math.Clamp(_value, 0, 100) / 100, 2)
        : Math.Min(Math.Max(0, _value), Cart.Items.Sum(i => i.UnitPrice * i.Quantity));

    /// <summary>
    /// Spread the total discount across the lines pro rata, then assign what is left to the last
    /// line so rounding cannot drift the sum past the amount that was authorised, nor off it when
    /// a line holds a single unit.
    /// </summary>
    private async System.Threading.Tasks.Task Apply()
    {
        _error = null;
        // Same manager, same PIN, even for a discount.
        var auth = await Ui.RequestManagerAuthAsync("Discount",
            $"{(_percent ? $"{_value:0}%" : Money.F(_value))} off {Money.F(Cart.Subtotal)}");
        // A null result means the PIN prompt was dismissed. The cart is left untouched and the
        // modal stays open.
        if (auth is null) return; // cancelled

        var sub = Cart.Items.Sum(i => i.UnitPrice * i.Quantity);
        // With no line value there is nothing to share out, and the pro rata division below would
        // divide by zero. The manager has already approved at this point, yet nothing is applied
        // and the modal stays open.
        if (sub <= 0) return;

        var target = Amount;
        var applied = 0m;
        // The loop works on a snapshot of the lines, so ApplyDiscount changing the cart cannot
        // disturb the enumeration. The lines of most units come first, so the last line, which
        // takes what is left, is the one whose units split it most closely (a single unit exactly).
        var list = Cart.Items.OrderByDescending(i => i.Quantity).ToList();
        for (var idx = 0; idx < list.Count; idx++)
        {
            var item = list[idx];
            // Every line but the last gets its pro rata share rounded to cents, and the last gets
            // whatever the target still lacks. For example, a discount of 10.00 over lines worth
            // 30.00 and 70.00 gives 3.00 to the first line and 10.00 − 3.00 = 7.00 to the last.
            var lineShare = idx == list.Count - 1
                ? target - applied
                : Math.Round(target * (item.UnitPrice * item.Quantity) / sub, 2);
            // The discount is stored per unit, so the line share is split by quantity and cut to
            // cents, never rounded up, so no line takes more than its share. What gets added to
            // applied is that per-unit value times quantity, not the raw share, so the last line
            // absorbs the difference and the total never passes what was authorised.
            var perUnit = Math.Round(lineShare / item.Quantity, 2, MidpointRounding.ToZero);
            applied += perUnit * item.Quantity;
            Cart.ApplyDiscount(item.ProductId, perUnit);
        }
        // The approval is recorded only after every line has its discount, pairing the manager and
        // PIN with the discount now on the cart.
        Cart.DiscountApproval = belvaTo.Shared.Models.DTOs.SaleApproval.From(auth.Manager, auth.EnteredPin);
        Ui.Success("Discount " + Money.F(Cart.DiscountAmount) + " applied • " + auth.Manager.ManagerName);
        await OnClose.InvokeAsync();
    }

    private async System.Threading.Tasks.Task Clear()
    {
        // Removing the discount zeroes every line and drops the recorded approval. No PIN is asked
        // for, and it runs over a snapshot of the lines.
        foreach (var item in Cart.Items.ToList()) Cart.ApplyDiscount(item.ProductId, 0);
        Cart.DiscountApproval = null;
        await OnClose.InvokeAsync();
    }

    private Task Close() => OnClose.InvokeAsync();
}
