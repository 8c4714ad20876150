using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace belvaTo.Admin.Shared.Shared.Components.Common;

/// <summary>
/// Button that first tries to have the server send the sale receipt to the customer's phone, and
/// otherwise fetches the PDF and hands it to the device. The whole flow is best effort per step;
/// any unhandled failure ends as an error snackbar.
/// </summary>
public class ReceiptPdfButton : ComponentBase
{
    private const string WhatsAppIcon = "<path d=\"M16.75 13.96c.25.13.41.2.46.3.06.11.04.61-.21 1.18-.2.56-1.24 1.1-1.7 1.12-.46.02-.47.36-2.96-.73-2.49-1.09-3.99-3.75-4.11-3.92-.12-.17-.96-1.38-.92-2.61.05-1.22.69-1.8.95-2.04.24-.26.51-.29.68-.26h.47c.15 0 .36-.06.55.45l.69 1.87c.06.13.1.28.01.44l-.27.41-.39.42c-.12.12-.26.25-.12.5.12.26.62 1.09 1.32 1.78.91.88 1.71 1.17 1.95 1.3.24.14.39.12.54-.04l.81-.94c.19-.25.35-.19.58-.11l1.67.88M12 2a10 10 0 0 1 10 10 10 10 0 0 1-10 10c-1.97 0-3.8-.57-5.35-1.55L2 22l1.55-4.65A9.969 9.969 0 0 1 2 12 10 10 0 0 1 12 2m0 2a8 8 0 0 0-8 8c0 1.72.54 3.31 1.46 4.61L4.5 19.5l2.89-.96A7.95 7.95 0 0 0 12 20a8 8 0 0 0 8-8 8 8 0 0 0-8-8z\"/>";

    [Parameter, EditorRequired] public string ReceiptId { get; set; } = "";
    [Parameter] public string? ReceiptNumber { get; set; }

    // Recover the customer's phone + open a chat. Optional: when absent (e.g.
    // the small default button) the button still downloads the PDF.
    [Parameter] public string? CustomerId { get; set; }
    [Parameter] public string? TransactionId { get; set; }

    [Inject] private IFileSaver? Saver { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ICustomerService? Customers { get; set; }
    [Inject] private IReceiptApi? Receipts { get; set; }
    [Inject] private UserSession Session { get; set; } = default!;

    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "StartIcon", WhatsAppIcon);
        // Disabled while a send is running so a double click cannot start two sends, and when
        // there is no receipt to fetch.
        builder.AddComponentParameter(3, "Disabled", _busy || string.IsNullOrEmpty(ReceiptId));
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Share));
        builder.AddComponentParameter(5, "aria-label", "Send the receipt as a PDF (WhatsApp or download)");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
            content.AddContent(7, _busy ? "Preparing…" : "PDF / WhatsApp")));
        builder.CloseComponent();
    }

    private async Task Share()
    {
        // Set before any await so the first render after the click shows "Preparing…" and the
        // button disabled; the finally block always clears it.
        _busy = true;
        try
        {
            string? phone = null;
            if (!string.IsNullOrEmpty(CustomerId))
            {
                // A failed customer lookup only costs the phone number; the PDF path below still
                // runs with phone left null.
                try { phone = (await Customers!.GetByIdAsync(CustomerId))?.Phone; } catch { /* best effort */ }
            }

            // WhatsApp first: when we can open chat AND every copy can be sent
            // by the server, this completes the WHOLE job — the recipient is
            // reachable from any device, and nothing makes this device produce
            // or save a file. Only when that's unavailable do we fall through to
            // rendering the PDF here and handing it to the device, which is the
            // documented fallback.
            var to = !string.IsNullOrEmpty(TransactionId) ? DocumentShare.International(phone) : null;
            // Returning here skips the PDF download entirely, so a successful server send never
            // also saves a file on this device.
            if (to != null && await DocumentShare.TrySendOnServerAsync(
                    () => Receipts!.SendSaleReceiptAsync(TransactionId!, new SendDocumentRequest("whatsapp", to)),
                    to, Snackbar))
                return;

            // A null result means the PDF could not be read; the user gets a retry message rather
            // than an exception.
            var bytes = await DocumentShare.ReadPdfAsync(await Receipts!.GetPdfAsync(ReceiptId));
            if (bytes == null) { Snackbar.Add("Couldn't make the PDF. Try again.", Severity.Error); return; }

            // Keeps only letters, digits and '-', so "R/2024 07" becomes "Receipt-R202407.pdf"; a
            // missing number falls back to "Receipt-receipt.pdf".
            var fileName = $"Receipt-{new string((ReceiptNumber ?? "receipt").Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray())}.pdf";
            await DocumentShare.ShareAsync(bytes, fileName, "receipt", phone, Saver, JS, Snackbar);
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _busy = false; }
    }
}
