/*
 * The payment dialog for a till sale. It works out the amount due as the cart total minus any
 * loyalty points and stored-wallet value, lets the cashier take one payment method or split the
 * bill over several, and records the sale. Choosing a method through Select resets the per-method
 * state, cancels any running poll and card-machine charge, and then starts whatever that method
 * needs: a prefilled cash entry, a QR session or a credit lookup. QR, mobile-money and
 * card-machine payments each open a session on a service and share one CancellationTokenSource,
 * _poll, for background polling that re-renders through InvokeAsync. CanComplete gates Complete,
 * which builds the transaction from the cart and Payments, hands it to the transaction service,
 * and on success fills the result records before clearing the cart.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using belvaTo.POS.Hybrid.Infrastructure;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Loyalty;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Payments;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Services.Realtime;

namespace belvaTo.POS.Hybrid.Shared.Pos;

public partial class PosPaymentModal : ComponentBase, IDisposable
{
    /// <summary>
    /// Invoked by Close and NewSale; the host decides what closing the dialog means.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Invoked only at the end of a successful Complete, after the cart has been cleared.
    /// </summary>
    [Parameter] public EventCallback OnCompleted { get; set; }
    // Lets the customer-required gate link straight to the screen that actually
    // picks one, instead of dead-ending on "select the customer first".
    [Parameter] public EventCallback OnChooseCustomer { get; set; }
    /// <summary>
    /// Matched in OnInitialized against each method's code or name, ignoring case; when nothing
    /// matches, the first configured method is used.
    /// </summary>
    [Parameter] public string InitialMethod { get; set; } = "cash";

    /// <summary>
    /// Raises Changed when shop settings change; subscribed in OnInitialized and released in
    /// Dispose.
    /// </summary>
    [Inject] private ShopLocaleRefresher ShopSettings { get; set; } = default!;
    [Inject] private IProductService Products { get; set; } = default!;
    [Inject] private ReceiptPrinting Printer { get; set; } = default!;
    [Inject] private CreditOfflineCache OfflineCredit { get; set; } = default!;
    [Inject] private ILoyaltyService Loyalty { get; set; } = default!;
    [Inject] private ICreditService Credit { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private PosLiveState Live { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private CardMachineClient CardMachine { get; set; } = default!;
    [Inject] private IMobileMoneyService MoMo { get; set; } = default!;
    [Inject] private IQrPaymentService Qr { get; set; } = default!;
    [Inject] private ITransactionService Tx { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private TillCartBroadcaster Broadcaster { get; set; } = default!;
    [Inject] private CartState Cart { get; set; } = default!;

    /// <summary>
    /// Read from PosLocale.Current on every access, so a settings change shows without copying the
    /// list. Methods[0] is the fallback in several places.
    /// </summary>
    private IReadOnlyList<PaymentMethodDto> Methods =>
        PosLocale.Current.PaymentMethodsOrDefault;

    /// <summary>
    /// A built-in cash method, so IsCash and the other category checks have a value before
    /// OnInitialized picks the real one.
    /// </summary>
    private PaymentMethodDto _method = new("cash", "Cash", "Cash", false, null);
    private string _error;
    private string _qrError;
    private bool _processing;
    private bool _done;
    /// <summary>
    /// Copied from the processing result's Synced flag once the sale is recorded.
    /// </summary>
    private bool _txSynced;
    private bool _momoStarting;
    private decimal _change; // change due for cash, 0 otherwise
    private QrPaymentSessionDto _qrSession;
    private MobileMoneySessionDto _momoSession;
    /// <summary>
    /// Shared by the QR, mobile-money and card-machine polls. Whatever starts a new poll cancels
    /// the previous token first, directly or through Select, so one poll runs at a time.
    /// </summary>
    private CancellationTokenSource _poll;
    private string _reference = "";
    private string _txNumber = "";
    private string _momoPhone = "";
    /// <summary>
    /// Typed amount for a non-cash split part; a cash part is read from the keypad entry (_entry)
    /// instead.
    /// </summary>
    private string _splitAmount = "";

    // Set while the bill is split over several payment methods.
    private SplitTender _split;

    /// <summary>
    /// On-account methods are dropped from the split choices while the credit ledger is on. With
    /// credit switched off they stay, as an ordinary method.
    /// </summary>
    private IReadOnlyList<PaymentMethodDto> SplitMethods =>
        Methods.Where(m => m.Category != "OnAccount" || !PosLocale.Current.CreditEnabled).ToList();

    /// <summary>
    /// For a cash part the keypad's Tendered is used. Otherwise the text has commas turned into
    /// dots and the currency symbol removed before an invariant parse, so "12,50" reads as 12.50;
    /// text that does not parse gives 0.
    /// </summary>
    private decimal SplitEntry
    {
        get
        {
            if (IsCash) return Tendered;
            var raw = (_splitAmount ?? "")
                .Replace(",", ".")
                .Replace(Money.Symbol, "")
                .Trim();
            return decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
        }
    }

    /// <summary>
    /// Two decimals with an invariant dot. Used to prefill both entry fields, and compared in Num
    /// to tell an untouched prefill from typed digits.
    /// </summary>
    private string RemainingText =>
        (_split?.Remaining ?? Due).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// True, with the reason shown, while the card machine has been paid for a sale not yet
    /// completed: leaving the machine then would lose the approved charge.
    /// </summary>
    private bool RefusedWhileCardPaid()
    {
        // Once _done is set the sale holds the charge, so leaving is allowed again.
        if (_yoco is not { IsPaid: true } || _done) return false;
        _error = "The customer has paid on the card machine. Complete the sale.";
        return true;
    }

    private async Task StartSplit()
    {
        // Once the machine reports paid, splitting is refused, because DropYoco below would
        // discard the approved charge.
        if (RefusedWhileCardPaid()) return;

        // Any QR, mobile-money or card session is abandoned before the split starts, so no
        // background poll keeps updating a method that is no longer in use.
        _poll?.Cancel();
        _qrSession = null;
        _momoSession = null;
        DropYoco();
        // The split's target is Due, so points and wallet value are already taken off before the
        // parts are counted.
        _split = new SplitTender(Due);
        _error = null;

        // The first part defaults to cash when a cash method exists, otherwise to the first
        // splittable method; with none left, nothing is selected.
        var first = SplitMethods.FirstOrDefault(m => m.Category == "Cash")
                    ?? SplitMethods.FirstOrDefault();
        if (first != null) await SelectForSplit(first);
    }

    private async Task StopSplit()
    {
        // Every part already taken is discarded. The current method is then re-selected from the
        // full list by code (falling back to the first), so Select restarts whatever that method
        // needs.
        _split = null;
        _splitAmount = "";
        _error = null;
        await Select(Methods.FirstOrDefault(m => m.Code == _method.Code) ?? Methods[0]);
    }

    /// <summary>Selects a piece's method without dropping the pieces already taken.</summary>
    private Task SelectForSplit(PaymentMethodDto m)
    {
        // Unlike Select, this cancels nothing and starts no session, and it prefills both the
        // keypad and the typed amount with what is still owed.
        _method = m;
        _error = null;
        _reference = "";
        _entry = RemainingText;
        _splitAmount = RemainingText;
        return Task.CompletedTask;
    }

    private void AddSplit()
    {
        if (_split == null) return;
        // Points or wallet toggles can change Due after the split began, so the target is
        // refreshed before the part is checked.
        _split.SetDue(Due);

        // Cash never needs a reference; other methods need one only when they are marked
        // RequiresReference.
        if (!IsCash && _method.RequiresReference && string.IsNullOrWhiteSpace(_reference))
        {
            _error = "Type the " + _method.Name + " reference first.";
            return;
        }

        // Add returns an error message, or null when accepted; the formatter shapes amounts in
        // that message. Cash parts carry no reference.
        var error = _split.Add(_method.Name, _method.Category, SplitEntry,
            IsCash ? null : _reference, v => Money.F(v, 2));
        if (error != null)
        {
            _error = error;
            return;
        }

        _error = null;
        // Cleared so the next part does not reuse the previous part's reference.
        _reference = "";

        // After a cash part, offer card for what is left.
        if (!_split.IsComplete)
        {
            // A non-cash part keeps the same method for the rest; after cash, card is offered when
            // a card method exists.
            var next = IsCash
                ? (SplitMethods.FirstOrDefault(m => m.Category == "Card") ?? _method)
                : _method;
            // SelectForSplit finishes synchronously, so calling it without await leaves nothing
            // pending.
            SelectForSplit(next);
        }
    }

    private void RemoveSplit(int index)
    {
        // Removing a part raises what is owed, so both entry fields are refilled with the new
        // remainder.
        _split?.Remove(index);
        _error = null;
        _entry = RemainingText;
        _splitAmount = RemainingText;
    }
    /// <summary>
    /// Category drives the prompts, icons and cash maths; Integration (below) decides which
    /// provider flow runs.
    /// </summary>
    private bool IsCash => _method.Category == "Cash";
    private bool IsAccount => _method.Category == "OnAccount";
    // True when an on-account sale is recorded as a plain payment, outside the
    // credit ledger (credit switched off, or not enabled for this shop).
    private bool LegacyAccount =>
        IsAccount && (!PosLocale.Current.CreditEnabled || _credit is { ShopCreditEnabled: false });
    private bool IsQrIntegration => _method.Integration is "snapscan" or "zapper";
    private bool IsMomoIntegration => _method.Integration is "momo" or "mtnmomo";
    private bool IsYoco => _method.Integration == "yoco";

    /// <summary>
    /// Prompt chosen by category; unknown categories get the generic confirmation.
    /// </summary>
    private string RecordPrompt => _method.Category switch
    {
        "Card" => "Tap or insert the card on the terminal",
        "MobileMoney" => $"Customer sends {Money.F(Due, 2)} via {_method.Name}",
        "BankTransfer" => "Confirm the transfer has cleared",
        "QrWallet" => $"Customer scans your {_method.Name} code",
        "OnAccount" => "Add to the customer's account",
        _ => $"Confirm the {_method.Name} payment",
    };

    private static string IconFor(PaymentMethodDto m) => m.Category switch
    {
        "Cash" => "banknote",
        "Card" => "credit-card",
        "MobileMoney" => "smartphone",
        "BankTransfer" => "arrow-down-to-line",
        "QrWallet" => "qr-code",
        "OnAccount" => "user",
        _ => "wallet",
    };

    // ---- Cash tender ----

    private string _entry = "";
    /// <summary>
    /// Parsed with NumberStyles.Any in the invariant culture; empty or unreadable text gives 0,
    /// which keeps cash from completing while anything is due.
    /// </summary>
    private decimal Tendered
        => decimal.TryParse(_entry, System.Globalization.NumberStyles.Any,
             System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
    /// <summary>
    /// Negative while the customer has handed over less than Due.
    /// </summary>
    private decimal Change => Tendered - Due;

    /// <summary>
    /// Chips: the exact amount, Due rounded up to the next 10, 50 and 100, and the notes above it.
    /// Tracing Due 37.40 with notes 10, 20, 50, 100, 200: the roundings give 40, 50 and 100, the
    /// notes above give 50, 100 and 200, and after Distinct and sorting the five chips are 37.40,
    /// 40, 50, 100, 200.
    /// </summary>
    private decimal[] QuickAmounts
    {
        get
        {
            var due = Due;
            // Only denominations of 5 and up count as notes; smaller values are left out of the
            // chips.
            var notes = PosLocale.Current.Denominations
                .Where(d => d.Item2 >= 5)
                .Select(d => d.Item2)
                .OrderBy(v => v)
                .ToArray();
            // The only place a note exactly equal to Due can enter the set; the line below takes
            // notes strictly above it.
            var upNotes = notes.Where(n => n >= due).Take(2).ToList();
            var set = new List<decimal> { due };
            foreach (var step in new decimal[] { 10, 50, 100 })
            {
                // When Due is already a multiple of the step, up equals Due and is skipped,
                // because Due is already the first chip.
                var up = Math.Ceiling(due / step) * step;
                if (up > due) set.Add(up);
            }
            set.AddRange(upNotes);
            set.AddRange(notes.Where(n => n > due));
            // Order before the cap: chips read cheapest to dearest.
            return set.Distinct().OrderBy(x => x).Take(5).ToArray();
        }
    }

    /// <summary>
    /// Points and wallet redemptions need the till online. When they cover the whole total, Due is
    /// 0 and no method has to be ready.
    /// </summary>
    private bool CanComplete =>
        (PointsPay <= 0 && WalletPay <= 0 || AppState.IsOnline)
        && (Due <= 0 || (_split != null ? SplitReady : CanCompleteMethod));

    /// <summary>
    /// The getter updates the split's target as a side effect, keeping it in step with Due on every
    /// render.
    /// </summary>
    private bool SplitReady
    {
        get
        {
            _split?.SetDue(Due);
            return _split?.IsComplete ?? false;
        }
    }

    /// <summary>
    /// Checked in order: cash must cover Due, a QR or mobile-money session must report Paid, and an
    /// integrated card payment must be paid at exactly Due. An account sale uses the credit rules,
    /// and anything else, including a card recorded by hand, only needs its reference when it
    /// requires one.
    /// </summary>
    private bool CanCompleteMethod => IsCash
        ? Tendered >= Due
        : IsQrIntegration
            ? _qrSession?.Status == "Paid"
            : IsMomoIntegration
                ? _momoSession?.Status == "Paid"
                : IsYoco && !_yocoManual
                    // Paid at the machine AND recorded at the amount the till asked
                    // for. IsPaid alone would take a card approved for one sale as
                    // payment of another.
                    ? _yoco?.IsPaid == true && _yoco.Amount == Due
                    : IsAccount && !LegacyAccount ? CreditCanComplete
                    : !_method.RequiresReference || !string.IsNullOrWhiteSpace(_reference);

    // True once the account sale can go ahead.
    private bool CreditCanComplete =>
        (AppState.IsOnline || _creditOffline != null)
        && !string.IsNullOrEmpty(Cart.CustomerId)
        && _credit is { CanBuyOnCredit: true }
        && _paidNow <= Due && (_paidOld <= 0 || (AppState.IsOnline && _creditOffline == null))
        && (_paidNow + _paidOld <= 0 || !AcctMethod.RequiresReference || !string.IsNullOrWhiteSpace(_acctReference))
        && (OverLimitBy <= 0 || (_creditOffline == null && (_credit.OverLimitPolicy == "Allow"
            || (_credit.OverLimitPolicy == "RequireApproval" && _approval != null))));

    /// <summary>
    /// The first matching condition wins, so an overdue account shows danger even when the sale
    /// stays inside the limit.
    /// </summary>
    private string CreditPillClass => _credit is null
        ? "pos-pill--neutral"
        : !_credit.CanBuyOnCredit ? "pos-pill--danger"
        : _credit.OverdueAmount > 0 ? "pos-pill--danger"
        : OverLimitBy > 0 ? "pos-pill--danger"
        : LevelAfter != "Ok" ? "pos-pill--warning"
        : "pos-pill--success";

    /// <summary>
    /// Follows the same order as CreditPillClass so the text and the colour always agree.
    /// </summary>
    private string CreditPillText => _credit is null
        ? ""
        : !_credit.CanBuyOnCredit
            ? _credit.Status switch { "Suspended" => "Suspended", "Blocked" => "Blocked", _ => "No credit" }
        : _credit.OverdueAmount > 0 ? "Overdue"
        : OverLimitBy > 0 ? "Over limit"
        : LevelAfter != "Ok" ? "Near limit"
        : "Within credit";

    /// <summary>
    /// Tracing a limit of 1000 with 1150 owed after the sale gives 150; at or under the limit it is
    /// 0.
    /// </summary>
    private decimal OverLimitBy =>
        _credit != null ? Math.Max(0, AcctBalanceAfter - _credit.CreditLimit) : 0;

    /// <summary>
    /// The warning test multiplies instead of dividing. Tracing a limit of 1000 with an 80 percent
    /// threshold, a balance after of 800 gives 80000 &gt;= 80000, which is Approaching.
    /// </summary>
    private string LevelAfter =>
        _credit == null ? "Ok"
        : AcctBalanceAfter > _credit.CreditLimit ? "OverLimit"
        : AcctBalanceAfter == _credit.CreditLimit ? "AtLimit"
        : AcctBalanceAfter * 100 >= _credit.CreditLimit * (decimal)_credit.WarningThresholdPercent ? "Approaching"
        : "Ok";

    // ---- Wallet ----
    //
    // The customer's stored value, taken off the sale before the payment method.

    private static bool WalletOn => PosLocale.Current.WalletEnabled;
    /// <summary>
    /// Null means not loaded or unknown; it is reset on every load, so a failed or skipped load
    /// leaves WalletAvailable at 0.
    /// </summary>
    private decimal? _walletBalance;
    private bool _useWallet;
    private bool _walletLoading;

    /// <summary>The part of the sale the wallet takes: what is left after any points.</summary>
    private decimal WalletAvailable =>
        (_walletBalance is > 0) ? Math.Min(_walletBalance.Value, Math.Max(0, Cart.Total - PointsPay)) : 0;

    /// <summary>
    /// Counted only while the cashier has switched the wallet on.
    /// </summary>
    private decimal WalletPay => _useWallet ? WalletAvailable : 0;

    /// <summary>
    /// Skipped when the wallet feature is off, no customer or shop is set, or the till is offline.
    /// </summary>
    private async Task LoadWalletAsync()
    {
        _walletBalance = null;
        if (!WalletOn || string.IsNullOrEmpty(Cart.CustomerId) || string.IsNullOrEmpty(Session.ShopId) || !AppState.IsOnline)
            return;

        _walletLoading = true;
        StateHasChanged();
        var fetch = Credit.GetWalletAsync(Session.ShopId, Cart.CustomerId);
        // A slow connection must not leave the till on "checking".
        var finished = await Task.WhenAny(fetch, Task.Delay(TimeSpan.FromSeconds(5)));
        // On timeout the fetch keeps running, but its result is ignored for this dialog.
        _walletLoading = false;
        // Reading Result here does not block, because the fetch has already finished.
        if (finished == fetch && fetch.Result.Data is { } wallet)
            _walletBalance = wallet.Balance;
        StateHasChanged();
    }

    private void ToggleWallet()
    {
        // Switching on needs an available balance and a connection; switching off always succeeds.
        _useWallet = !_useWallet && WalletAvailable > 0 && AppState.IsOnline;
        _error = null;
        // Due has changed, so a cash entry is refilled with the new amount.
        if (IsCash) _entry = Due.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    // ---- On account ----

    private decimal _paidNow;
    /// <summary>
    /// _paidOld is money taken now against the existing balance, while _paidNow above is the part
    /// of this sale paid at once; both are set through SetAcct.
    /// </summary>
    private decimal _paidOld;
    /// <summary>
    /// When set and the wallet feature is on, money paid beyond what is owing goes to the wallet
    /// instead of pushing the balance below zero.
    /// </summary>
    private bool _excessToWallet;
    private string _acctMethodCode = "";
    private string _acctReference = "";
    private CreditSummaryDto _credit;
    private bool _creditLoading;
    private string _creditError;
    /// <summary>
    /// Set by RequestApprovalAsync and cleared on each LoadCreditAsync, so approval covers only the
    /// credit summary it was given for.
    /// </summary>
    private ManagerAuthOutcome _approval;
    private AccountResult _accountResult;
    private SaleAccountSummaryDto _acctSummary;
    /// <summary>
    /// Non-null when the credit summary came from the till's cache. CreditCanComplete then refuses
    /// old-debt payments and any sale over the limit.
    /// </summary>
    private CreditOfflineCache.OfflineView _creditOffline;
    private bool _givingCredit;

    private IReadOnlyList<PaymentMethodDto> PayNowMethods =>
        Methods.Where(m => m.Category != "OnAccount").ToList();
    /// <summary>
    /// Falls back to the first pay-now method, then to a built-in cash method, so AcctMethod is
    /// never null.
    /// </summary>
    private PaymentMethodDto AcctMethod =>
        PayNowMethods.FirstOrDefault(m => m.Code == _acctMethodCode)
        ?? PayNowMethods.FirstOrDefault()
        ?? new PaymentMethodDto("cash", "Cash", "Cash", false, null);
    /// <summary>
    /// Owing never goes below zero, even when the account is in credit.
    /// </summary>
    private decimal Owing => Math.Max(0, _credit?.Balance ?? 0);
    /// <summary>
    /// The part of the old-debt payment beyond what is owing.
    /// </summary>
    private decimal ExtraOld => Math.Max(0, _paidOld - Owing);
    private decimal AcctToWallet => _excessToWallet && WalletOn ? ExtraOld : 0;
    /// <summary>
    /// Excess not sent to the wallet still counts against the debt. Tracing 200 owing and 250 paid
    /// with the wallet option off, 250 is taken off the balance.
    /// </summary>
    private decimal AcctPaidToDebt => _paidOld - AcctToWallet;
    private decimal AcctNewCredit => Math.Max(0, Due - _paidNow);
    /// <summary>
    /// Tracing a 200 balance, 300 due, 100 paid now, 250 paid on old debt with excess to the
    /// wallet: 50 goes to the wallet, 200 pays the debt, new credit is 200, and the balance after
    /// is 200 - 200 + 200 = 200.
    /// </summary>
    private decimal AcctBalanceAfter => (_credit?.Balance ?? 0) - AcctPaidToDebt + AcctNewCredit;

    /// <summary>
    /// Zero shows as an empty field rather than "0.00".
    /// </summary>
    private static string AmountText(decimal v) => v > 0 ? v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Commas become dots and the letter R is removed before an invariant parse; negative or
    /// unreadable input becomes 0, and the rest is rounded to cents away from zero, so "12,345"
    /// becomes 12.35. The first amount entered also picks a default pay-now method.
    /// </summary>
    private void SetAcct(ChangeEventArgs e, bool now)
    {
        var raw = (e.Value?.ToString() ?? "").Replace(",", ".").Replace("R", "").Trim();
        var v = decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var p) && p >= 0
                    ? Math.Round(p, 2, MidpointRounding.AwayFromZero)
                    : 0m;
        if (now) _paidNow = v; else _paidOld = v;
        if (string.IsNullOrEmpty(_acctMethodCode))
            _acctMethodCode = PayNowMethods.FirstOrDefault()?.Code ?? "cash";
        _error = null;
    }

    /// <summary>
    /// Online, the live summary is fetched with a 5-second limit and cached on success. A server
    /// error or a timeout falls through to the till's cache, and offline the cache is the only
    /// source.
    /// </summary>
    private async Task LoadCreditAsync()
    {
        _credit = null;
        _creditError = null;
        _approval = null;
        if (string.IsNullOrEmpty(Cart.CustomerId) || string.IsNullOrEmpty(Session.ShopId))
            return;

        _creditOffline = null;

        if (AppState.IsOnline)
        {
            _creditLoading = true;
            StateHasChanged();
            var shopId = Session.ShopId;
            var fetch = Credit.GetSummaryAsync(shopId, Cart.CustomerId);
            var finished = await Task.WhenAny(fetch, Task.Delay(TimeSpan.FromSeconds(5)));
            _creditLoading = false;
            if (finished == fetch && fetch.Result.Data is { } summary)
            {
                _credit = summary;
                // Cached so a later sale to this customer can still check credit while offline.
                await OfflineCredit.SaveAsync(shopId, summary);
                StateHasChanged();
                return;
            }

            // The server answered without a summary: its error is kept, but the cache below may
            // still replace it.
            if (finished == fetch)
            {
                _creditError = fetch.Result.Error;
            }
            else
            {
                // Too slow for this sale, but still kept for the next one.
                _ = fetch.ContinueWith(t =>
                {
                    // Runs on the thread pool after the dialog has moved on, so it only writes the
                    // cache and touches no component state.
                    if (t.Result.Data is { } late) _ = OfflineCredit.SaveAsync(shopId, late);
                }, TaskScheduler.Default);
            }
        }

        // Reached offline, after a server error or after a timeout; a cached view clears any error
        // and marks the summary as offline.
        var cached = await OfflineCredit.GetAsync(Session.ShopId, Cart.CustomerId);
        if (cached != null)
        {
            _credit = cached.Summary;
            _creditOffline = cached;
            _creditError = null;
        }
        else if (!AppState.IsOnline || _creditError == null)
        {
            // Shown only when offline or when the server gave no error of its own; otherwise the
            // server's error stays.
            _creditError = "This till hasn't loaded " + (Cart.CustomerName ?? "this customer")
                           + "'s account yet. Connect once (or open their account while online), or take another payment.";
        }
        StateHasChanged();
    }

    /// <summary>
    /// Only a live summary may be upgraded, and only for a shop with credit enabled and an account
    /// status of None or Active.
    /// </summary>
    private bool CanGiveCredit(CreditSummaryDto c) =>
        AppState.IsOnline && _creditOffline == null && c.ShopCreditEnabled && c.Status is "None" or "Active";

    private async Task GiveCreditAsync()
    {
        // _givingCredit blocks a second tap while the request runs.
        if (_credit == null || _givingCredit) return;

        // A cashier who is not a manager needs a manager's approval.
        string pin = null;
        // A manager sends no PIN; for anyone else the manager's PIN is passed on, and a cancelled
        // prompt ends the attempt.
        if (!Session.IsManager)
        {
            var auth = await Ui.RequestManagerAuthAsync("Give credit",
                $"{_credit.CustomerName}: buy on account up to {Money.F(_credit.CreditLimit, 2)}, {_credit.TermsText} terms");
            if (auth == null) return;
            pin = auth.EnteredPin;
        }

        _givingCredit = true;
        _error = null;
        StateHasChanged();
        var shopId = Session.ShopId;
        // The returned summary replaces the current one and the cache, so the pill and
        // CreditCanComplete reflect the new credit at once.
        var result = await Credit.GiveCreditAtTillAsync(shopId, Cart.CustomerId, pin);
        _givingCredit = false;
        if (result.Data is { } fresh)
        {
            _credit = fresh;
            await OfflineCredit.SaveAsync(shopId, fresh);
            Ui.Success(fresh.CustomerName + " can now buy on account");
        }
        else
        {
            _error = result.Error ?? "Couldn't give credit. Try again.";
        }
        StateHasChanged();
    }

    /// <summary>
    /// The outcome only counts when the account's over-limit policy is RequireApproval, and it is
    /// cleared on the next credit reload.
    /// </summary>
    private async Task RequestApprovalAsync()
    {
        if (_credit == null) return;

        var auth = await Ui.RequestManagerAuthAsync("Approve credit over the limit",
            $"{_credit.CustomerName}: limit {Money.F(_credit.CreditLimit, 2)}, owing {Money.F(_credit.Balance, 2)}, sale {Money.F(Due, 2)} — {Money.F(OverLimitBy, 2)} over.");
        if (auth == null) return;

        _approval = auth;
        StateHasChanged();
    }

    // ---- Loyalty points ----
    //
    // The redemption lowers the amount due before the cash maths runs.

    private static LoyaltyLocaleDto Lp => PosLocale.Current.Loyalty;

    private string _ptsTier;
    private bool _ptsLoading;
    /// <summary>
    /// True only after a live profile fetch succeeded; CanUsePoints requires it, so a snapshot
    /// balance alone never allows redemption.
    /// </summary>
    private bool _ptsLive;
    private int? _ptsBalance;
    /// <summary>
    /// Stays at 1, meaning no boost, unless a live profile supplies one.
    /// </summary>
    private decimal _ptsMultiplier = 1m;
    private bool _usePoints;
    private LoyaltyResult _loyaltyResult;

    /// <summary>First name only.</summary>
    private string FirstName => (Cart.CustomerName ?? "Customer").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Customer";

    /// <summary>
    /// Whatever LoyaltyMath.MaxPointsPayment allows for the loyalty settings, cart total and
    /// balance, with an unknown balance taken as 0.
    /// </summary>
    private decimal PointsAvailable =>
        Lp is { } s ? LoyaltyMath.MaxPointsPayment(s, Cart.Total, _ptsBalance ?? 0) : 0;

    private decimal PointsPay => _usePoints ? PointsAvailable : 0;
    /// <summary>
    /// Points come off first and the wallet takes from what remains. Tracing a total of 100, 20 in
    /// points and a wallet of 90: the wallet covers min(90, 80) = 80, so Due is 0.
    /// </summary>
    private decimal Due => Math.Max(0, Cart.Total - PointsPay - WalletPay);
    private bool CanUsePoints => !_ptsLoading && _ptsLive && AppState.IsOnline && PointsAvailable > 0;

    /// <summary>
    /// Three cases: offline or no live balance, a balance below the minimum redemption, or the
    /// value with a note when the per-sale cap limits it.
    /// </summary>
    private string PointsNote
    {
        get
        {
            if (Lp is not { } s) return "";
            if (!AppState.IsOnline || !_ptsLive) return "Points can be used when the till is online";
            if ((_ptsBalance ?? 0) < s.MinimumRedemptionPoints)
                return $"Worth {Money.F(LoyaltyMath.ValueOf(s, _ptsBalance ?? 0), 2)} • can use from {s.MinimumRedemptionPoints:N0} points";
            return $"Worth {Money.F(LoyaltyMath.ValueOf(s, _ptsBalance ?? 0), 2)}"
                   + (PointsAvailable < LoyaltyMath.ValueOf(s, _ptsBalance ?? 0)
                      ? $" • up to {s.MaxRedemptionPct:0.##}% of a sale" : "");
        }
    }

    /// <summary>
    /// The cart's snapshot is shown at once. A live fetch with a 5-second limit replaces it, and
    /// when that fails or times out the snapshot stays with _ptsLive false.
    /// </summary>
    private async Task LoadPointsAsync()
    {
        // Seed the balance from the cart's customer snapshot.
        _ptsBalance = Cart.CustomerPoints;
        _ptsTier = Cart.CustomerTier;
        _ptsLive = false;

        if (Lp == null || string.IsNullOrEmpty(Cart.CustomerId)
            || string.IsNullOrEmpty(Session.ShopId) || !AppState.IsOnline)
            return;

        _ptsLoading = true;
        StateHasChanged();
        var fetch = Loyalty.GetCustomerProfileAsync(Session.ShopId, Cart.CustomerId, 1);
        // A slow connection must not leave the till on "checking".
        var finished = await Task.WhenAny(
            fetch,
            Task.Delay(TimeSpan.FromSeconds(5)));
        _ptsLoading = false;
        if (finished == fetch && fetch.Result.Data is { } p)
        {
            // Only replace the snapshot value if online fetch succeeded.
            _ptsBalance = p.CurrentBalance;
            _ptsTier = p.Tier;
            _ptsMultiplier = p.EarnMultiplier;
            _ptsLive = true;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Switching on needs CanUsePoints; switching off always succeeds, and a cash entry is refilled
    /// with the new Due.
    /// </summary>
    private void TogglePoints()
    {
        _usePoints = !_usePoints && CanUsePoints;
        _error = null;

        if (IsCash) _entry = Due.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Points and wallet load in the background, so the first cash prefill uses the cart total
    /// before any redemption. Both handlers subscribed here are removed in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        _ = LoadPointsAsync();
        _ = LoadWalletAsync();
        _entry = Due.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        Cart.OnChange += Refresh;
        // Re-reads the methods when the shop's settings are saved on another till.
        ShopSettings.Changed += OnShopSettingsChanged;

        var chosen = Methods.FirstOrDefault(m =>
            m.Code.Equals(InitialMethod, StringComparison.OrdinalIgnoreCase)
            || m.Name.Equals(InitialMethod, StringComparison.OrdinalIgnoreCase))
            ?? Methods[0];
        // Not awaited: whatever Select awaits, such as a QR session or credit load, carries on
        // after initialisation returns.
        Select(chosen);
    }

    private void OnShopSettingsChanged()
    {
        // Marshalled onto the renderer, since the settings event may fire from another thread.
        // Nothing is switched mid-sale while processing or after the sale is done.
        _ = InvokeAsync(async () =>
        {
            // Switch to the first method only when the chosen one was removed;
            // ordinary settings changes leave it alone.
            if (!_done && !_processing && !Methods.Any(m =>
                    m.Code.Equals(_method.Code, StringComparison.OrdinalIgnoreCase))
                && Methods.Count > 0) await Select(Methods[0]);
            StateHasChanged();
        });
    }

    /// <summary>
    /// Due and the other totals are computed properties, so re-rendering is all a cart change
    /// needs.
    /// </summary>
    private void Refresh() => InvokeAsync(() =>
    {
        StateHasChanged();
    });

    /// <summary>
    /// Selects a payment method and starts whatever that method needs.
    /// </summary>
    private async Task Select(PaymentMethodDto method)
    {
        if (RefusedWhileCardPaid()) return;

        // Switching away from Yoco means leaving its machine: a waiting charge
        // must not then finish behind the sale the cashier has moved on to.
        _method = method;
        _error = null;
        _qrError = null;
        _reference = "";
        _poll?.Cancel();
        _qrSession = null;
        _momoSession = null;
        DropYoco();

        // Cash starts prefilled with the exact amount due.
        if (IsCash)
            _entry = Due.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        if (IsQrIntegration)
            await StartQr(method.Integration == "snapscan" ? "SnapScan" : "Zapper");

        // With the credit ledger off, an on-account sale is recorded as a plain payment and no
        // summary is loaded.
        if (IsAccount && PosLocale.Current.CreditEnabled)
            await LoadCreditAsync();
    }

    /// <summary>
    /// Used by the quick-amount chips; it overwrites the keypad entry with two decimals.
    /// </summary>
    private void SetTendered(decimal v)
        => _entry = v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Tracing Due 45.00 with "45.00" prefilled, pressing 5 clears the entry and leaves "5", while
    /// backspace shortens the prefill to "45.0". The entry allows one dot, two decimals and at most
    /// nine characters.
    /// </summary>
    private void Num(string key)
    {
        // A prefilled amount is replaced by the first key, not appended to.
        var remaining = _split != null ? RemainingText : Due.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        if (_entry == remaining && key != "⌫") _entry = "";

        if (key == "⌫")
        {
            if (_entry.Length > 0) _entry = _entry[..^1];
            return;
        }
        if (key == "." && _entry.Contains('.')) return;
        // Tracing "12.50", a further digit is refused because two decimals are already there.
        if (_entry.Contains('.') && _entry.Split('.')[1].Length >= 2) return;

        if (_entry.Length >= 9) return;
        _entry += key;
    }

    // Create the provider session and poll until it settles.
    private async Task StartQr(string provider)
    {
        // Offline, no session is attempted and the cashier is told to take another method.
        if (!AppState.IsOnline)
        {
            _qrError = provider +
                       " needs a connection. Take cash or card, or reconnect and try again.";
            return;
        }

        try
        {
            // A new GUID for each attempt, so a retry is sent as a separate request.
            var request = new QrSessionRequest(Session.ShopId ?? "", Guid.NewGuid().ToString(), Due);
            _qrSession = provider == "SnapScan"
                ? await Qr.CreateSnapScanSessionAsync(request)
                : await Qr.CreateZapperSessionAsync(request);

            // A null session is reported as a configuration problem and no poll starts.
            if (_qrSession == null)
            {
                _qrError = provider +
                           " could not create a payment. Check the provider is configured for this shop.";
                return;
            }

            // Kept in _poll so Select, StartSplit and Dispose can stop it.
            _poll = new CancellationTokenSource();
            _ = PollQr(_qrSession.Id, _poll.Token);
        }
        catch (Exception e)
        {
            _qrError = provider + " unavailable: " + UserMessages.ToUserMessage(e);
        }
    }

    /// <summary>
    /// Checks every 2.5 seconds. Cancellation during the wait ends the loop, errors are swallowed
    /// and retried, and a terminal status stops it. A Paid status only enables completion; it does
    /// not complete the sale.
    /// </summary>
    private async Task PollQr(string id, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(2500, ct); }
            catch { return; }

            try
            {
                var s = await Qr.GetSessionStatusAsync(id);
                if (s != null)
                {
                    _qrSession = s;
                    await InvokeAsync(StateHasChanged);
                    if (s.Status is "Paid" or "Expired" or "Cancelled") break;
                }
            }
            catch { }
        }
    }

    // ---- Card-machine payment (Yoco) ----
    //
    // The machine is told the exact amount due, and the payment it comes back
    // with is stored against that same tender. The till never claims it was
    // paid on the strength of anything but the server having one approved.

    private CardPaymentDto _yoco;
    private bool _yocoStarting;
    private bool _yocoStopping;
    /// <summary>
    /// When set, completion follows the reference rule and the payment is sent without a
    /// card-machine payment id.
    /// </summary>
    private bool _yocoManual;
    private string _yocoError;

    /// <summary>
    /// Guards against a double start and a missing shop; offline, the cashier is pointed to taking
    /// the card by hand.
    /// </summary>
    private async Task StartYoco()
    {
        if (_yocoStarting || string.IsNullOrEmpty(Session.ShopId)) return;

        if (!AppState.IsOnline)
        {
            _yocoError = "No connection. Take the card on the Yoco machine by itself, then record it by hand.";
            return;
        }

        _yocoStarting = true;
        _yocoError = null;
        _error = null;
        StateHasChanged();

        // The machine is asked for exactly Due, which CanCompleteMethod later compares with the
        // amount it reports.
        var result = await CardMachine.StartPaymentAsync(Session.ShopId, Due, Session.ActiveRegister);
        _yocoStarting = false;

        if (result.Data == null)
        {
            _yocoError = result.Error ?? "The card machine could not be reached. Try again, or record the card payment by hand.";
            StateHasChanged();
            return;
        }

        _yoco = result.Data;
        // Any earlier poll is cancelled so only this payment is followed.
        _poll?.Cancel();
        _poll = new CancellationTokenSource();
        _ = PollYoco(_yoco.Id, _poll.Token);
        StateHasChanged();
    }

    /// <summary>
    /// Checks every 2 seconds. Cancellation is checked again after the fetch, so a response
    /// arriving after the cashier moved on is dropped; a response without data just waits for the
    /// next round.
    /// </summary>
    private async Task PollYoco(string id, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(2000, ct); }
            catch { return; }

            var result = await CardMachine.GetPaymentAsync(Session.ShopId ?? "", id);
            if (ct.IsCancellationRequested) return;

            if (result.Data is { } p)
            {
                if (_yoco?.Id != id) continue; // Superseded by a later attempt.

                _yoco = p;
                await InvokeAsync(StateHasChanged);

                if (p.IsPaid)
                {
                    // Paid on the machine: finish the sale without a second tap.
                    await InvokeAsync(async () =>
                    {
                        // Rechecked inside the dispatcher, because the cashier may have completed
                        // or changed the sale between the poll and this call.
                        if (!_done && !_processing && CanComplete) await Complete();
                    });
                    return;
                }
                if (!p.IsOpen) return; // Failed, cancelled or expired
            }
        }
    }

    /// <summary>
    /// The poll is stopped before the cancel request so it cannot overwrite the result; the
    /// returned state replaces _yoco when present.
    /// </summary>
    private async Task StopYoco()
    {
        if (_yoco == null || _yocoStopping) return;

        _yocoStopping = true;
        StateHasChanged();
        _poll?.Cancel();

        var result = await CardMachine.CancelPaymentAsync(Session.ShopId ?? "", _yoco.Id);
        _yocoStopping = false;
        if (result.Data is { } p) _yoco = p;

        // The customer may have completed the payment just as the till stopped
        // listening: adopt it rather than leaving an approved charge unreconciled.
        if (_yoco.IsPaid && CanComplete) await Complete();

        StateHasChanged();
    }

    /// <summary>
    /// The escape hatch when the card machine cannot be reached: tap the card on
    /// the Yoco machine by itself and record it here by hand.
    /// </summary>
    private void RecordYocoByHand()
    {
        _yocoManual = true;
        _yocoError = null;
    }

    /// <summary>
    /// Does nothing when the payment has no redirect address.
    /// </summary>
    private Task OpenYocoScreen()
        => string.IsNullOrEmpty(_yoco?.RedirectUrl)
            ? Task.CompletedTask
            : TillPlatform.OpenUrlAsync(JS, _yoco.RedirectUrl);

    /// <summary>Stops a waiting machine if the cashier walks away from the dialog.</summary>
    private void DropYoco()
    {
        // Only an open payment is cancelled, and the cancel request is not awaited.
        if (_yoco is { IsOpen: true } && !string.IsNullOrEmpty(Session.ShopId))
            _ = CardMachine.CancelPaymentAsync(Session.ShopId, _yoco.Id);

        // Clearing _yoco also lifts the paid-card refusal, which is why callers check
        // RefusedWhileCardPaid before calling this.
        _yoco = null;
        _yocoError = null;
        _yocoManual = false;
    }

    /// <summary>
    /// The phone number is trimmed and the amount is Due; failures are reported through _qrError,
    /// the same field the QR flow uses.
    /// </summary>
    private async Task StartMoMo()
    {
        _momoStarting = true;
        _qrError = null;

        try
        {
            var session = await MoMo.RequestMtnPaymentAsync(new MoMoPaymentRequest(
                Session.ShopId ?? "", Guid.NewGuid().ToString(), _momoPhone.Trim(), Due));

            _momoSession = session;
            if (_momoSession == null)
            {
                _qrError = "MoMo request failed. Check the number and try again.";
                return;
            }

            _poll?.Cancel();
            _poll = new CancellationTokenSource();
            _ = PollMoMo(_momoSession.Id, _poll.Token);
        }
        catch (Exception e)
        {
            _qrError = "MoMo unavailable: " + UserMessages.ToUserMessage(e);
        }
        finally
        {
            // Runs on every path, including the early return for a null session.
            _momoStarting = false;
        }
    }

    /// <summary>
    /// Checks every 3 seconds and stops on Paid, Failed or Expired; a Paid status only enables
    /// completion.
    /// </summary>
    private async Task PollMoMo(string id, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(3000, ct); }
            catch { return; }

            try
            {
                var s = await MoMo.GetSessionStatusAsync(id);
                if (s != null)
                {
                    _momoSession = s;
                    await InvokeAsync(StateHasChanged);
                    if (s.Status is "Paid" or "Failed" or "Expired") break;
                }
            }
            catch { }
        }
    }

    // ---- Completion ----

    private TransactionDto _printTx;
    private bool _printing;
    private bool _showReceipt;

    /// <summary>
    /// Points and wallet lines always come first. A split then adds its parts, an account sale adds
    /// the paid-now line and the new credit, and any other sale adds one line for the chosen
    /// method.
    /// </summary>
    private List<PaymentRequest> Payments(decimal amount, string reference)
    {
        var payments = new List<PaymentRequest>();
        if (PointsPay > 0)
            payments.Add(new PaymentRequest("Points", PointsPay, null, null));
        if (WalletPay > 0)
            payments.Add(new PaymentRequest("Wallet", WalletPay, null, null));

        if (_split != null)
        {
            payments.AddRange(_split.ToPayments());
            return payments;
        }

        // On account: what is paid now first, the rest as new credit.
        if (IsAccount && !LegacyAccount && Due > 0)
        {
            // Capped at Due, so paying more now than the sale costs never records more than the
            // sale against this method.
            if (_paidNow > 0)
                payments.Add(new PaymentRequest(AcctMethod.Name, Math.Min(_paidNow, Due),
                    string.IsNullOrWhiteSpace(_acctReference) ? null : _acctReference.Trim(), null));
            if (AcctNewCredit > 0)
                payments.Add(new PaymentRequest(_method.Name, AcctNewCredit, reference, null));
            return payments;
        }

        // With Due at 0 the method line is skipped, unless the list would otherwise be empty.
        if (Due > 0 || payments.Count == 0)
            payments.Add(new PaymentRequest(_method.Name, amount, reference, IsYoco && !_yocoManual ? _yoco?.Id : null));
        return payments;
    }

    /// <summary>
    /// A failed print falls back to the on-screen receipt with a warning.
    /// </summary>
    private async Task PrintAsync()
    {
        if (_printing || _printTx == null) return;

        _printing = true;
        await InvokeAsync(StateHasChanged);
        var (ok, err) = await Printer.PrintSaleAsync(_printTx, null);
        _printing = false;
        await InvokeAsync(StateHasChanged);

        if (!ok)
        {
            // Fall back to the on-screen receipt.
            Ui.Warn(err ?? "The receipt didn't print.");
            _showReceipt = true;
            await InvokeAsync(StateHasChanged);
        }
    }

    private Task NewSale() => OnClose.InvokeAsync();

    /// <summary>
    /// Records the sale: saved on the till at once and sent to the cloud (offline it waits in the
    /// sync queue). A refusal leaves the cart as it was, with the reason shown.
    /// </summary>
    private async Task Complete()
    {
        // Re-entry, a finished sale, an unmet CanComplete, an empty cart or a missing shop all
        // return without doing anything.
        if (_processing || _done || !CanComplete || Cart.IsEmpty || string.IsNullOrEmpty(Session.ShopId)) return;
        _processing = true;
        _error = null;
        StateHasChanged();
        try
        {
            // Cash records what was tendered; every other method records Due.
            var amount = IsCash ? Tendered : Due;
            var reference = string.IsNullOrWhiteSpace(_reference) ? null : _reference.Trim();
            var request = new ProcessTransactionRequest(Session.ShopId, Session.UserId ?? "", Session.ActiveShiftId, Session.ActiveDrawerId,
                Cart.Items.Select(i => new TransactionItemRequest(i.ProductId, i.Quantity, i.UnitPrice, i.DiscountAmount, i.ProductName, i.SKU,
                    i.OriginalPrice, i.PriceApproval, i.TaxCategory, i.SpecialName, i.NormalPrice)).ToList(),
                Payments(amount, reference), Cart.CustomerId, Cart.DiscountAmount, Session.FullName, Cart.DiscountApproval,
                Cart.PaperSaleDate, Cart.PaperSaleApproval, Cart.QuoteId);
            var result = await Tx.ProcessLocalFirstAsync(request);
            if (result.Error is { } refused)
            {
                // ExplainRefusalAsync may reprice the cart; when it returns null the server's own
                // text is shown. The cart is left as it was either way.
                _error = await ExplainRefusalAsync(refused) ?? refused;
                return;
            }

            var tx = result.Transaction;
            tx.CustomerName ??= Cart.CustomerName;
            // Change is what cash handed back: over Due on its own, or over what was left in a split.
            _change = _split != null ? _split.Parts.Sum(p => p.Change) : IsCash ? Math.Max(0, Tendered - Due) : 0;
            tx.ChangeAmount = _change;
            _txNumber = tx.TransactionNumber;
            _txSynced = result.Synced;
            _printTx = tx;
            // Records this sale's id for the broadcaster.
            Broadcaster.SetLastTransactionId(tx.Id);

            if (Lp is { } lp && !string.IsNullOrEmpty(Cart.CustomerId))
            {
                // Points are earned on what was not paid with points, floored, then multiplied and
                // floored again. Tracing a total of 100, 20 in points, 1 point per rand and a 1.5
                // multiplier: floor(80) = 80, then floor(120) = 120.
                var earned = (int)Math.Floor(Math.Floor((Cart.Total - PointsPay) * lp.PointsPerRand) * _ptsMultiplier);
                var redeemed = (int)Math.Ceiling(PointsPay * lp.PointsPerRandRedemption);
                // The new balance is only projected when the starting balance was live; otherwise
                // it is null.
                _loyaltyResult = new LoyaltyResult(FirstName, earned, redeemed, _ptsLive ? _ptsBalance - redeemed + earned : null);
            }
            // Built only when new credit was taken. The due date comes from the summary, or from
            // today plus the terms days.
            if (IsAccount && !LegacyAccount && AcctNewCredit > 0 && _credit is { } credit)
                _accountResult = new AccountResult(credit.CustomerName, tx.TransactionNumber, credit.NextDueDate ?? DateTime.Today.AddDays(credit.TermsDays),
                    AcctBalanceAfter, Math.Max(0, credit.CreditLimit - AcctBalanceAfter));

            // Everything read from the cart is captured above, because Cart.Clear empties it and
            // Due is then worked out from the cleared cart.
            _done = true;
            Cart.Clear();
            Ui.SaleCompleted(new PosUiService.SaleSummary(tx.TransactionNumber, tx.TotalAmount, _split != null ? "Split" : _method.Name, _change, DateTime.Now));
            // Not awaited, so completion does not wait for the sales and drawer refresh.
            _ = RefreshLiveAsync();
            await OnCompleted.InvokeAsync();
        }
        catch (Exception ex)
        {
            // Any exception becomes a user message, with the cart kept for another try.
            _error = UserMessages.ToUserMessage(ex);
        }
        finally
        {
            _processing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Enter starts a new sale once done, completes when allowed, and otherwise does nothing.
    /// </summary>
    private Task OnEnter()
    {
        if (_done) return NewSale();
        if (!CanComplete || _processing) return Task.CompletedTask;
        return Complete();
    }

    /// <summary>
    /// Closing is blocked while processing and while a paid card charge has no recorded sale.
    /// </summary>
    private Task Close()
    {
        if (_processing) return Task.CompletedTask;

        if (_yoco is { IsPaid: true } && !_done)
        {
            _error = "The customer has paid on the card machine. Complete the sale before closing.";
            return Task.CompletedTask;
        }

        return OnClose.InvokeAsync();
    }

    /// <summary>
    /// Unsubscribes both handlers, stops any poll and, unless the sale finished, cancels an open
    /// card-machine payment.
    /// </summary>
    public void Dispose()
    {
        Cart.OnChange -= Refresh;
        ShopSettings.Changed -= OnShopSettingsChanged;
        _poll?.Cancel();
        if (!_done) DropYoco();
    }

    /// <summary>
    /// When the server refuses a sale because the till's prices or VAT are stale,
    /// refreshes the cart's products and explains the new total. Returns null when
    /// the refusal is of another kind or nothing changed.
    /// </summary>
    private async Task<string> ExplainRefusalAsync(string err)
    {
        // Only refusals containing one of these two phrases are treated as stale prices.
        if (err == null || (!err.Contains("do not cover the total") && !err.Contains("Price mismatch")))
            return null;

        try
        {
            var before = Cart.Total;
            var ids = Cart.Items.Select(i => i.ProductId).Distinct().ToList();
            // Each product is refreshed from the cloud and then read back one by one; products not
            // found are skipped.
            await Products.RefreshFromCloudAsync(ids);

            var fresh = new List<ProductDto>();
            foreach (var id in ids)
            {
                var product = await Products.GetByIdAsync(id);
                if (product != null) fresh.Add(product);
            }

            // Null when repricing reports no change or the total stayed the same, so the server's
            // text is shown instead.
            if (!Cart.Reprice(fresh) || Cart.Total == before) return null;

            // The old cash prefill no longer matches the new total, so it is cleared.
            if (IsCash) _entry = "";
            return $"Prices or VAT on this phone were out of date and have been updated. The total is now {Money.F(Cart.Total, 2)} (was {Money.F(before, 2)}). Please take the payment again.";
        }
        catch
        {
            // Any failure falls back to the server's message.
            return null;
        }
    }

    /// <summary>
    /// Waits 1.5 seconds, then refreshes the sales and then the drawer, one after the other.
    /// </summary>
    private async Task RefreshLiveAsync()
    {
        await Task.Delay(1500);
        await Live.RefreshSalesAsync();
        await Live.RefreshDrawerAsync();
    }

    /// <summary>
    /// Balance is null when the starting points balance was not live.
    /// </summary>
    private sealed record LoyaltyResult(string Name, int Earned, int Redeemed, int? Balance);

    /// <summary>What a sale on account left on the customer's account.</summary>
    private sealed record AccountResult(
        string CustomerName, string InvoiceNumber, DateTime DueDate, decimal BalanceAfter, decimal Available);
}
