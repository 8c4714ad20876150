/*
 * Lets staff email a receipt and then offers to save a newly typed address as a customer. The
 * render picks one of three views from private fields. While _offer is set, it shows the
 * save-customer form. When a stored address was found and no other address was asked for, it shows
 * a one-click send. Otherwise it shows a typed-address form. OnParametersSetAsync loads the stored
 * address, Send emails the receipt and may open the offer, and SaveCustomer creates the customer
 * and closes the offer. Both actions share _busy, which blocks repeat clicks and disables the
 * buttons while a call is in flight.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Shared.Components.Common;

public class ReceiptEmailPanel : ComponentBase
{
    private const string SendIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3.4 20.4l17.45-7.48c.81-.35.81-1.49 0-1.84L3.4 3.6c-.66-.29-1.39.2-1.39.91L2 9.12c0 .5.37.93.87.99L17 12 2.87 13.88c-.5.07-.87.5-.87 1l.01 4.61c0 .71.73 1.2 1.39.91z\"/>";

    private const string Styles =
        "<style>\n" +
        "    .rep-offer { border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; padding: 12px 14px; background: var(--ix-primary-soft); }\n" +
        "    .rep-offer__title { font-weight: 700; }\n" +
        "    .rep-offer__sub { font-size: .8125rem; color: var(--mud-palette-text-secondary); }\n" +
        "    .rep-f { min-width: 160px; flex: 1 1 160px; }\n" +
        "</style>";

    [Parameter, EditorRequired] public string ReceiptId { get; set; } = "";
    [Parameter] public string CustomerId { get; set; }
    [Parameter] public EventCallback OnSent { get; set; }

    /// <summary>
    /// Dependency injection fills these before the lifecycle methods run, which the null!
    /// initialisers rely on.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private belvaTo.Shared.Infrastructure.State.UserSession Session { get; set; } = null!;
    [Inject] private belvaTo.Shared.Services.Interfaces.ICustomerService Customers { get; set; } = null!;
    [Inject] private IReceiptService ReceiptService { get; set; } = null!;

    /// <summary>
    /// _knownEmail is the trimmed address found for _knownEmailFor, the CustomerId it was looked up
    /// for; null means no address has been found yet.
    /// </summary>
    private string? _knownEmail;
    private string? _knownEmailFor;
    private string _email = "";
    /// <summary>
    /// True while an email or save call runs; Send and SaveCustomer both set it and reset it in
    /// finally.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by the "A different address" link and never cleared in this class, so once chosen, the
    /// typed form stays for the component's lifetime.
    /// </summary>
    private bool _typeOther;
    /// <summary>
    /// _offer shows the save-customer form; _sentTo is the address last sent to and becomes the new
    /// customer's email.
    /// </summary>
    private bool _offer;
    private string _sentTo = "";
    /// <summary>
    /// Name and phone entries for the offer, cleared each time a new offer opens.
    /// </summary>
    private string _first = "", _last = "", _phone = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rep no-print");

        // The branches are checked in order, so an open offer hides both send views even when a
        // stored address exists.
        if (_offer)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "rep-offer");
            builder.AddAttribute(4, "role", "region");
            builder.AddAttribute(5, "aria-label", "Save as a customer");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "rep-offer__title");
            builder.AddContent(8, "Save ");
            builder.AddContent(9, _sentTo);
            builder.AddContent(10, " as a customer?");
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n            ");
            builder.AddMarkupContent(12, "<div class=\"rep-offer__sub\">Next time their receipts go straight to this email, and you can see what they buy.</div>\n            ");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "d-flex gap-2 flex-wrap mt-2");

            builder.OpenComponent<MudTextField<string>>(15);
            builder.AddComponentParameter(16, "Label", "First name");
            builder.AddComponentParameter(17, "Variant", Variant.Outlined);
            builder.AddComponentParameter(18, "Margin", Margin.Dense);
            builder.AddComponentParameter(19, "Immediate", true);
            builder.AddComponentParameter(20, "Class", "rep-f");
            builder.AddComponentParameter(21, "Value", _first);
            // Each ValueChanged writes straight to a field. The callback is created with this as
            // receiver, so the component re-renders after it runs, which lets the Save button's
            // disabled state follow the typing.
            builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _first = value));
            builder.CloseComponent();
            builder.AddMarkupContent(23, "\n                ");

            builder.OpenComponent<MudTextField<string>>(24);
            builder.AddComponentParameter(25, "Label", "Surname (optional)");
            builder.AddComponentParameter(26, "Variant", Variant.Outlined);
            builder.AddComponentParameter(27, "Margin", Margin.Dense);
            builder.AddComponentParameter(28, "Immediate", true);
            builder.AddComponentParameter(29, "Class", "rep-f");
            builder.AddComponentParameter(30, "Value", _last);
            builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _last = value));
            builder.CloseComponent();
            builder.AddMarkupContent(32, "\n                ");

            builder.OpenComponent<MudTextField<string>>(33);
            builder.AddComponentParameter(34, "Label", "Phone (optional)");
            builder.AddComponentParameter(35, "Variant", Variant.Outlined);
            builder.AddComponentParameter(36, "Margin", Margin.Dense);
            builder.AddComponentParameter(37, "InputMode", InputMode.tel);
            builder.AddComponentParameter(38, "Immediate", true);
            builder.AddComponentParameter(39, "Class", "rep-f");
            builder.AddComponentParameter(40, "Value", _phone);
            builder.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _phone = value));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n            ");

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "d-flex gap-2 justify-end mt-2");

            builder.OpenComponent<MudButton>(45);
            builder.AddComponentParameter(46, "Variant", Variant.Text);
            // Declining just closes the offer; _sentTo and the name fields stay until the next
            // offer replaces them.
            builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _offer = false));
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(content => content.AddContent(49, "No thanks")));
            builder.CloseComponent();
            builder.AddMarkupContent(50, "\n                ");

            builder.OpenComponent<MudButton>(51);
            builder.AddComponentParameter(52, "Variant", Variant.Filled);
            builder.AddComponentParameter(53, "Color", Color.Primary);
            // Saving needs a non-blank first name, and SaveCustomer repeats the same check.
            builder.AddComponentParameter(54, "Disabled", _busy || string.IsNullOrWhiteSpace(_first));
            builder.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCustomer));
            builder.AddAttribute(56, "ChildContent", (RenderFragment)(content => content.AddContent(57, "Save customer")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_knownEmail != null && !_typeOther)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "d-flex align-center gap-2 flex-wrap");

            builder.OpenComponent<MudButton>(60);
            builder.AddComponentParameter(61, "Variant", Variant.Filled);
            builder.AddComponentParameter(62, "Color", Color.Primary);
            builder.AddComponentParameter(63, "StartIcon", SendIcon);
            builder.AddComponentParameter(64, "Disabled", _busy);
            // Passing null makes Send use _knownEmail and marks the send as not typed, so no
            // customer offer follows it.
            builder.AddComponentParameter(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Send(null)));
            // The label is read at render time, so it switches to "Sending…" while _busy is true.
            builder.AddAttribute(66, "ChildContent", (RenderFragment)(content => content.AddContent(67, _busy ? "Sending…" : "Email to " + _knownEmail)));
            builder.CloseComponent();
            builder.AddMarkupContent(68, "\n            ");

            builder.OpenComponent<MudLink>(69);
            builder.AddComponentParameter(70, "Typo", Typo.body2);
            builder.AddComponentParameter(71, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _typeOther = true));
            builder.AddAttribute(72, "ChildContent", (RenderFragment)(content => content.AddContent(73, "A different address")));
            builder.CloseComponent();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "d-flex align-start gap-2");

            builder.OpenComponent<MudTextField<string>>(76);
            builder.AddComponentParameter(77, "Label", "Customer email");
            builder.AddComponentParameter(78, "Variant", Variant.Outlined);
            builder.AddComponentParameter(79, "InputType", InputType.Email);
            builder.AddComponentParameter(80, "Margin", Margin.Dense);
            builder.AddComponentParameter(81, "Immediate", true);
            builder.AddComponentParameter(82, "Placeholder", "For example name@example.com");
            builder.AddComponentParameter(83, "Class", "flex-grow-1");
            builder.AddComponentParameter(84, "Value", _email);
            builder.AddComponentParameter(85, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _email = value));
            builder.CloseComponent();
            builder.AddMarkupContent(86, "\n            ");

            builder.OpenComponent<MudButton>(87);
            builder.AddComponentParameter(88, "Variant", Variant.Filled);
            builder.AddComponentParameter(89, "Color", Color.Primary);
            builder.AddComponentParameter(90, "StartIcon", SendIcon);
            builder.AddComponentParameter(91, "Class", "mt-1");
            // The button stays disabled until the text passes LooksLikeEmail; here the check runs
            // on the raw text, while Send trims before checking.
            builder.AddComponentParameter(92, "Disabled", _busy || !LooksLikeEmail(_email));
            builder.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Send(_email)));
            builder.AddAttribute(94, "ChildContent", (RenderFragment)(content => content.AddContent(95, _busy ? "Sending…" : "Send")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(96, "\n\n");
        builder.AddMarkupContent(97, Styles);
    }

    protected override async Task OnParametersSetAsync()
    {
        // The lookup runs at most once per CustomerId after it finds an address. A changed
        // CustomerId drops the address already loaded. Lookup failures are swallowed and
        // leave the typed-address form showing.
        if (CustomerId != _knownEmailFor) { _knownEmail = null; _knownEmailFor = CustomerId; }
        if (string.IsNullOrEmpty(CustomerId) || _knownEmail != null) return;
        try { var c = await Customers.GetByIdAsync(CustomerId!); if (!string.IsNullOrWhiteSpace(c?.Email)) _knownEmail = c!.Email!.Trim(); } catch { }
    }

    private static bool LooksLikeEmail(string? e) => !string.IsNullOrWhiteSpace(e) && e.Contains('@') && e.Trim().LastIndexOf('.') > e.IndexOf('@');

    private async Task Send(string? typed)
    {
        // Blocks a second click while a send is running and does nothing when there is no receipt
        // id.
        if (_busy || string.IsNullOrEmpty(ReceiptId)) return;
        // Typed text wins, then the stored address; with neither, the empty string fails the check
        // below and nothing is sent.
        var to = (typed ?? _knownEmail ?? "").Trim();
        if (!LooksLikeEmail(to)) return;
        _busy = true;
        try
        {
            // EmailAsync reports success as a bool; an exception from it propagates to the caller
            // after finally clears _busy.
            var ok = await ReceiptService.EmailAsync(ReceiptId, to);
            Snackbar.Add(ok ? $"Receipt sent to {to}" : "Couldn't send the receipt. Check the address and try again.", ok ? Severity.Success : Severity.Error);
            if (!ok) return;
            _sentTo = to;
            // OnSent fires on every successful send, before the customer search below.
            await OnSent.InvokeAsync();
            // Typed address + no matching customer = worth one gentle capture moment.
            if (typed != null)
            {
                belvaTo.Shared.Models.DTOs.CustomerDto? match = null;
                // A failed search is swallowed and leaves match null, which opens the offer just
                // as a real miss does; with no ShopId the search is scoped to an empty shop id.
                try { match = await Customers.SearchByEmailAsync(to, Session.ShopId ?? ""); } catch { }
                // Clearing the entries keeps names from an earlier offer out of this one.
                if (match == null) { _first = _last = _phone = ""; _offer = true; }
            }
        }
        finally { _busy = false; }
    }

    private async Task SaveCustomer()
    {
        if (string.IsNullOrWhiteSpace(_first)) return;
        _busy = true;
        try
        {
            // The email is _sentTo, the address just used. The surname goes in trimmed even when
            // empty, while a blank phone is sent as null.
            var created = await Customers.CreateAsync(new belvaTo.Shared.Models.DTOs.CreateCustomerRequest(
                Session.ShopId ?? "",
                _first.Trim(),
                _last.Trim(),
                _sentTo,
                string.IsNullOrWhiteSpace(_phone) ? null : _phone.Trim(),
                null));
            // A null result counts as a failure and gets a warning pointing to the Customers area
            // rather than an error.
            Snackbar.Add(created != null ? $"{_first.Trim()} saved as a customer" : "Couldn't save the customer. Add them under Customers.",
                         created != null ? Severity.Success : Severity.Warning);
            // The offer closes on success and on a null result alike; only an exception from
            // CreateAsync leaves it open.
            _offer = false;
        }
        finally { _busy = false; }
    }
}
