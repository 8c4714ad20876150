using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.POS.Hybrid.Features.Payment.Pages;

/// <summary>
/// Charges a restaurant bill for a table/tab. The page has a per-table bill summary, a payment
/// method picker with a cash keypad and quick-tender chips, split-bill handling, and a
/// close-out summary.
/// </summary>
public partial class TabPaymentPage : ComponentBase
{
    /// <summary>The tab being charged — bound from the <c>{TabId}</c> route template.</summary>
    [Parameter] public string TabId { get; set; } = "";

    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ITabService TabService { get; set; } = default!;

    // ── Payment methods ──────────────────────────────────────────────────────
    // Key is passed to TabService.CloseAsync as the payment method — these are the
    // tender types a server records on a bill at the counter.

    private record MethodOption(string Key, string Label, string Icon);

    private readonly List<MethodOption> _methods =
    [
        new("Cash", "Cash", "banknote"),
        new("Card", "Card", "credit-card"),
        new("QR", "QR / Snap", "qr-code"),
        new("MoMo", "MoMo", "smartphone"),
    ];

    /// <summary>
    /// Quick-tender chips: the nearest 10 / 20 / 50 above the bill, then R100–500 — so a cash
    /// customer can hand over a round note instead of typing one.
    /// </summary>
    private decimal[] QuickAmounts
    {
        get
        {
            // Rounds the due amount up to the next 10, 20 and 50. For example, 87.40 gives 90, 100
            // and 100. The fixed 100/200/500 chips can repeat these values.
            var amt = ActiveAmount;
            return [
                Math.Ceiling(amt / 10m) * 10,
                Math.Ceiling(amt / 20m) * 20,
                Math.Ceiling(amt / 50m) * 50,
                100m,
                200m,
                500m,
            ];
        }
    }

    // ── Tab state ────────────────────────────────────────────────────────────

    private TabDto? _tab;
    private bool _loading = true;
    private bool _processing;
    private bool _complete;
    private bool _summaryOpen;
    private string? _error;
    private string _selectedMethod = "Cash";
    /// <summary>The keypad string — held as text so a partial entry like "12." stays mid-type.</summary>
    private string _cashEntry = "0.00";
    private decimal _change;
    private int _lastPaidSplit;

    // ── Split bill ───────────────────────────────────────────────────────────
    private bool _splitMode;
    private int _splitCount = 2;
    private List<SplitBillPart> _splitParts = [];
    private List<bool> _splitPaid = [];
    private List<decimal> _splitTips = [];
    private int _activeSplit;

    /// <summary>The amount the customer owes for this charge — the whole bill, or the active split part.</summary>
    private decimal ActiveAmount =>
        _splitMode && _splitParts.Count > _activeSplit
            ? _splitParts[_activeSplit].Amount
            : _tab?.TotalAmount ?? 0m;

    /// <summary>
    /// Positive means part of the bill is not yet assigned to a guest. Negative means the guests'
    /// parts exceed the bill, and the page shows that excess as tip.
    /// </summary>
    private decimal SplitDiff => (_tab?.TotalAmount ?? 0m) - _splitParts.Sum(p => p.Amount);

    /// <summary>What has been keyed into the cash box — 0 when it can't be parsed.</summary>
    private decimal CashTendered =>
        decimal.TryParse(_cashEntry, out var v) ? v : 0m;

    /// <summary>Gates the Charge button — non-cash methods don't need a tender amount.</summary>
    private bool CanCharge => _selectedMethod != "Cash" || CashTendered >= ActiveAmount;

    protected override async Task OnInitializedAsync()
    {
        _tab = await TabService.GetByIdAsync(TabId);
        if (_tab is not null)
            _cashEntry = _tab.TotalAmount.ToString("N2");
        _loading = false;
    }

    // ── Keypad ───────────────────────────────────────────────────────────────

    private void SelectMethod(string m)
    {
        _selectedMethod = m;
        if (m == "Cash")
            // Reset cash entry to the amount due so the customer can just confirm, not retype.
            _cashEntry = ActiveAmount.ToString("N2");
    }

    private void NumPress(string key)
    {
        if (key == "⌫")
        {
            // Backspace on an empty entry does nothing. The view shows 0.00 for an empty entry.
            if (_cashEntry.Length > 0)
                _cashEntry = _cashEntry[..^1];
        }
        else if (key == "." && _cashEntry.Contains('.'))
        {
            // Keeping a single point lets decimal.TryParse read the entry. Otherwise CashTendered
            // would drop to 0.
            return; // no double-decimal point
        }
        else
        {
            _cashEntry += key;
        }
    }

    // ── Split bill ───────────────────────────────────────────────────────────

    private void OnSplitToggled()
    {
        if (_splitMode)
            RecalcSplits();
    }

    private void RecalcSplits()
    {
        if (_tab is null) return;
        // Each guest gets an equal share; the last guest absorbs any rounding remainder so the
        // parts always sum exactly to the bill total.
        var each = Math.Round(_tab.TotalAmount / _splitCount, 2);
        // Equal share with the remainder on the last guest. For example, 100.00 split 3 ways gives
        // 33.33, 33.33 and 34.34 − 1.00, that is 33.34, so the parts add up to 100.00.
        _splitParts = Enumerable.Range(0, _splitCount).Select(i => new SplitBillPart(
            Label: $"Guest {i + 1}",
            Amount: i == _splitCount - 1
                ? _tab.TotalAmount - each * (_splitCount - 1)
                : each,
            Items: [])).ToList();
        // Paid and tip lists are rebuilt to the same length as the parts, so index i means the
        // same guest in all three lists.
        _splitPaid = Enumerable.Repeat(false, _splitCount).ToList();
        _splitTips = Enumerable.Repeat(0m, _splitCount).ToList();
        // Recalculating restarts at guest 1 and clears earlier payments and adjustments.
        _activeSplit = 0;
        _cashEntry = _splitParts[0].Amount.ToString("N2");
    }

    private async Task ProcessPayment()
    {
        // Prevents a second charge from a double tap while CloseAsync is still awaiting.
        if (_tab is null || _processing) return;
        _processing = true;
        _error = null;

        if (_splitMode)
        {
            // The guest is marked paid before awaiting the close, so the All() check below
            // includes them. If the close fails, the flag is cleared again.
            _splitPaid[_activeSplit] = true;
            _lastPaidSplit = _activeSplit;
            // Every payment counts as exactly the part amount, and cash change is not counted. A
            // tip then only comes from manual +/− adjustments above the equal share.
            var tendered = _splitParts[_activeSplit].Amount;
            // Track anything paid above the equal share as tip for that guest.
            var equalShare = Math.Round(_tab.TotalAmount / _splitCount, 2);
            // The count check guards the tip write if the list is ever shorter than the parts.
            if (_splitTips.Count > _activeSplit)
                _splitTips[_activeSplit] = Math.Max(0m, tendered - equalShare);
            _change = _selectedMethod == "Cash"
                ? Math.Max(0m, CashTendered - _splitParts[_activeSplit].Amount)
                : 0m;
            // Close the tab once every guest has paid; otherwise show the summary screen so
            // the next guest can be charged.
            if (_splitPaid.All(p => p))
            {
                // The tab closes on what every guest paid, with this guest's cash tendered in place
                // of their part, so the change given to them is on the sale.
                var (closed, error) = await TabService.CloseAsync(TabId, _selectedMethod,
                    _splitParts.Sum(p => p.Amount) + (_selectedMethod == "Cash" ? CashTendered - tendered : 0m));
                if (closed is not null)
                    _complete = true;
                else
                {
                    _error = error;
                    _splitPaid[_activeSplit] = false;
                }
            }
            else
            {
                // This shows the per-guest success screen with a "Next guest" button. The tab
                // itself stays open.
                _complete = true;
            }
        }
        else
        {
            var (closed, error) = await TabService.CloseAsync(
                TabId,
                _selectedMethod,
                _selectedMethod == "Cash" ? CashTendered : _tab.TotalAmount);
            if (closed is not null)
            {
                // Change is set only after the close succeeds, so a failed close never shows
                // change due.
                _change = _selectedMethod == "Cash" ? CashTendered - _tab.TotalAmount : 0m;
                _complete = true;
                Snackbar.Add(
                    $"Tab closed · R {closed.TotalAmount:N2} · {_selectedMethod}",
                    Severity.Success);
            }
            else
            {
                _error = error;
            }
        }
        // Reached on both success and failure, which re-enables the Charge button.
        _processing = false;
    }

    // ── Amount adjustment / manual split picker ──────────────────────────────

    private void SelectSplit(int i)
    {
        // A paid guest's row stays locked, so their amount can't be charged or changed again.
        if (_splitPaid[i]) return; // locked — already paid, can't re-activate
        _activeSplit = i;
        _cashEntry = _splitParts[i].Amount.ToString("N2");
    }

    /// <summary>Manual amount override: shift this guest's share by <paramref name="delta"/>, floored at a cent.</summary>
    private void AdjustAmount(int i, decimal delta)
    {
        if (_tab is null || _splitPaid[i]) return;
        var part = _splitParts[i];
        // The amount is rounded to cents and never goes below 0.01, so a guest's part can't reach
        // zero or go negative.
        var newAmount = Math.Max(0.01m, Math.Round(part.Amount + delta, 2));
        _splitParts[i] = part with { Amount = newAmount };
        var equalShare = Math.Round(_tab.TotalAmount / _splitCount, 2);
        if (_splitTips.Count > i)
            _splitTips[i] = Math.Max(0m, newAmount - equalShare);
        // Keeps the keypad in step with the amount shown for the guest being charged.
        if (_activeSplit == i)
            _cashEntry = newAmount.ToString("N2");
    }

    /// <summary>Advance to the next unpaid guest after charging the current one.</summary>
    private void NextSplit()
    {
        _complete = false;
        // Called only from the success screen while some guest is still unpaid, so IndexOf finds a
        // row.
        _activeSplit = _splitPaid.IndexOf(false);
        _cashEntry = _splitParts[_activeSplit].Amount.ToString("N2");
        // Each guest starts on Cash, with the keypad pre-filled to their part.
        _selectedMethod = "Cash";
    }

    /// <summary>Sets the tendered amount from a quick-tender chip.</summary>
    private void SelectQuickAmount(decimal amt) => _cashEntry = amt.ToString("N2");

    /// <summary>Whether the given quick chip amount matches what has been keyed in.</summary>
    private bool IsSelectedQuickAmount(decimal amt) => _cashEntry == amt.ToString("N2");
}
