/*
 * Builds, in code rather than markup, a MudBlazor dialog that edits one customer's credit account
 * and saves it through ICreditService. OnInitialized copies the incoming summary into private
 * fields, or seeds them from the shop defaults when there is no account yet. Every control reads
 * those fields and writes them back through a ValueChanged callback. Save then turns the fields
 * into a single update request, where each "own" switch decides between sending its value and
 * sending a clear flag. On success the dialog closes with the returned data; on failure it stays
 * open and shows the error.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Credit.Dialogs;

/// <summary>
/// Configure a customer's credit account. Each setting has an "own it" switch
/// — off means the customer follows the shop default, which is the point: a
/// group manager sets the shop once and individual customers only diverge when
/// there is a reason. Returns the refreshed <see cref="CreditSummaryDto"/> so
/// the customer page picks up the changes without a second round-trip.
/// </summary>
public class CreditAccountDialog : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ICreditService Credit { get; set; } = null!;

    /// <summary>
    /// Cascaded in by the MudBlazor dialog host; Save closes through it with a result, and the
    /// Cancel button cancels through it without one.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// ShopId and CustomerId are passed unchanged to UpdateAccountAsync; the dialog never checks
    /// them.
    /// </summary>
    [Parameter] public string ShopId { get; set; } = "";
    [Parameter] public string CustomerId { get; set; } = "";
    /// <summary>
    /// A null summary, or one with HasAccount false, sends OnInitialized down the new-account path.
    /// </summary>
    [Parameter] public CreditSummaryDto? Summary { get; set; }

    /// <summary>
    /// DefaultLimit and DefaultTerms only seed the fields for a new account and fill the "Shop
    /// default" hint text; Save never sends them.
    /// </summary>
    [Parameter] public decimal DefaultLimit { get; set; }
    [Parameter] public int DefaultTerms { get; set; } = 30;

    /// <summary>Opens an existing account with buying on account switched on.</summary>
    [Parameter] public bool TurnOn { get; set; }

    /// <summary>
    /// Starts true, so a new account opens with buying on account already on; for an existing
    /// account it is overwritten from the summary.
    /// </summary>
    private bool _enabled = true;

    /// <summary>
    /// Each own flag pairs with the value below it: true sends the value, false sends the matching
    /// Clear flag and the value is ignored.
    /// </summary>
    private bool _ownLimit;
    private decimal _limit;

    private bool _ownTerms;
    private int _terms = 30;

    private bool _ownGrace;
    /// <summary>
    /// Never set on the new-account path, so a new account starts with grace 0 and the own switch
    /// off.
    /// </summary>
    private int _grace;

    private bool _reminders = true;
    private string _channel = "";       // "" = shop default

    /// <summary>
    /// The WhatsApp number and email start empty even for existing accounts; their stored values
    /// appear only as placeholders, so leaving a field blank sends null.
    /// </summary>
    private bool _optIn;
    private string _whatsApp = "";
    private string _email = "";

    private string _notes = "";
    /// <summary>
    /// Never prefilled, so each save needs its own reason; a blank one is sent as null.
    /// </summary>
    private string _reason = "";

    /// <summary>
    /// Disables the Save button and swaps its label while the request is in flight.
    /// </summary>
    private bool _saving;

    protected override void OnInitialized()
    {
        // The property pattern matches only a non-null summary with HasAccount true, so both null
        // and HasAccount false land here.
        if (Summary is not { HasAccount: true })
        {
            // New account — start from the shop default so the switch is a
            // conscious choice rather than a surprising one.
            _limit = DefaultLimit;
            _terms = DefaultTerms;
            // A summary without an account can still carry an opt-in, so it is kept rather than
            // reset to false.
            _optIn = Summary?.WhatsAppOptIn ?? false;
            // Returning here skips the TurnOn check; a new account is already enabled through the
            // default of _enabled.
            return;
        }

        // Cannot be null here because the pattern above has already required a non-null summary.
        var s = Summary;

        _enabled = s.CreditEnabled;

        _ownLimit = !s.UsesDefaultLimit;
        _limit = s.CreditLimit;

        _ownTerms = !s.UsesDefaultTerms;
        _terms = s.TermsDays;

        _ownGrace = !s.UsesDefaultGrace;
        _grace = s.GraceDays;

        _reminders = s.RemindersEnabled;
        // A channel that follows the shop default is held as "", which matches the "Shop default"
        // item in the channel select.
        _channel = s.UsesDefaultChannel ? "" : s.Channel;

        _optIn = s.WhatsAppOptIn;
        _notes = s.Notes ?? "";

        // Applied last so it overrides a stored disabled flag, while every other setting keeps its
        // stored value.
        if (TurnOn) _enabled = true;
    }

    private async Task Save()
    {
        // Set before the await, so Blazor's render at the first yield already shows the button
        // disabled with "Saving…".
        _saving = true;

        // Example: own limit off with _limit 500 sends CreditLimit null and ClearCreditLimit true,
        // and the 500 typed earlier is dropped.
        var result = await Credit.UpdateAccountAsync(ShopId, CustomerId, new UpdateCreditAccountRequest
        {
            CreditEnabled = _enabled,

            // Off = follow the shop default. Null on the wire reads as "leave
            // it alone" on other fields, so the flags are what clear.
            CreditLimit = _ownLimit ? _limit : null,
            ClearCreditLimit = !_ownLimit,

            TermsDays = _ownTerms ? _terms : null,
            ClearTerms = !_ownTerms,

            GraceDays = _ownGrace ? _grace : null,
            ClearGrace = !_ownGrace,

            RemindersEnabled = _reminders,

            PreferredChannel = _channel,

            WhatsAppNumber = string.IsNullOrWhiteSpace(_whatsApp) ? null : _whatsApp,
            Email = string.IsNullOrWhiteSpace(_email) ? null : _email,
            WhatsAppOptIn = _optIn,

            Notes = _notes,

            Reason = string.IsNullOrWhiteSpace(_reason) ? null : _reason
        });

        // Reset ahead of both outcomes so that after a failed save the button works again and the
        // entered values remain for a retry.
        _saving = false;

        if (!result.Ok)
        {
            // The dialog stays open, so the user can correct the input and save again.
            Snackbar.Add(result.Error, Severity.Error);
            return;
        }

        Snackbar.Add("Credit settings saved", Severity.Success);
        // The refreshed data goes back to the caller inside DialogResult.Ok.
        MudDialog.Close(DialogResult.Ok(result.Data));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site, because Blazor's diffing matches frames by
        // sequence, so branches must not reuse each other's numbers.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // The method groups are cast to RenderFragment, so the dialog calls them on every render
        // and they always read the current field values.
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        RenderSwitch(builder, 0, "Allow this customer to buy on account", _enabled, v => _enabled = v, "mb-3");

        builder.OpenComponent<MudGrid>(1);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(grid =>
        {
            // Each item is full width at xs 12 and half width from sm 6 up; the last three pass
            // null and stay full width at every size.
            RenderItem(grid, 0, 12, 6, RenderLimit);
            RenderItem(grid, 1, 12, 6, RenderTerms);
            RenderItem(grid, 2, 12, 6, RenderGrace);
            RenderItem(grid, 3, 12, 6, RenderChannel);
            RenderItem(grid, 4, 12, 6, RenderWhatsAppNumber);
            RenderItem(grid, 5, 12, 6, RenderEmail);
            RenderItem(grid, 6, 12, null, RenderMessaging);
            RenderItem(grid, 7, 12, null, RenderNotes);
            RenderItem(grid, 8, 12, null, RenderReason);
        }));
        builder.CloseComponent();
    }

    private void RenderLimit(RenderTreeBuilder builder)
    {
        RenderSwitch(builder, 0, "Own credit limit", _ownLimit, v => _ownLimit = v);

        // The input (sequences 1 to 10) and the default hint (11) use different numbers, so the
        // diff treats them as distinct frames when the switch flips.
        if (_ownLimit)
        {
            builder.OpenComponent<MudNumericField<decimal>>(1);
            builder.AddComponentParameter(2, "Label", "Credit limit");
            builder.AddComponentParameter(3, "Min", 0m);
            builder.AddComponentParameter(4, "Variant", Variant.Outlined);
            builder.AddComponentParameter(5, "Format", "N2");
            builder.AddComponentParameter(6, "Adornment", Adornment.Start);
            builder.AddComponentParameter(7, "AdornmentText", Money.Symbol);
            builder.AddComponentParameter(8, "Class", "mt-2");
            builder.AddComponentParameter(9, "Value", _limit);
            builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _limit = v));
            builder.CloseComponent();
            return;
        }

        RenderText(builder, 11, Typo.body2, "ix-muted mt-2", "Shop default: " + Money.F(DefaultLimit, 2));
    }

    private void RenderTerms(RenderTreeBuilder builder)
    {
        RenderSwitch(builder, 0, "Own payment terms", _ownTerms, v => _ownTerms = v);

        if (_ownTerms)
        {
            builder.OpenComponent<MudSelect<int>>(1);
            builder.AddComponentParameter(2, "Label", "Payment terms");
            builder.AddComponentParameter(3, "Variant", Variant.Outlined);
            builder.AddComponentParameter(4, "Class", "mt-2");
            builder.AddComponentParameter(5, "Value", _terms);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _terms = v));
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(items =>
            {
                RenderSelectItem(items, 0, 0, "Due immediately");
                RenderSelectItem(items, 1, 7, "7 days");
                RenderSelectItem(items, 2, 14, "14 days");
                RenderSelectItem(items, 3, 30, "30 days");

                // A value outside the presets, such as 45 entered in the numeric field below, adds
                // a "45 days" item at sequence 4 so the select can still show it.
                if (_terms is not (0 or 7 or 14 or 30))
                    RenderSelectItem(items, 4, _terms, $"{_terms} days");
            }));
            builder.CloseComponent();

            // The select and this field share _terms, so a change in either one shows in the other
            // on the next render; custom days are limited to 0 to 365.
            builder.OpenComponent<MudNumericField<int>>(8);
            builder.AddComponentParameter(9, "Label", "Or a custom number of days");
            builder.AddComponentParameter(10, "Min", 0);
            builder.AddComponentParameter(11, "Max", 365);
            builder.AddComponentParameter(12, "Variant", Variant.Outlined);
            builder.AddComponentParameter(13, "Class", "mt-2");
            builder.AddComponentParameter(14, "Value", _terms);
            builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _terms = v));
            builder.CloseComponent();
            return;
        }

        RenderText(builder, 16, Typo.body2, "ix-muted mt-2", "Shop default: " + CreditUi.Terms(DefaultTerms));
    }

    private void RenderGrace(RenderTreeBuilder builder)
    {
        RenderSwitch(builder, 0, "Own grace period", _ownGrace, v => _ownGrace = v);

        // Unlike limit and terms, no shop-default hint is rendered when this switch is off.
        if (_ownGrace)
        {
            builder.OpenComponent<MudNumericField<int>>(1);
            builder.AddComponentParameter(2, "Label", "Grace days after the due date");
            builder.AddComponentParameter(3, "Min", 0);
            builder.AddComponentParameter(4, "Max", 90);
            builder.AddComponentParameter(5, "Variant", Variant.Outlined);
            builder.AddComponentParameter(6, "Class", "mt-2");
            builder.AddComponentParameter(7, "Value", _grace);
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _grace = v));
            builder.CloseComponent();
        }
    }

    private void RenderChannel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Label", "Send account messages by");
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        // The item values must equal the stored channel strings; "" stands for the shop default
        // and is sent as-is, not as null.
        builder.AddComponentParameter(3, "Value", _channel);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _channel = v));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(items =>
        {
            RenderSelectItem(items, 0, "", "Shop default");
            RenderSelectItem(items, 1, "WhatsApp", "WhatsApp");
            RenderSelectItem(items, 2, "Email", "Email");
            RenderSelectItem(items, 3, "Both", "WhatsApp and email");
        }));
        builder.CloseComponent();
    }

    private void RenderWhatsAppNumber(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", "WhatsApp number");
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "InputMode", InputMode.tel);
        // The stored number appears only as a placeholder; the bound value starts empty, as set up
        // in the field declarations.
        builder.AddComponentParameter(4, "Placeholder", Summary?.WhatsAppNumber);
        builder.AddComponentParameter(5, "Value", _whatsApp);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _whatsApp = v));
        builder.CloseComponent();
    }

    private void RenderEmail(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", "Email for statements");
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "InputType", InputType.Email);
        builder.AddComponentParameter(4, "Placeholder", Summary?.Email);
        builder.AddComponentParameter(5, "Value", _email);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _email = v));
        builder.CloseComponent();
    }

    private void RenderMessaging(RenderTreeBuilder builder)
    {
        RenderSwitch(builder, 0, "Send payment reminders", _reminders, v => _reminders = v);
        RenderSwitch(builder, 1, "Customer agreed to WhatsApp messages", _optIn, v => _optIn = v);
        // This caption is only text; the dialog does not tie the reminder switch to the opt-in
        // switch.
        RenderText(builder, 2, Typo.caption, "ix-muted d-block",
            "WhatsApp reminders only go to customers who agreed to receive them (POPIA).");
    }

    private void RenderNotes(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", "Notes (only staff see these)");
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Lines", 2);
        builder.AddComponentParameter(4, "Value", _notes);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _notes = v));
        builder.CloseComponent();
    }

    private void RenderReason(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", "Reason for the change");
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        // The reason is sent with the request only when it is not blank.
        builder.AddComponentParameter(3, "HelperText", "Kept in the audit trail, e.g. Reliable payer for 2 years");
        builder.AddComponentParameter(4, "Value", _reason);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _reason = v));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        // Cancel closes without a result and sends no request, so the fields edited so far are
        // discarded.
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Variant", Variant.Filled);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "Disabled", _saving);
        // The EventCallback awaits the Task returned by Save and re-renders when it completes,
        // which shows the reset of _saving.
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(b => b.AddContent(0, _saving ? "Saving…" : "Save")));
        builder.CloseComponent();
    }

    private void RenderSwitch(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> setValue, string? cssClass = null)
    {
        // The region gives each helper call its own sequence space, so the inner numbers 0 to 5
        // can repeat across calls while the outer sequence marks the call site.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSwitch<bool>>(0);
        builder.AddComponentParameter(1, "Color", Color.Primary);
        builder.AddComponentParameter(2, "Label", label);
        // When the class is null the parameter is left out, so the switch keeps its own default
        // class.
        if (cssClass is not null) builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderItem(RenderTreeBuilder builder, int sequence, int xs, int? sm, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", xs);
        // The sm breakpoint is set only when a value is given; otherwise the xs width applies at
        // every size.
        if (sm is int small) builder.AddComponentParameter(2, "sm", small);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Generic so that one helper serves both the int terms select and the string channel select,
    /// with T matching the select's own type.
    /// </summary>
    private static void RenderSelectItem<T>(RenderTreeBuilder builder, int sequence, T value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a MudText in its own region, so callers only need one outer sequence number each.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int sequence, Typo typo, string cssClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
