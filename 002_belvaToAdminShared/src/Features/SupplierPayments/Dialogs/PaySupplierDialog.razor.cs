/*
 * A hand-built Blazor dialog that records one payment to a supplier and shows how it would be
 * spread over the supplier's open deliveries before it is saved. On start it asks for the
 * supplier's owed detail and the shop's open drawers at the same time, then seeds the amount.
 * Inputs write straight into private fields, and each render recomputes the spread through
 * Preview, putting ticked deliveries first and then the oldest. Save sends one request built from
 * those fields, with the amount rounded and the operation id fixed for the life of the dialog. On
 * success the dialog closes with the recorded payment; on failure it stays open and shows the
 * error.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.SupplierPayments.Dialogs;

/// <summary>
/// Pay a supplier: enter the amount, then split it across the deliveries it
/// settles, so the ledgers say which delivery is paid. The amount defaults
/// to what is owed. A payment above that stays on account, paid ahead.
/// </summary>
public class PaySupplierDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the hosting dialog; Save closes it with the recorded payment as the result, and
    /// the Cancel button cancels it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private ICashDrawerService Drawers { get; set; } = null!;
    [Inject] private IInventoryService Inv { get; set; } = null!;
    /// <summary>
    /// Used both to load what is owed and to record the payment, so the caller must set it before
    /// the dialog opens.
    /// </summary>
    [Parameter] public string SupplierId { get; set; } = "";
    /// <summary>The delivery to settle first: it is ticked and the amount
    /// set to what is still open on it.</summary>
    [Parameter] public string? FirstGrnId { get; set; }

    /// <summary>
    /// Falls back to an empty string when the session has no shop; every service call here passes
    /// this value.
    /// </summary>
    private string ShopId => Session.ShopId ?? "";
    // Only drawers with an open shift can pay cash out of a till.
    private List<CashDrawerDto> _openDrawers = new();

    /// <summary>
    /// Stays null until the owed detail loads. While it is null the content shows a progress bar or
    /// the load error, and the Pay button stays disabled.
    /// </summary>
    private SupplierOwedDetailDto? _detail;
    /// <summary>
    /// Load error from the owed query; it is rendered only while _detail is still null.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Set when a save returns no payment and cleared at the start of the next attempt, so a stale
    /// message does not survive a retry.
    /// </summary>
    private string? _saveError;
    /// <summary>
    /// Empty until a method is picked, and the Pay button stays disabled while it is empty. The
    /// code branches on "TillCash" and "Bank".
    /// </summary>
    private string _method = "";
    /// <summary>
    /// Sent to the server only when the payment is late, that is dated before today under a method
    /// other than till cash.
    /// </summary>
    private DateTime? _paidOn = DateTime.Today;
    /// <summary>
    /// GrnIds the user ticked. It drives the order Preview fills deliveries in and the list Save
    /// sends. As a set, ticking the same delivery twice has no effect.
    /// </summary>
    private readonly HashSet<string> _chosen = new();
    /// <summary>
    /// Sent only when the method is till cash. A till picked earlier is kept but dropped from the
    /// request once the method changes.
    /// </summary>
    private string? _drawerId;
    private string? _reference;
    private string? _notes;
    /// <summary>
    /// Held as typed. Preview, Advance and Save each round it to two decimals, so they all work
    /// from the same figure.
    /// </summary>
    private decimal _amount;
    /// <summary>
    /// True while the request is in flight; it disables the Pay button and changes its label, which
    /// blocks a second click.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Created once per dialog instance, so every save attempt from this dialog, retries after a
    /// failure included, carries the same id.
    /// </summary>
    private readonly string _operationId = Guid.NewGuid().ToString("N");

    /// <summary>Earliest day a payment can be dated: the branch rule's bound.</summary>
    private DateTime EarliestDay => DateTime.Today.AddDays(-Math.Max(0, Session.PaperSalesMaxDays));

    /// <summary>Captured for an earlier day (money methods only: a till payment is its day).</summary>
    private bool IsLate => _method != "TillCash" && _paidOn?.Date < DateTime.Today;

    /// <summary>What each of the deliveries would get from the amount, oldest first.</summary>
    private Dictionary<string, decimal> Preview
    {
        // Recomputed on every read, so ticking a box or typing an amount changes the figures on
        // the next render. For example, with 150 to pay and open deliveries A (100, older) and B
        // (80) and nothing ticked, A gets 100 and B gets 50; with B ticked, B gets 80 and A gets
        // 70.
        get
        {
            // Rounded the same way as the amount Save sends, so the preview matches what is
            // recorded.
            var left = Math.Round(_amount, 2);
            var result = new Dictionary<string, decimal>();
            // Deliveries with nothing outstanding are skipped. Ticked deliveries sort first but
            // still keep date order among themselves, and GrnNumber breaks ties on the same
            // timestamp.
            foreach (var d in (_detail?.Deliveries ?? []).Where(d => d.Outstanding > 0)
                                                         // What was ticked first (oldest first if nothing was).
                                                         .OrderBy(d => _chosen.Contains(d.GrnId) ? 0 : 1)
                                                         .ThenBy(d => d.ReceivedAt)
                                                         .ThenBy(d => d.GrnNumber))
            {
                // Stops once the amount is used up. An amount of zero or less gives an empty
                // result.
                if (left <= 0)
                {
                    break;
                }
                // A delivery never gets more than it has open, so only the last delivery reached
                // can be partly covered.
                var applied = Math.Min(left, d.Outstanding);
                result[d.GrnId] = applied;
                left -= applied;
            }
            // Deliveries the amount did not reach are absent from the result, which the row
            // renderer reads as zero.
            return result;
        }
    }

    /// <summary>The amount beyond those deliveries: kept ahead.</summary>
    private decimal Advance => Math.Max(0, Math.Round(_amount, 2) - Preview.Values.Sum());

    /// <summary>
    /// Runs once. The drawer query is awaited first while the owed query is already running, and
    /// its failure does not stop the owed detail from loading.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The detail loads while the open drawers are fetched.
        var detailTask = Inv.GetSupplierOwedAsync(ShopId, SupplierId);
        try
        {
            var all = await Drawers.GetOpenByShopAsync(ShopId);
            // Only drawers whose status is "Open" are kept, and these feed the till list and the
            // till-cash radio.
            _openDrawers = all.Where(d => d.Status == "Open").ToList();
        }
        catch
        {
            // A failed drawer fetch leaves no open drawers, which disables till cash rather than
            // failing the dialog.
            _openDrawers = new();
        }

        // The service returns either the detail or an error message, and both are stored so the
        // renderer can choose between them.
        var (detail, err) = await detailTask;
        _detail = detail;
        _error = err;
        if (detail?.Summary is { } s)
        {
            // Pay the full balance by default, or the one delivery asked
            // about; either way it is one typing away.
            _amount = Math.Max(0, s.Owed);
            // The delivery is matched only if it is still open; otherwise the full-balance default
            // stands and nothing is ticked.
            if (FirstGrnId is not null
                && detail.Deliveries.FirstOrDefault(d => d.GrnId == FirstGrnId && d.Outstanding > 0) is { } first)
            {
                _chosen.Add(first.GrnId);
                // The amount becomes exactly what that delivery has open, so Preview gives it all
                // of the payment. For example, owed 500 with 120 open on the asked delivery gives
                // an amount of 120.
                _amount = first.Outstanding;
            }
        }
    }

    /// <summary>
    /// Called by the method radio group, and it keeps the date and the till consistent with the
    /// method picked.
    /// </summary>
    private void SetMethod(string m)
    {
        _method = m;
        // Cash from a till is paid on the day itself, so its day is today.
        if (m == "TillCash")
        {
            // Resets any earlier back-dating, so IsLate is false for till cash; the date picker is
            // also hidden for it.
            _paidOn = DateTime.Today;
        }
        // The user's own open drawer by default; otherwise the only one open.
        if (m == "TillCash" && _drawerId is null)
        {
            // Picked only when no till is chosen yet, so switching away and back keeps the earlier
            // pick. With several open tills and none owned by this user, it stays null and Pay
            // stays disabled until a till is chosen.
            _drawerId = _openDrawers.FirstOrDefault(d => d.CashierId == Session.UserId)?.Id
                        ?? (_openDrawers.Count == 1 ? _openDrawers[0].Id : null);
        }
    }

    /// <summary>
    /// Bound to each delivery's checkbox; the re-render that follows recomputes Preview with the
    /// new order.
    /// </summary>
    private void Toggle(string id, bool on)
    {
        if (on)
        {
            _chosen.Add(id);
        }
        else
        {
            _chosen.Remove(id);
        }
    }

    private async Task Save()
    {
        _saving = true;
        _saveError = null;
        // The ids follow the order of the loaded deliveries, not the order they were ticked, and
        // only ids present in the detail are sent.
        var ids = (_detail?.Deliveries ?? [])
            .Where(d => _chosen.Contains(d.GrnId))
            .Select(d => d.GrnId)
            .ToList();
        // Blank reference and note become null and the rest are trimmed. No ticked deliveries
        // becomes null rather than an empty list, and a date is sent only for a late payment.
        var (dto, err) = await Inv.RecordSupplierPaymentAsync(ShopId, new RecordSupplierPaymentRequest(
            SupplierId, Math.Round(_amount, 2), _method, _operationId,
            string.IsNullOrWhiteSpace(_reference) ? null : _reference.Trim(),
            _method == "TillCash" ? _drawerId : null,
            ids.Count > 0 ? ids : null,
            IsLate ? DateOnly.FromDateTime(_paidOn!.Value) : null,
            string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim()));
        // Cleared before the result is checked, so after a failure the form can be edited and
        // submitted again.
        _saving = false;
        if (dto is null)
        {
            // The service may fail without a message, so a fixed text is shown instead.
            _saveError = err ?? "The payment was not recorded.";
            return;
        }
        Snackbar.Add($"{dto.Number}: {Money.F(dto.Amount, 2)} paid to {dto.SupplierName}", Severity.Success);
        // The caller receives the recorded payment through the dialog result.
        MudDialog.Close(DialogResult.Ok(dto));
    }

    /// <summary>
    /// The tree is written by hand. Sequence numbers are fixed literals that must stay unique and
    /// unchanged for each call site so Blazor can diff renders, and the content and actions
    /// fragments use separate ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(202, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Three states: a load error, still loading, or the full form once the detail is present.
    /// </summary>
    private void RenderContent(RenderTreeBuilder b)
    {
        if (_detail is null)
        {
            // An error with no detail ends the render, so no form is built around it.
            if (_error is not null)
            {
                b.OpenComponent<MudAlert>(2);
                b.AddComponentParameter(3, "Severity", Severity.Error);
                b.AddComponentParameter(4, "Dense", true);
                b.AddAttribute(5, "ChildContent", (RenderFragment)(c => c.AddContent(6, _error)));
                b.CloseComponent();
                return;
            }
            b.OpenComponent<MudProgressLinear>(7);
            b.AddComponentParameter(8, "Indeterminate", true);
            b.AddComponentParameter(9, "Color", Color.Primary);
            b.CloseComponent();
            return;
        }

        var s = _detail.Summary;

        // What is owed right now.
        b.OpenComponent<MudAlert>(10);
        // The summary turns into a warning whenever any amount is past its terms.
        b.AddComponentParameter(11, "Severity", s.Overdue > 0 ? Severity.Warning : Severity.Info);
        b.AddComponentParameter(12, "Dense", true);
        b.AddComponentParameter(13, "Class", "mb-3");
        b.AddAttribute(14, "ChildContent", (RenderFragment)(c =>
        {
            // With something owed it states the total, the count of unpaid deliveries with
            // "delivery" for exactly one, and the overdue and credit-note parts only when they are
            // above zero.
            if (s.Owed > 0)
            {
                c.OpenElement(15, "span");
                c.AddContent(16, "You owe ");
                c.OpenElement(17, "strong");
                c.AddContent(18, Money.F(s.Owed, 2));
                c.CloseElement();
                c.AddContent(19, " for ");
                c.AddContent(20, s.UnpaidDeliveries);
                c.AddContent(21, " deliver");
                c.AddContent(22, s.UnpaidDeliveries == 1 ? "y" : "ies");
                c.AddContent(23, s.Overdue > 0 ? " (" + Money.F(s.Overdue, 2) + " past their terms)" : "");
                c.AddContent(24, s.Credits > 0 ? ", after " + Money.F(s.Credits, 2) + " in credit notes" : "");
                c.AddContent(25, ".");
                c.CloseElement();
                return;
            }
            c.OpenElement(26, "span");
            c.AddContent(27, "Nothing is owed right now");
            // A negative balance is shown as money paid ahead. For example, owed −20 reads as 20
            // already paid ahead.
            c.AddContent(28, s.Owed < 0 ? " (" + Money.F(-s.Owed, 2) + " already paid ahead)" : "");
            c.AddContent(29, ". A payment now is paid ahead.");
            c.CloseElement();
        }));
        b.CloseComponent();

        // The amount.
        b.OpenComponent<MudNumericField<decimal>>(30);
        b.AddComponentParameter(31, "Label", "Amount paid");
        b.AddComponentParameter(32, "Min", 0m);
        b.AddComponentParameter(33, "Format", "N2");
        b.AddComponentParameter(34, "Variant", Variant.Outlined);
        b.AddComponentParameter(35, "Adornment", Adornment.Start);
        b.AddComponentParameter(36, "AdornmentText", Money.Symbol);
        b.AddComponentParameter(37, "Immediate", true);
        b.AddComponentParameter(38, "Value", _amount);
        // Immediate makes each keystroke update _amount, so the preview and the Pay label follow
        // the typing.
        b.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _amount = v));
        b.CloseComponent();

        // Shortcut buttons appear only when something is owed. Each lambda captures the summary
        // from this render.
        if (s.Owed > 0)
        {
            b.OpenElement(40, "div");
            b.AddAttribute(41, "class", "d-flex gap-2 mt-2 flex-wrap");
            b.OpenComponent<MudButton>(42);
            b.AddComponentParameter(43, "Size", Size.Small);
            b.AddComponentParameter(44, "Variant", Variant.Outlined);
            b.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amount = s.Owed));
            b.AddAttribute(46, "ChildContent", (RenderFragment)(c => c.AddContent(47, "All owed")));
            b.CloseComponent();
            // "Overdue only" is left out when the overdue amount equals the total, because it
            // would repeat "All owed".
            if (s.Overdue > 0 && s.Overdue != s.Owed)
            {
                b.OpenComponent<MudButton>(48);
                b.AddComponentParameter(49, "Size", Size.Small);
                b.AddComponentParameter(50, "Variant", Variant.Outlined);
                b.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amount = s.Overdue));
                b.AddAttribute(52, "ChildContent", (RenderFragment)(c => c.AddContent(53, "Overdue only")));
                b.CloseComponent();
            }
            b.CloseElement();
        }

        // The method.
        b.OpenComponent<MudText>(54);
        b.AddComponentParameter(55, "Typo", Typo.subtitle2);
        b.AddComponentParameter(56, "Class", "mt-4 mb-1");
        b.AddAttribute(57, "ChildContent", (RenderFragment)(c => c.AddContent(58, "How was it paid?")));
        b.CloseComponent();

        b.OpenComponent<MudRadioGroup<string>>(60);
        b.AddComponentParameter(61, "Value", _method);
        // Changes go through SetMethod, not a plain assignment, so the date and till defaults
        // follow the method.
        b.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, SetMethod));
        b.AddAttribute(63, "ChildContent", (RenderFragment)(c =>
        {
            foreach (var (value, label) in SupplierPaymentMethods.All)
            {
                c.OpenComponent<MudRadio<string>>(64);
                c.AddComponentParameter(65, "Value", value);
                c.AddComponentParameter(66, "Color", Color.Primary);
                // Till cash cannot be chosen with no open drawer, and the caption below explains
                // why.
                c.AddComponentParameter(67, "Disabled", value == "TillCash" && _openDrawers.Count == 0);
                c.AddAttribute(68, "ChildContent", (RenderFragment)(r => r.AddContent(69, label)));
                c.CloseComponent();
            }
        }));
        b.CloseComponent();

        if (_openDrawers.Count == 0)
        {
            b.OpenComponent<MudText>(70);
            b.AddComponentParameter(71, "Typo", Typo.caption);
            b.AddComponentParameter(72, "Class", "ix-muted d-block");
            b.AddAttribute(73, "ChildContent", (RenderFragment)(c => c.AddContent(74, "Cash from a till needs a till with an open shift.")));
            b.CloseComponent();
        }

        // The till list lists only drawers that were open when the dialog loaded.
        if (_method == "TillCash")
        {
            b.OpenComponent<MudSelect<string>>(75);
            b.AddComponentParameter(76, "Label", "Which till");
            b.AddComponentParameter(77, "Variant", Variant.Outlined);
            b.AddComponentParameter(78, "Class", "mt-2");
            b.AddComponentParameter(79, "Value", _drawerId);
            b.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _drawerId = v));
            b.AddAttribute(81, "ChildContent", (RenderFragment)(c =>
            {
                foreach (var d in _openDrawers)
                {
                    c.OpenComponent<MudSelectItem<string>>(82);
                    c.AddComponentParameter(83, "Value", d.Id);
                    c.AddAttribute(84, "ChildContent", (RenderFragment)(r =>
                    {
                        r.AddContent(85, d.RegisterNumber);
                        r.AddMarkupContent(86, " · ");
                        r.AddContent(87, d.CashierName);
                    }));
                    c.CloseComponent();
                }
            }));
            b.CloseComponent();

            b.OpenComponent<MudText>(89);
            b.AddComponentParameter(90, "Typo", Typo.caption);
            b.AddComponentParameter(91, "Class", "ix-muted d-block mt-1");
            b.AddAttribute(92, "ChildContent", (RenderFragment)(c => c.AddContent(93, "The cash comes out of that till's drawer now, so its cash-up balances.")));
            b.CloseComponent();
        }

        if (_method == "Bank")
        {
            // Bank details appear only when the supplier has an account number; otherwise a
            // pointer to where they can be entered is shown.
            if (_detail.Bank is { } bank && !string.IsNullOrEmpty(bank.BankAccountNo))
            {
                b.OpenComponent<MudPaper>(94);
                b.AddComponentParameter(95, "Elevation", 0);
                b.AddComponentParameter(96, "Class", "pa-3 mt-2");
                b.AddComponentParameter(97, "Style", "border:1px solid var(--mud-palette-lines-default);border-radius:10px");
                b.AddAttribute(98, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudText>(99);
                    c.AddComponentParameter(100, "Typo", Typo.caption);
                    c.AddComponentParameter(101, "Class", "ix-muted");
                    c.AddAttribute(102, "ChildContent", (RenderFragment)(r => r.AddContent(103, "Pay into")));
                    c.CloseComponent();

                    c.OpenComponent<MudText>(105);
                    c.AddComponentParameter(106, "Typo", Typo.body2);
                    c.AddAttribute(107, "ChildContent", (RenderFragment)(r =>
                    {
                        r.OpenElement(108, "b");
                        r.AddContent(109, bank.BankName);
                        r.CloseElement();
                        r.AddMarkupContent(110, " · account ");
                        r.OpenElement(111, "span");
                        r.AddAttribute(112, "class", "ix-num");
                        r.AddContent(113, bank.BankAccountNo);
                        r.CloseElement();
                        r.AddContent(114, string.IsNullOrWhiteSpace(bank.BankBranchCode) ? "" : " · branch " + bank.BankBranchCode);
                    }));
                    c.CloseComponent();
                }));
                b.CloseComponent();
            }
            else
            {
                b.OpenComponent<MudText>(115);
                b.AddComponentParameter(116, "Typo", Typo.caption);
                b.AddComponentParameter(117, "Class", "ix-muted d-block mt-1");
                b.AddAttribute(118, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(119, "No bank details on this supplier yet (Buying → Suppliers).")));
                b.CloseComponent();
            }
        }

        b.OpenComponent<MudTextField<string>>(120);
        // Only the label changes with the method. The Pay button does not depend on this field,
        // and a blank value is sent as null.
        b.AddComponentParameter(121, "Label", _method == "Bank" ? "Bank reference" : "Slip or receipt number (optional)");
        b.AddComponentParameter(122, "Variant", Variant.Outlined);
        b.AddComponentParameter(123, "Class", "mt-3");
        b.AddComponentParameter(124, "MaxLength", 80);
        b.AddComponentParameter(125, "Value", _reference);
        b.AddComponentParameter(126, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _reference = v));
        b.CloseComponent();

        // Back-dating is offered only when the branch allows days back and the method is not till
        // cash. For example, a limit of 7 allows today and the 7 days before it.
        if (Session.PaperSalesMaxDays > 0 && _method != "TillCash")
        {
            b.OpenComponent<MudDatePicker>(127);
            b.AddComponentParameter(128, "Label", "Day it was paid");
            b.AddComponentParameter(129, "Variant", Variant.Outlined);
            b.AddComponentParameter(130, "Class", "mt-3");
            b.AddComponentParameter(131, "MinDate", (DateTime?)EarliestDay);
            b.AddComponentParameter(132, "MaxDate", (DateTime?)DateTime.Today);
            // The hint appears only once an earlier day is picked, matching when Save sends the
            // date.
            b.AddComponentParameter(133, "HelperText", IsLate ? "Captured late: the payment is dated this day." : null);
            b.AddComponentParameter(134, "Date", _paidOn);
            b.AddComponentParameter(135, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _paidOn = v));
            b.CloseComponent();
        }

        // The deliveries it settles and what each gets.
        if (_detail.Deliveries.Any(d => d.Outstanding > 0))
        {
            b.OpenComponent<MudText>(136);
            b.AddComponentParameter(137, "Typo", Typo.subtitle2);
            b.AddComponentParameter(138, "Class", "mt-4");
            b.AddAttribute(139, "ChildContent", (RenderFragment)(c => c.AddContent(140, "Deliveries it settles")));
            b.CloseComponent();

            b.OpenComponent<MudText>(142);
            b.AddComponentParameter(143, "Typo", Typo.caption);
            b.AddComponentParameter(144, "Class", "ix-muted d-block mb-1");
            b.AddAttribute(145, "ChildContent", (RenderFragment)(c => c.AddContent(146, "Oldest first. Tick any to settle those first.")));
            b.CloseComponent();

            // Computed once for all rows in this render. Advance below reads Preview again, which
            // reruns the allocation.
            var preview = Preview;
            // Rows keep the loaded order; the figure on each row comes from the preview, whose
            // order can differ.
            foreach (var e in _detail.Deliveries.Where(d => d.Outstanding > 0))
            {
                // Copied to a local so each checkbox callback toggles its own row's id.
                var id = e.GrnId;
                var applied = preview.GetValueOrDefault(id);
                b.OpenElement(147, "div");
                b.AddAttribute(148, "class", "d-flex align-center gap-2");
                b.AddAttribute(149, "style", "min-height:44px");

                b.OpenComponent<MudCheckBox<bool>>(150);
                b.AddComponentParameter(151, "Value", _chosen.Contains(id));
                b.AddComponentParameter(152, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Toggle(id, v)));
                b.AddComponentParameter(153, "Color", Color.Primary);
                b.AddComponentParameter(154, "Dense", true);
                b.CloseComponent();

                b.OpenElement(156, "div");
                b.AddAttribute(157, "style", "flex:1;min-width:0");
                b.OpenElement(158, "div");
                b.AddAttribute(159, "style", "font-weight:600;font-size:.9rem");
                b.AddContent(160, e.GrnNumber);
                b.AddContent(161, " ");
                b.OpenElement(162, "span");
                b.AddAttribute(163, "class", "ix-muted");
                b.AddAttribute(164, "style", "font-weight:400");
                b.AddMarkupContent(165, "· ");
                // ReceivedAt is shown in local time as day and short month name.
                b.AddContent(166, e.ReceivedAt.ToLocalTime().ToString("d MMM"));
                b.AddContent(167, e.SupplierInvoiceNumber is { } inv ? " · inv " + inv : "");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(169, "div");
                b.AddAttribute(170, "class", "ix-muted");
                b.AddAttribute(171, "style", "font-size:.8rem");
                b.AddContent(172, Money.F(e.Outstanding, 2));
                b.AddContent(173, " open");
                // "Of the payable total" is added only when part of the delivery is already paid.
                b.AddContent(174, e.Paid > 0 ? " of " + Money.F(e.Payable, 2) : "");
                b.AddContent(175, e.Overdue ? " · overdue" : "");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(177, "div");
                b.AddAttribute(178, "class", "ix-num");
                b.AddAttribute(179, "style", "font-size:.85rem;white-space:nowrap");
                // A dash marks a delivery this amount does not reach.
                b.AddContent(180, applied > 0 ? Money.F(applied, 2) : "—");
                b.CloseElement();
                b.CloseElement();
            }
        }

        // Advance is the rounded amount minus what the deliveries absorb. For example, 200 against
        // open deliveries of 100 and 80 leaves 20 paid ahead.
        if (Advance > 0 && _amount > 0)
        {
            b.OpenComponent<MudText>(181);
            b.AddComponentParameter(182, "Typo", Typo.caption);
            b.AddComponentParameter(183, "Class", "d-block mt-2");
            b.AddAttribute(184, "ChildContent", (RenderFragment)(c =>
            {
                c.AddContent(185, Money.F(Advance, 2));
                c.AddContent(186, " more than these deliveries: kept as paid ahead to ");
                c.AddContent(187, s.SupplierName);
                c.AddContent(188, ".");
            }));
            b.CloseComponent();
        }

        b.OpenComponent<MudTextField<string>>(189);
        b.AddComponentParameter(190, "Label", "Note (optional)");
        b.AddComponentParameter(191, "Variant", Variant.Outlined);
        b.AddComponentParameter(192, "Class", "mt-3");
        b.AddComponentParameter(193, "MaxLength", 200);
        b.AddComponentParameter(194, "Value", _notes);
        b.AddComponentParameter(195, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _notes = v));
        b.CloseComponent();

        // The save error sits at the foot of the form, close to the actions.
        if (_saveError is not null)
        {
            b.OpenComponent<MudAlert>(196);
            b.AddComponentParameter(197, "Severity", Severity.Error);
            b.AddComponentParameter(198, "Dense", true);
            b.AddComponentParameter(199, "Class", "mt-3");
            b.AddAttribute(200, "ChildContent", (RenderFragment)(c => c.AddContent(201, _saveError)));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Cancel closes the dialog without a result; Pay runs Save.
    /// </summary>
    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(203);
        b.AddComponentParameter(204, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(205, "ChildContent", (RenderFragment)(c => c.AddContent(206, "Cancel")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(208);
        b.AddComponentParameter(209, "Variant", Variant.Filled);
        b.AddComponentParameter(210, "Color", Color.Primary);
        b.AddComponentParameter(211, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        // Pay needs the detail loaded, an amount above zero and a method, plus a till when the
        // method is till cash. It is also disabled while a save is running.
        b.AddComponentParameter(212, "Disabled", _saving || _detail is null || _amount <= 0 || _method.Length == 0
                                                 || _method == "TillCash" && string.IsNullOrEmpty(_drawerId));
        // The label shows the amount as currently typed, formatted to two decimals, and changes to
        // a progress text while saving.
        b.AddAttribute(213, "ChildContent", (RenderFragment)(c => c.AddContent(214, _saving ? "Recording…" : "Pay " + Money.F(_amount, 2))));
        b.CloseComponent();
    }
}
