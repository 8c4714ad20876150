/*
 * Shows the transactions recorded since two hours before today's UTC midnight and lets staff
 * search, filter, reprint, void or refund them. Load builds _all from the local store and, for an
 * online manager, overlays a page from the server. Filters, Filtered and the render tree all
 * derive from _all. Each modal is opened by setting one field (_detail, _voidTarget, _refundTx,
 * _receiptFor or _slip) and closed by nulling it. Void and refund ask Ui for manager
 * authorisation, pass its PIN with the request, then reload the list and the drawer. Hub sync
 * events only raise a counter, and the list is reloaded when the user taps refresh.
 */
using belvaTo.POS.Hybrid.Infrastructure.SignalR;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Components;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace belvaTo.POS.Hybrid.Features.Transactions.Pages;

/// <summary>
/// Today's sales on this till, with detail, reprint, void and refund.
/// </summary>
[Route("/transactions")]
public class TransactionsPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only after a refund succeeds, to find the phone and email to offer on the refund slip.
    /// </summary>
    [Inject] private ICustomerService Customers { get; set; } = default!;
    /// <summary>
    /// Reprint checks IsConfigured first and then IsSupported, and the result decides between the
    /// device, the on-screen receipt sheet and the server print path.
    /// </summary>
    [Inject] private ReceiptPrinting Printer { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// OnTransactionSynced is subscribed in OnInitializedAsync and unsubscribed in Dispose. Its
    /// events raise _newCount but do not reload the list.
    /// </summary>
    [Inject] private PosHubService Hub { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    /// <summary>
    /// OnChange only triggers a re-render. The page asks it to refresh sales after each Load and to
    /// refresh the drawer after a void or refund.
    /// </summary>
    [Inject] private PosLiveState Live { get; set; } = default!;
    /// <summary>
    /// IsOnline gates the server half of Load, the lookup by receipt number and the start of a
    /// refund.
    /// </summary>
    [Inject] private AppState AppState { get; set; } = default!;
    /// <summary>
    /// Supplies the shop id for every query, the manager flag that allows the server merge, the
    /// shop name for the slip and the drawer id sent with a refund.
    /// </summary>
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IReceiptService Receipts { get; set; } = default!;
    [Inject] private ITransactionService TxService { get; set; } = default!;

    /// <summary>
    /// Bound from the "tx" query string. After the first Load it opens the detail modal, but only
    /// when that id is among the loaded transactions.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tx")]
    public string? TxParam { get; set; }

    /// <summary>
    /// Replaced as a whole on every Load and kept newest first. Every count, filter and row is
    /// derived from it on each render.
    /// </summary>
    private List<TransactionDto> _all = new();
    /// <summary>
    /// Starts true so the skeleton shows until the first Load finishes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Search text typed by the user. It filters today's rows and, after trimming, is also the
    /// number sent to a lookup on any day.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// A key understood by Match. Any key Match does not know behaves like "all".
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// Number of filtered rows rendered. It grows by 50 with each "Show more" and is not changed
    /// anywhere else, so a filter change or reload keeps it.
    /// </summary>
    private int _visible = 50;

    /// <summary>
    /// True only while VoidAsync runs. It disables the void button and shows its loading state.
    /// </summary>
    private bool _voiding;
    /// <summary>
    /// Counts sync events since the last Load, which sets it back to zero.
    /// </summary>
    private int _newCount;
    /// <summary>
    /// Transaction shown in the detail modal, or null when that modal is closed.
    /// </summary>
    private TransactionDto? _detail;
    /// <summary>
    /// Set by Void to open the reason modal. ConfirmVoid clears it before asking for authorisation.
    /// </summary>
    private TransactionDto? _voidTarget;
    /// <summary>
    /// Shown inside the detail modal. It carries void failures and the reasons StartRefund refuses
    /// to open a refund.
    /// </summary>
    private string? _voidError;
    private string _voidReason = "";
    /// <summary>
    /// Null means no lookup results are shown. Each keystroke in the search box sets it back to
    /// null, which lets CanLookUp offer the lookup again.
    /// </summary>
    private List<TransactionDto>? _older;
    /// <summary>
    /// The trimmed text a lookup ran with, so the results heading stays fixed while the user keeps
    /// typing.
    /// </summary>
    private string _olderFor = "";
    private bool _lookingUp;
    /// <summary>
    /// Non-null opens the receipt sheet with a REPRINT banner for this transaction.
    /// </summary>
    private TransactionDto? _receiptFor;

    /// <summary>
    /// Full copy of the sale loaded from the server by StartRefund. Non-null opens the refund
    /// modal.
    /// </summary>
    private TransactionDto? _refundTx;
    private string? _refundError;
    /// <summary>
    /// True while StartRefund waits for the server copy. It disables the refund button in the
    /// detail modal.
    /// </summary>
    private bool _refundLoading;
    /// <summary>
    /// True while RefundAsync runs. CanRefund is false during that time, so the confirm button
    /// cannot be pressed twice.
    /// </summary>
    private bool _refunding;
    /// <summary>
    /// Units still refundable, one slot per entry in _refundTx.Items at the same index. _rTake
    /// below holds the units chosen, and RStep keeps each chosen count between 0 and the remaining
    /// count.
    /// </summary>
    private int[] _rRemaining = Array.Empty<int>();
    private int[] _rTake = Array.Empty<int>();
    /// <summary>
    /// "Original" is shown as "As paid"; the other keys come from RefundMethods.
    /// </summary>
    private string _rMethod = "Original";
    /// <summary>
    /// Key of the chosen reason chip. It defaults to the first entry of RefundMath.Reasons, and
    /// StartRefund resets it to that entry.
    /// </summary>
    private string _rReason = RefundMath.Reasons[0].Item1;
    private string _rNote = "";
    /// <summary>
    /// Generated once in StartRefund and sent with every RefundRequest. ConfirmRefund never changes
    /// it, so confirming again in the same dialog after a failure sends the same value.
    /// </summary>
    private string _rOp = "";
    /// <summary>
    /// True sends a null restock flag on every line, and false sends false on every line.
    /// </summary>
    private bool _rRestock = true;

    /// <summary>
    /// The refund result. Its Refund part opens the slip modal, and the rest supplies the sale
    /// number and the fully-refunded flag.
    /// </summary>
    private RefundResultDto? _slip;
    private string? _slipCustomer;
    /// <summary>
    /// Kept as an empty string rather than null when no phone is known.
    /// </summary>
    private string _slipPhone = "";
    private string? _slipEmail;

    /// <summary>
    /// Rebuilds _all from the local store, plus a server page when allowed, and merges the two by
    /// transaction id. A server failure is swallowed, so offline or on error the list shows local
    /// data only.
    /// </summary>
    private async Task Load()
    {
        // The skeleton shows only when nothing is loaded yet. On a refresh the current rows stay
        // on screen until the new list replaces them.
        _loading = _all.Count == 0;
        _newCount = 0;
        StateHasChanged();
        var shopId = Session.ShopId ?? "";
        // Start of the window: two hours before today's UTC midnight. At 10:00 UTC this is 22:00
        // UTC the day before, which also catches a late sale from the previous evening.
        var since = DateTime.UtcNow.Date.AddHours(-2);
        // At most 500 local transactions from the window onward.
        var local = await TxService.GetLocalAsync(shopId, since, 500);
        // Keyed by id, so the server overlay below replaces an entry instead of duplicating it.
        // ToDictionary needs distinct ids in the local result and throws on a repeat.
        var merged = local.ToDictionary(t => t.Id, t => t);
        // Only managers on an online till see other tills' or already-synced server records. For
        // everyone else the list is purely local.
        if (AppState.IsOnline && Session.IsManager)
        {
            try
            {
                // First page of up to 100 server transactions for the same window. Where an id
                // also exists locally, the server copy wins, along with its status and sync flag.
                var page = await TxService.GetByShopAsync(shopId, since, DateTime.UtcNow, 1, 100);
                foreach (var t in page.Items) merged[t.Id] = t;
            }
            catch { /* keep local */ }
        }
        // Newest first, whatever order the stores return.
        _all = merged.Values.OrderByDescending(t => t.TransactionDate).ToList();
        _loading = false;
        StateHasChanged();
        // After the list is in place, asks the shared live state to refresh its sales figures as
        // well.
        Live.RefreshSalesAsync();
    }

    /// <summary>
    /// Maps a filter key to a test. "sales" leaves out voided sales. "returns" keeps voided
    /// returns. "unsynced" leaves out anything voided. So a voided sale that has not synced counts
    /// only under "voided".
    /// </summary>
    private static bool Match(TransactionDto t, string filter) => filter switch
    {
        "sales" => t.Type == "Sale" && t.Status != "Voided",
        "returns" => t.Type == "Return",
        "voided" => t.Status == "Voided",
        "unsynced" => !t.IsSynced && t.Status != "Voided",
        _ => true,
    };

    /// <summary>
    /// Computed again on every enumeration from _all. "All" and "Sales" always appear, and each
    /// other chip only when it has at least one match.
    /// </summary>
    private IEnumerable<(string Key, string Label, int Count)> Filters
    {
        get
        {
            yield return ("all", "All", _all.Count);
            yield return ("sales", "Sales", _all.Count(t => Match(t, "sales")));
            var returns = _all.Count(t => Match(t, "returns"));
            if (returns > 0) yield return ("returns", "Returns", returns);
            var voided = _all.Count(t => Match(t, "voided"));
            if (voided > 0) yield return ("voided", "Voided", voided);
            var unsynced = _all.Count(t => Match(t, "unsynced"));
            // "Not synced" stays while it is the active filter even at zero, so the selected chip
            // does not disappear once everything has synced.
            if (unsynced > 0 || _filter == "unsynced") yield return ("unsynced", "Not synced", unsynced);
        }
    }

    /// <summary>
    /// Draws at most one status pill, in order of precedence (voided, return, refunded, part
    /// refunded), and then a "Not synced" pill unless the transaction is voided.
    /// </summary>
    private RenderFragment Flags(TransactionDto t) => __builder =>
    {
        if (t.Status == "Voided")
            __builder.AddMarkupContent(572, "<span class=\"pos-pill pos-pill--xs pos-pill--danger\">Voided</span>");
        else if (t.Type == "Return")
            __builder.AddMarkupContent(573, "<span class=\"pos-pill pos-pill--xs pos-pill--warning\">Return</span>");
        else if (t.Status == "Refunded")
            __builder.AddMarkupContent(574, "<span class=\"pos-pill pos-pill--xs pos-pill--warning\">Refunded</span>");
        else if (t.Status == "PartialRefund")
            __builder.AddMarkupContent(575, "<span class=\"pos-pill pos-pill--xs pos-pill--warning\">Part refunded</span>");
        if (!t.IsSynced && t.Status != "Voided")
            __builder.AddMarkupContent(576, "<span class=\"pos-pill pos-pill--xs pos-pill--neutral\">Not synced</span>");
    };

    /// <summary>
    /// Computed again on each access, and the render tree reads it several times per render. A
    /// blank query matches everything. Otherwise it is a case-insensitive substring match on
    /// receipt number, payment method (a null method never matches) or cashier name.
    /// </summary>
    private List<TransactionDto> Filtered => _all
        .Where(t => Match(t, _filter))
        .Where(t => string.IsNullOrWhiteSpace(_q)
            || t.TransactionNumber.Contains(_q, StringComparison.OrdinalIgnoreCase)
            || (t.PaymentMethod?.Contains(_q, StringComparison.OrdinalIgnoreCase) ?? false)
            || t.CashierName.Contains(_q, StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>
    /// Both handlers are attached before the first Load and detached in Dispose. TxParam is
    /// resolved only against the loaded list, so an id outside today's window opens nothing.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Hub.OnTransactionSynced += OnSynced;
        Live.OnChange += Refresh;
        await Load();
        if (!string.IsNullOrEmpty(TxParam))
            _detail = _all.FirstOrDefault(t => t.Id == TxParam);
    }

    /// <summary>
    /// Live raises OnChange outside the render cycle, so the re-render is queued through
    /// InvokeAsync onto the component's dispatcher.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detaches the same two handlers OnInitializedAsync attached, so the shared services stop
    /// calling into this page after it is gone.
    /// </summary>
    public void Dispose()
    {
        Hub.OnTransactionSynced -= OnSynced;
        Live.OnChange -= Refresh;
    }

    /// <summary>
    /// Offers a lookup by receipt number on any day: online only, from four
    /// characters, and not again while the last lookup's results are shown.
    /// </summary>
    private bool CanLookUp => AppState.IsOnline && _q.Trim().Length >= 4 && _older is null;

    /// <summary>
    /// Searches the whole shop by the trimmed query, not just today's window, and shows the matches
    /// in the results card. With exactly one match it opens that sale's detail straight away.
    /// </summary>
    private async Task LookUpOlder()
    {
        var number = _q.Trim();
        _lookingUp = true;
        StateHasChanged();
        // The search uses the shop id from the session, or an empty string when there is none.
        var all = await TxService.FindByNumberAsync(Session.ShopId ?? "", number);
        // Newest first whatever order the server sent, and the number the lines
        // below are headed with — what was typed, not what a partial match
        // might have expanded to.
        _older = all.OrderByDescending(t => t.TransactionDate).ToList();
        _olderFor = number;
        _lookingUp = false;
        // Clears any old void error so a message from another sale does not show in this sale's
        // detail.
        if (_older.Count == 1) { _voidError = null; _detail = _older[0]; }
        StateHasChanged();
    }

    /// <summary>
    /// Enter runs the lookup only when it is allowed and nothing in today's list matches the query,
    /// so pressing Enter on a visible match does nothing.
    /// </summary>
    private async Task OnSearchKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && CanLookUp && Filtered.Count == 0)
            await LookUpOlder();
    }

    /// <summary>
    /// May be called from the hub connection's thread, so the counter change and re-render are run
    /// through InvokeAsync.
    /// </summary>
    private void OnSynced(string id) => InvokeAsync(() => { _newCount++; StateHasChanged(); });

    /// <summary>
    /// Opens the reason modal for d with an empty reason and no previous error. Nothing is sent
    /// until ConfirmVoid.
    /// </summary>
    private void Void(TransactionDto d)
    {
        _voidError = null;
        _voidTarget = d;
        _voidReason = "";
    }

    /// <summary>
    /// Closes the reason modal, asks for a manager PIN, then sends the void. If authorisation is
    /// cancelled nothing changes and the detail stays open. On failure the error shows in the
    /// still-open detail modal. On success the detail closes and the list and drawer refresh.
    /// </summary>
    private async Task ConfirmVoid()
    {
        // The confirm button exists only while _voidTarget is set, so it is non-null here.
        var d = _voidTarget!;
        _voidTarget = null;
        // The prompt shows receipt number, total and the typed reason, so the manager sees what
        // they authorise.
        var auth = await Ui.RequestManagerAuthAsync("Void sale", $"{d.TransactionNumber} • {Money.F(d.TotalAmount)} • {_voidReason}");
        if (auth is null) return;
        _voiding = true;
        StateHasChanged();
        // Sends the typed reason with the PIN from the authorisation result.
        var (ok, err) = await TxService.VoidAsync(d.Id, new VoidRequest(_voidReason, auth.Pin));
        _voiding = false;
        if (!ok) { _voidError = err; StateHasChanged(); return; }
        Ui.Success(d.TransactionNumber + " voided • " + auth.Manager.ManagerName);
        _detail = null;
        await Load();
        Live.RefreshDrawerAsync();
    }

    /// <summary>
    /// With "Other" the note alone is the reason. With any other key a blank note gives just the
    /// key, and a note gives "key: note". For example "Other" with " broke " gives "broke".
    /// </summary>
    private string RReasonText => _rReason == "Other"
        ? _rNote.Trim()
        : string.IsNullOrWhiteSpace(_rNote) ? _rReason : _rReason + ": " + _rNote.Trim();

    /// <summary>
    /// Needs at least one unit chosen and a non-empty reason text, so "Other" with a blank note
    /// keeps the button disabled.
    /// </summary>
    private bool CanRefund => !_refunding && _rTake.Sum() > 0 && RReasonText.Length > 0;

    /// <summary>
    /// With 3 remaining, a take of 3 plus one stays 3, and a take of 0 minus one stays 0.
    /// </summary>
    private void RStep(int i, int delta) => _rTake[i] = Math.Clamp(_rTake[i] + delta, 0, _rRemaining[i]);

    /// <summary>
    /// Picking a reason also resets the restock choice: a faulty reason defaults to keeping items
    /// off the shelf, and any other to putting them back. The user can still flip it afterwards.
    /// </summary>
    private void SetReason(string k)
    {
        _rReason = k;
        _rRestock = !RefundMath.IsFaultyReason(k);
    }

    /// <summary>
    /// The four fixed methods always appear. "Account" appears only when some payment on the sale
    /// was on account.
    /// </summary>
    private static IEnumerable<string> RefundMethods(TransactionDto t)
    {
        yield return "Original";
        yield return "Cash";
        yield return "Card";
        yield return "Mobile";
        if (t.Payments.Any(p => p.OnAccount)) yield return "Account";
    }

    /// <summary>
    /// Refunds work from the server's copy of the sale, so it must be online and the sale must be
    /// on the server. Refusals go to _voidError because they show inside the detail modal. Only
    /// when the sale loads and still has something refundable is all refund state reset and the
    /// modal opened.
    /// </summary>
    private async Task StartRefund(TransactionDto d)
    {
        _voidError = null;
        _refundError = null;
        if (!AppState.IsOnline)
        {
            _voidError = "Refunds need an internet connection — the server checks what was already refunded.";
            return;
        }
        _refundLoading = true;
        StateHasChanged();
        var full = await TxService.GetByIdAsync(d.Id);
        _refundLoading = false;
        // A null result on a synced sale is treated as a load failure to retry. On an unsynced
        // sale it means it has not reached the server yet.
        if (full is null)
        {
            _voidError = d.IsSynced
                ? "Couldn't load this sale from the server. Try again."
                : "This sale hasn't synced yet. Sync it first, then refund.";
            return;
        }
        if (!RefundMath.CanRefund(full))
        {
            _voidError = "Everything on this sale has already been refunded.";
            return;
        }
        _rRemaining = RefundMath.Remaining(full);
        // Starts with nothing chosen, one slot per item. When exactly one unit is left across all
        // lines, for example remaining [0,1,0], the loop below copies it to give take [0,1,0].
        _rTake = new int[_rRemaining.Length];
        // A single item left: pre-select it.
        if (_rRemaining.Sum() == 1)
            for (var i = 0; i < _rTake.Length; i++) _rTake[i] = _rRemaining[i];
        _rMethod = "Original";
        _rReason = RefundMath.Reasons[0].Item1;
        _rNote = "";
        _rRestock = true;
        // A new value each time the dialog opens, so a fresh refund never reuses the id of an
        // earlier one.
        _rOp = Guid.NewGuid().ToString("N");
        // Set last, so the modal renders only after every field above is ready for it.
        _refundTx = full;
    }

    /// <summary>
    /// Gets manager authorisation, sends the chosen lines and shows the slip. On failure the refund
    /// modal stays open with its selections and shows the error. On success the slip modal replaces
    /// the refund and detail modals, and the list and drawer refresh.
    /// </summary>
    private async Task ConfirmRefund()
    {
        var tx = _refundTx!;
        // The local estimate appears only in the authorisation prompt. The slip shows the amount
        // the server returns.
        var estimate = RefundMath.Estimate(tx, _rTake);
        var auth = await Ui.RequestManagerAuthAsync("Refund", $"{tx.TransactionNumber} • {Money.F(estimate)} • {RReasonText}");
        if (auth is null) return;
        _refunding = true;
        _refundError = null;
        StateHasChanged();
        // Each line refers to its item by index and product id. For example take [2,0,1] sends two
        // lines: index 0 with quantity 2 and index 2 with quantity 1.
        var lines = _rTake
            .Select((q, i) => (q, i))
            .Where(x => x.q > 0)
            .Select(x =>
            {
                // The same flag goes on every line: null when restocking, false when the items
                // stay off the shelf.
                bool? restock = _rRestock ? null : false;
                return new RefundLineRequest(tx.Items[x.i].ProductId, x.q, x.i, restock);
            })
            .ToList();
        // Sends the reason text, lines, method, the _rOp id, the manager PIN and the session's
        // active drawer.
        var (result, err) = await TxService.RefundAsync(tx.Id,
            new RefundRequest(RReasonText, null, lines, _rMethod, null, _rOp, auth.Pin, Session.ActiveDrawerId));
        _refunding = false;
        // Success is judged only by the presence of result.Refund. A missing error text falls back
        // to a generic message.
        if (result?.Refund is null)
        {
            _refundError = err ?? "The refund didn't go through.";
            StateHasChanged();
            return;
        }
        // Cleared first so a previous slip's contact details never carry over to this one.
        _slipPhone = "";
        _slipEmail = null;
        _slipCustomer = tx.CustomerName;
        // Contact details are looked up only for a sale with a customer id. Any failure leaves the
        // slip with just the customer name.
        if (!string.IsNullOrEmpty(tx.CustomerId))
        {
            try
            {
                var customer = await Customers.GetByIdAsync(tx.CustomerId);
                if (customer is not null)
                {
                    // Only a non-empty phone replaces the empty default.
                    if (customer.Phone is { Length: > 0 } phone) _slipPhone = phone;
                    _slipEmail = customer.Email;
                }
            }
            catch { /* the slip still works without contact details */ }
        }
        // Closing both modals and setting _slip here makes the slip modal the only one open.
        _refundTx = null;
        _detail = null;
        _slip = result;
        Ui.Success(result.Refund.Number + " • " + auth.Manager.ManagerName);
        await Load();
        Live.RefreshDrawerAsync();
    }

    /// <summary>
    /// Asks the page's script to print. Any script error is ignored, so the button then does
    /// nothing.
    /// </summary>
    private async Task PrintSlip()
    {
        try { await JS.InvokeVoidAsync("posInterop.print"); } catch { }
    }

    /// <summary>
    /// Tries the configured device first and, on failure, warns and opens the on-screen receipt. A
    /// supported but unconfigured printer goes straight to the on-screen receipt. Otherwise it
    /// tries the server's receipt print, and failing that the browser print.
    /// </summary>
    private async Task Reprint(TransactionDto d)
    {
        // A configured printer: straight to the device.
        if (Printer.IsConfigured)
        {
            var (ok, err) = await Printer.PrintSaleAsync(d, "REPRINT");
            if (ok) Ui.Success("Receipt reprinted");
            else { Ui.Warn(err ?? "The receipt didn't print."); _receiptFor = d; }
            return;
        }
        // Printing is possible here but not set up, so the receipt sheet is shown instead.
        if (Printer.IsSupported) { _receiptFor = d; return; }
        try
        {
            // Reuses the receipt already stored for the transaction, or generates a "Thermal" one
            // when there is none.
            var receipt = await Receipts.GetByTransactionAsync(d.Id)
                          ?? await Receipts.GenerateAsync(d.Id, "Thermal");
            // Only a true result from PrintAsync counts as printed. A missing receipt or a false
            // result falls through to browser printing.
            if (receipt is not null && await Receipts.PrintAsync(receipt.Id))
            { Ui.Success("Sent to printer"); return; }
        }
        catch { /* fall back to browser print */ }
        try { await JS.InvokeVoidAsync("posInterop.print"); } catch { }
    }

    /// <summary>
    /// Empty or null gives an em dash. Otherwise it returns the text before the first space, so "A
    /// B" gives "A".
    /// </summary>
    private static string FirstName(string s) => string.IsNullOrEmpty(s) ? "—" : s.Split(' ')[0];
    /// <summary>
    /// Pill colour for a transaction type, neutral for anything other than Sale and Return.
    /// </summary>
    private static string TypeClass(string t) => t switch { "Sale" => "pos-pill--success", "Return" => "pos-pill--warning", _ => "pos-pill--neutral" };
    /// <summary>
    /// Pill colour for a status, neutral for anything other than Completed and Pending.
    /// </summary>
    private static string StatusClass(string s) => s switch { "Completed" => "pos-pill--info", "Pending" => "pos-pill--warning", _ => "pos-pill--neutral" };

    // What the customer kept: a voided sale shows its full total (struck through).
    private static decimal Kept(TransactionDto t) =>
        t.Status == "Voided" ? t.TotalAmount : Math.Max(0m, t.TotalAmount - t.RefundedAmount);

    /// <summary>
    /// Renders the header with refresh, the search box, the lookup button and results, and the
    /// filter chips. Below that come the skeleton, the empty state, or the table and card list,
    /// then the link to earlier days. Last come whichever modals are open: detail, receipt sheet,
    /// void, refund, slip.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        RenderFragment title = __title => __title.AddMarkupContent(2, "Sales — belvaTo");
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", title);
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "pos-page");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "col gap-3 mb-4");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "pos-page__head");
        __builder.AddAttribute(10, "style", "margin:0");
        __builder.AddMarkupContent(11, "<h2 class=\"pos-h2\">Today's sales</h2>\n            ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "row gap-2");
        // The pill appears only after sync events arrived, and tapping it reloads the list, which
        // resets the count.
        if (_newCount > 0)
        {
            __builder.OpenElement(14, "button");
            __builder.AddAttribute(15, "type", "button");
            __builder.AddAttribute(16, "class", "pos-pill pos-pill--solid-orange");
            __builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
            __builder.AddContent(18, _newCount);
            __builder.AddMarkupContent(19, " new • refresh");
            __builder.CloseElement();
        }
        __builder.OpenElement(20, "button");
        __builder.AddAttribute(21, "type", "button");
        __builder.AddAttribute(22, "class", "pos-iconbtn pos-iconbtn--sm");
        __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        __builder.AddAttribute(24, "aria-label", "Refresh");
        __builder.OpenComponent<PosIcon>(25);
        __builder.AddComponentParameter(26, "Name", "refresh-cw");
        __builder.AddComponentParameter(27, "Size", 14);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\n        ");
        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "pos-search");
        __builder.OpenComponent<PosIcon>(31);
        __builder.AddComponentParameter(32, "Name", "search");
        __builder.AddComponentParameter(33, "Size", 14);
        __builder.AddComponentParameter(34, "Class", "faint");
        __builder.CloseComponent();
        __builder.AddMarkupContent(35, "\n            ");
        __builder.OpenElement(36, "input");
        __builder.AddAttribute(37, "placeholder", "Search receipt #, method or staff");
        __builder.AddAttribute(38, "aria-label", "Search sales");
        __builder.AddAttribute(39, "value", _q);
        // Updates the query on every keystroke and drops any lookup results, so the lookup button
        // comes back for the new text.
        __builder.AddAttribute(40, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _q = e.Value?.ToString() ?? string.Empty;
            _older = null;
        }));
        __builder.AddAttribute(41, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKey));
        __builder.CloseElement();
        __builder.CloseElement();
        // Offered only online, from four trimmed characters, and while no results are shown.
        if (CanLookUp)
        {
            __builder.OpenElement(42, "button");
            __builder.AddAttribute(43, "type", "button");
            // Disabled and marked loading while the lookup runs.
            __builder.AddAttribute(44, "class", "pos-btn pos-btn--soft pos-btn--block " + (_lookingUp ? "pos-btn--loading" : ""));
            __builder.AddAttribute(45, "disabled", _lookingUp);
            __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LookUpOlder));
            __builder.OpenComponent<PosIcon>(47);
            __builder.AddComponentParameter(48, "Name", "search");
            __builder.AddComponentParameter(49, "Size", 14);
            __builder.CloseComponent();
            __builder.AddMarkupContent(50, " Find receipt “");
            __builder.AddContent(51, _q.Trim());
            __builder.AddMarkupContent(52, "” on any day\n            ");
            __builder.CloseElement();
        }
        // Copied to a local once, so the block below reads one consistent list.
        var older = _older;
        if (older is not null)
        {
            __builder.OpenElement(53, "div");
            __builder.AddAttribute(54, "class", "pos-card pos-card--white col gap-2");
            __builder.AddAttribute(55, "style", "padding:12px");
            __builder.AddAttribute(56, "aria-live", "polite");
            // An empty result shows the text that was searched, not the current query.
            if (older.Count == 0)
            {
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "t-sm muted");
                __builder.AddMarkupContent(59, "No sale with a receipt number like “");
                __builder.AddContent(60, _olderFor);
                __builder.AddMarkupContent(61, "” in this shop. Check the number on the slip.");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(62, "div");
                __builder.AddAttribute(63, "class", "t-sm fw-600");
                __builder.AddMarkupContent(64, "Sales matching “");
                __builder.AddContent(65, _olderFor);
                __builder.AddMarkupContent(66, "”");
                __builder.CloseElement();
                // Each match opens the detail modal. The old void error is cleared so it is not
                // shown against a different sale.
                foreach (var tx in older)
                {
                    __builder.OpenElement(67, "button");
                    __builder.AddAttribute(68, "type", "button");
                    __builder.AddAttribute(69, "class", "pos-txcard text-left");
                    __builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        _voidError = null;
                        _detail = tx;
                    }));
                    // Keyed by transaction id, so rows keep their identity when the list changes
                    // between renders.
                    __builder.SetKey(tx.Id);
                    __builder.OpenElement(71, "div");
                    __builder.AddAttribute(72, "class", "row between gap-2");
                    __builder.OpenElement(73, "span");
                    __builder.AddAttribute(74, "class", "fw-600 t-md");
                    // Lookup results can come from any day, so the full date is shown, not just
                    // the time.
                    __builder.AddContent(75, tx.TransactionDate.ToLocalTime().ToString("ddd dd MMM yyyy • HH:mm"));
                    __builder.CloseElement();
                    __builder.OpenElement(76, "span");
                    __builder.AddAttribute(77, "class", "fw-700 tnum shrink-0");
                    // Shows what the customer kept, with the refunded amount beneath when there is
                    // one.
                    __builder.AddContent(78, Money.F(Kept(tx)));
                    if (tx.RefundedAmount > 0)
                    {
                        __builder.OpenElement(79, "span");
                        __builder.AddAttribute(80, "class", "t-xs c-danger");
                        __builder.AddAttribute(81, "style", "display:block;font-weight:500");
                        __builder.AddContent(82, Money.F(tx.RefundedAmount));
                        __builder.AddContent(83, " refunded");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(84, "\n                            ");
                    __builder.OpenElement(85, "div");
                    __builder.AddAttribute(86, "class", "row between gap-2");
                    __builder.OpenElement(87, "span");
                    __builder.AddAttribute(88, "class", "t-sm muted pos-mono truncate");
                    __builder.AddContent(89, tx.TransactionNumber);
                    __builder.AddMarkupContent(90, " • ");
                    __builder.AddContent(91, FirstName(tx.CashierName));
                    __builder.CloseElement();
                    __builder.AddContent(92, Flags(tx));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
        }
        // "All" and "Sales" are always yielded, so the chip row appears only when at least one of
        // returns, voided or not-synced is present. It is also kept while "Not synced" is the
        // active filter.
        if (Filters.Count() > 2)
        {
            __builder.OpenElement(93, "div");
            __builder.AddAttribute(94, "class", "row gap-2 no-scrollbar");
            __builder.AddAttribute(95, "style", "overflow-x:auto");
            foreach (var (key, label, count) in Filters)
            {
                __builder.OpenElement(96, "button");
                __builder.AddAttribute(97, "type", "button");
                // The active chip gets both a style class and aria-pressed.
                __builder.AddAttribute(98, "class", "pos-chip pos-chip--tap " + (_filter == key ? "pos-chip--active" : ""));
                __builder.AddAttribute(99, "aria-pressed", _filter == key);
                // Changing the filter does not reset _visible or the search text.
                __builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _filter = key; }));
                __builder.AddContent(101, label);
                __builder.AddContent(102, " ");
                __builder.OpenElement(103, "span");
                __builder.AddAttribute(104, "class", "pos-chip__count");
                __builder.AddContent(105, count);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // The skeleton appears only while _loading, which Load sets only when the list was empty.
        if (_loading)
        {
            __builder.AddMarkupContent(106, "<div class=\"pos-skel\" style=\"height:280px;border-radius:20px\"></div>");
        }
        else if (Filtered.Count == 0)
        {
            __builder.OpenElement(107, "div");
            __builder.AddAttribute(108, "class", "pos-card pos-card--white");
            __builder.OpenComponent<PosEmptyState>(109);
            __builder.AddComponentParameter(110, "Icon", "receipt");
            __builder.AddComponentParameter(111, "Title", "No transactions");
            // An empty day and a filter that matches nothing get different messages.
            __builder.AddComponentParameter(112, "Text", _all.Count == 0 ? "Sales made on this till today will appear here." : "Nothing matches these filters.");
            __builder.AddComponentParameter(113, "Muted", true);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(114, "div");
            __builder.AddAttribute(115, "class", "pos-card pos-card--white pos-card--flush pos-table-wrap");
            __builder.OpenElement(116, "div");
            __builder.AddAttribute(117, "style", "overflow:auto");
            __builder.OpenElement(118, "table");
            __builder.AddAttribute(119, "class", "pos-table");
            __builder.AddMarkupContent(120, "<thead><tr><th>Time</th><th>Receipt #</th><th>Method</th><th>Staff</th><th></th><th class=\"text-right\">Total</th></tr></thead>\n                    ");
            __builder.OpenElement(121, "tbody");
            // The table and the card list below both render the same first _visible filtered rows.
            foreach (var tx in Filtered.Take(_visible))
            {
                __builder.OpenElement(122, "tr");
                __builder.AddAttribute(123, "class", "is-clickable");
                __builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _detail = tx; }));
                __builder.SetKey(tx.Id);
                __builder.OpenElement(125, "td");
                __builder.AddAttribute(126, "class", "tnum");
                __builder.AddContent(127, tx.TransactionDate.ToLocalTime().ToString("HH:mm"));
                __builder.CloseElement();
                __builder.AddMarkupContent(128, "\n                                ");
                __builder.OpenElement(129, "td");
                __builder.AddAttribute(130, "class", "pos-mono");
                __builder.AddAttribute(131, "style", "font-size:12px");
                __builder.AddContent(132, tx.TransactionNumber);
                __builder.CloseElement();
                __builder.AddMarkupContent(133, "\n                                ");
                __builder.OpenElement(134, "td");
                __builder.AddContent(135, tx.PaymentMethod ?? "—");
                __builder.CloseElement();
                __builder.AddMarkupContent(136, "\n                                ");
                __builder.OpenElement(137, "td");
                __builder.AddAttribute(138, "class", "muted");
                __builder.AddContent(139, FirstName(tx.CashierName));
                __builder.CloseElement();
                __builder.AddMarkupContent(140, "\n                                ");
                __builder.OpenElement(141, "td");
                __builder.AddContent(142, Flags(tx));
                __builder.CloseElement();
                __builder.AddMarkupContent(143, "\n                                ");
                __builder.OpenElement(144, "td");
                // A voided sale's total is struck through. Kept returns the full total for it.
                __builder.AddAttribute(145, "class", "num text-right " + (tx.Status == "Voided" ? "pos-strike" : ""));
                __builder.AddContent(146, Money.F(Kept(tx)));
                if (tx.RefundedAmount > 0)
                {
                    __builder.OpenElement(147, "span");
                    __builder.AddAttribute(148, "class", "t-xs c-danger");
                    __builder.AddAttribute(149, "style", "display:block;font-weight:500");
                    __builder.AddContent(150, Money.F(tx.RefundedAmount));
                    __builder.AddContent(151, " refunded");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(152, "\n        ");
            __builder.OpenElement(153, "div");
            __builder.AddAttribute(154, "class", "pos-txcards");
            foreach (var tx in Filtered.Take(_visible))
            {
                __builder.OpenElement(155, "button");
                __builder.AddAttribute(156, "type", "button");
                __builder.AddAttribute(157, "class", "pos-txcard text-left");
                // Tapping a card opens the detail modal, the same as clicking a table row.
                __builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _detail = tx; }));
                __builder.SetKey(tx.Id);
                __builder.OpenElement(159, "div");
                __builder.AddAttribute(160, "class", "row between gap-2");
                __builder.OpenElement(161, "span");
                __builder.AddAttribute(162, "class", "fw-600 t-md");
                __builder.AddContent(163, tx.PaymentMethod ?? "—");
                __builder.AddMarkupContent(164, " • ");
                __builder.AddContent(165, tx.TransactionDate.ToLocalTime().ToString("HH:mm"));
                __builder.CloseElement();
                __builder.OpenElement(166, "span");
                __builder.AddAttribute(167, "class", "fw-700 tnum shrink-0 " + (tx.Status == "Voided" ? "pos-strike" : ""));
                __builder.AddContent(168, Money.F(Kept(tx)));
                if (tx.RefundedAmount > 0)
                {
                    __builder.OpenElement(169, "span");
                    __builder.AddAttribute(170, "class", "t-xs c-danger");
                    __builder.AddAttribute(171, "style", "display:block;font-weight:500");
                    __builder.AddContent(172, Money.F(tx.RefundedAmount));
                    __builder.AddContent(173, " refunded");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(174, "\n                    ");
                __builder.OpenElement(175, "div");
                __builder.AddAttribute(176, "class", "row between gap-2");
                __builder.OpenElement(177, "span");
                __builder.AddAttribute(178, "class", "t-sm muted pos-mono truncate");
                __builder.AddContent(179, tx.TransactionNumber);
                __builder.AddMarkupContent(180, " • ");
                __builder.AddContent(181, FirstName(tx.CashierName));
                __builder.CloseElement();
                __builder.AddContent(182, Flags(tx));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Shown only while filtered rows exceed the rendered count. Each tap adds 50 more.
            if (Filtered.Count > _visible)
            {
                __builder.OpenElement(183, "button");
                __builder.AddAttribute(184, "type", "button");
                __builder.AddAttribute(185, "class", "pos-btn pos-btn--block mt-3");
                __builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _visible += 50; }));
                __builder.AddContent(187, "Show more");
                __builder.CloseElement();
            }
        }
        __builder.OpenElement(188, "button");
        __builder.AddAttribute(189, "type", "button");
        __builder.AddAttribute(190, "class", "pos-btn pos-btn--ghost pos-btn--block mt-4");
        // Older receipts live on the /receipts page, and this list only covers today's window.
        __builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Nav.NavigateTo("/receipts"); }));
        __builder.OpenComponent<PosIcon>(192);
        __builder.AddComponentParameter(193, "Name", "history");
        __builder.AddComponentParameter(194, "Size", 14);
        __builder.CloseComponent();
        __builder.AddContent(195, " Earlier days' receipts");
        __builder.CloseElement();
        __builder.CloseElement();

        // The detail modal has no ZIndex set. The void and refund modals pass 1055 and the slip
        // 1056, so they stack above it.
        if (_detail is not null)
        {
            __builder.OpenComponent<PosModal>(196);
            __builder.AddComponentParameter(197, "Size", "md");
            __builder.AddComponentParameter(198, "OnClose", EventCallback.Factory.Create(this, () => { _detail = null; }));
            __builder.AddComponentParameter(199, "AriaLabel", "Transaction detail");
            __builder.AddAttribute(200, "ChildContent", DetailContent(_detail));
            __builder.CloseComponent();
        }
        // Opened by Reprint when the device is not used or fails.
        if (_receiptFor is not null)
        {
            __builder.OpenComponent<PosReceiptSheet>(335);
            __builder.AddComponentParameter(336, "Tx", _receiptFor);
            __builder.AddComponentParameter(337, "Banner", "REPRINT");
            __builder.AddComponentParameter(338, "OnClose", EventCallback.Factory.Create(this, () => { _receiptFor = null; }));
            __builder.CloseComponent();
        }
        if (_voidTarget is not null)
        {
            __builder.OpenComponent<PosModal>(339);
            __builder.AddComponentParameter(340, "Size", "sm");
            __builder.AddComponentParameter(341, "ZIndex", 1055);
            __builder.AddComponentParameter(342, "OnClose", EventCallback.Factory.Create(this, () => { _voidTarget = null; }));
            __builder.AddComponentParameter(343, "AriaLabel", "Void reason");
            __builder.AddAttribute(344, "ChildContent", VoidContent(_voidTarget));
            __builder.CloseComponent();
        }
        // Copied to a local so the check and the modal content use the same transaction.
        var rt = _refundTx;
        if (rt is not null)
        {
            __builder.OpenComponent<PosModal>(395);
            __builder.AddComponentParameter(396, "Size", "md");
            __builder.AddComponentParameter(397, "ZIndex", 1055);
            __builder.AddComponentParameter(398, "OnClose", EventCallback.Factory.Create(this, () => { _refundTx = null; }));
            __builder.AddComponentParameter(399, "AriaLabel", "Refund");
            __builder.AddAttribute(400, "ChildContent", RefundContent(rt));
            __builder.CloseComponent();
        }
        // The slip modal opens only when the result actually contains a refund.
        var slip = _slip?.Refund;
        if (slip is not null)
        {
            __builder.OpenComponent<PosModal>(528);
            __builder.AddComponentParameter(529, "Size", "sm");
            __builder.AddComponentParameter(530, "ZIndex", 1056);
            __builder.AddComponentParameter(531, "OnClose", EventCallback.Factory.Create(this, () => { _slip = null; }));
            __builder.AddComponentParameter(532, "AriaLabel", "Refund slip");
            __builder.AddAttribute(533, "ChildContent", SlipContent(slip));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders the sale's header, type, status, sync and customer pills, its item lines, totals,
    /// payments, change and notes. Then any void or refund error, and the action buttons for the
    /// current status.
    /// </summary>
    private RenderFragment DetailContent(TransactionDto d) => __builder =>
    {
        __builder.OpenElement(201, "div");
        __builder.AddAttribute(202, "class", "pos-modal__head");
        __builder.OpenElement(203, "div");
        __builder.AddAttribute(204, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
        __builder.OpenComponent<PosIcon>(205);
        __builder.AddComponentParameter(206, "Name", "receipt");
        __builder.AddComponentParameter(207, "Size", 18);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(208, "\n            ");
        __builder.OpenElement(209, "div");
        __builder.OpenElement(210, "div");
        __builder.AddAttribute(211, "class", "pos-modal__title pos-mono");
        __builder.AddContent(212, d.TransactionNumber);
        __builder.CloseElement();
        __builder.AddMarkupContent(213, "\n                ");
        __builder.OpenElement(214, "div");
        __builder.AddAttribute(215, "class", "pos-modal__sub");
        __builder.AddContent(216, d.TransactionDate.ToLocalTime().ToString("ddd dd MMM • HH:mm"));
        __builder.AddMarkupContent(217, " • ");
        __builder.AddContent(218, d.CashierName);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(219, "\n            ");
        __builder.OpenElement(220, "button");
        __builder.AddAttribute(221, "type", "button");
        __builder.AddAttribute(222, "class", "pos-iconbtn pos-iconbtn--sm pos-modal__close");
        __builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _detail = null; }));
        __builder.AddAttribute(224, "aria-label", "Close");
        __builder.OpenComponent<PosIcon>(225);
        __builder.AddComponentParameter(226, "Name", "x");
        __builder.AddComponentParameter(227, "Size", 14);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(228, "\n        ");
        __builder.OpenElement(229, "div");
        __builder.AddAttribute(230, "class", "row gap-15 wrap mb-3");
        __builder.OpenElement(231, "span");
        __builder.AddAttribute(232, "class", "pos-pill " + TypeClass(d.Type));
        __builder.AddContent(233, d.Type);
        __builder.CloseElement();
        __builder.OpenElement(234, "span");
        __builder.AddAttribute(235, "class", "pos-pill " + StatusClass(d.Status));
        __builder.AddContent(236, d.Status);
        __builder.CloseElement();
        __builder.AddMarkupContent(237, "\n            ");
        __builder.OpenElement(238, "span");
        __builder.AddAttribute(239, "class", "pos-pill " + (d.IsSynced ? "pos-pill--success" : "pos-pill--warning"));
        __builder.AddContent(240, d.IsSynced ? "Synced" : "Pending sync");
        __builder.CloseElement();
        // The customer pill appears only when the sale names a customer.
        if (!string.IsNullOrEmpty(d.CustomerName))
        {
            __builder.OpenElement(241, "span");
            __builder.AddAttribute(242, "class", "pos-pill pos-pill--white");
            __builder.OpenComponent<PosIcon>(243);
            __builder.AddComponentParameter(244, "Name", "user");
            __builder.AddComponentParameter(245, "Size", 10);
            __builder.CloseComponent();
            __builder.AddContent(246, " ");
            __builder.AddContent(247, d.CustomerName);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(248, "\n        ");
        __builder.OpenElement(249, "div");
        __builder.AddAttribute(250, "class", "pos-card pos-card--white col gap-2");
        __builder.AddAttribute(251, "style", "padding:12px");
        // One row per item: quantity, name and line total.
        foreach (var item in d.Items)
        {
            __builder.OpenElement(252, "div");
            __builder.AddAttribute(253, "class", "row between t-base");
            __builder.OpenElement(254, "span");
            __builder.AddAttribute(255, "class", "truncate");
            __builder.AddContent(256, item.Quantity);
            __builder.AddMarkupContent(257, " × ");
            __builder.AddContent(258, item.ProductName);
            __builder.CloseElement();
            __builder.OpenElement(259, "span");
            __builder.AddAttribute(260, "class", "tnum fw-500");
            __builder.AddContent(261, Money.F(item.LineTotal));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(262, "<div class=\"divider\"></div>\n            ");
        __builder.OpenElement(263, "div");
        __builder.AddAttribute(264, "class", "pos-totals");
        __builder.OpenElement(265, "div");
        __builder.AddAttribute(266, "class", "pos-totals__row");
        __builder.AddMarkupContent(267, "<span>Subtotal</span>");
        __builder.OpenElement(268, "strong");
        __builder.AddContent(269, Money.F(d.Subtotal));
        __builder.CloseElement();
        __builder.CloseElement();
        // The discount row appears only when the discount is positive. The tax row below appears
        // whenever tax is non-zero, negative included.
        if (d.DiscountAmount > 0)
        {
            __builder.OpenElement(270, "div");
            __builder.AddAttribute(271, "class", "pos-totals__row");
            __builder.AddMarkupContent(272, "<span class=\"c-success\">Discount</span>");
            __builder.OpenElement(273, "span");
            __builder.AddAttribute(274, "class", "c-success");
            __builder.AddMarkupContent(275, "−");
            __builder.AddContent(276, Money.F(d.DiscountAmount));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (d.TaxAmount != 0)
        {
            __builder.OpenElement(277, "div");
            __builder.AddAttribute(278, "class", "pos-totals__row");
            __builder.OpenElement(279, "span");
            // The tax row's label comes from the current locale.
            __builder.AddContent(280, PosLocale.Current.TaxName);
            __builder.CloseElement();
            __builder.OpenElement(281, "span");
            __builder.AddContent(282, Money.F(d.TaxAmount));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(283, "div");
        __builder.AddAttribute(284, "class", "pos-totals__grand");
        __builder.AddMarkupContent(285, "<span>Total</span>");
        __builder.OpenElement(286, "span");
        __builder.AddContent(287, Money.F(d.TotalAmount));
        __builder.CloseElement();
        __builder.CloseElement();
        foreach (var payment in d.Payments)
        {
            __builder.OpenElement(288, "div");
            __builder.AddAttribute(289, "class", "pos-totals__row");
            __builder.OpenElement(290, "span");
            __builder.AddContent(291, payment.Method);
            __builder.AddContent(292, " ");
            // A payment reference, when present, follows the method after a bullet.
            __builder.AddContent(293, string.IsNullOrEmpty(payment.Reference) ? "" : "• " + payment.Reference);
            __builder.CloseElement();
            __builder.OpenElement(294, "span");
            __builder.AddContent(295, Money.F(payment.Amount));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The change row appears only when change was given.
        if (d.ChangeAmount > 0)
        {
            __builder.OpenElement(296, "div");
            __builder.AddAttribute(297, "class", "pos-totals__row");
            __builder.AddMarkupContent(298, "<span>Change</span>");
            __builder.OpenElement(299, "span");
            __builder.AddContent(300, Money.F(d.ChangeAmount));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        if (!string.IsNullOrEmpty(d.Notes))
        {
            __builder.OpenElement(301, "div");
            __builder.AddAttribute(302, "class", "t-sm muted mt-2");
            __builder.AddContent(303, d.Notes);
            __builder.CloseElement();
        }
        // Holds void failures and the messages from StartRefund.
        if (!string.IsNullOrEmpty(_voidError))
        {
            __builder.OpenElement(304, "div");
            __builder.AddAttribute(305, "class", "pos-alert pos-alert--danger mt-3");
            __builder.AddContent(306, _voidError);
            __builder.CloseElement();
        }
        __builder.OpenElement(307, "div");
        __builder.AddAttribute(308, "class", "row gap-2 mt-4");
        __builder.OpenElement(309, "button");
        __builder.AddAttribute(310, "type", "button");
        __builder.AddAttribute(311, "class", "pos-btn");
        // Reprint is offered for every transaction, voided ones included.
        __builder.AddAttribute(312, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reprint(d)));
        __builder.OpenComponent<PosIcon>(313);
        __builder.AddComponentParameter(314, "Name", "printer");
        __builder.AddComponentParameter(315, "Size", 14);
        __builder.CloseComponent();
        __builder.AddContent(316, " Reprint");
        __builder.CloseElement();
        // Void is offered for any sale not yet voided, whatever its refund status.
        if (d.Status != "Voided" && d.Type == "Sale")
        {
            __builder.OpenElement(317, "button");
            __builder.AddAttribute(318, "type", "button");
            __builder.AddAttribute(319, "class", "pos-btn pos-btn--danger-soft grow " + (_voiding ? "pos-btn--loading" : ""));
            __builder.AddAttribute(320, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Void(d); }));
            __builder.AddAttribute(321, "disabled", _voiding);
            __builder.OpenComponent<PosIcon>(322);
            __builder.AddComponentParameter(323, "Name", "rotate-ccw");
            __builder.AddComponentParameter(324, "Size", 14);
            __builder.CloseComponent();
            __builder.AddContent(325, " Void sale (manager PIN)");
            __builder.CloseElement();
        }
        // Refund is offered only for a sale that is Completed or PartialRefund. The button is
        // disabled while the server copy loads.
        if (d.Type == "Sale" && d.Status is "Completed" or "PartialRefund")
        {
            __builder.OpenElement(326, "button");
            __builder.AddAttribute(327, "type", "button");
            __builder.AddAttribute(328, "class", "pos-btn grow " + (_refundLoading ? "pos-btn--loading" : ""));
            __builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRefund(d)));
            __builder.AddAttribute(330, "disabled", _refundLoading);
            __builder.OpenComponent<PosIcon>(331);
            __builder.AddComponentParameter(332, "Name", "arrow-down-left");
            __builder.AddComponentParameter(333, "Size", 14);
            __builder.CloseComponent();
            __builder.AddContent(334, " Refund");
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// Renders the reason modal with a free-text field, preset reason chips, Cancel, and a confirm
    /// button that stays disabled while the reason is blank.
    /// </summary>
    private RenderFragment VoidContent(TransactionDto target) => __builder =>
    {
        __builder.OpenElement(345, "div");
        __builder.AddAttribute(346, "class", "pos-modal__head");
        __builder.OpenElement(347, "div");
        __builder.AddAttribute(348, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--warn");
        __builder.OpenComponent<PosIcon>(349);
        __builder.AddComponentParameter(350, "Name", "rotate-ccw");
        __builder.AddComponentParameter(351, "Size", 18);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(352, "\n            ");
        __builder.OpenElement(353, "div");
        __builder.OpenElement(354, "div");
        __builder.AddAttribute(355, "class", "pos-modal__title");
        __builder.AddContent(356, "Void ");
        __builder.AddContent(357, target.TransactionNumber);
        __builder.CloseElement();
        __builder.OpenElement(358, "div");
        __builder.AddAttribute(359, "class", "pos-modal__sub");
        __builder.AddContent(360, Money.F(target.TotalAmount));
        __builder.AddMarkupContent(361, " • restores stock & drawer");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(362, "\n        ");
        __builder.AddMarkupContent(363, "<label class=\"pos-label\">Reason</label>\n        ");
        __builder.OpenElement(364, "input");
        __builder.AddAttribute(365, "class", "pos-input");
        __builder.AddAttribute(366, "placeholder", "e.g. Wrong flavour, customer changed mind");
        __builder.AddAttribute(367, "value", BindConverter.FormatValue(_voidReason));
        // Bound on change, so typed text reaches _voidReason only when the field commits its
        // value, and the confirm button enables then.
        __builder.AddAttribute(368, "onchange", EventCallback.Factory.CreateBinder(this, value => _voidReason = value, _voidReason));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(369, "\n        ");
        __builder.OpenElement(370, "div");
        __builder.AddAttribute(371, "class", "row gap-2 wrap mt-2");
        // Each chip replaces the whole reason with its text.
        foreach (var reason in new[] { "Wrong item", "Customer changed mind", "Duplicate sale", "Price error" })
        {
            __builder.OpenElement(372, "button");
            __builder.AddAttribute(373, "type", "button");
            __builder.AddAttribute(374, "class", "pos-chip pos-chip--soft");
            __builder.AddAttribute(375, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _voidReason = reason; }));
            __builder.AddContent(376, reason);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(377, "\n        ");
        __builder.OpenElement(378, "div");
        __builder.AddAttribute(379, "class", "row gap-2 mt-4");
        __builder.OpenElement(380, "button");
        __builder.AddAttribute(381, "type", "button");
        __builder.AddAttribute(382, "class", "pos-btn pos-btn--lg");
        __builder.AddAttribute(383, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _voidTarget = null; }));
        __builder.AddContent(384, "Cancel");
        __builder.CloseElement();
        __builder.AddMarkupContent(385, "\n            ");
        __builder.OpenElement(386, "button");
        __builder.AddAttribute(387, "type", "button");
        __builder.AddAttribute(388, "class", "pos-btn pos-btn--primary pos-btn--lg grow");
        __builder.AddAttribute(389, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmVoid));
        // Disabled while the reason is blank or only whitespace.
        __builder.AddAttribute(390, "disabled", string.IsNullOrWhiteSpace(_voidReason));
        __builder.OpenComponent<PosIcon>(391);
        __builder.AddComponentParameter(392, "Name", "shield-check");
        __builder.AddComponentParameter(393, "Size", 14);
        __builder.CloseComponent();
        __builder.AddMarkupContent(394, " Authorise & void");
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Renders one row per sale item with its unit price and a stepper bounded by what remains
    /// refundable. Below come chips for refund method and reason, a note field, and the restock
    /// choice once something is chosen. The confirm button shows the running estimate.
    /// </summary>
    private RenderFragment RefundContent(TransactionDto rt) => __builder =>
    {
        __builder.OpenElement(401, "div");
        __builder.AddAttribute(402, "class", "pos-modal__head");
        __builder.OpenElement(403, "div");
        __builder.AddAttribute(404, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--warn");
        __builder.OpenComponent<PosIcon>(405);
        __builder.AddComponentParameter(406, "Name", "arrow-down-left");
        __builder.AddComponentParameter(407, "Size", 18);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(408, "\n            ");
        __builder.OpenElement(409, "div");
        __builder.OpenElement(410, "div");
        __builder.AddAttribute(411, "class", "pos-modal__title");
        __builder.AddContent(412, "Refund ");
        __builder.AddContent(413, rt.TransactionNumber);
        __builder.CloseElement();
        __builder.AddMarkupContent(414, "<div class=\"pos-modal__sub\">Choose what is coming back • stock and drawer adjust</div>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(415, "\n        ");
        __builder.OpenElement(416, "div");
        __builder.AddAttribute(417, "class", "col gap-2");
        for (var i = 0; i < rt.Items.Count; i++)
        {
            // Copied so each stepper closure keeps its own index instead of the loop counter's
            // final value.
            var idx = i;
            var item = rt.Items[i];
            __builder.OpenElement(418, "div");
            __builder.AddAttribute(419, "class", "row between gap-3 pos-card pos-card--white");
            __builder.AddAttribute(420, "style", "padding:10px 12px");
            __builder.OpenElement(421, "div");
            __builder.AddAttribute(422, "class", "col");
            __builder.AddAttribute(423, "style", "min-width:0");
            __builder.OpenElement(424, "span");
            __builder.AddAttribute(425, "class", "fw-600 truncate");
            __builder.AddContent(426, item.ProductName);
            __builder.CloseElement();
            __builder.AddMarkupContent(427, "\n                        ");
            __builder.OpenElement(428, "span");
            __builder.AddAttribute(429, "class", "t-sm muted");
            // Unit price is the line total divided by quantity, with quantity treated as at least
            // 1. A line of 9.00 for 3 shows 3.00 each.
            __builder.AddContent(430, Money.F(RefundMath.LineTotal(item) / Math.Max(1, item.Quantity)));
            __builder.AddMarkupContent(431, " each • sold ");
            __builder.AddContent(432, item.Quantity);
            // Refunded so far is sold minus remaining. With 3 sold and 1 remaining it adds " • 2
            // refunded".
            __builder.AddContent(433, _rRemaining[idx] >= item.Quantity ? "" : $" • {item.Quantity - _rRemaining[idx]} refunded");
            __builder.CloseElement();
            __builder.CloseElement();
            // A line with nothing left shows a Refunded pill instead of a stepper.
            if (_rRemaining[idx] == 0)
            {
                __builder.AddMarkupContent(434, "<span class=\"pos-pill pos-pill--xs pos-pill--neutral\">Refunded</span>");
            }
            else
            {
                __builder.OpenElement(435, "div");
                __builder.AddAttribute(436, "class", "row gap-2 shrink-0");
                __builder.OpenElement(437, "button");
                __builder.AddAttribute(438, "type", "button");
                __builder.AddAttribute(439, "class", "pos-iconbtn pos-iconbtn--sm");
                // The disabled bounds match the clamp in RStep: minus stops at zero and plus stops
                // at the remaining count.
                __builder.AddAttribute(440, "disabled", _rTake[idx] == 0);
                __builder.AddAttribute(441, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { RStep(idx, -1); }));
                __builder.AddAttribute(442, "aria-label", "One less " + item.ProductName);
                __builder.OpenComponent<PosIcon>(443);
                __builder.AddComponentParameter(444, "Name", "minus");
                __builder.AddComponentParameter(445, "Size", 14);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(446, "\n                            ");
                __builder.OpenElement(447, "span");
                __builder.AddAttribute(448, "class", "tnum fw-700");
                __builder.AddAttribute(449, "style", "min-width:1.5rem;text-align:center");
                __builder.AddAttribute(450, "aria-live", "polite");
                __builder.AddContent(451, _rTake[idx]);
                __builder.CloseElement();
                __builder.AddMarkupContent(452, "\n                            ");
                __builder.OpenElement(453, "button");
                __builder.AddAttribute(454, "type", "button");
                __builder.AddAttribute(455, "class", "pos-iconbtn pos-iconbtn--sm");
                __builder.AddAttribute(456, "disabled", _rTake[idx] >= _rRemaining[idx]);
                __builder.AddAttribute(457, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { RStep(idx, 1); }));
                __builder.AddAttribute(458, "aria-label", "One more " + item.ProductName);
                __builder.OpenComponent<PosIcon>(459);
                __builder.AddComponentParameter(460, "Name", "plus");
                __builder.AddComponentParameter(461, "Size", 14);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(462, "\n\n        ");
        __builder.AddMarkupContent(463, "<label class=\"pos-label mt-3\">Money goes back</label>\n        ");
        __builder.OpenElement(464, "div");
        __builder.AddAttribute(465, "class", "row gap-2 wrap");
        // The list depends on the sale's payments, so "Account" shows only for sales paid at least
        // partly on account.
        foreach (var method in RefundMethods(rt))
        {
            __builder.OpenElement(466, "button");
            __builder.AddAttribute(467, "type", "button");
            __builder.AddAttribute(468, "class", "pos-chip " + (_rMethod == method ? "pos-chip--active" : "pos-chip--soft"));
            __builder.AddAttribute(469, "aria-pressed", _rMethod == method ? "true" : "false");
            __builder.AddAttribute(470, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rMethod = method; }));
            // "Original" is shown as "As paid", and other keys get the label from
            // RefundMath.MethodLabel.
            __builder.AddContent(471, method == "Original" ? "As paid" : RefundMath.MethodLabel(method));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(472, "\n\n        ");
        __builder.AddMarkupContent(473, "<label class=\"pos-label mt-3\">Reason</label>\n        ");
        __builder.OpenElement(474, "div");
        __builder.AddAttribute(475, "class", "row gap-2 wrap");
        foreach (var (key, label) in RefundMath.Reasons)
        {
            __builder.OpenElement(476, "button");
            __builder.AddAttribute(477, "type", "button");
            __builder.AddAttribute(478, "class", "pos-chip " + (_rReason == key ? "pos-chip--active" : "pos-chip--soft"));
            __builder.AddAttribute(479, "aria-pressed", _rReason == key ? "true" : "false");
            // Goes through SetReason so the restock default follows the reason.
            __builder.AddAttribute(480, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetReason(key); }));
            __builder.AddContent(481, label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(482, "\n        ");
        __builder.OpenElement(483, "input");
        __builder.AddAttribute(484, "class", "pos-input mt-2");
        // The placeholder asks for a description when "Other" is chosen, since then the note is
        // the whole reason.
        __builder.AddAttribute(485, "placeholder", _rReason == "Other" ? "What happened?" : "Note (optional)");
        __builder.AddAttribute(486, "value", BindConverter.FormatValue(_rNote));
        // Bound on input rather than change, so CanRefund and the "Other" rule update with each
        // keystroke.
        __builder.AddAttribute(487, "oninput", EventCallback.Factory.CreateBinder(this, value => _rNote = value, _rNote));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        // The restock choice appears only once at least one unit is chosen.
        if (_rTake.Sum() > 0)
        {
            __builder.AddMarkupContent(488, "<label class=\"pos-label mt-3\">The items that came back</label>\n            ");
            __builder.OpenElement(489, "div");
            __builder.AddAttribute(490, "class", "row gap-2 wrap");
            __builder.AddAttribute(491, "role", "group");
            __builder.AddAttribute(492, "aria-label", "What happens to the returned items");
            __builder.OpenElement(493, "button");
            __builder.AddAttribute(494, "type", "button");
            __builder.AddAttribute(495, "class", "pos-chip " + (_rRestock ? "pos-chip--active" : "pos-chip--soft"));
            __builder.AddAttribute(496, "aria-pressed", _rRestock ? "true" : "false");
            __builder.AddAttribute(497, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rRestock = true; }));
            __builder.AddContent(498, "Back on the shelf");
            __builder.CloseElement();
            __builder.AddMarkupContent(499, "\n                ");
            __builder.OpenElement(500, "button");
            __builder.AddAttribute(501, "type", "button");
            __builder.AddAttribute(502, "class", "pos-chip " + (!_rRestock ? "pos-chip--active" : "pos-chip--soft"));
            __builder.AddAttribute(503, "aria-pressed", !_rRestock ? "true" : "false");
            __builder.AddAttribute(504, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rRestock = false; }));
            __builder.AddContent(505, "Faulty: keep off the shelf");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (_refundError is not null)
        {
            __builder.OpenElement(506, "div");
            __builder.AddAttribute(507, "class", "pos-alert pos-alert--danger mt-3");
            __builder.AddContent(508, _refundError);
            __builder.CloseElement();
        }
        __builder.OpenElement(509, "div");
        __builder.AddAttribute(510, "class", "row gap-2 mt-4");
        __builder.OpenElement(511, "button");
        __builder.AddAttribute(512, "type", "button");
        __builder.AddAttribute(513, "class", "pos-btn pos-btn--lg");
        __builder.AddAttribute(514, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _refundTx = null; }));
        __builder.AddContent(515, "Cancel");
        __builder.CloseElement();
        __builder.AddMarkupContent(516, "\n            ");
        __builder.OpenElement(517, "button");
        __builder.AddAttribute(518, "type", "button");
        __builder.AddAttribute(519, "class", "pos-btn pos-btn--primary pos-btn--lg grow " + (_refunding ? "pos-btn--loading" : ""));
        // Disabled whenever CanRefund is false, including while a refund is in flight.
        __builder.AddAttribute(520, "disabled", !CanRefund);
        __builder.AddAttribute(521, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmRefund));
        __builder.OpenComponent<PosIcon>(522);
        __builder.AddComponentParameter(523, "Name", "shield-check");
        __builder.AddComponentParameter(524, "Size", 14);
        __builder.CloseComponent();
        __builder.AddContent(525, " Refund ");
        // The estimate is worked out again from the current selection on every render.
        __builder.AddContent(526, Money.F(RefundMath.Estimate(rt, _rTake)));
        __builder.AddMarkupContent(527, " (manager PIN)\n            ");
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Renders the refund confirmation with its amount and a note when nothing is left on the sale,
    /// the slip itself, and a send panel pre-filled with the customer's name, phone and email.
    /// Sending, or tapping Done, closes the modal.
    /// </summary>
    private RenderFragment SlipContent(TransactionRefundDto slip) => __builder =>
    {
        var shopName = Session.ShopName ?? "";
        // The sale number comes from the outer refund result, not from the slip.
        var saleNumber = _slip?.TransactionNumber ?? "";
        __builder.OpenElement(534, "div");
        __builder.AddAttribute(535, "class", "pos-alert pos-alert--success mb-3");
        __builder.AddContent(536, "Refunded ");
        __builder.AddContent(537, Money.F(slip.Amount));
        __builder.AddContent(538, _slip?.FullyRefunded == true ? " • nothing left on this sale" : "");
        __builder.CloseElement();
        __builder.AddMarkupContent(539, "\n        ");
        __builder.OpenComponent<RefundSlip>(540);
        __builder.AddComponentParameter(541, "Refund", slip);
        __builder.AddComponentParameter(542, "ShopName", shopName);
        __builder.AddComponentParameter(543, "SaleNumber", saleNumber);
        __builder.CloseComponent();
        __builder.AddMarkupContent(544, "\n        ");
        __builder.OpenComponent<PosSendDocument>(545);
        __builder.AddComponentParameter(546, "Id", "refund");
        __builder.AddComponentParameter(547, "Text", RefundSlip.ToText(slip, shopName, saleNumber, 32));
        __builder.AddComponentParameter(548, "Title", "Refund slip");
        __builder.AddComponentParameter(549, "Number", slip.Number);
        __builder.AddComponentParameter(550, "Caption", "Your refund " + slip.Number + " — " + Money.F(slip.Amount));
        __builder.AddComponentParameter(551, "CustomerName", _slipCustomer);
        __builder.AddComponentParameter(552, "Phone", _slipPhone);
        __builder.AddComponentParameter(553, "Email", _slipEmail);
        // A successful send closes the slip modal, the same as Done.
        __builder.AddComponentParameter(554, "OnSent", EventCallback.Factory.Create(this, () => { _slip = null; }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(555, "\n        ");
        __builder.OpenElement(556, "div");
        __builder.AddAttribute(557, "class", "row gap-2 mt-4");
        __builder.OpenElement(558, "button");
        __builder.AddAttribute(559, "type", "button");
        __builder.AddAttribute(560, "class", "pos-btn pos-btn--lg");
        __builder.AddAttribute(561, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _slip = null; }));
        __builder.AddContent(562, "Done");
        __builder.CloseElement();
        __builder.AddMarkupContent(563, "\n            ");
        __builder.OpenElement(564, "button");
        __builder.AddAttribute(565, "type", "button");
        __builder.AddAttribute(566, "class", "pos-btn pos-btn--primary pos-btn--lg grow");
        // Printing goes through the same script call as PrintSlip, with any error ignored.
        __builder.AddAttribute(567, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintSlip));
        __builder.OpenComponent<PosIcon>(568);
        __builder.AddComponentParameter(569, "Name", "printer");
        __builder.AddComponentParameter(570, "Size", 14);
        __builder.CloseComponent();
        __builder.AddContent(571, " Print slip");
        __builder.CloseElement();
        __builder.CloseElement();
    };
}
