/*
 * Shows a finished sale's receipt in a small modal: the receipt text as it will print, controls to
 * send it to the customer, and buttons to print, share or finish. Each time parameters arrive, the
 * receipt text is rebuilt from the transaction and banner. The customer's phone and email are
 * fetched only once per transaction to prefill the send form. Every way of finishing, whether
 * send, print or done, goes through one callback that prefers OnDone and otherwise uses OnClose.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace belvaTo.POS.Hybrid.Shared.Pos;

public class PosReceiptSheet : ComponentBase {
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ICustomerService Customers { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private PosUiService Ui { get; set; } = null!;
    [Inject] private ReceiptPrinting Printer { get; set; } = null!;

    /// <summary>
    /// Required: the receipt text, the header number, the send form and the customer lookup all
    /// read from this transaction.
    /// </summary>
    [Parameter][EditorRequired] public TransactionDto Tx { get; set; } = null!;
    [Parameter] public string? Banner { get; set; }
    /// The label on the done button.
    [Parameter] public string DoneLabel { get; set; } = "Done";
    [Parameter] public EventCallback OnClose { get; set; }
    /// Called when it's done — sent / printed / done. When omitted, falls back to <see cref="OnClose"/>.
    [Parameter] public EventCallback OnDone { get; set; }

    /// <summary>
    /// True while a print call is awaited; it disables the print button and adds the loading class.
    /// </summary>
    private bool _printing;
    private string _text = "";
    private string? _phone, _email;
    /// <summary>
    /// Id of the transaction whose customer contact was last looked up. A matching Id skips the
    /// lookup on later parameter sets.
    /// </summary>
    private string? _loadedFor;

    /// <summary>
    /// Hosts the sheet inside PosModal at z-index 1100 and passes OnClose through, so closing the
    /// modal and pressing the header close button act alike.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Size", "sm");
        builder.AddComponentParameter(2, "OnClose", OnClose);
        builder.AddComponentParameter(3, "AriaLabel", "Receipt");
        builder.AddComponentParameter(4, "ZIndex", 1100);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderSheet);
        builder.CloseComponent();
    }

    private void RenderSheet(RenderTreeBuilder b) {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pos-modal__head");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
        Icon(b, 4, "receipt", 18);
        b.CloseElement();
        b.OpenElement(7, "div");
        b.AddMarkupContent(8, "<div class=\"pos-modal__title\">Receipt</div>");
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "pos-modal__sub pos-mono");
        b.AddContent(11, Tx.TransactionNumber);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(12, "button");
        b.AddAttribute(13, "type", "button");
        b.AddAttribute(14, "class", "pos-iconbtn pos-iconbtn--sm pos-modal__close");
        // The header close button calls OnClose directly, bypassing OnDone, so closing never
        // counts as finishing.
        b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        b.AddAttribute(16, "aria-label", "Close");
        Icon(b, 17, "x", 14);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(20, "pre");
        b.AddAttribute(21, "class", "pos-receipt-paper");
        b.AddAttribute(22, "aria-label", "Receipt text");
        b.AddContent(23, _text);
        b.CloseElement();

        b.OpenComponent<PosSendDocument>(24);
        b.AddComponentParameter(25, "Id", "rcpt");
        b.AddComponentParameter(26, "Text", _text);
        b.AddComponentParameter(27, "Title", "Receipt");
        b.AddComponentParameter(28, "Number", Tx.TransactionNumber);
        b.AddComponentParameter(29, "Caption", Caption);
        // An unsynced sale passes a null id, so the send component gets an id only once the sale
        // exists on the server.
        b.AddComponentParameter(30, "TransactionId", Tx.IsSynced ? Tx.Id : null);
        b.AddComponentParameter(31, "CustomerName", Tx.CustomerName);
        b.AddComponentParameter(32, "Phone", _phone);
        b.AddComponentParameter(33, "Email", _email);
        b.AddComponentParameter(34, "OnSent", EventCallback.Factory.Create(this, Sent));
        b.CloseComponent();

        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "row gap-2 mt-4");
        // A configured printer gets a Print button, and a supported but unconfigured one gets a
        // setup button. Otherwise neither shows and only Share remains in this row.
        if (Printer.IsConfigured) {
            b.OpenElement(37, "button");
            b.AddAttribute(38, "type", "button");
            b.AddAttribute(39, "class", "pos-btn pos-btn--lg grow " + (_printing ? "pos-btn--loading" : ""));
            b.AddAttribute(40, "disabled", _printing);
            b.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
            Icon(b, 42, "printer", 16);
            b.AddContent(45, " Print");
            b.CloseElement();
        } else if (Printer.IsSupported) {
            b.OpenElement(46, "button");
            b.AddAttribute(47, "type", "button");
            b.AddAttribute(48, "class", "pos-btn pos-btn--lg grow");
            b.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetUpPrinter));
            Icon(b, 50, "printer", 16);
            b.AddContent(53, " Set up printer");
            b.CloseElement();
        }
        b.OpenElement(54, "button");
        b.AddAttribute(55, "type", "button");
        b.AddAttribute(56, "class", "pos-btn pos-btn--lg grow");
        b.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShareAsync));
        Icon(b, 58, "share", 16);
        b.AddContent(61, " Share");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(62, "button");
        b.AddAttribute(63, "type", "button");
        b.AddAttribute(64, "class", "pos-btn pos-btn--primary pos-btn--lg pos-btn--block mt-2");
        // Done takes the same route as a completed send or print, so OnDone fires whichever one
        // ends the sheet.
        b.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Sent));
        Icon(b, 66, "check", 16);
        b.AddContent(69, " " + DoneLabel);
        b.CloseElement();
    }

    /// <summary>
    /// Uses three sequence numbers, seq through seq+2, so callers leave gaps after each call (4
    /// then 7, 42 then 45).
    /// </summary>
    private static void Icon(RenderTreeBuilder b, int seq, string name, int size) {
        b.OpenComponent<PosIcon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    protected override async Task OnParametersSetAsync() {
        // Rebuilt on every parameter set, so a changed Banner shows even when the same transaction
        // is passed again.
        _text = Printer.SaleText(Tx, Banner);
        if (_loadedFor == Tx.Id) return;   // only look the customer up once per sale
        _loadedFor = Tx.Id;
        // Cleared before the lookup so a previous sale's contact never prefills a different
        // customer's send form.
        _phone = null; _email = null;
        if (!string.IsNullOrEmpty(Tx.CustomerId)) {
            try {
                // A lookup that fails or finds no customer leaves both fields null, and the send
                // form starts empty.
                var c = await Customers.GetByIdAsync(Tx.CustomerId);
                if (c is not null) { if (!string.IsNullOrEmpty(c.Phone)) _phone = c.Phone; if (!string.IsNullOrEmpty(c.Email)) _email = c.Email; }
            } catch { /* no prefill */ }
        }
    }

    private string Caption => $"Your receipt {Tx.TransactionNumber} — thank you!";

    private Task Sent() => OnDone.HasDelegate ? OnDone.InvokeAsync() : OnClose.InvokeAsync();

    private async Task ShareAsync() {
        // A non-null return is an error message, shown as a warning. The sheet stays open either
        // way.
        var error = await ReceiptPicture.ShareAsync(JS, _text, Tx.TransactionNumber, "Receipt " + Tx.TransactionNumber);
        if (error is not null) Ui.Warn(error);
    }

    private async Task PrintAsync() {
        // Set before the await, so the render that follows the handler's first yield shows the
        // button disabled and loading.
        _printing = true;
        var (ok, reason) = await Printer.PrintSaleAsync(Tx, Banner);
        _printing = false;
        // Success finishes the sheet through Sent; a failure warns and keeps it open.
        if (ok) { Ui.Success("Receipt printed"); await Sent(); }
        else Ui.Warn(reason ?? "The receipt didn't print.");   // stay open so they can retry
    }

    /// <summary>
    /// Closes the sheet first, then navigates to settings without forcing a full page load.
    /// </summary>
    private async Task SetUpPrinter() { await OnClose.InvokeAsync(); Nav.NavigateTo("/settings", false); }
}
