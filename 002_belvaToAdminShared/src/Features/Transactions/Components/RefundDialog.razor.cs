using belvaTo.Shared.Components;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using static belvaTo.Shared.Models.DTOs.RefundMath;

namespace belvaTo.Admin.Shared.Features.Transactions.Components;

/// <summary>
/// Refund a customer, one line at a time.
/// </summary>
public partial class RefundDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter] public TransactionDto Transaction { get; set; } = default!;

    [Inject] private ICustomerService Customers { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ITransactionService TxService { get; set; } = default!;

    // ── State ───────────────────────────────────────────────────────
    private int[] _remaining = [];          // per line, unrefunded still
    private int[] _take = [];               // per line, what is coming back now
    private string _method = "Original";
    private string _reasonKey = Reasons[0].Key;
    private string _detail = "";
    private bool _restock = true;
    /// <summary>
    /// Generated once per dialog and sent with every attempt, so a retry after a failed or
    /// timed-out call reuses the same id rather than starting a second refund.
    /// </summary>
    private readonly string _operationId = Guid.NewGuid().ToString("N");
    private string _reference = "";
    private string? _error;
    private bool _saving;
    private RefundResultDto? _result;
    private string _phone = "", _email = "";

    protected override void OnParametersSet()
    {
        if (Transaction is null) return;
        _remaining = Remaining(Transaction);
        // Same length as _remaining, so Step and All can index both arrays by line position
        // without bounds checks.
        _take = new int[_remaining.Length];
        // One item, nothing else: coming back is the obvious answer.
        if (_remaining.Sum() == 1) All();
    }

    // ── What this will do to the money ──────────────────────────────
    private decimal Amount => Transaction is null ? 0 : Estimate(Transaction, _take);

    /// <summary>What goes on the note.</summary>
    private string Reason => _reasonKey == "Other"
        ? _detail.Trim()
        : string.IsNullOrWhiteSpace(_detail)
            ? _reasonKey
            : $"{_reasonKey}: {_detail.Trim()}";

    /// <summary>
    /// Needs at least one unit chosen and a non-empty note; with "Other" and a blank detail, Reason
    /// is empty and submitting stays off.
    /// </summary>
    private bool CanSubmit =>
        !_saving && _take.Sum() > 0 && Reason.Length > 0;

    private string PaidWith =>
        string.Join(" + ", (Transaction?.Payments ?? new List<PaymentDto>())
            .Select(p => p.OnAccount ? "account" : p.Method.ToLowerInvariant())
            .Distinct());

    private void SetReason(string k)
    {
        _reasonKey = k;
        // A faulty item doesn't go back onto the shelf.
        // The cashier can still override it below.
        _restock = !IsFaultyReason(k);
    }

    /// <summary>
    /// Clamped to 0.._remaining[i], so a line can never take back more than is still unrefunded,
    /// whatever the buttons send.
    /// </summary>
    private void Step(int i, int delta)
        => _take[i] = Math.Clamp(_take[i] + delta, 0, _remaining[i]);

    private void All()
    {
        for (var i = 0; i < _take.Length; i++) _take[i] = _remaining[i];
    }

    private async Task Submit()
    {
        if (Transaction is null || !CanSubmit) return;
        _saving = true; _error = null;

        var lines = _take
            .Select((q, i) => (q, i))
            .Where(x => x.q > 0)
            .Select(x => new RefundLineRequest(
                Transaction.Items[x.i].ProductId,
                x.q,
                x.i,
                _restock ? null : false))
            .ToList();

        var (result, error) = await TxService.RefundAsync(Transaction.Id,
            new RefundRequest(Reason, null, lines,
                _method, _reference, _operationId, null, null));

        // Cleared before the result check, so a failed attempt leaves the dialog ready to submit
        // again.
        _saving = false;

        if (result?.Refund is null)
        {
            _error = error ?? "The refund didn't go through.";
            return;
        }

        // Look the customer up so the slip can be sent to their phone or e-mail.
        if (!string.IsNullOrEmpty(Transaction.CustomerId))
            try
            {
                var c = await Customers.GetByIdAsync(Transaction.CustomerId);
                if (c is not null) { _phone = c.Phone ?? ""; _email = c.Email ?? ""; }
            }
            catch { }

        // Set last, once the contact details are loaded, so the slip view never shows before them.
        _result = result;
        Snackbar.Add($"Refund {result.Refund.Number} done", Severity.Success);
    }

    private async Task Print()
    {
        try { await JS.InvokeVoidAsync("print"); }
        catch { }   // the slip is still on screen
    }
}
