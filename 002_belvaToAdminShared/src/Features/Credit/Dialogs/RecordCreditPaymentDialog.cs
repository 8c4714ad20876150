/*
 * Collects one instalment against a customer's credit account in a MudBlazor dialog whose markup
 * is built by hand in BuildRenderTree rather than from a Razor template. The opener supplies the
 * shop, the account summary, its invoices and optionally one invoice to preselect. OnInitialized
 * seeds the amount, method and selection before the first render. Every render then reads the same
 * private fields, which the inputs write back through their ValueChanged callbacks. Save sends a
 * single RecordPaymentAsync request and either closes the dialog with the returned data or shows
 * the error and stays open.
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
/// Takes an instalment against a customer's credit account, applied to the oldest open invoices first
/// or to the invoices chosen. An amount above what is owed stays on the account as credit.
/// </summary>
public class RecordCreditPaymentDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the dialog service; Cancel dismisses the dialog and Close hands the saved
    /// payment back to the caller.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public string ShopId { get; set; } = "";
    /// <summary>
    /// Must be supplied: OnInitialized and every render read Summary directly.
    /// </summary>
    [Parameter] public CreditSummaryDto Summary { get; set; } = null!;
    [Parameter] public List<CreditInvoiceDto> Invoices { get; set; } = new();
    /// <summary>
    /// Honoured only when it matches an invoice in OpenInvoices; any other id is ignored and the
    /// dialog opens in oldest-first mode.
    /// </summary>
    [Parameter] public string? PreselectInvoiceId { get; set; }

    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ICreditService Credit { get; set; } = null!;

    private decimal _amount;
    private string _method = "";
    private string _reference = "";
    private string _mode = "oldest";                 // "oldest" | "choose"
    /// <summary>
    /// Invoice ids ticked in choose mode. Save filters them through OpenInvoices again, so an id
    /// that is no longer open is not sent.
    /// </summary>
    private readonly HashSet<string> _chosen = new();
    /// <summary>
    /// Set while the request is in flight; it disables the Record button so a second click cannot
    /// send the payment twice.
    /// </summary>
    private bool _saving;

    // Late capture. Defaults to today; the picker only shows when late capture is allowed. Moving it
    // any earlier marks the payment LATE, which dates it on that day and keeps its cash out of today's drawer.
    private DateTime? _paidOn = DateTime.Today;
    /// <summary>
    /// A negative setting is clamped to zero. With PaperSalesMaxDays = 3, the earliest selectable
    /// day is today minus three days.
    /// </summary>
    private DateTime EarliestDay => DateTime.Today.AddDays(-Math.Max(0, Session.PaperSalesMaxDays));
    /// <summary>
    /// A cleared picker leaves _paidOn null, so the comparison is false and the payment counts as
    /// taken today.
    /// </summary>
    private bool IsLate => _paidOn?.Date < DateTime.Today;

    // One operation per dialog instance: a retry after a dropped response carries the same id, so
    // coming up late after all cannot take a second instalment in as well.
    private readonly string _operationId = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Recomputed on every access. Only invoices whose State is exactly "Open" and which still owe
    /// something are kept, sorted by due date with the earliest first.
    /// </summary>
    private List<CreditInvoiceDto> OpenInvoices => Invoices
        .Where(i => i.State == "Open" && i.Outstanding > 0)
        .OrderBy(i => i.DueDate).ToList();
    /// <summary>
    /// The OnAccount category is excluded from the list; the first method left becomes the default
    /// in OnInitialized.
    /// </summary>
    private IEnumerable<PaymentMethodDto> Methods => PosLocale.Current.PaymentMethodsOrDefault
        .Where(m => m.Category != "OnAccount");

    /// <summary>
    /// The sequence numbers below are fixed per call site so Blazor's diff can match elements from
    /// one render to the next.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudAlert>(0);
        b.AddAttribute(1, "Severity", Severity.Info);
        b.AddAttribute(2, "Dense", true);
        b.AddAttribute(3, "Class", "mb-3");
        b.AddAttribute(4, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, Summary.CustomerName);
            c.AddContent(1, " owes ");
            c.OpenElement(2, "strong");
            c.AddContent(3, Money.F(Summary.Outstanding));
            c.CloseElement();
            c.AddContent(4, Summary.OverdueAmount > 0 ? $" ({Money.F(Summary.OverdueAmount)} overdue)" : "");
            c.AddContent(5, ".");
        }));
        b.CloseComponent();

        // Immediate makes each keystroke update _amount, so the overpayment note, the
        // balance-after line and the button label follow the typing.
        b.OpenComponent<MudNumericField<decimal>>(10);
        b.AddAttribute(11, "Label", "Amount received");
        b.AddAttribute(12, "Min", 0m);
        b.AddAttribute(13, "Format", "N2");
        b.AddAttribute(14, "Variant", Variant.Outlined);
        b.AddAttribute(15, "Adornment", Adornment.Start);
        b.AddAttribute(16, "AdornmentText", Money.Symbol);
        b.AddAttribute(17, "Immediate", true);
        b.AddAttribute(18, "Value", _amount);
        b.AddAttribute(19, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _amount = v));
        b.CloseComponent();

        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "d-flex gap-2 mt-2 flex-wrap");
        b.OpenComponent<MudButton>(22);
        b.AddAttribute(23, "Size", Size.Small);
        b.AddAttribute(24, "Variant", Variant.Outlined);
        b.AddAttribute(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amount = Summary.Outstanding));
        // With nothing outstanding there is no balance to fill in, so the shortcut is disabled.
        b.AddAttribute(26, "Disabled", Summary.Outstanding <= 0);
        b.AddAttribute(27, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Full balance")));
        b.CloseComponent();
        if (Summary.OverdueAmount > 0)
        {
            b.OpenComponent<MudButton>(28);
            b.AddAttribute(29, "Size", Size.Small);
            b.AddAttribute(30, "Variant", Variant.Outlined);
            b.AddAttribute(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amount = Summary.OverdueAmount));
            b.AddAttribute(32, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Overdue only")));
            b.CloseComponent();
        }
        b.CloseElement();

        b.OpenComponent<MudSelect<string>>(40);
        b.AddAttribute(41, "Label", "Paid by");
        b.AddAttribute(42, "Variant", Variant.Outlined);
        b.AddAttribute(43, "Class", "mt-3");
        b.AddAttribute(44, "Value", _method);
        b.AddAttribute(45, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _method = v));
        b.AddAttribute(46, "ChildContent", (RenderFragment)(c =>
        {
            foreach (var m in Methods)
            {
                var name = m.Name;
                c.OpenComponent<MudSelectItem<string>>(0);
                c.AddAttribute(1, "Value", name);
                c.AddAttribute(2, "ChildContent", (RenderFragment)(d => d.AddContent(0, name)));
                c.CloseComponent();
            }
        }));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(50);
        b.AddAttribute(51, "Label", "Reference (bank ref, slip no.)");
        b.AddAttribute(52, "Variant", Variant.Outlined);
        b.AddAttribute(53, "Class", "mt-3");
        b.AddAttribute(54, "Value", _reference);
        b.AddAttribute(55, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _reference = v));
        b.CloseComponent();

        // The date picker appears only when late capture is allowed; otherwise _paidOn stays at
        // today and the payment is never late.
        if (Session.PaperSalesMaxDays > 0)
        {
            b.OpenComponent<MudDatePicker>(60);
            b.AddAttribute(61, "Label", "Day the money was taken");
            b.AddAttribute(62, "Variant", Variant.Outlined);
            b.AddAttribute(63, "Class", "mt-3");
            b.AddAttribute(64, "MinDate", (DateTime?)EarliestDay);
            b.AddAttribute(65, "MaxDate", (DateTime?)DateTime.Today);
            b.AddAttribute(66, "HelperText", IsLate ? "Captured late: the payment is dated this day and its cash stays out of today's drawer." : null);
            b.AddAttribute(67, "Date", _paidOn);
            b.AddAttribute(68, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _paidOn = v));
            b.CloseComponent();
        }

        b.OpenComponent<MudRadioGroup<string>>(70);
        b.AddAttribute(71, "Class", "mt-3");
        b.AddAttribute(72, "Value", _mode);
        b.AddAttribute(73, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _mode = v));
        b.AddAttribute(74, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenComponent<MudRadio<string>>(0);
            c.AddAttribute(1, "Value", "oldest");
            c.AddAttribute(2, "Color", Color.Primary);
            c.AddAttribute(3, "ChildContent", (RenderFragment)(d => d.AddContent(0, "Oldest invoices first")));
            c.CloseComponent();
            c.OpenComponent<MudRadio<string>>(4);
            c.AddAttribute(5, "Value", "choose");
            c.AddAttribute(6, "Color", Color.Primary);
            // Choose mode is unavailable when no invoice is open, because there would be nothing
            // to tick.
            c.AddAttribute(7, "Disabled", OpenInvoices.Count == 0);
            c.AddAttribute(8, "ChildContent", (RenderFragment)(d => d.AddContent(0, "Choose invoices")));
            c.CloseComponent();
        }));
        b.CloseComponent();

        // Switching back to oldest-first hides the checkboxes but keeps _chosen; Save ignores the
        // set unless the mode is "choose".
        if (_mode == "choose")
        {
            b.OpenElement(80, "div");
            b.AddAttribute(81, "class", "mt-2");
            foreach (var inv in OpenInvoices)
            {
                // The id is copied into a local so each checkbox's callback toggles its own
                // invoice.
                var id = inv.Id;
                b.OpenComponent<MudCheckBox<bool>>(82);
                b.AddAttribute(83, "Value", _chosen.Contains(id));
                b.AddAttribute(84, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Toggle(id, v)));
                b.AddAttribute(85, "Color", Color.Primary);
                b.AddAttribute(86, "Label", $"{inv.Number} • {Money.F(inv.Outstanding)} • due {inv.DueDate:d MMM}");
                b.CloseComponent();
            }
            b.CloseElement();
        }

        // Example: 100 outstanding and 120 received shows "20 more than owed". The note is hidden
        // when Outstanding is negative.
        if (_amount > Summary.Outstanding && Summary.Outstanding >= 0)
        {
            b.OpenComponent<MudText>(90);
            b.AddAttribute(91, "Typo", Typo.caption);
            b.AddAttribute(92, "Class", "ix-muted d-block mt-2");
            b.AddAttribute(93, "ChildContent", (RenderFragment)(c =>
            {
                c.AddContent(0, Money.F(_amount - Summary.Outstanding));
                c.AddContent(1, " more than owed — it stays on the account as credit for the next purchases.");
            }));
            b.CloseComponent();
        }

        b.OpenComponent<MudText>(100);
        b.AddAttribute(101, "Typo", Typo.body2);
        b.AddAttribute(102, "Class", "mt-3");
        b.AddAttribute(103, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, "Balance after: ");
            c.OpenElement(1, "strong");
            // This line works from Balance, not Outstanding. With a Balance of 100 and 120
            // received, it shows -20.
            c.AddContent(2, Money.F(Summary.Balance - _amount));
            c.CloseElement();
        }));
        b.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancel")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddAttribute(4, "Variant", Variant.Filled);
        b.AddAttribute(5, "Color", Color.Primary);
        // Record needs a positive amount, a non-blank method and, in choose mode, at least one
        // ticked invoice.
        b.AddAttribute(6, "Disabled", _saving || _amount <= 0 || string.IsNullOrWhiteSpace(_method) || (_mode == "choose" && _chosen.Count == 0));
        b.AddAttribute(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.AddAttribute(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, _saving ? "Recording…" : "Record " + Money.F(_amount))));
        b.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // A negative Outstanding is floored to zero. If no method survives the filter, the method
        // falls back to "Cash".
        _amount = Math.Max(0, Summary.Outstanding);
        _method = Methods.FirstOrDefault()?.Name ?? "Cash";

        // From an invoice row: settle THAT invoice, suggested at what it owes.
        if (PreselectInvoiceId != null)
        {
            // Opened from an invoice row: that invoice is ticked and the amount is set to what it
            // owes, replacing the full-balance default.
            var pick = OpenInvoices.FirstOrDefault(i => i.Id == PreselectInvoiceId);
            if (pick != null)
            {
                _mode = "choose";
                _chosen.Add(pick.Id);
                _amount = pick.Outstanding;
            }
        }
    }

    private void Toggle(string id, bool on)
    {
        if (on) _chosen.Add(id); else _chosen.Remove(id);
        // Ticking overwrites any typed amount with the sum of the ticked invoices. Ticking 40 and
        // 60 gives 100; unticking both gives 0, which disables Record.
        _amount = OpenInvoices.Where(i => _chosen.Contains(i.Id)).Sum(i => i.Outstanding);
    }

    private async Task Save()
    {
        _saving = true;

        // In choose mode the ids go in due-date order; in oldest-first mode null is sent.
        var on = _mode == "choose" ? OpenInvoices.Where(i => _chosen.Contains(i.Id)).Select(i => i.Id).ToList() : null;
        // A blank reference is sent as null and any other is trimmed. The cash is tied to the
        // session's active drawer. PaidAtLocal is set only for a late payment, to the picked date
        // alone.
        var res = await Credit.RecordPaymentAsync(ShopId, Summary.CustomerId,
            new RecordCreditPaymentRequest(_amount, _method,
                string.IsNullOrWhiteSpace(_reference) ? null : _reference.Trim(), on,
                Session.ActiveDrawerId, _operationId,
                PaidAtLocal: IsLate ? DateOnly.FromDateTime(_paidOn!.Value) : null));
        _saving = false;

        // On failure the dialog stays open with the entries intact, and a retry reuses the same
        // _operationId.
        if (!res.Ok) { Snackbar.Add(res.Error, Severity.Error); return; }

        Snackbar.Add($"Payment {res.Data!.Reference} recorded — balance {Money.F(res.Data!.BalanceAfter)}", Severity.Success);
        // The caller receives the response data, including the new reference and balance.
        MudDialog.Close(DialogResult.Ok(res.Data!));
    }
}
