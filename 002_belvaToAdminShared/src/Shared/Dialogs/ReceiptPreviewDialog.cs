/*
 * Shows a stored receipt as a narrow paper slip inside a MudBlazor dialog, with actions to close,
 * download a PDF, email it and print. The Receipt parameter drives the whole body: the shop
 * header, the receipt number, date and cashier, one block per line item, totals with optional
 * discount and tendered/change rows, and a footer. The Email button toggles a flag that adds a
 * ReceiptEmailPanel below the slip. It also sets a second flag, which OnAfterRenderAsync consumes
 * once to scroll the panel into view. A style block after the dialog sets the slip's own colours
 * and font and adds print-only rules.
 */
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;

namespace belvaTo.Admin.Shared.Shared.Dialogs;

public class ReceiptPreviewDialog : ComponentBase
{
    /// <summary>
    /// Cascaded from the hosting MudBlazor dialog. The Close button calls Cancel on it, which
    /// closes the dialog as cancelled.
    /// </summary>
    [CascadingParameter] private MudBlazor.IMudDialogInstance? MudDialog { get; set; }
    /// <summary>
    /// When null, the dialog body is empty and only Close and Print appear, because the PDF and
    /// Email buttons also need a non-empty Id.
    /// </summary>
    [Parameter] public ReceiptDto? Receipt { get; set; }
    /// <summary>
    /// Passed through unchanged, possibly null, to ReceiptPdfButton and ReceiptEmailPanel. This
    /// component does not read it itself.
    /// </summary>
    [Parameter] public string? CustomerId { get; set; }
    [Inject] private IReceiptService ReceiptService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private async Task Print()
    {
        await JS.InvokeVoidAsync("belvaTo.printReceipt");
    }

    // The Email link only EXPANDS the panel (and, after the next render, scrolls it into view).
    private bool _showEmailInput;
    /// <summary>
    /// A one-shot request to scroll. It is set only when the panel is being opened, and
    /// OnAfterRenderAsync clears it before calling JavaScript, so later renders do not scroll
    /// again.
    /// </summary>
    private bool _scrollToEmail;

    /// <summary>
    /// Example: the first click turns _showEmailInput from false to true and sets _scrollToEmail to
    /// true, so the panel appears and is scrolled to. A second click sets both to false, which
    /// removes the panel without scrolling. The automatic re-render after a click handler is what
    /// puts the panel in the DOM before OnAfterRenderAsync runs.
    /// </summary>
    private void EmailPrompt()
    {
        _showEmailInput = !_showEmailInput;
        _scrollToEmail  = _showEmailInput;
    }

    /// <summary>
    /// Runs after every render, including the first, but acts only when EmailPrompt has asked for a
    /// scroll. firstRender is not consulted.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_scrollToEmail) return;
        // Cleared before the await, so a render that completes while the interop call is still
        // pending does not scroll a second time.
        _scrollToEmail = false;
        try
        {
            // The script finds the panel by the rp-email id given to its wrapper div in the render
            // tree, and the optional chaining makes it a no-op when the element is missing. Any
            // interop exception is swallowed by the empty catch, so a failed scroll does not
            // surface to the user.
            await JS.InvokeVoidAsync("eval",
                "document.getElementById('rp-email')?.scrollIntoView({behavior:'smooth',block:'center'})");
        }
        catch { }
    }

    /// <summary>
    /// Layout: a MudDialog with the receipt-dialog class and three slots, followed by a style block
    /// placed after the dialog component rather than inside it. Sequence numbers stay fixed inside
    /// branches and loops, so Blazor can diff the conditional rows and the repeated items
    /// consistently.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudDialog>(0);
        __builder.AddComponentParameter(1, "Class", (global::System.Object)("receipt-dialog"));
        __builder.AddAttribute(2, "TitleContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudText>(3);
            __builder2.AddComponentParameter(4, "Typo", (global::System.Object)(Typo.h6));
            __builder2.AddComponentParameter(5, "Style", (global::System.Object)("font-weight:700"));
            __builder2.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(7, "Receipt preview");
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(8, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // Everything in the body, including the email panel, is skipped when Receipt is null.
            if (Receipt != null)
            {
                __builder2.OpenElement(9, "div");
                __builder2.AddAttribute(10, "class", "receipt-paper rp-paper");
                // receipt-paper is the class the @media print rules keep visible, and rp-paper
                // scopes the on-screen slip styles.
                __builder2.AddAttribute(11, "id", "receipt-print-area");

                // Header
                __builder2.OpenElement(12, "div");
                __builder2.AddAttribute(13, "class", "rcp-header");
                __builder2.OpenElement(14, "div");
                __builder2.AddAttribute(15, "class", "rcp-logo");
                __builder2.AddAttribute(16, "aria-hidden", "true");
                __builder2.OpenElement(17, "span");
                // The logo letter is the first character of ShopName in upper case: for example,
                // "corner shop" gives "C". A null or empty name falls back to the letter i.
                // ToUpper uses the current culture.
                __builder2.AddContent(18, string.IsNullOrEmpty(Receipt.ShopName) ? "i" : Receipt.ShopName[0].ToString().ToUpper());
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(19, "\r\n                    ");
                __builder2.OpenElement(20, "div");
                __builder2.AddAttribute(21, "class", "rcp-shop-name");
                __builder2.AddContent(22, Receipt.ShopName);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(23, "\r\n                    ");
                __builder2.AddMarkupContent(24, "<div class=\"rcp-tagline\">belvaTo</div>");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(25, "\r\n\r\n                ");
                // Divider rows are fixed markup. The stylesheet gives them overflow hidden and
                // nowrap, so the dashes do not wrap on a narrow slip.
                __builder2.AddMarkupContent(26, "<div class=\"rcp-divider\" aria-hidden=\"true\">- - - - - - - - - - - - - - - - - - - - -</div>\r\n\r\n                \r\n                ");

                // Meta
                __builder2.OpenElement(27, "div");
                __builder2.AddAttribute(28, "class", "rcp-meta");
                __builder2.OpenElement(29, "div");
                __builder2.AddAttribute(30, "class", "rcp-row");
                __builder2.AddMarkupContent(31, "<span>Receipt#</span>");
                __builder2.OpenElement(32, "span");
                __builder2.AddContent(33, Receipt.ReceiptNumber);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(34, "\r\n                    ");
                __builder2.OpenElement(35, "div");
                __builder2.AddAttribute(36, "class", "rcp-row");
                __builder2.AddMarkupContent(37, "<span>Date</span>");
                __builder2.OpenElement(38, "span");
                // IssuedAt is converted to local time before formatting. The format is a two-digit
                // day, abbreviated month, four-digit year, and 24-hour hours and minutes. The
                // month name follows the current culture.
                __builder2.AddContent(39, Receipt.IssuedAt.ToLocalTime().ToString("dd MMM yyyy HH:mm"));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(40, "\r\n                    ");
                __builder2.OpenElement(41, "div");
                __builder2.AddAttribute(42, "class", "rcp-row");
                __builder2.AddMarkupContent(43, "<span>Cashier</span>");
                __builder2.OpenElement(44, "span");
                __builder2.AddContent(45, Receipt.CashierName);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(46, "\r\n\r\n                ");
                __builder2.AddMarkupContent(47, "<div class=\"rcp-divider\" aria-hidden=\"true\">- - - - - - - - - - - - - - - - - - - - -</div>\r\n\r\n                \r\n                ");

                // Lines
                __builder2.OpenElement(48, "div");
                __builder2.AddAttribute(49, "class", "rcp-items");
                // A null Lines collection is treated as empty, so the items block renders with no
                // rows instead of throwing. Every line reuses sequence numbers 50 to 65, which
                // Blazor allows inside a loop. No key is set on the rows, so they are matched by
                // position.
                foreach (var line in Receipt.Lines ?? new List<ReceiptLineDto>())
                {
                    __builder2.OpenElement(50, "div");
                    __builder2.AddAttribute(51, "class", "rcp-item");
                    __builder2.OpenElement(52, "div");
                    __builder2.AddAttribute(53, "class", "rcp-item-name");
                    __builder2.AddContent(54, line.ProductName);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(55, "\r\n                            ");
                    __builder2.OpenElement(56, "div");
                    __builder2.AddAttribute(57, "class", "rcp-item-detail");
                    __builder2.OpenElement(58, "span");
                    // The detail row reads as quantity × unit price on the left and the line total
                    // on the right, with both amounts passed through Money.F. LineTotal is shown
                    // as stored, not recomputed from quantity and price here.
                    __builder2.AddContent(59, (global::System.Object)(line.Quantity));
                    __builder2.AddMarkupContent(60, " × ");
                    __builder2.AddContent(61, Money.F(line.UnitPrice));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(62, "\r\n                                ");
                    __builder2.OpenElement(63, "span");
                    __builder2.AddAttribute(64, "class", "rcp-item-total");
                    __builder2.AddContent(65, Money.F(line.LineTotal));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(66, "\r\n\r\n                ");
                __builder2.AddMarkupContent(67, "<div class=\"rcp-divider\" aria-hidden=\"true\">- - - - - - - - - - - - - - - - - - - - -</div>\r\n\r\n                \r\n                ");

                // Totals
                __builder2.OpenElement(68, "div");
                __builder2.AddAttribute(69, "class", "rcp-totals");
                __builder2.OpenElement(70, "div");
                __builder2.AddAttribute(71, "class", "rcp-row");
                __builder2.AddMarkupContent(72, "<span>Subtotal</span>");
                __builder2.OpenElement(73, "span");
                __builder2.AddContent(74, Money.F(Receipt.Subtotal));
                __builder2.CloseElement();
                __builder2.CloseElement();
                // The discount row appears only for a positive DiscountAmount, so zero or negative
                // values hide it. The amount shown gets a literal minus sign in front of the
                // Money.F output.
                if (Receipt.DiscountAmount > 0)
                {
                    __builder2.OpenElement(75, "div");
                    __builder2.AddAttribute(76, "class", "rcp-row rp-discount");
                    __builder2.AddMarkupContent(77, "<span>Discount</span>");
                    __builder2.OpenElement(78, "span");
                    __builder2.AddContent(79, "-");
                    __builder2.AddContent(80, Money.F(Receipt.DiscountAmount));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // VAT is always shown, even at zero. Subtotal, TaxAmount and TotalAmount are
                // displayed as supplied and are not cross-checked against each other or the lines.
                __builder2.OpenElement(81, "div");
                __builder2.AddAttribute(82, "class", "rcp-row");
                __builder2.AddMarkupContent(83, "<span>VAT</span>");
                __builder2.OpenElement(84, "span");
                __builder2.AddContent(85, Money.F(Receipt.TaxAmount));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(86, "\r\n                    ");
                __builder2.OpenElement(87, "div");
                __builder2.AddAttribute(88, "class", "rcp-row rcp-total-row");
                __builder2.AddMarkupContent(89, "<span>TOTAL</span>");
                __builder2.OpenElement(90, "span");
                __builder2.AddContent(91, Money.F(Receipt.TotalAmount));
                __builder2.CloseElement();
                __builder2.CloseElement();
                // Tendered and Change appear together, and only when AmountTendered is positive.
                // ChangeAmount is read from the receipt rather than derived from tendered minus
                // total.
                if (Receipt.AmountTendered > 0)
                {
                    __builder2.OpenElement(92, "div");
                    __builder2.AddAttribute(93, "class", "rcp-row");
                    __builder2.AddMarkupContent(94, "<span>Tendered</span>");
                    __builder2.OpenElement(95, "span");
                    __builder2.AddContent(96, Money.F(Receipt.AmountTendered));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(97, "\r\n                        ");
                    __builder2.OpenElement(98, "div");
                    __builder2.AddAttribute(99, "class", "rcp-row");
                    __builder2.AddMarkupContent(100, "<span>Change</span>");
                    __builder2.OpenElement(101, "span");
                    __builder2.AddContent(102, Money.F(Receipt.ChangeAmount));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(103, "\r\n\r\n                ");
                __builder2.AddMarkupContent(104, "<div class=\"rcp-divider\" aria-hidden=\"true\">- - - - - - - - - - - - - - - - - - - - -</div>\r\n\r\n                \r\n                ");

                // Footer
                __builder2.OpenElement(105, "div");
                __builder2.AddAttribute(106, "class", "rcp-footer");
                __builder2.AddMarkupContent(107, "<div>Thank you for your purchase!</div>\r\n                    ");
                __builder2.AddMarkupContent(108, "<div>Powered by belvaTo</div>\r\n                    ");
                __builder2.OpenElement(109, "div");
                __builder2.AddAttribute(110, "style", "margin-top:8px;font-size:9px");
                // The receipt number appears again in small type at the foot of the slip, in
                // addition to the Receipt# row in the meta block.
                __builder2.AddContent(111, Receipt.ReceiptNumber);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();

                // The email panel sits inside DialogContent but outside the paper div, so it
                // belongs to the dialog body rather than to the slip.
                if (_showEmailInput)
                {
                    __builder2.OpenElement(112, "div");
                    __builder2.AddAttribute(113, "class", "mt-4");
                    // Must match the id in the scroll script in OnAfterRenderAsync. Renaming one
                    // without the other silently stops the scroll.
                    __builder2.AddAttribute(114, "id", "rp-email");
                    __builder2.OpenComponent<ReceiptEmailPanel>(115);
                    // The only way to open this panel is the Email button, which is rendered only
                    // for a non-empty Receipt.Id.
                    __builder2.AddComponentParameter(116, "ReceiptId", (global::System.Object)(Receipt.Id));
                    __builder2.AddComponentParameter(117, "CustomerId", (global::System.Object)(CustomerId));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
            }
        }));
        // The actions are wrapped in a div marked no-print, so the print rules hide them. The
        // rp-actions rule turns the wrapper into a two-column grid. That gives a 2 × 2 layout when
        // all four buttons show, and a single row of Close and Print otherwise.
        __builder.AddAttribute(118, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(119, "div");
            __builder2.AddAttribute(120, "class", "rp-actions d-flex flex-wrap justify-end gap-2 w-100 no-print");
            __builder2.OpenComponent<MudBlazor.MudButton>(121);
            __builder2.AddComponentParameter(122, "Variant", (global::System.Object)(Variant.Text));
            __builder2.AddComponentParameter(123, "OnClick", (global::System.Object)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { MudDialog!.Cancel(); })));
            __builder2.AddAttribute(124, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(125, "Close");
            }));
            __builder2.CloseComponent();
            // Receipt?.Id covers both a null Receipt and an empty Id. Without an id, only Close
            // and Print render.
            if (!string.IsNullOrEmpty(Receipt?.Id))
            {
                // ReceiptPdfButton is given the receipt's Id, ReceiptNumber and TransactionId,
                // plus the CustomerId parameter.
                __builder2.OpenComponent<ReceiptPdfButton>(126);
                __builder2.AddComponentParameter(127, "ReceiptId", (global::System.Object)(Receipt.Id));
                __builder2.AddComponentParameter(128, "ReceiptNumber", (global::System.Object)(Receipt.ReceiptNumber));
                __builder2.AddComponentParameter(129, "CustomerId", (global::System.Object)(CustomerId));
                __builder2.AddComponentParameter(130, "TransactionId", (global::System.Object)(Receipt.TransactionId));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(131, "\r\n                ");
                __builder2.OpenComponent<MudBlazor.MudButton>(132);
                __builder2.AddComponentParameter(133, "Variant", (global::System.Object)(Variant.Outlined));
                __builder2.AddComponentParameter(134, "StartIcon", (global::System.Object)(Icons.Material.Filled.Email));
                __builder2.AddComponentParameter(135, "OnClick", (global::System.Object)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EmailPrompt)));
                __builder2.AddAttribute(136, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(137, "Email");
                }));
                __builder2.CloseComponent();
            }
            // Print is rendered whether or not a receipt is loaded.
            __builder2.OpenComponent<MudBlazor.MudButton>(138);
            __builder2.AddComponentParameter(139, "Variant", (global::System.Object)(Variant.Filled));
            __builder2.AddComponentParameter(140, "Color", (global::System.Object)(Color.Primary));
            __builder2.AddComponentParameter(141, "StartIcon", (global::System.Object)(Icons.Material.Filled.Print));
            __builder2.AddComponentParameter(142, "OnClick", (global::System.Object)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Print)));
            __builder2.AddAttribute(143, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(144, "Print");
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        // The style block is emitted after the MudDialog component on every render. Its selectors
        // are global, so the .rp-actions and @media print rules reach any matching element on the
        // page while the dialog is rendered.
        __builder.AddMarkupContent(145, "\r\n\r\n");
        // The slip colours are declared as custom properties on .rp-paper, so changing one
        // variable recolours every rule that reads it, while the border and shadow read page-level
        // variables. The print rules hide the dialog's title and action bar and cap the slip and
        // the dialog at 80mm wide.
        __builder.AddMarkupContent(146,
            "<style>\r\n" +
            "    /* ── Receipt paper ── a printed slip is always white with dark ink, whatever the app theme */\r\n" +
            "    .rp-paper {\r\n" +
            "        --rcp-paper: #FFFFFF; --rcp-ink: #111111; --rcp-ink-2: #545454; --rcp-rule: #C8C8C8;\r\n" +
            "        --rcp-accent: #C44700; --rcp-on-accent: #FFFFFF; --rcp-good: #047857;\r\n" +
            "        background: var(--rcp-paper); color: var(--rcp-ink); font-family: 'Courier New', monospace;\r\n" +
            "        font-size: 13px; width: 100%; max-width: 320px; margin: 0 auto;\r\n" +
            "        padding: 20px 16px; border-radius: 4px;\r\n" +
            "        border: 1px solid var(--mud-palette-lines-default); box-shadow: var(--ix-el-2);\r\n" +
            "    }\r\n" +
            "    .rp-paper .rcp-header { text-align: center; margin-bottom: 8px; }\r\n" +
            "    .rp-paper .rcp-logo {\r\n" +
            "        width: 52px; height: 52px; border-radius: 50%;\r\n" +
            "        background: var(--rcp-accent); color: var(--rcp-on-accent); font-size: 24px; font-weight: 800;\r\n" +
            "        display: inline-flex; align-items: center; justify-content: center;\r\n" +
            "        margin-bottom: 6px;\r\n" +
            "    }\r\n" +
            "    .rp-paper .rcp-shop-name { font-size: 16px; font-weight: 700; letter-spacing: .5px; }\r\n" +
            "    .rp-paper .rcp-tagline   { font-size: 10px; color: var(--rcp-ink-2); margin-top: 2px; }\r\n" +
            "    .rp-paper .rcp-divider   { color: var(--rcp-rule); font-size: 11px; margin: 8px 0; letter-spacing: 1px; overflow: hidden; white-space: nowrap; }\r\n" +
            "    .rp-paper .rcp-meta, .rp-paper .rcp-totals { width: 100%; }\r\n" +
            "    .rp-paper .rcp-row       { display: flex; justify-content: space-between; gap: 8px; margin: 3px 0; }\r\n" +
            "    .rp-paper .rcp-items     { margin: 4px 0; }\r\n" +
            "    .rp-paper .rcp-item      { margin-bottom: 6px; }\r\n" +
            "    .rp-paper .rcp-item-name { font-weight: 600; }\r\n" +
            "    .rp-paper .rcp-item-detail { display: flex; justify-content: space-between; font-size: 11px; color: var(--rcp-ink-2); }\r\n" +
            "    .rp-paper .rcp-item-total { font-weight: 700; color: var(--rcp-ink); }\r\n" +
            "    .rp-paper .rp-discount   { color: var(--rcp-good); }\r\n" +
            "    .rp-paper .rcp-total-row { font-size: 16px; font-weight: 800; margin-top: 6px; border-top: 1px solid var(--rcp-rule); padding-top: 4px; }\r\n" +
            "    .rp-paper .rcp-footer    { text-align: center; font-size: 10px; color: var(--rcp-ink-2); margin-top: 4px; }\r\n" +
            "\r\n" +
            "    .rp-email-row { display: flex; gap: 8px; align-items: flex-start; flex-wrap: wrap; }\r\n" +
            "    .rp-email-row .rp-email-input { flex: 1 1 200px; min-width: 0; }\r\n" +
            "    .rp-email-row .mud-button-root { margin-top: 6px; }\r\n" +
            "\r\n" +
            "    /* ── Print styles ── */\r\n" +
            "    /* The four buttons as a tidy 2 × 2 grid (in this narrow dialog they used to wrap raggedly). */\r\n" +
            "    .rp-actions { display: grid !important; grid-template-columns: 1fr 1fr; }\r\n" +
            "    .rp-actions > * { width: 100%; }\r\n" +
            "    @media print {\r\n" +
            "        body > * { display: none !important; }\r\n" +
            "        .receipt-paper { display: block !important; box-shadow: none !important; border: none !important;\r\n" +
            "                         border-radius: 0 !important; max-width: 80mm !important; }\r\n" +
            "        .no-print { display: none !important; }\r\n" +
            "        .mud-dialog-container { display: block !important; position: static !important; }\r\n" +
            "        .mud-dialog { box-shadow: none !important; max-width: 80mm !important; }\r\n" +
            "        .mud-dialog-title, .mud-dialog-actions { display: none !important; }\r\n" +
            "    }\r\n" +
            "</style>");
    }
}
