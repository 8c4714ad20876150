/*
 * Renders a receipt slip inside a MudBlazor dialog from the ReceiptDto passed in: a header with
 * the shop initial, date and cashier rows, one grid row per line item, totals, an optional
 * tendered/change block and a footer. Below the slip is an action bar with Close, a PDF button
 * shown only when the receipt has an Id, Email and Print. Email toggles an inline
 * ReceiptEmailPanel and sets a one-shot flag, which OnAfterRenderAsync reads after the next render
 * to scroll that panel into view through JS interop. Print calls a JS function, and the embedded
 * stylesheet's print rules hide the dialog title and actions and narrow the slip to 80 mm. When
 * Receipt is null, the title has no number and the body is empty.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using MudBlazor;

namespace belvaTo.Admin.Shared.Shared.Dialogs
{
    /// <summary>
    /// Admin-side receipt preview dialog.
    /// Displays a thermal-receipt-width paper slip with all transaction details.
    /// </summary>
    public class AdminReceiptPreviewDialog : ComponentBase
    {
        /// <summary>
        /// Whether the ReceiptEmailPanel is rendered under the slip. Only the Email button changes
        /// it, so the panel stays open or closed across re-renders until the user clicks Email
        /// again.
        /// </summary>
        private bool _showEmail;
        /// <summary>
        /// One-shot request to scroll the email panel into view. The Email click sets it, and
        /// OnAfterRenderAsync clears it after it has been used once. It is set only when the panel
        /// is opening, because closing the panel copies false into it.
        /// </summary>
        private bool _scrollToEmail;

        /// <summary>
        /// Builds the dialog by passing three render fragments to MudDialog: TitleContent,
        /// DialogContent and DialogActions. The stylesheet follows the dialog as a sibling block.
        /// The integer passed to each builder call is a sequence number that Blazor's diff uses to
        /// match elements between renders. Inside the item loop the same numbers repeat for every
        /// line, and because there is no key, rows are matched by position.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudBlazor.MudDialog>(0);
            __builder.AddComponentParameter(1, "Class", "receipt-dialog");
            __builder.AddAttribute(2, "TitleContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<MudBlazor.MudText>(3);
                __builder2.AddComponentParameter(4, "Typo", MudBlazor.Typo.h6);
                __builder2.AddComponentParameter(5, "Style", "font-weight:700");
                __builder2.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddMarkupContent(7, "\n            Receipt ");
                    // With a null Receipt the title reads just "Receipt " followed by an empty
                    // string, so the dialog can still open before data arrives.
                    __builder3.AddContent(8, Receipt == null ? "" : Receipt.ReceiptNumber);
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(9, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                // Every slip element and the email panel sit inside this check, so a null Receipt
                // produces an empty body while the action buttons still render.
                if (Receipt != null)
                {
                    __builder2.OpenElement(10, "div");
                    __builder2.AddAttribute(11, "class", "receipt-paper");
                    __builder2.AddAttribute(12, "id", "receipt-print-area");
                    __builder2.OpenElement(13, "div");
                    __builder2.AddAttribute(14, "class", "rcp-header");
                    __builder2.OpenElement(15, "div");
                    __builder2.AddAttribute(16, "class", "rcp-logo-circle");
                    __builder2.AddAttribute(17, "aria-hidden", "true");
                    __builder2.OpenElement(18, "span");
                    // The logo circle shows the shop name's first character, upper-cased with the
                    // current culture. For example, "harbor" shows "H". An empty ShopName falls
                    // back to the literal "i".
                    __builder2.AddContent(19, Receipt.ShopName.Length > 0 ? Receipt.ShopName[0].ToString().ToUpper() : "i");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(20, "\n                    ");
                    __builder2.OpenElement(21, "div");
                    __builder2.AddAttribute(22, "class", "rcp-shop-name");
                    __builder2.AddContent(23, Receipt.ShopName);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(24, "\n                    ");
                    __builder2.AddMarkupContent(25, "<div class=\"rcp-sub\">belvaTo · Tax Invoice</div>");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(26, "\n\n                <div class=\"rcp-rule\"></div>\n\n                \n                ");
                    __builder2.OpenElement(27, "div");
                    __builder2.AddAttribute(28, "class", "rcp-meta");
                    __builder2.OpenElement(29, "div");
                    __builder2.AddAttribute(30, "class", "rcp-row");
                    __builder2.AddMarkupContent(31, "<span>Receipt</span>");
                    __builder2.OpenElement(32, "span");
                    __builder2.AddContent(33, Receipt.ReceiptNumber);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(34, "\n                    ");
                    __builder2.OpenElement(35, "div");
                    __builder2.AddAttribute(36, "class", "rcp-row");
                    __builder2.AddMarkupContent(37, "<span>Date</span>");
                    __builder2.OpenElement(38, "span");
                    // IssuedAt is converted to the local time of the process rendering the
                    // component. It is then formatted as a two-digit day, an abbreviated month
                    // name and a four-digit year. The Time row uses the same conversion, so both
                    // rows describe the same moment.
                    __builder2.AddContent(39, Receipt.IssuedAt.ToLocalTime().ToString("dd MMM yyyy"));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(40, "\n                    ");
                    __builder2.OpenElement(41, "div");
                    __builder2.AddAttribute(42, "class", "rcp-row");
                    __builder2.AddMarkupContent(43, "<span>Time</span>");
                    __builder2.OpenElement(44, "span");
                    // "HH" is the 24-hour clock, so a mid-afternoon issue time shows as 15:xx, not
                    // 3:xx.
                    __builder2.AddContent(45, Receipt.IssuedAt.ToLocalTime().ToString("HH:mm"));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(46, "\n                    ");
                    __builder2.OpenElement(47, "div");
                    __builder2.AddAttribute(48, "class", "rcp-row");
                    __builder2.AddMarkupContent(49, "<span>Cashier</span>");
                    __builder2.OpenElement(50, "span");
                    __builder2.AddContent(51, Receipt.CashierName);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(52, "\n\n                <div class=\"rcp-rule\"></div>\n\n                \n                ");
                    // This header is static markup marked aria-hidden, so screen readers skip the
                    // column captions. Its CSS grid uses the same column widths as each item row
                    // (1fr 28px 60px 56px), which keeps the captions above their values. Changing
                    // one grid template without the other misaligns the columns.
                    __builder2.AddMarkupContent(53, "<div class=\"rcp-items-header\" aria-hidden=\"true\"><span>ITEM</span>\n                    <span>QTY</span>\n                    <span>PRICE</span>\n                    <span>TOTAL</span></div>\n                <div class=\"rcp-items-divider\"></div>");
                    // One grid row per entry in Receipt.Lines. An empty list leaves only the
                    // header, the divider and the dashed rule that follows.
                    foreach (var l in Receipt.Lines)
                    {
                        __builder2.OpenElement(54, "div");
                        __builder2.AddAttribute(55, "class", "rcp-item-row");
                        __builder2.OpenElement(56, "span");
                        __builder2.AddAttribute(57, "class", "rcp-item-name");
                        __builder2.AddContent(58, l.ProductName);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(59, "\n                        ");
                        __builder2.OpenElement(60, "span");
                        __builder2.AddAttribute(61, "class", "rcp-item-qty");
                        __builder2.AddContent(62, l.Quantity);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(63, "\n                        ");
                        __builder2.OpenElement(64, "span");
                        __builder2.AddAttribute(65, "class", "rcp-item-price");
                        // Unit price and line total both go through Money.F with 2, the same call
                        // used for every amount on the slip, so all money values are formatted
                        // alike.
                        __builder2.AddContent(66, Money.F(l.UnitPrice, 2));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(67, "\n                        ");
                        __builder2.OpenElement(68, "span");
                        __builder2.AddAttribute(69, "class", "rcp-item-total");
                        __builder2.AddContent(70, Money.F(l.LineTotal, 2));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.AddMarkupContent(71, "<div class=\"rcp-rule\"></div>\n\n                \n                ");
                    __builder2.OpenElement(72, "div");
                    __builder2.AddAttribute(73, "class", "rcp-totals");
                    __builder2.OpenElement(74, "div");
                    __builder2.AddAttribute(75, "class", "rcp-row-sm");
                    __builder2.AddMarkupContent(76, "<span>Subtotal</span>");
                    __builder2.OpenElement(77, "span");
                    __builder2.AddContent(78, Money.F(Receipt.Subtotal, 2));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    // The discount row is added only for a positive DiscountAmount. A zero or
                    // negative amount produces no row, so the slip goes straight from Subtotal to
                    // VAT.
                    if (Receipt.DiscountAmount > 0)
                    {
                        __builder2.OpenElement(79, "div");
                        __builder2.AddAttribute(80, "class", "rcp-row-sm rcp-discount");
                        __builder2.AddMarkupContent(81, "<span>Discount</span>");
                        __builder2.OpenElement(82, "span");
                        // A minus sign is written as its own markup node before the formatted
                        // amount. For a DiscountAmount of 5, the row shows that sign followed by
                        // Money.F(5, 2).
                        __builder2.AddMarkupContent(83, "−");
                        __builder2.AddContent(84, Money.F(Receipt.DiscountAmount, 2));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.OpenElement(85, "div");
                    __builder2.AddAttribute(86, "class", "rcp-row-sm");
                    __builder2.AddMarkupContent(87, "<span>VAT</span>");
                    __builder2.OpenElement(88, "span");
                    __builder2.AddContent(89, Money.F(Receipt.TaxAmount, 2));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(90, "\n\n                ");
                    __builder2.OpenElement(91, "div");
                    __builder2.AddAttribute(92, "class", "rcp-total-band");
                    __builder2.AddMarkupContent(93, "<span>TOTAL</span>\n                    ");
                    __builder2.OpenElement(94, "span");
                    // The total band is always shown and uses the accent background. In print
                    // media the stylesheet forces that band to a black background.
                    __builder2.AddContent(95, Money.F(Receipt.TotalAmount, 2));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    // Tendered and Change appear only when AmountTendered is above zero. With 0
                    // tendered, both rows are left out, even if ChangeAmount holds a value.
                    if (Receipt.AmountTendered > 0)
                    {
                        __builder2.OpenElement(96, "div");
                        __builder2.AddAttribute(97, "class", "rcp-totals rcp-tender");
                        __builder2.OpenElement(98, "div");
                        __builder2.AddAttribute(99, "class", "rcp-row-sm");
                        __builder2.AddMarkupContent(100, "<span>Tendered</span>");
                        __builder2.OpenElement(101, "span");
                        __builder2.AddContent(102, Money.F(Receipt.AmountTendered, 2));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(103, "\n                        ");
                        __builder2.OpenElement(104, "div");
                        __builder2.AddAttribute(105, "class", "rcp-row-sm");
                        __builder2.AddMarkupContent(106, "<span>Change</span>");
                        __builder2.OpenElement(107, "span");
                        __builder2.AddContent(108, Money.F(Receipt.ChangeAmount, 2));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.AddMarkupContent(109, "<div class=\"rcp-rule\"></div>\n\n                \n                ");
                    __builder2.OpenElement(110, "div");
                    __builder2.AddAttribute(111, "class", "rcp-footer");
                    __builder2.AddMarkupContent(112, "<div class=\"rcp-footer-thanks\">Thank you for your purchase!</div>\n                    ");
                    // The ampersand is written as an escaped entity because this string is
                    // inserted as raw markup, not as text content.
                    __builder2.AddMarkupContent(113, "<div class=\"rcp-footer-vat\">VAT Registration No. — E&amp;OE</div>\n                    ");
                    __builder2.OpenElement(114, "div");
                    __builder2.AddAttribute(115, "class", "rcp-footer-code");
                    // The receipt number appears a third time here, after the title and the meta
                    // row, at the bottom of the slip.
                    __builder2.AddContent(116, Receipt.ReceiptNumber);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    // The panel is rendered below the slip, not inside it. Its wrapper carries the
                    // id rp-email, which the script in OnAfterRenderAsync looks up. Renaming
                    // either one stops the scroll from finding the panel.
                    if (_showEmail)
                    {
                        __builder2.OpenElement(117, "div");
                        __builder2.AddAttribute(118, "class", "mt-4");
                        __builder2.AddAttribute(119, "id", "rp-email");
                        __builder2.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Common.ReceiptEmailPanel>(120);
                        // The panel gets the receipt's Id and the CustomerId parameter as given,
                        // and CustomerId may be null.
                        __builder2.AddComponentParameter(121, "ReceiptId", Receipt.Id);
                        __builder2.AddComponentParameter(122, "CustomerId", CustomerId);
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                }
            }
            ));
            __builder.AddAttribute(123, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(124, "div");
                // The no-print class hides the whole action bar in print media. The rp-actions
                // rule in the stylesheet overrides the d-flex class with a grid of two columns, so
                // the buttons fill two per row. That makes three buttons when the receipt has no
                // Id and four when it has one.
                __builder2.AddAttribute(125, "class", "rp-actions d-flex flex-wrap justify-end gap-2 w-100 no-print");
                __builder2.OpenComponent<MudBlazor.MudButton>(126);
                __builder2.AddComponentParameter(127, "Variant", MudBlazor.Variant.Text);
                // Close calls Cancel on the cascaded dialog instance, so the caller sees a
                // cancelled dialog result.
                __builder2.AddComponentParameter(128, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MudDialog.Cancel()));
                __builder2.AddAttribute(129, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddContent(130, "Close");
                }
                ));
                __builder2.CloseComponent();
                // The PDF button is offered only when the receipt has a non-empty Id. The
                // null-conditional check also covers a null Receipt, so the PDF button is omitted
                // for a missing receipt as well as an empty Id.
                if (!string.IsNullOrEmpty(Receipt?.Id))
                {
                    __builder2.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Common.ReceiptPdfButton>(131);
                    __builder2.AddComponentParameter(132, "ReceiptId", Receipt.Id);
                    __builder2.AddComponentParameter(133, "ReceiptNumber", Receipt.ReceiptNumber);
                    __builder2.AddComponentParameter(134, "CustomerId", CustomerId);
                    // Besides the receipt's own identifiers, the PDF button also receives the
                    // transaction id and the customer id given to this dialog.
                    __builder2.AddComponentParameter(135, "TransactionId", Receipt.TransactionId);
                    __builder2.CloseComponent();
                }
                __builder2.OpenComponent<MudBlazor.MudButton>(136);
                __builder2.AddComponentParameter(137, "Variant", MudBlazor.Variant.Outlined);
                __builder2.AddComponentParameter(138, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm-.4 4.25l-7.07 4.42c-.32.2-.74.2-1.06 0L4.4 8.25c-.25-.16-.4-.43-.4-.72 0-.67.73-1.07 1.3-.72L12 11l6.7-4.19c.57-.35 1.3.05 1.3.72 0 .29-.15.56-.4.72z\"/>");
                // One click flips the panel and sets the scroll flag to the new visibility.
                // Opening the panel requests a scroll after the render this click triggers.
                // Closing it clears any pending request, so no scroll happens toward a panel that
                // is no longer there.
                __builder2.AddComponentParameter(139, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _showEmail = !_showEmail; _scrollToEmail = _showEmail; }));
                __builder2.AddAttribute(140, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddContent(141, "Email");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(142, "\n            ");
                __builder2.OpenComponent<MudBlazor.MudButton>(143);
                __builder2.AddComponentParameter(144, "Variant", MudBlazor.Variant.Filled);
                __builder2.AddComponentParameter(145, "Color", MudBlazor.Color.Primary);
                __builder2.AddComponentParameter(146, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>");
                // Print is wired as an async handler, so the button's click waits for the JS print
                // call to complete.
                __builder2.AddComponentParameter(147, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Print));
                __builder2.AddAttribute(148, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddContent(149, "Print");
                }
                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(150, "\n\n");
            // The paper colours are fixed values set as custom properties on receipt-paper, while
            // the border and shadow still use app theme variables. The print block hides the
            // body's direct children and the dialog title and actions. It then sets the slip and
            // the dialog to a maximum width of 80 mm, with no shadow or border.
            __builder.AddMarkupContent(151, "<style>\n    /* ── Paper ── a printed slip is always white with dark ink, whatever the app theme */\n    .receipt-paper {\n        --rcp-paper: #FFFFFF; --rcp-ink: #1A1A1A; --rcp-ink-2: #545454; --rcp-rule: #C8C8C8;\n        --rcp-accent: #C44700; --rcp-on-accent: #FFFFFF; --rcp-good: #047857;\n        background: var(--rcp-paper); color: var(--rcp-ink);\n        font-family: 'Courier New', 'Courier', monospace;\n        font-size: 12.5px; line-height: 1.5;\n        width: 100%; max-width: 300px; margin: 0 auto;\n        padding: 20px 14px 16px;\n        border-radius: 2px;\n        border: 1px solid var(--mud-palette-lines-default);\n        box-shadow: var(--ix-el-2);\n    }\n\n    /* ── Header ── */\n    .rcp-header { text-align: center; margin-bottom: 14px; }\n    .rcp-logo-circle {\n        width: 56px; height: 56px; border-radius: 50%;\n        background: var(--rcp-accent); color: var(--rcp-on-accent);\n        font-size: 26px; font-weight: 900;\n        display: inline-flex; align-items: center; justify-content: center;\n        margin-bottom: 8px;\n    }\n    .rcp-shop-name { font-size: 15px; font-weight: 700; letter-spacing: .3px; }\n    .rcp-sub       { font-size: 10px; color: var(--rcp-ink-2); margin-top: 2px; letter-spacing: .5px; }\n\n    /* ── Rules ── */\n    .rcp-rule         { border: none; border-top: 1px dashed var(--rcp-rule); margin: 10px 0; }\n    .rcp-items-divider{ border-top: 1px solid var(--rcp-rule); margin-bottom: 6px; }\n\n    /* ── Meta ── */\n    .rcp-meta   { font-size: 11.5px; }\n    .rcp-row    { display: flex; justify-content: space-between; gap: 8px; margin: 2px 0; }\n\n    /* ── Items header ── */\n    .rcp-items-header {\n        display: grid;\n        grid-template-columns: 1fr 28px 60px 56px;\n        gap: 4px;\n        font-size: 9.5px; letter-spacing: .6px;\n        font-weight: 700; color: var(--rcp-ink-2);\n        text-transform: uppercase;\n        margin-bottom: 4px;\n    }\n    .rcp-item-row {\n        display: grid;\n        grid-template-columns: 1fr 28px 60px 56px;\n        gap: 4px;\n        font-size: 11.5px; margin-bottom: 5px;\n        align-items: baseline;\n    }\n    .rcp-item-name  { font-weight: 600; word-break: break-word; }\n    .rcp-item-qty   { text-align: center; color: var(--rcp-ink-2); }\n    .rcp-item-price { text-align: right; color: var(--rcp-ink-2); }\n    .rcp-item-total { text-align: right; font-weight: 700; }\n\n    /* ── Totals ── */\n    .rcp-totals   { font-size: 11.5px; }\n    .rcp-row-sm   { display: flex; justify-content: space-between; margin: 3px 0; }\n    .rcp-discount { color: var(--rcp-good); }\n    .rcp-tender   { margin-top: 4px; padding-top: 4px; border-top: 1px dashed var(--rcp-rule); }\n\n    /* ── Total band ── */\n    .rcp-total-band {\n        display: flex; justify-content: space-between; align-items: center;\n        background: var(--rcp-accent); color: var(--rcp-on-accent);\n        padding: 8px 10px; border-radius: 4px;\n        font-size: 16px; font-weight: 800;\n        margin: 10px 0;\n        letter-spacing: .3px;\n    }\n\n    /* ── Footer ── */\n    .rcp-footer        { text-align: center; padding-top: 4px; }\n    .rcp-footer-thanks { font-size: 11px; font-weight: 600; margin-bottom: 4px; }\n    .rcp-footer-vat    { font-size: 9.5px; color: var(--rcp-ink-2); }\n    .rcp-footer-code   { font-size: 9px; color: var(--rcp-ink-2); margin-top: 6px; letter-spacing: .5px; }\n\n    /* ── Email row ── */\n    .rcp-email-row { display: flex; gap: 8px; align-items: flex-start; flex-wrap: wrap; }\n    .rcp-email-row .rcp-email-input { flex: 1 1 200px; min-width: 0; }\n    .rcp-email-row .mud-button-root { margin-top: 6px; }\n\n    /* ── Print ── */\n    /* The four buttons as a tidy 2 × 2 grid (in this narrow dialog they used to wrap raggedly). */\n    .rp-actions { display: grid !important; grid-template-columns: 1fr 1fr; }\n    .rp-actions > * { width: 100%; }\n    @media print {\n        body > * { display: none !important; }\n        .receipt-paper {\n            display: block !important; box-shadow: none !important; border: none !important;\n            border-radius: 0 !important; max-width: 80mm !important;\n            margin: 0 !important; padding: 0 4mm !important;\n        }\n        .no-print { display: none !important; }\n        .rcp-total-band { background: #000 !important; -webkit-print-color-adjust: exact; }\n        .mud-dialog-container { display: block !important; position: static !important; }\n        .mud-dialog { box-shadow: none !important; max-width: 80mm !important; }\n        .mud-dialog-title, .mud-dialog-actions { display: none !important; }\n    }\n</style>");
        }

        /// <summary>
        /// Supplied by the MudBlazor dialog that hosts this content. Close uses it to end the
        /// dialog.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

        /// <summary>
        /// The receipt to display. Both the title and the body check it for null before reading any
        /// field.
        /// </summary>
        [Parameter] public ReceiptDto? Receipt { get; set; }
        /// <summary>
        /// Optional customer id that is passed unchanged to the email panel and the PDF button.
        /// </summary>
        [Parameter] public string? CustomerId { get; set; }

        /// <summary>
        /// Scrolling is driven only by the flag, not by firstRender. This runs after the render
        /// that first includes the rp-email wrapper, so the element exists when the script looks it
        /// up.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Most renders return here at once, so the JS call happens only once for each opening
            // of the panel.
            if (!_scrollToEmail) return;
            // The flag is cleared before the await, so a render that completes while the scroll is
            // running does not start a second scroll.
            _scrollToEmail = false;
            // Any interop failure is swallowed, so a failed scroll never surfaces as an error in
            // the dialog. The script's optional chaining also makes it do nothing when the element
            // is missing.
            try
            {
                // Smoothly bring the freshly-opened email panel into view.
                await JS.InvokeVoidAsync("eval",
                    "document.getElementById('rp-email')?.scrollIntoView({behavior:'smooth',block:'center'})");
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Delegates printing to the JS function belvaTo.printReceipt and awaits it, passing no
        /// arguments.
        /// </summary>
        private async Task Print()
            => await JS.InvokeVoidAsync("belvaTo.printReceipt");

        [Inject] private UserSession Session { get; set; } = default!;
        [Inject] private IReceiptService ReceiptService { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        /// <summary>
        /// The JS runtime used by both the email-panel scroll and Print.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
    }
}
