using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using Iso = belvaTo.Shared.Infrastructure.State.PhoneNumbers;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The WhatsApp + Email delivery block for a finished receipt / invoice / quote: a number box and Send on
/// the same line, and email with the document attached as a PDF. <see cref="TransactionId"/> set sends
/// from a saved sale and records the delivery against it; leaving it off sends the document the caller
/// passes (Text / Title) — the path for an invoice or quote that was never rung through the till.
/// </summary>
public class PosSendDocument : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private IReceiptApi Api { get; set; } = default!;

    /// <summary>
    /// Prefixes the ids of both inputs (e.g. "send-wa", "send-email"), so each label's "for" finds
    /// its box. Two of these on one page need different Ids or the ids clash.
    /// </summary>
    [Parameter] public string Id { get; set; } = "send";

    /// <summary>The printed document, as text — used when there is no saved sale to send by id.</summary>
    [Parameter, EditorRequired] public string Text { get; set; } = "";

    /// <summary>Heading for the emailed PDF ("Tax Invoice 1290").</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "Receipt";

    /// <summary>Shown above the number box — who the document is going to.</summary>
    [Parameter] public string? CustomerName { get; set; }

    /// <summary>
    /// Only the on-device WhatsApp share uses this. The server paths and email never see it.
    /// </summary>
    [Parameter] public string Caption { get; set; } = "";

    /// <summary>The printed number ("1290") — added to the document's title.</summary>
    [Parameter] public string? Number { get; set; }

    /// <summary>The sale behind the document — sent by id, recorded against it. Empty for a quote or invoice.</summary>
    [Parameter] public string? TransactionId { get; set; }

    /// <summary>Starting values; anything already saved on the sale / customer is shown for a resend.</summary>
    [Parameter] public string? Phone { get; set; }
    [Parameter] public string? Email { get; set; }

    /// <summary>
    /// Raised only after a send succeeds, whether from the server or on this device. Failures only
    /// raise a warning toast.
    /// </summary>
    [Parameter] public EventCallback OnSent { get; set; }

    private string _phone = "", _email = "";
    private string? _sending;
    private string? _seededFor;
    private string? _waNumber;
    private bool _waBusiness;

    /// <summary>The number normalised to E.164 for this terminal's country, or <c>null</c> when it is not
    /// usable. Re-evaluated on every render: it fills in as the customer types their local number.</summary>
    private string? Intl
    {
        get
        {
            // Recomputed on each read, so the Send button's enabled state, the hint and
            // WhatsAppAsync each use the number as typed at that moment.
            var p = Iso.ToInternational(_phone, PosLocale.Current.CountryIsoCode);
            return p != null && Iso.LooksValid(p) ? p : null;
        }
    }

    /// <summary>
    /// E.g. Title "Tax Invoice" with Number "1290" gives "Tax Invoice 1290". A blank or whitespace
    /// Number leaves the Title alone.
    /// </summary>
    private string DocTitle => string.IsNullOrWhiteSpace(Number) ? Title : $"{Title} {Number}";

    private bool EmailOk => _email.Trim() is { Length: > 4 } e && e.Contains('@') && e.Contains('.');

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pos-send");

        // WhatsApp: number box and Send on one line.
        b.OpenElement(2, "label");
        b.AddAttribute(3, "class", "pos-label mt-3");
        b.AddAttribute(4, "for", Id + "-wa");
        b.AddContent(5, "WhatsApp");
        b.AddContent(6, string.IsNullOrEmpty(CustomerName) ? "" : " — " + CustomerName);
        b.CloseElement();

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "row gap-2");
        b.OpenElement(10, "input");
        b.AddAttribute(11, "id", Id + "-wa");
        b.AddAttribute(12, "class", "pos-input grow");
        b.AddAttribute(13, "type", "tel");
        b.AddAttribute(14, "inputmode", "tel");
        b.AddAttribute(15, "placeholder", "Cell number, e.g. 082 123 4567");
        b.AddAttribute(16, "value", BindConverter.FormatValue(_phone));
        b.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, v => _phone = v, _phone));
        // Tells the renderer that oninput changes "value". Its record of the attribute then
        // follows what was typed, and the next diff does not write the old text back.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        b.OpenElement(19, "button");
        b.AddAttribute(20, "type", "button");
        b.AddAttribute(21, "class", "pos-btn pos-btn--success " + (_sending == "whatsapp" ? "pos-btn--loading" : ""));
        // Both buttons read the same _sending flag, so only one send runs at a time. Unlike email,
        // WhatsApp stays enabled offline because it can share from the device.
        b.AddAttribute(22, "disabled", Intl == null || _sending != null);
        b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, WhatsAppAsync));
        b.OpenComponent<PosIcon>(24);
        b.AddComponentParameter(25, "Name", "message-circle");
        b.AddComponentParameter(26, "Size", 16);
        b.CloseComponent();
        b.AddContent(27, " Send");
        b.CloseElement();
        b.CloseElement();

        // An empty box shows the hint, not the error. The error appears once something unusable is
        // typed.
        if (_phone.Length > 0 && Intl == null)
        {
            b.AddMarkupContent(28, "<div class=\"t-xs c-danger mt-1\">That does not look like a cell number.</div>");
        }
        else
        {
            b.OpenElement(29, "div");
            b.AddAttribute(30, "class", "t-xs muted mt-1");
            b.AddContent(31, _waBusiness
                ? "Sent as a PDF from the shop's WhatsApp" + (string.IsNullOrEmpty(_waNumber) ? "" : " (" + _waNumber + ")") + "."
                : "Opens WhatsApp on this device with the receipt picture.");
            b.CloseElement();
        }

        // Email: address box and Send on one line.
        b.OpenElement(32, "label");
        b.AddAttribute(33, "class", "pos-label mt-3");
        b.AddAttribute(34, "for", Id + "-email");
        b.AddContent(35, "Email ");
        b.AddMarkupContent(36, "<span class=\"muted\">(optional)</span>");
        b.CloseElement();

        b.OpenElement(38, "div");
        b.AddAttribute(39, "class", "row gap-2");
        b.OpenElement(40, "input");
        b.AddAttribute(41, "id", Id + "-email");
        b.AddAttribute(42, "class", "pos-input grow");
        b.AddAttribute(43, "type", "email");
        b.AddAttribute(44, "inputmode", "email");
        b.AddAttribute(45, "placeholder", "customer@example.com");
        b.AddAttribute(46, "value", BindConverter.FormatValue(_email));
        b.AddAttribute(47, "oninput", EventCallback.Factory.CreateBinder(this, v => _email = v, _email));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        b.OpenElement(49, "button");
        b.AddAttribute(50, "type", "button");
        b.AddAttribute(51, "class", "pos-btn " + (_sending == "email" ? "pos-btn--loading" : ""));
        // Email has no on-device fallback, so it is blocked while offline.
        b.AddAttribute(52, "disabled", !EmailOk || _sending != null || !AppState.IsOnline);
        b.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EmailAsync));
        b.OpenComponent<PosIcon>(54);
        b.AddComponentParameter(55, "Name", "mail");
        b.AddComponentParameter(56, "Size", 16);
        b.CloseComponent();
        b.AddContent(57, " Send");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(59, "div");
        b.AddAttribute(60, "class", "t-xs muted mt-1");
        b.AddContent(61, AppState.IsOnline
            ? "Emailed with the receipt attached as a PDF."
            : "Email needs a connection — send it when you're back online.");
        b.CloseElement();

        b.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Seeding runs only when Number, Phone or Email changes. For example, "1290||" stays the
        // same across parent re-renders, so what the clerk typed is not overwritten. TransactionId
        // is not part of the key.
        var key = $"{Number}|{Phone}|{Email}";
        if (_seededFor == key) return;
        _seededFor = key;

        // A null parameter keeps whatever is already in the box instead of clearing it.
        _phone = Phone ?? _phone;
        _email = Email ?? _email;

        // Which WhatsApp that Send uses: the shop's own registered number, or this device's picture link.
        // One question up front, so the clerk pressing Send does not wait on it.
        if (!AppState.IsOnline || string.IsNullOrEmpty(Session.ShopId)) return;
        try
        {
            // The status is asked once per seeding. A throw counts as not registered, so Send goes
            // to the device share.
            var r = await Api.WhatsAppStatusAsync(Session.ShopId);
            _waBusiness  = r.Success && r.Data is { Connected: true };
            _waNumber    = r.Data?.Number;
        }
        catch { _waBusiness = false; }
    }

    private async Task WhatsAppAsync()
    {
        var to = Intl;
        if (to == null) return;
        // Set before the first await so the next render shows the spinner and disables both
        // buttons. The finally blocks clear it on every outcome.
        _sending = "whatsapp";
        try
        {
            // Registered: it goes out as a PDF from the shop's own WhatsApp.
            if (_waBusiness && AppState.IsOnline)
            {
                var r = await SendOnServerAsync("whatsapp", to);
                // r is null when the call threw. That case and NotConnected drop to the device
                // share without a warning. Only a server refusal is shown.
                if (r is { Sent: true })
                {
                    Ui.Success(r.Message ?? "Sent on WhatsApp.");
                    await OnSent.InvokeAsync();
                    return;
                }

                // Could not send it (offline, or WhatsApp declined) — say so and fall back to the app, so
                // the receipt is never blocked on the server being reachable.
                if (r is { NotConnected: false }) Ui.Warn((r.Message ?? "WhatsApp didn't send it.") + " Sharing from this device instead.");
            }

            // No shop WhatsApp registered, or it could not send — share from this device as a picture.
            var fallback = await ReceiptPicture.WhatsAppAsync(JS, Text, Number, to, Caption);
            // A null return counts as shared. Any other value is the message to show.
            if (fallback == null) await OnSent.InvokeAsync();
            else Ui.Warn(fallback);
        }
        finally { _sending = null; }
    }

    private async Task EmailAsync()
    {
        if (!EmailOk) return;
        _sending = "email";
        try
        {
            var to = _email.Trim();

            // With a sale it goes through the branded receipt path (and is recorded against the sale).
            if (TransactionId is { Length: > 0 })
            {
                // There is no fallback here. A null result (the call threw) gets the generic
                // warning.
                var r = await SendOnServerAsync("email", to);
                if (r is { Sent: true }) { Ui.Success("Receipt emailed as a PDF."); await OnSent.InvokeAsync(); }
                else Ui.Warn(r?.Message ?? "The email didn't go. Check the address and try again.");
                return;
            }

            // An invoice or quote — the same document by email, with the right heading.
            try
            {
                // Exceptions are caught here. On the sale path, SendOnServerAsync swallows them
                // instead.
                var res = await Api.SlipEmailAsync(new SlipEmailRequest(DocTitle, Text, to));
                if (res.Success) { Ui.Success($"{Title} emailed as a PDF."); await OnSent.InvokeAsync(); }
                else Ui.Warn(res.Message ?? "The email didn't go. Check the address and try again.");
            }
            catch (Exception ex) { Ui.Warn(UserMessages.ToUserMessage(ex)); }
        }
        finally { _sending = null; }
    }

    /// <summary>The server sends it from the shop's own account and records the delivery against the sale.</summary>
    private async Task<DeliveryResultDto?> SendOnServerAsync(string channel, string to)
    {
        try
        {
            // EmailAsync calls this only when TransactionId is set. So the slip branch is reached
            // only by WhatsApp, with ShopId sent as "" when none is set.
            var res = !string.IsNullOrEmpty(TransactionId)
                ? await Api.SendSaleReceiptAsync(TransactionId!, new SendDocumentRequest(channel, to))
                : await Api.SlipWhatsAppAsync(new SlipWhatsAppRequest(Session.ShopId ?? "", DocTitle, Text, to, Number));
            // A reply without data becomes a result with every flag false, carrying the reply's
            // message. Null is returned only when the call throws.
            return res.Data ?? new DeliveryResultDto(false, channel, false, false, res.Message);
        }
        catch { return null; }   // offline or unreachable — the caller falls back
    }
}
