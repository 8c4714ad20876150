/*
 * Shows the checkout screen that takes payment for the current cart and records the sale. Line
 * items, totals, discount and approval data come from the shared cart state. Shop, user, shift,
 * drawer and cashier data come from the user session. The cashier picks one of four payment
 * methods; for cash, they build a tendered amount with a keypad or quick-amount chips. Confirming
 * builds a single-payment transaction request, passes it to the transaction service's local-first
 * path, then switches the page to a completion view with the transaction number and change, and
 * clears the cart. The UI is built by hand in BuildRenderTree, which picks the payment form or the
 * completion view from the _complete flag.
 */
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.POS.Hybrid.Features;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.POS.Hybrid.Features.Payment.Pages
{
    /// <summary>
    /// Routable component at /payment that builds its render tree in code rather than from Razor
    /// markup.
    /// </summary>
    [Route("/payment")]
    public class PaymentPage : ComponentBase
    {
        [Inject] private ISnackbar Snackbar { get; set; } = null!;

        [Inject] private NavigationManager Nav { get; set; } = null!;
        /// <summary>
        /// Supplies the shop, user, shift, drawer and cashier-name values copied into the
        /// transaction request; an empty ShopId makes ProcessPayment return without doing anything.
        /// </summary>
        [Inject] private UserSession Session { get; set; } = null!;


        /// <summary>
        /// Only ProcessLocalFirstAsync is called on this service, once per confirmed payment.
        /// </summary>
        [Inject] private belvaTo.Shared.Services.Interfaces.ITransactionService TxService { get; set; } = null!;
        /// <summary>
        /// Shared cart state that the page reads for lines, totals, discount, tax, customer and
        /// approvals, and that ProcessPayment clears after a sale.
        /// </summary>
        [Inject] private CartState Cart { get; set; } = null!;

        /// <summary>
        /// Key is compared with _selectedMethod and sent as the PaymentMethod string, and Label is
        /// the text shown on each tile; tile icons come from a switch on Key in BuildRenderTree,
        /// not from the third field.
        /// </summary>
        private readonly List<PaymentMethodOption> _paymentMethods =
        [
            new("Cash", "Cash", "💵"),
            new("Card", "Card", "💳"),
            new("QR", "QR/Snap", "📲"),
            new("MoMo", "MoMo", "📱")
        ];

        /// <summary>
        /// Each amount becomes a chip that replaces the cash entry with that amount in N2 text, so
        /// tapping 50 sets the entry to "50.00" rather than adding to it.
        /// </summary>
        private readonly decimal[] _quickAmounts = [10, 20, 50, 100, 200, 500];

        /// <summary>
        /// Listed in display order for the keypad; the backspace symbol is rendered as an icon
        /// button and handled by NumPress as a delete.
        /// </summary>
        private static readonly string[] KeypadKeys = ["1", "2", "3", "4", "5", "6", "7", "8", "9", ".", "0", "⌫"];

        // ── State ──
        private string _selectedMethod = "Cash";
        /// <summary>
        /// Raw text typed by the cashier, kept as a string so partial input such as "12." survives
        /// between key presses; it is parsed only when CashTendered is read.
        /// </summary>
        private string _cashEntry = "";
        /// <summary>
        /// Whether the collapsible order-summary line list is expanded.
        /// </summary>
        private bool _summaryOpen = false;
        /// <summary>
        /// Once true, BuildRenderTree renders the completion view and skips the empty-cart
        /// redirect.
        /// </summary>
        private bool _complete = false;
        /// <summary>
        /// Transaction number shown on the completion view, set once by ProcessPayment.
        /// </summary>
        private string? _completedTxNumber;
        /// <summary>
        /// Change captured at payment time, because the cart total is no longer available for the
        /// completion view after the cart is cleared.
        /// </summary>
        private decimal _change = 0;

        /// <summary>
        /// Text that does not parse counts as zero, so "" or "." gives 0 and "12." gives 12; this
        /// keeps CanCharge false and hides the change box while the entry is incomplete.
        /// </summary>
        private decimal CashTendered =>
            decimal.TryParse(_cashEntry, out var v) ? v : 0;

        /// <summary>
        /// Prefills the cash entry with the exact cart total, so cash starts as payable with zero
        /// change and the confirm button is enabled.
        /// </summary>
        protected override void OnInitialized()
        {
            _cashEntry = Cart.Total.ToString("N2");
        }

        /// <summary>
        /// Card, QR and the mobile-money option can always be charged; cash needs the tendered
        /// amount to cover the total. For example, total 47.50 with entry "40" gives false, and
        /// "50" gives true.
        /// </summary>
        private bool CanCharge => _selectedMethod != "Cash" || CashTendered >= Cart.Total;

        /// <summary>
        /// Switching to Cash resets the entry to the exact total and drops any typed digits;
        /// switching to another method leaves the text as it is.
        /// </summary>
        private void SelectMethod(string method)
        {
            _selectedMethod = method;
            if (method == "Cash")
                _cashEntry = Cart.Total.ToString("N2");
        }

        /// <summary>
        /// Backspace drops the last character and does nothing on empty text. A second decimal
        /// point is ignored, so "12.5" stays "12.5" after ".". Any other key is appended as typed,
        /// so "12.5" followed by "0" becomes "12.50".
        /// </summary>
        private void NumPress(string key)
        {
            if (key == "⌫") { if (_cashEntry.Length > 0) _cashEntry = _cashEntry[..^1]; return; }
            if (key == "." && _cashEntry.Contains('.')) return;
            _cashEntry += key;
        }

        /// <summary>
        /// Flips the summary between shown and hidden; the next render shows or hides the line list
        /// and swaps the Hide/Show label and chevron.
        /// </summary>
        private void ToggleSummary() => _summaryOpen = !_summaryOpen;

        /// <summary>
        /// Runs on confirm. It sends one payment covering the whole sale, then switches the page
        /// into its completion state and clears the cart.
        /// </summary>
        private void ProcessPayment()
        {
            if (string.IsNullOrEmpty(Session.ShopId))
                return;

            // Exactly one payment is recorded. Cash records the amount handed over, not the total,
            // and other methods record the cart total. For example, a total of 47.50 paid with 50
            // cash gives Amount 50.
            var payments = new List<PaymentRequest>
            {
                new(
                    PaymentMethod: _selectedMethod,
                    Amount: _selectedMethod == "Cash" ? CashTendered : Cart.Total,
                    Reference: null,
                    Notes: null)
            };

            // A null UserId is sent as an empty string. Each cart line is mapped field by field,
            // in the positional order of TransactionItemRequest, and the cart-level discount,
            // approvals, paper-sale data and quote id are passed through unchanged.
            var request = new ProcessTransactionRequest(
                ShopId: Session.ShopId,
                UserId: Session.UserId ?? "",
                ShiftId: Session.ActiveShiftId,
                DrawerSessionId: Session.ActiveDrawerId,
                Items: Cart.Items.Select(i => new TransactionItemRequest(
                    i.ProductId, i.Quantity, i.UnitPrice, i.DiscountAmount,
                    i.ProductName, i.SKU, i.OriginalPrice, i.PriceApproval, i.TaxCategory,
                    i.SpecialName, i.NormalPrice)).ToList(),
                Payments: payments,
                CustomerId: Cart.CustomerId,
                DiscountAmount: Cart.DiscountAmount,
                CashierName: Session.FullName,
                DiscountApproval: Cart.DiscountApproval,
                PaperSaleDate: Cart.PaperSaleDate,
                PaperSaleApproval: Cart.PaperSaleApproval,
                QuoteId: Cart.QuoteId);

            // Local-first capture: saved on-device and shown as complete at once; the
            // buffering service forwards it to the server.
            var result = TxService.ProcessLocalFirstAsync(request).GetAwaiter().GetResult();
            // The result may carry no transaction, which the null-conditional below handles with a
            // fallback number.
            var transaction = result.Transaction;

            // Computed before Cart.Clear because it reads Cart.Total. For example, 50 tendered
            // against 47.50 gives 2.50, and any non-cash method gives 0.
            _change = _selectedMethod == "Cash" ? CashTendered - Cart.Total : 0;
            // Without a transaction number, a placeholder is built from "OFF-" and the local time,
            // so a sale at 14:05:09 shows OFF-140509.
            _completedTxNumber = transaction?.TransactionNumber ?? $"OFF-{DateTime.Now:HHmmss}";
            // Set before the cart is cleared, so the next render sees _complete and shows the
            // success view instead of hitting the empty-cart redirect.
            _complete = true;
            Cart.Clear();
        }

        /// <summary>
        /// Returns to the sell screen to start the next sale.
        /// </summary>
        private void NewSale() => Nav.NavigateTo("/pos");

        /// <summary>
        /// Sequence numbers are fixed literals per source position, as Blazor's diffing expects, so
        /// elements rendered in a loop reuse the same numbers on every iteration.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The page title is emitted first on every render, including the render that redirects
            // away.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Payment — belvaTo")));
            builder.CloseComponent();

            // With an empty cart and no finished sale there is nothing to pay, so the page
            // navigates to /pos and renders only the title. After a sale the cart is empty too,
            // but _complete keeps the success view.
            if (Cart.IsEmpty && !_complete)
            {
                Nav.NavigateTo("/pos");
                return;
            }

            // Payment form: header with total, collapsible order summary, method tiles, cash or
            // non-cash panel, and a fixed action bar.
            if (!_complete)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "pos-fill");
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "pay-scroll");
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "pay-wrap");

                // ── Header ──
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "row between gap-3");
                builder.AddMarkupContent(11, "<h2 class=\"pos-h2\">Take payment</h2>\n");
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "pos-pill pos-pill--bold tnum");
                // Grand total shown in the header pill next to the heading.
                builder.AddContent(14, Money.F(Cart.Total, 2));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(15, "\n");

                // ── Order summary ──
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "pos-card pos-card--white");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "class", "pay-toggle");
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSummary));
                // aria-expanded mirrors _summaryOpen so assistive technology reports the toggle
                // state.
                builder.AddAttribute(22, "aria-expanded", _summaryOpen ? "true" : "false");
                builder.OpenElement(23, "span");
                builder.AddMarkupContent(24, "<span class=\"t-base fw-600\">Order summary</span>\n");
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "t-sm muted");
                builder.AddMarkupContent(27, " • ");
                // Line count with a simple plural: 1 gives "1 line" and 3 gives "3 lines"; it
                // counts cart lines, not item quantities.
                builder.AddContent(28, Cart.Items.Count);
                builder.AddContent(29, " line");
                builder.AddContent(30, Cart.Items.Count == 1 ? "" : "s");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n");
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "row gap-2 t-sm muted");
                builder.AddContent(34, _summaryOpen ? "Hide" : "Show");
                builder.AddMarkupContent(35, "\n");
                builder.OpenComponent<PosIcon>(36);
                builder.AddComponentParameter(37, "Name", _summaryOpen ? "chevron-up" : "chevron-down");
                builder.AddComponentParameter(38, "Size", 16);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                // Per-line details are rendered only while the summary is expanded.
                if (_summaryOpen)
                {
                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "class", "pay-lines");
                    foreach (var item in Cart.Items)
                    {
                        builder.OpenElement(41, "div");
                        builder.AddAttribute(42, "class", "pay-line");
                        builder.OpenElement(43, "div");
                        builder.AddAttribute(44, "style", "min-width:0");
                        builder.OpenElement(45, "div");
                        builder.AddAttribute(46, "class", "t-base");
                        builder.AddContent(47, item.ProductName);
                        builder.CloseElement();
                        builder.AddMarkupContent(48, "\n");
                        builder.OpenElement(49, "div");
                        builder.AddAttribute(50, "class", "t-sm muted tnum");
                        // Each line shows quantity × unit price, with the line total on the right
                        // taken from the item's LineTotal.
                        builder.AddContent(51, item.Quantity);
                        builder.AddMarkupContent(52, " × ");
                        builder.AddContent(53, Money.F(item.UnitPrice, 2));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(54, "\n");
                        builder.OpenElement(55, "span");
                        builder.AddAttribute(56, "class", "fw-600 tnum shrink-0");
                        builder.AddContent(57, Money.F(item.LineTotal, 2));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "pos-totals mt-3");
                // The discount row appears only when the cart-level discount is positive, and is
                // shown with a leading minus sign.
                if (Cart.DiscountAmount > 0)
                {
                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "pos-totals__row");
                    builder.AddMarkupContent(62, "<span>Discount</span>");
                    builder.OpenElement(63, "span");
                    builder.AddAttribute(64, "class", "c-success");
                    builder.AddMarkupContent(65, "−");
                    builder.AddContent(66, Money.F(Cart.DiscountAmount, 2));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // The tax row appears only when the current locale is tax-registered, labelled
                // with the locale's tax name.
                if (PosLocale.Current.TaxRegistered)
                {
                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "pos-totals__row");
                    builder.OpenElement(69, "span");
                    builder.AddContent(70, PosLocale.Current.TaxName);
                    builder.CloseElement();
                    builder.OpenElement(71, "strong");
                    builder.AddContent(72, Money.F(Cart.TaxAmount, 2));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // The grand-total row is always shown and uses the same Cart.Total that CanCharge
                // and the change calculation use.
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "pos-totals__grand");
                builder.AddMarkupContent(75, "<span>Total due</span>");
                builder.OpenElement(76, "span");
                builder.AddContent(77, Money.F(Cart.Total, 2));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n");

                // ── Payment method ──
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "pos-card pos-card--white");
                builder.AddMarkupContent(81, "<div class=\"eyebrow mb-3\">Payment method</div>\n");
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "pay-methods");
                builder.AddAttribute(84, "role", "group");
                builder.AddAttribute(85, "aria-label", "Payment method");
                foreach (var method in _paymentMethods)
                {
                    // The tile whose key matches the current method gets the active class and
                    // aria-pressed="true".
                    var isSelected = _selectedMethod == method.Key;
                    builder.OpenElement(86, "button");
                    builder.AddAttribute(87, "type", "button");
                    builder.AddAttribute(88, "class", "pos-paytile " + (isSelected ? "pos-paytile--active" : ""));
                    builder.AddAttribute(89, "aria-pressed", isSelected ? "true" : "false");
                    // The foreach variable is a new variable on each iteration, so each tile's
                    // lambda selects its own method key.
                    builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectMethod(method.Key)));
                    builder.OpenComponent<PosIcon>(91);
                    // Any key other than the three named ones falls through to the smartphone
                    // icon.
                    var iconName = method.Key switch
                    {
                        "Cash" => "banknote",
                        "Card" => "credit-card",
                        "QR" => "qr-code",
                        _ => "smartphone"
                    };
                    builder.AddComponentParameter(92, "Name", iconName);
                    builder.AddComponentParameter(93, "Size", 20);
                    builder.CloseComponent();
                    builder.AddMarkupContent(94, "\n");
                    builder.OpenElement(95, "span");
                    builder.AddContent(96, method.Label);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // ── Cash entry ──
                if (_selectedMethod == "Cash")
                {
                    // Cash panel: shows the tendered amount, the change box, the keypad and the
                    // quick-amount chips; it is rendered only while Cash is selected.
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "class", "pos-card pos-card--white");
                    builder.OpenElement(99, "div");
                    builder.AddAttribute(100, "class", "pay-cash");
                    // aria-live="polite" lets screen readers announce the tendered amount as
                    // keypad presses change it.
                    builder.AddAttribute(101, "aria-live", "polite");
                    builder.AddMarkupContent(102, "<span class=\"eyebrow\">Cash tendered</span>\n");
                    builder.OpenElement(103, "span");
                    builder.AddAttribute(104, "class", "pay-cash__val");
                    // Empty entry shows "0.00". The raw text, not a reformatted number, is
                    // displayed, with the currency symbol before or after it depending on the
                    // locale.
                    var cashText = _cashEntry.Length > 0 ? _cashEntry : "0.00";
                    builder.AddContent(105, PosLocale.Current.SymbolAfter
                        ? cashText + " " + Money.Symbol
                        : Money.Symbol + cashText);
                    builder.CloseElement();
                    builder.CloseElement();

                    // Change is previewed only when the tendered amount covers the total; at the
                    // prefilled exact total it reads 0.00.
                    if (CashTendered >= Cart.Total)
                    {
                        builder.OpenElement(106, "div");
                        builder.AddAttribute(107, "class", "pos-change-box pay-change mt-3");
                        builder.AddMarkupContent(108, "<span class=\"pos-change-box__label\">Change</span>\n");
                        builder.OpenElement(109, "span");
                        builder.AddAttribute(110, "class", "pos-change-box__val");
                        builder.AddContent(111, Money.F(CashTendered - Cart.Total, 2));
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.OpenElement(112, "div");
                    builder.AddAttribute(113, "class", "pos-keypad mt-3");
                    foreach (var key in KeypadKeys)
                    {
                        // Backspace gets an icon and accessible labels instead of a text glyph,
                        // but it goes through the same NumPress handler.
                        if (key == "⌫")
                        {
                            builder.OpenElement(114, "button");
                            builder.AddAttribute(115, "type", "button");
                            builder.AddAttribute(116, "class", "pos-key pos-key--lg pos-key--soft");
                            builder.AddAttribute(117, "aria-label", "Backspace");
                            builder.AddAttribute(118, "title", "Backspace");
                            builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NumPress(key)));
                            builder.OpenComponent<PosIcon>(120);
                            builder.AddComponentParameter(121, "Name", "delete");
                            builder.AddComponentParameter(122, "Size", 20);
                            builder.CloseComponent();
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(123, "button");
                            builder.AddAttribute(124, "type", "button");
                            builder.AddAttribute(125, "class", "pos-key pos-key--lg");
                            // key is captured per iteration, so each button appends its own
                            // character.
                            builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NumPress(key)));
                            builder.AddContent(127, key);
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(128, "\n");

                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "pay-quick mt-3");
                    builder.AddAttribute(131, "role", "group");
                    builder.AddAttribute(132, "aria-label", "Quick amounts");
                    foreach (var amt in _quickAmounts)
                    {
                        // A chip is active only when the entry text equals its N2 form exactly.
                        // For example, chip 20 is active for "20.00" but not for "20" typed on the
                        // keypad.
                        var amtText = amt.ToString("N2");
                        var isActive = _cashEntry == amtText;
                        builder.OpenElement(133, "button");
                        builder.AddAttribute(134, "type", "button");
                        builder.AddAttribute(135, "class", "pos-chip " + (isActive ? "pos-chip--active" : ""));
                        builder.AddAttribute(136, "aria-pressed", isActive ? "true" : "false");
                        builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cashEntry = amt.ToString("N2")));
                        // The chip label uses Money.F0 while the value written to the entry uses
                        // N2 text.
                        builder.AddContent(138, Money.F0(amt));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // ── Non-cash instructions ──
                if (_selectedMethod is "Card" or "QR" or "MoMo")
                {
                    // Non-cash methods show only an instruction panel; the cashier confirms with
                    // the same button once the customer has paid.
                    builder.OpenElement(139, "div");
                    builder.AddAttribute(140, "class", "pos-card pos-card--white");
                    builder.OpenComponent<PosEmptyState>(141);
                    // Nested conditionals pick the icon, title and text; anything other than Card
                    // or QR falls to the mobile-money wording.
                    builder.AddComponentParameter(142, "Icon",
                        _selectedMethod == "Card" ? "credit-card" : _selectedMethod == "QR" ? "qr-code" : "smartphone");
                    builder.AddComponentParameter(143, "Title",
                        _selectedMethod == "Card" ? "Card payment" : _selectedMethod == "QR" ? "QR / Snap payment" : "Mobile money payment");
                    builder.AddComponentParameter(144, "Text",
                        _selectedMethod == "Card" ? "Insert or tap card on terminal"
                        : _selectedMethod == "QR" ? "Present QR code to customer"
                        : "Customer dials *165# or uses MoMo app");
                    builder.AddComponentParameter(145, "Small", true);
                    builder.AddComponentParameter(146, "Muted", true);
                    // Extra child content under the instructions: a spinner with a reminder to
                    // confirm after payment.
                    builder.AddAttribute(147, "ChildContent", (RenderFragment)(content =>
                        content.AddMarkupContent(148, "<div class=\"row center gap-2 t-sm muted\"><span class=\"pos-spinner\"></span> Confirm once the customer has paid</div>")));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(149, "\n");

                // ── Actions ──
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "pay-actions");
                builder.OpenElement(152, "div");
                builder.AddAttribute(153, "class", "pay-actions__inner");
                builder.OpenElement(154, "button");
                builder.AddAttribute(155, "type", "button");
                builder.AddAttribute(156, "class", "pos-btn pos-btn--lg");
                builder.AddAttribute(157, "style", "flex:1");
                // Cancel returns to the sell screen without touching the cart, so the sale can be
                // resumed.
                builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/pos")));
                builder.AddMarkupContent(159, "\n    Cancel\n");
                builder.CloseElement();
                builder.AddMarkupContent(160, "\n");
                builder.OpenElement(161, "button");
                builder.AddAttribute(162, "type", "button");
                builder.AddAttribute(163, "class", "pos-btn pos-btn--primary pos-btn--lg");
                builder.AddAttribute(164, "style", "flex:2");
                // Re-evaluated on every render, so keypad and chip presses enable or disable the
                // confirm button as the tendered amount crosses the total.
                builder.AddAttribute(165, "disabled", !CanCharge);
                // Confirm calls ProcessPayment, which records the sale and switches the page to
                // the completion view.
                builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ProcessPayment));
                builder.OpenComponent<PosIcon>(167);
                builder.AddComponentParameter(168, "Name", "check");
                builder.AddComponentParameter(169, "Size", 18);
                builder.CloseComponent();
                builder.AddMarkupContent(170, " Confirm payment\n");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(171, "\n<div class=\"pos-bottomnav-spacer\"></div>");
                builder.CloseElement();
            }
            else
            {
                // Completion view, rendered once ProcessPayment has set _complete.
                builder.OpenElement(172, "div");
                builder.AddAttribute(173, "class", "pos-fill");
                builder.OpenElement(174, "div");
                builder.AddAttribute(175, "class", "pay-scroll");
                builder.OpenElement(176, "div");
                builder.AddAttribute(177, "class", "pay-wrap pay-wrap--center");
                builder.OpenElement(178, "div");
                builder.AddAttribute(179, "class", "pos-card pos-card--white pay-success");

                builder.OpenElement(180, "div");
                builder.AddAttribute(181, "class", "pos-success-check");
                builder.OpenComponent<PosIcon>(182);
                builder.AddComponentParameter(183, "Name", "check");
                builder.AddComponentParameter(184, "Size", 36);
                builder.AddComponentParameter(185, "StrokeWidth", 2.5);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(186, "\n");
                builder.AddMarkupContent(187, "<h2 class=\"pos-h2 mt-4\">Sale complete</h2>\n");
                builder.OpenElement(188, "div");
                builder.AddAttribute(189, "class", "t-sm muted pos-mono mt-1");
                // Shows the transaction number or the fallback placeholder chosen in
                // ProcessPayment.
                builder.AddContent(190, _completedTxNumber);
                builder.CloseElement();
                builder.AddMarkupContent(191, "\n");

                builder.OpenElement(192, "span");
                builder.AddAttribute(193, "class", "pos-pill pos-pill--warning mt-3");
                builder.OpenComponent<PosIcon>(194);
                builder.AddComponentParameter(195, "Name", "cloud-upload");
                builder.AddComponentParameter(196, "Size", 14);
                builder.CloseComponent();
                // The badge text is fixed and does not depend on the result returned by the
                // transaction service.
                builder.AddMarkupContent(197, " Saved locally · syncing in background\n");
                builder.CloseElement();

                // Change due appears only when positive, so exact cash and every non-cash payment
                // hide it.
                if (_change > 0)
                {
                    builder.OpenElement(198, "div");
                    builder.AddAttribute(199, "class", "pos-change-box mt-4");
                    builder.AddMarkupContent(200, "<div class=\"pos-change-box__label\">Change due</div>\n");
                    builder.OpenElement(201, "div");
                    builder.AddAttribute(202, "class", "pos-change-box__val");
                    builder.AddContent(203, Money.F(_change, 2));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(204, "button");
                builder.AddAttribute(205, "type", "button");
                builder.AddAttribute(206, "class", "pos-btn pos-btn--primary pos-btn--xl pos-btn--block mt-5");
                // New sale navigates to /pos.
                builder.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewSale));
                builder.OpenComponent<PosIcon>(208);
                builder.AddComponentParameter(209, "Name", "shopping-bag");
                builder.AddComponentParameter(210, "Size", 18);
                builder.CloseComponent();
                builder.AddMarkupContent(211, " New sale\n");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(212, "\n<div class=\"pos-bottomnav-spacer\"></div>");
                builder.CloseElement();
            }

            // Page-scoped styles are appended after whichever view was rendered; the redirect path
            // returns before this and emits no styles.
            builder.AddMarkupContent(213, PageStyles);
        }

        /// <summary>
        /// Raw string literal of CSS for the pay-* classes used above; the comment inside explains
        /// why the content scrolls in its own container.
        /// </summary>
        private const string PageStyles = """
            <style>
                /* Payment screens sit in the Sell area, whose main column does not scroll — scroll inside. */
                .pay-scroll { flex: 1; min-height: 0; overflow-y: auto; overflow-x: hidden; }
                .pay-wrap { max-width: 560px; margin: 0 auto; padding: 12px; display: flex; flex-direction: column; gap: 12px; }
                @media (min-width: 768px) { .pay-wrap { padding: 16px; } }
                .pay-wrap--center { min-height: 100%; justify-content: center; }
                .pay-actions { flex-shrink: 0; background: var(--pos-bg); border-top: 1px solid var(--pos-border-soft); padding: 12px; }
                .pay-actions__inner { max-width: 560px; margin: 0 auto; display: flex; gap: 8px; }
                .pay-toggle { width: 100%; min-height: 44px; display: flex; align-items: center; justify-content: space-between; gap: 12px; padding: 0; border: 0; background: none; color: inherit; text-align: left; cursor: pointer; }
                .pay-lines { max-height: 200px; overflow-y: auto; margin-top: 8px; }
                .pay-line { display: flex; justify-content: space-between; align-items: flex-start; gap: 8px; padding: 8px 0; border-bottom: 1px solid var(--pos-border-soft); }
                .pay-methods { display: grid; grid-template-columns: repeat(2, minmax(0, 1fr)); gap: 8px; }
                @media (min-width: 480px) { .pay-methods { grid-template-columns: repeat(4, minmax(0, 1fr)); } }
                .pay-methods .pos-paytile { height: 64px; font-size: var(--pos-fs-md); font-weight: 600; }
                .pay-cash { display: flex; align-items: center; justify-content: space-between; gap: 12px; background: var(--pos-surface-muted); border-radius: var(--pos-r-md); padding: 12px 16px; }
                .pay-cash__val { font-size: var(--pos-fs-2xl); font-weight: 700; font-variant-numeric: tabular-nums; min-width: 0; overflow-wrap: anywhere; text-align: right; }
                .pay-change { display: flex; align-items: center; justify-content: space-between; gap: 12px; padding: 12px 16px; text-align: left; }
                .pay-change .pos-change-box__val { font-size: var(--pos-fs-2xl); }
                .pay-quick { display: flex; flex-wrap: wrap; gap: 8px; }
                .pay-quick .pos-chip { height: 44px; padding: 0 16px; font-size: var(--pos-fs-base); font-weight: 600; }
                .pay-success { max-width: 420px; width: 100%; margin: 0 auto; text-align: center; padding: 32px 24px; }
            </style>
            """;

        /// <summary>
        /// Key, display label and icon text for one payment-method tile.
        /// </summary>
        private record PaymentMethodOption(string Key, string Label, string Icon);
    }
}
