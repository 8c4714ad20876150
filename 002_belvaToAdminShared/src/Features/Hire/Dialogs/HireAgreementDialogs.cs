/*
 * Two MudBlazor dialogs that act on a hire agreement passed in as a parameter: one records a
 * payment and the other takes the item back and ends the agreement. Each builds its markup by hand
 * in BuildRenderTree, handing a content fragment and an actions fragment to MudDialog. Form input
 * lives in private fields that are re-read on every render, so chips, labels and button states
 * follow the user's typing. The confirm button calls the injected hire service with the session's
 * shop id and agreement id. On success the dialog closes with the returned data as its result; on
 * failure the service's error is shown in an alert and the dialog stays open.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Dialogs;

/// <summary>
/// Record a payment on an agreement. Pre-filled to the most useful
/// amount — the arrears if we are behind, otherwise the instalment.
/// </summary>
public class HireAgreementPayDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the dialog host; used to Cancel without a result or Close with the saved data.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IHireService Hire { get; set; } = default!;

    [Parameter] public HireAgreementDto Agreement { get; set; } = default!;

    /// <summary>
    /// Drives the chip highlighting, the numeric field, the pay-off note, and the submit button's
    /// label and enabled state.
    /// </summary>
    private decimal _amount;
    private string _method = "Cash";
    private string _reference = "";
    /// <summary>
    /// Created once per dialog instance and sent with every submit, so a second press after an
    /// error sends the same value as the first.
    /// </summary>
    private readonly string _op = Guid.NewGuid().ToString("N");
    /// <summary>
    /// True only while the service call is awaited; it disables the submit button and switches its
    /// label to "Saving…".
    /// </summary>
    private bool _busy;
    private string? _error;

    // Every payment method except the "on account" category.
    private IEnumerable<PaymentMethodDto> Methods =>
        PosLocale.Current.PaymentMethodsOrDefault.Where(m => m.Category != "OnAccount");

    protected override void OnInitialized()
    {
        // Arrears win when positive; otherwise the instalment is capped at the balance. Example:
        // arrears 0, instalment 50, balance 30 gives 30; arrears 80 gives 80.
        _amount = Agreement.Arrears > 0 ? Agreement.Arrears : Math.Min(Agreement.Instalment, Agreement.Balance);
        // Falls back to "Cash" when the filtered method list is empty.
        _method = Methods.FirstOrDefault()?.Name ?? "Cash";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
        // Emitted as a sibling after the dialog component and carries the two classes used in the
        // content.
        builder.AddMarkupContent(3, "<style>\n    .ap-small { font-size: .8rem; }\n    .ap-owe { font-size: 1.6rem; font-weight: 800; }\n</style>");
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        // Uses the same cap as OnInitialized, so the Instalment chip shows as selected on first
        // render when there are no arrears.
        var instalment = Math.Min(Agreement.Instalment, Agreement.Balance);

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "ix-muted ap-small");
        b.AddContent(2, Agreement.AgreementNumber);
        b.AddContent(3, " · ");
        b.AddContent(4, Agreement.CustomerName);
        b.CloseElement();

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "ap-owe");
        b.AddContent(7, Money.F(Agreement.Balance, 2));
        b.AddContent(8, " left to pay");
        b.CloseElement();

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "d-flex gap-2 flex-wrap mt-2");
        // The arrears chip appears only when the agreement is behind.
        if (Agreement.Arrears > 0)
        {
            b.OpenComponent<MudChip<string>>(12);
            // A chip is filled when the amount matches it exactly, whether clicked or typed. If
            // arrears equal the capped instalment, both chips are filled.
            b.AddAttribute(13, "Variant", (Variant?)(_amount == Agreement.Arrears ? Variant.Filled : Variant.Outlined));
            // Because the callback is bound to this component, it re-renders after the click and
            // the new amount shows in the field and the chips.
            b.AddAttribute(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amount = Agreement.Arrears));
            b.AddAttribute(15, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Arrears · " + Money.F(Agreement.Arrears, 2))));
            b.CloseComponent();
        }
        b.OpenComponent<MudChip<string>>(16);
        b.AddAttribute(17, "Variant", (Variant?)(_amount == instalment ? Variant.Filled : Variant.Outlined));
        b.AddAttribute(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amount = instalment));
        b.AddAttribute(19, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Instalment · " + Money.F(instalment, 2))));
        b.CloseComponent();
        b.OpenComponent<MudChip<string>>(20);
        b.AddAttribute(21, "Variant", (Variant?)(_amount == Agreement.Balance ? Variant.Filled : Variant.Outlined));
        b.AddAttribute(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amount = Agreement.Balance));
        b.AddAttribute(23, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Settle · " + Money.F(Agreement.Balance, 2))));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "d-flex gap-2 mt-2");
        b.OpenComponent<MudNumericField<decimal>>(32);
        b.AddAttribute(33, "Immediate", true);
        b.AddAttribute(34, "Label", "Amount");
        b.AddAttribute(35, "Adornment", Adornment.Start);
        b.AddAttribute(36, "AdornmentText", PosLocale.Current.CurrencySymbol);
        // The field bounds the amount to 0.01 through the balance. The submit button checks the
        // same range on its own.
        b.AddAttribute(37, "Min", 0.01m);
        b.AddAttribute(38, "Max", Agreement.Balance);
        b.AddAttribute(39, "HideSpinButtons", true);
        b.AddAttribute(40, "Variant", Variant.Outlined);
        b.AddAttribute(41, "Margin", Margin.Dense);
        // Value plus ValueChanged act as a two-way binding; with Immediate set, each keystroke
        // updates _amount and refreshes the button label.
        b.AddAttribute(42, "Value", _amount);
        b.AddAttribute(43, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _amount = v));
        b.CloseComponent();
        b.OpenComponent<MudSelect<string>>(44);
        b.AddAttribute(45, "Label", "Paid by");
        b.AddAttribute(46, "Variant", Variant.Outlined);
        b.AddAttribute(47, "Margin", Margin.Dense);
        b.AddAttribute(48, "Value", _method);
        b.AddAttribute(49, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _method = v));
        b.AddAttribute(50, "ChildContent", (RenderFragment)(c =>
        {
            // Methods is re-evaluated on each render, reading PosLocale.Current every time.
            foreach (var m in Methods)
            {
                c.OpenComponent<MudSelectItem<string>>(0);
                c.AddAttribute(1, "Value", m.Name);
                c.AddAttribute(2, "ChildContent", (RenderFragment)(i => i.AddContent(0, m.Name)));
                c.CloseComponent();
            }
        }));
        b.CloseComponent();
        b.CloseElement();

        b.OpenComponent<MudTextField<string>>(60);
        b.AddAttribute(61, "Label", "Reference (card slip, transfer…)");
        b.AddAttribute(62, "Variant", Variant.Outlined);
        b.AddAttribute(63, "Margin", Margin.Dense);
        b.AddAttribute(64, "Class", "mt-2");
        b.AddAttribute(65, "Value", _reference);
        b.AddAttribute(66, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _reference = v));
        b.CloseComponent();

        // Shown only when the amount equals the full balance exactly. Example: balance 120.00 and
        // amount 120.00 shows it; 119.99 does not.
        if (_amount == Agreement.Balance)
        {
            b.OpenComponent<MudText>(70);
            b.AddAttribute(71, "Typo", Typo.caption);
            b.AddAttribute(72, "Class", "ix-muted d-block mt-2");
            b.AddAttribute(73, "ChildContent", (RenderFragment)(c => c.AddContent(0, "This pays it off: the table becomes theirs and the sale is recorded.")));
            b.CloseComponent();
        }

        // Holds the error from the last failed submit; it is cleared when the next submit starts.
        if (_error != null)
        {
            b.OpenComponent<MudAlert>(80);
            b.AddAttribute(81, "Severity", Severity.Error);
            b.AddAttribute(82, "Dense", true);
            b.AddAttribute(83, "Class", "mt-3");
            b.AddAttribute(84, "ChildContent", (RenderFragment)(c => c.AddContent(0, _error)));
            b.CloseComponent();
        }
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        // Closes without a result and without calling the service.
        b.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancel")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddAttribute(4, "Variant", Variant.Filled);
        b.AddAttribute(5, "Color", Color.Primary);
        b.AddAttribute(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        // Enabled only for amounts in (0, Balance] while no save is running. Example: with a
        // balance of 120, an amount of 150 or 0 keeps it disabled.
        b.AddAttribute(7, "Disabled", _busy || _amount <= 0 || _amount > Agreement.Balance);
        b.AddAttribute(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, _busy ? "Saving…" : "Take " + Money.F(_amount, 2))));
        b.CloseComponent();
    }

    private async Task SubmitAsync()
    {
        // These fields are set before the await, so the render that happens when the call yields
        // already shows the busy state with the old error gone.
        _busy = true;
        _error = null;
        // The shop id falls back to an empty string when the session has none. A blank or
        // whitespace reference is sent as null and any other reference is trimmed.
        var r = await Hire.PayAgreementAsync(Session.ShopId ?? "", Agreement.Id,
            new HirePaymentInput(_op, _amount, _method,
                string.IsNullOrWhiteSpace(_reference) ? null : _reference.Trim(),
                Session.ActiveDrawerId));
        _busy = false;
        // A result with Ok but no Data is treated like a failure and keeps the dialog open.
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        // Hands the service's returned data back to whoever opened the dialog.
        MudDialog.Close(DialogResult.Ok(r.Data));
    }
}

/// <summary>
/// End an agreement. What has been paid is kept as rental and recorded
/// as a sale, and the item goes back to the workshop.
/// </summary>
public class HireAgreementEndDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IHireService Hire { get; set; } = default!;

    [Parameter] public HireAgreementDto Agreement { get; set; } = default!;

    /// <summary>
    /// A reason is required: the confirm button stays disabled until it contains non-whitespace
    /// text.
    /// </summary>
    private string _reason = "";
    private bool _busy;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        // Summarises the consequence using the amount paid against the full price and the asset
        // number being returned.
        b.OpenComponent<MudText>(0);
        b.AddAttribute(1, "Typo", Typo.body2);
        b.AddAttribute(2, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, Agreement.CustomerName);
            c.AddContent(1, " has paid ");
            c.AddContent(2, Money.F(Agreement.AmountPaid, 2));
            c.AddContent(3, " of ");
            c.AddContent(4, Money.F(Agreement.Price, 2));
            c.AddContent(5, ". That money is kept as rental and recorded as a sale; ");
            c.AddContent(6, Agreement.AssetNumber);
            c.AddContent(7, " goes to the workshop.");
        }));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(10);
        // Immediate makes each keystroke update _reason, so the confirm button enables as soon as
        // text is typed.
        b.AddAttribute(11, "Immediate", true);
        b.AddAttribute(12, "Label", "Why");
        b.AddAttribute(13, "Placeholder", "e.g. stopped paying after three reminders");
        b.AddAttribute(14, "Variant", Variant.Outlined);
        b.AddAttribute(15, "Margin", Margin.Dense);
        b.AddAttribute(16, "Class", "mt-3");
        // Caps the reason at 200 characters at input time.
        b.AddAttribute(17, "MaxLength", 200);
        b.AddAttribute(18, "Value", _reason);
        b.AddAttribute(19, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _reason = v));
        b.CloseComponent();

        if (_error != null)
        {
            b.OpenComponent<MudAlert>(20);
            b.AddAttribute(21, "Severity", Severity.Error);
            b.AddAttribute(22, "Dense", true);
            b.AddAttribute(23, "Class", "mt-3");
            b.AddAttribute(24, "ChildContent", (RenderFragment)(c => c.AddContent(0, _error)));
            b.CloseComponent();
        }
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        // Closes without a result, leaving the agreement untouched by this dialog.
        b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Keep it going")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddAttribute(4, "Variant", Variant.Filled);
        b.AddAttribute(5, "Color", Color.Error);
        b.AddAttribute(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Disabled while a save runs or while the reason is blank.
        b.AddAttribute(7, "Disabled", _busy || string.IsNullOrWhiteSpace(_reason));
        b.AddAttribute(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, _busy ? "Saving…" : "Take it back")));
        b.CloseComponent();
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        // The reason is trimmed before sending; the second input value is always null here.
        var r = await Hire.TakeBackAgreementAsync(Session.ShopId ?? "", Agreement.Id,
            new HireAgreementEndInput(_reason.Trim(), null));
        _busy = false;
        // Same failure handling as the payment dialog: the error is shown and the dialog stays
        // open for another try.
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        MudDialog.Close(DialogResult.Ok(r.Data));
    }
}
