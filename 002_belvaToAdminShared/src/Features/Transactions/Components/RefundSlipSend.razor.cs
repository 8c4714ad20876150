/*
 * Lets staff deliver a refund slip in three ways: by WhatsApp to a phone number, by email to an
 * address, or as a PDF saved or shared on the device. Every channel carries the same plain text,
 * which RefundSlip.ToText builds from the refund, the session's shop name and the sale number.
 * Phone and email start from the parent's parameters and are then kept in private fields that the
 * text boxes edit. The phone is checked against the configured country on every render. Share and
 * SendEmail set a shared busy flag that disables every button until the call ends, and report
 * outcomes and exceptions through the snackbar.
 */
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Components;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Transactions.Components;

/// <summary>
/// Send-by-WhatsApp / send-by-email / Save-as-PDF controls for a customer's refund slip.
/// It builds the slip's own text (<see cref="RefundSlip"/>); the slip is plain text,
/// so it goes out as text plus a PDF.
/// </summary>
public class RefundSlipSend : ComponentBase
{
    private const string WhatsAppIcon = "<path d=\"M16.75 13.96c.25.13.41.2.46.3.06.11.04.61-.21 1.18-.2.56-1.24 1.1-1.7 1.12-.46.02-.47.36-2.96-.73-2.49-1.09-3.99-3.75-4.11-3.92-.12-.17-.96-1.38-.92-2.61.05-1.22.69-1.8.95-2.04.24-.26.51-.29.68-.26h.47c.15 0 .36-.06.55.45l.69 1.87c.06.13.1.28.01.44l-.27.41-.39.42c-.12.12-.26.25-.12.5.12.26.62 1.09 1.32 1.78.91.88 1.71 1.17 1.95 1.3.24.14.39.12.54-.04l.81-.94c.19-.25.35-.19.58-.11l1.67.88M12 2a10 10 0 0 1 10 10 10 10 0 0 1-10 10c-1.97 0-3.8-.57-5.35-1.55L2 22l1.55-4.65A9.969 9.969 0 0 1 2 12 10 10 0 0 1 12 2m0 2a8 8 0 0 0-8 8c0 1.72.54 3.310 1.46 4.61L4.5 19.5l2.89-.96A7.95 7.95 0 0 0 12 20a8 8 0 0 0 8-8 8 8 0 0 0-8-8z\"/>";
    private const string EmailIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm-.4 4.25l-7.07 4.42c-.32.2-.74.2-1.06 0L4.4 8.25c-.25-.16-.4-.43-.4-.72 0-.67.73-1.07 1.3-.72L12 11l6.7-4.19c.57-.35 1.3.05 1.3.72 0 .29-.15.56-.4.72z\"/>";
    private const string PdfIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v1.25c0 .41-.34.75-.75.75s-.75-.34-.75-.75V8c0-.55.45-1 1-1H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2c-.28 0-.5-.22-.5-.5v-5c0-.28.22-.5.5-.5h2c.83 0 1.5.67 1.5 1.5v3zm4-3.75c0 .41-.34.75-.75.75H19v1h.75c.41 0 .75.34.75.75s-.34.75-.75.75H19v1.25c0 .41-.34.75-.75.75s-.75-.34-.75-.75V8c0-.55.45-1 1-1h1.25c.41 0 .75.34.75.75zM9 9.5h1v-1H9v1zM3 6c-.55 0-1 .45-1 1v13c0 1.1.9 2 2 2h13c.55 0 1-.45 1-1s-.45-1-1-1H5c-.55 0-1-.45-1-1V7c0-.55-.45-1-1-1zm11 5.5h1v-3h-1v3z\"/>";

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IFileSaver Saver { get; set; } = null!;
    /// <summary>
    /// One API client serves all three server calls: the WhatsApp send, PDF generation and email.
    /// </summary>
    [Inject] private IReceiptApi Documents { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;

    [Parameter, EditorRequired] public TransactionRefundDto Refund { get; set; } = new();
    [Parameter] public string SaleNumber { get; set; } = "";
    [Parameter] public string? CustomerName { get; set; }
    /// <summary>The customer's cell/phone number, if known. Prefilled.</summary>
    [Parameter] public string? Phone { get; set; }
    /// <summary>The customer's email address, if known. Prefilled.</summary>
    [Parameter] public string? Email { get; set; }

    /// <summary>
    /// Editable copies of Phone and Email; the text boxes bind to these fields and never to the
    /// parameters.
    /// </summary>
    private string _phone = "";
    private string _email = "";
    /// <summary>
    /// Set while Share or SendEmail is awaiting. Because an EventCallback handler renders at its
    /// first await and again when its task ends, the buttons stay disabled for the whole call.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex gap-2 align-start mt-3");
        builder.OpenComponent<MudTextField<string>>(2);
        // Immediate pushes each keystroke into _phone, so the validity check and the Send button's
        // state update while the user types rather than on blur.
        builder.AddComponentParameter(3, "Immediate", true);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "InputType", InputType.Telephone);
        builder.AddComponentParameter(7, "Label",
            "Send to WhatsApp" + (string.IsNullOrEmpty(CustomerName) ? "" : " — " + CustomerName));
        builder.AddComponentParameter(8, "Placeholder", "Customer's cell number");
        // The error appears only once something has been typed, so an empty box is not flagged
        // even though its Send button stays disabled.
        builder.AddComponentParameter(9, "Error", _phone.Length > 0 && !PhoneOk);
        builder.AddComponentParameter(10, "ErrorText", "That doesn't look like a cell number yet.");
        builder.AddComponentParameter(11, "Value", _phone);
        builder.AddComponentParameter(12, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _phone = value));
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(14);
        builder.AddComponentParameter(15, "Variant", Variant.Filled);
        builder.AddComponentParameter(16, "Color", Color.Success);
        builder.AddComponentParameter(17, "StartIcon", WhatsAppIcon);
        builder.AddComponentParameter(18, "Class", "mt-1");
        builder.AddComponentParameter(19, "Disabled", _busy || !PhoneOk);
        builder.AddComponentParameter(20, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Share(_phone)));
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(b => b.AddContent(22, "Send")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "d-flex gap-2 align-start mt-2");
        builder.OpenComponent<MudTextField<string>>(26);
        builder.AddComponentParameter(27, "Immediate", true);
        builder.AddComponentParameter(28, "Variant", Variant.Outlined);
        builder.AddComponentParameter(29, "Margin", Margin.Dense);
        builder.AddComponentParameter(30, "InputType", InputType.Email);
        builder.AddComponentParameter(31, "Label", "Send by email");
        builder.AddComponentParameter(32, "Placeholder", "name@example.com");
        builder.AddComponentParameter(33, "Value", _email);
        builder.AddComponentParameter(34, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _email = value));
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(36);
        builder.AddComponentParameter(37, "Variant", Variant.Filled);
        builder.AddComponentParameter(38, "Color", Color.Primary);
        builder.AddComponentParameter(39, "StartIcon", EmailIcon);
        builder.AddComponentParameter(40, "Class", "mt-1");
        // The only requirement is a '@' in the address; the address is trimmed when it is sent.
        builder.AddComponentParameter(41, "Disabled", _busy || !_email.Contains('@'));
        builder.AddComponentParameter(42, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, SendEmail));
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(b => b.AddContent(44, "Send")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "d-flex justify-end mt-1");
        builder.OpenComponent<MudButton>(48);
        builder.AddComponentParameter(49, "Variant", Variant.Text);
        builder.AddComponentParameter(50, "Size", Size.Small);
        builder.AddComponentParameter(51, "StartIcon", PdfIcon);
        builder.AddComponentParameter(52, "Disabled", _busy);
        builder.AddComponentParameter(53, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Share(null)));
        builder.AddAttribute(54, "ChildContent", (RenderFragment)(b => b.AddContent(55, "Save as PDF")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>Prefill the sale's cell number and email the first time we have them.</summary>
    protected override void OnParametersSet()
    {
        // Each parameter is copied only while the local field is empty, so a later parameter
        // update never overwrites what the user typed. If the user clears the box, the next update
        // fills it again.
        if (_phone.Length == 0 && !string.IsNullOrEmpty(Phone))
            _phone = Phone!;
        if (_email.Length == 0 && !string.IsNullOrEmpty(Email))
            _email = Email!;
    }

    /// <summary>True once the phone is written the way the configured country reads --
    /// national or international forms both normalize the same way.</summary>
    private bool PhoneOk
    {
        get
        {
            // A null result means the input could not be read as a number for the configured
            // country, and that counts as invalid.
            string? normalized = PhoneNumbers.ToInternational(_phone, PosLocale.Current.CountryIsoCode);
            return normalized is not null && PhoneNumbers.LooksValid(normalized);
        }
    }

    /// <summary>The refund slip as the one plain-text document every channel shares. It uses the LIVE
    /// shop name -- same rule as the screen, so a slip renders identically whether you print it, save it
    /// or send it.</summary>
    private string Text => RefundSlip.ToText(Refund, Session.ShopName ?? "", SaleNumber, 32);

    /// <summary>
    /// Trim drops the trailing space when Number renders empty, leaving plain "Refund slip"; with a
    /// number of 17 the title is "Refund slip 17".
    /// </summary>
    private string Title => ("Refund slip " + Refund.Number).Trim();

    /// <summary>Sends by WhatsApp on the server (when a phone is supplied), otherwise shares or saves the PDF.</summary>
    private async Task Share(string? phone)
    {
        _busy = true;
        try
        {
            // If DocumentShare.International yields a recipient and the server-side WhatsApp send
            // reports success, the method ends here. Otherwise, including when the server send
            // fails, it falls through to building the PDF.
            string? to = DocumentShare.International(phone);
            if (to is not null
                && await DocumentShare.TrySendOnServerAsync(
                    () => Documents.SlipWhatsAppAsync(new SlipWhatsAppRequest(Session.ShopId ?? "", Title, Text, to, Refund.Number)),
                    to, Snackbar))
                return;

            // A PDF we could not make has no fallback. Say so plainly.
            byte[]? pdf = await DocumentShare.ReadPdfAsync(
                await Documents.SlipPdfAsync(new SlipDocumentRequest(Title, Text)));
            if (pdf is null)
            {
                Snackbar.Add("Couldn't make the PDF. Try again.", Severity.Error);
                return;
            }
            // The file name swaps spaces for hyphens, so "Refund slip 17" becomes
            // "Refund-slip-17.pdf". The original phone argument is passed on to ShareAsync as
            // well.
            await DocumentShare.ShareAsync(pdf, Title.Replace(' ', '-') + ".pdf",
                "refund slip", phone, Saver, JS, Snackbar);
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _busy = false; }
    }

    /// <summary>Emails the refund slip through the Api.</summary>
    private async Task SendEmail()
    {
        _busy = true;
        try
        {
            // The address is trimmed both here and in the success message, so spaces typed around
            // it in the box do not reach the API.
            var r = await Documents.SlipEmailAsync(new SlipEmailRequest(
                Title, Text, _email.Trim(),
                "Here is your refund slip from " + Session.ShopName + "."));
            // The API reports failure through Success rather than by throwing. Its Message is
            // shown when present, otherwise a generic line; thrown exceptions go through
            // UserMessages in the catch below.
            Snackbar.Add(r.Success ? "Refund slip sent to " + _email.Trim() : (r.Message ?? "Couldn't send the email."),
                         r.Success ? Severity.Success : Severity.Error);
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _busy = false; }
    }
}
