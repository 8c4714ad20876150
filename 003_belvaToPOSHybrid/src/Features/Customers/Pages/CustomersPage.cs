/*
 * Shows a shop's customers as a list, fetching every page from the customer service on first
 * render and replacing it with a single-customer lookup when the search box is used.
 * BuildRenderTree branches on the shared fields _loading, _error, _customers and _search, while
 * LoadAsync and OnSearchAfter are the only methods that write results into them. Each load stamps
 * itself with a new _loadVersion, so a slower, older request cannot overwrite a newer one. Typing
 * is debounced through _debounce, and clearing the search or disposing the page cancels any
 * pending delayed search.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.POS.Hybrid.Features.Customers.Pages;

/// <summary>
/// Served at /customers, with markup built by hand in BuildRenderTree. IDisposable lets the page
/// cancel a pending search delay when it goes away.
/// </summary>
[Route("/customers")]
public class CustomersPage : ComponentBase, IDisposable
{
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ICustomerService CustomerService { get; set; } = default!;

    /// <summary>
    /// Rows to render. Each finished load replaces the whole list rather than editing it in place.
    /// </summary>
    private List<CustomerDto> _customers = [];
    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows the
    /// skeleton instead of the "No customers yet" card.
    /// </summary>
    private bool _loading = true;
    private string? _error;
    /// <summary>
    /// Count shown in the header. It can exceed _customers.Count when the service reports more rows
    /// than were fetched.
    /// </summary>
    private int _total;
    private string _search = "";
    /// <summary>
    /// Source for the pending 300 ms search delay. Cancelling it stops the search that would
    /// otherwise run when the delay ends.
    /// </summary>
    private CancellationTokenSource? _debounce;
    /// <summary>
    /// Incremented at the start of every load or search. A result is applied only if its captured
    /// value still matches, so the most recently started request wins.
    /// </summary>
    private int _loadVersion;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer arguments are sequence numbers Blazor uses to diff one render against the
        // next. They must stay fixed per source position, so added markup needs fresh numbers
        // rather than reused ones.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Customers — belvaTo")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pos-page");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pos-page__head");
        builder.OpenElement(8, "div");
        builder.AddMarkupContent(9, "<h2 class=\"pos-h2\">Customers</h2>\n            ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "t-sm muted");
        // While busy the subtitle reads "Loading…". Otherwise it shows a singular or plural count,
        // e.g. _total 1 gives "1 customer" and 3 gives "3 customers".
        builder.AddContent(12, _loading ? "Loading…" : $"{_total} customer{(_total == 1 ? "" : "s")}");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "pos-btn pos-btn--primary");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddDialog));
        builder.OpenComponent<PosIcon>(18);
        builder.AddComponentParameter(19, "Name", "user-plus");
        builder.AddComponentParameter(20, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(21, " Add customer");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n\n    ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "pos-search pos-search--lg mb-4");
        builder.OpenComponent<PosIcon>(25);
        builder.AddComponentParameter(26, "Name", "search");
        builder.AddComponentParameter(27, "Size", 16);
        builder.AddComponentParameter(28, "Class", "faint");
        builder.CloseComponent();
        builder.AddMarkupContent(29, "\n        ");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "id", "customer-search");
        builder.AddAttribute(32, "type", "search");
        builder.AddAttribute(33, "aria-label", "Find a customer");
        builder.AddAttribute(34, "placeholder", "Find by phone number or email");
        // One-way value. Typed text flows back into _search only through the oninput handler.
        builder.AddAttribute(35, "value", _search);
        // Fires on every keystroke. The actual lookup waits for the debounce in OnSearchInput.
        builder.AddAttribute(36, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
        builder.AddAttribute(37, "autocomplete", "off");
        builder.CloseElement();
        // Uses IsNullOrEmpty, so text made only of spaces still shows the clear button, while the
        // empty-state choice below uses IsNullOrWhiteSpace.
        if (!string.IsNullOrEmpty(_search))
        {
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "pos-iconbtn pos-iconbtn--sm");
            builder.AddAttribute(41, "aria-label", "Clear search");
            builder.AddAttribute(42, "title", "Clear search");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
            builder.OpenComponent<PosIcon>(44);
            builder.AddComponentParameter(45, "Name", "x");
            builder.AddComponentParameter(46, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Exactly one of four states renders: the skeleton while loading, the error card, an empty
        // card, or the customer list.
        if (_loading)
        {
            builder.AddMarkupContent(47, "<div class=\"pos-skel\" style=\"height:240px;border-radius:20px\"></div>");
        }
        else if (_error != null)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "pos-card pos-card--white");
            builder.OpenComponent<PosEmptyState>(50);
            builder.AddComponentParameter(51, "Icon", "cloud-off");
            builder.AddComponentParameter(52, "Title", "Couldn't load customers");
            builder.AddComponentParameter(53, "Text", _error);
            builder.AddComponentParameter(54, "Muted", true);
            builder.AddAttribute(55, "ChildContent", (RenderFragment)(retry =>
            {
                retry.OpenElement(56, "button");
                retry.AddAttribute(57, "type", "button");
                retry.AddAttribute(58, "class", "pos-btn pos-btn--primary");
                // Retry always calls LoadAsync, which fetches the full list whatever the current
                // search text is.
                retry.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
                retry.OpenComponent<PosIcon>(60);
                retry.AddComponentParameter(61, "Name", "refresh-cw");
                retry.AddComponentParameter(62, "Size", 14);
                retry.CloseComponent();
                retry.AddContent(63, " Try again");
                retry.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_customers.Count == 0)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "pos-card pos-card--white");
            // Blank search text means the shop has no customers. Otherwise the lookup found
            // nothing, so the card offers to clear the search.
            if (string.IsNullOrWhiteSpace(_search))
            {
                builder.OpenComponent<PosEmptyState>(66);
                builder.AddComponentParameter(67, "Icon", "users");
                builder.AddComponentParameter(68, "Title", "No customers yet");
                builder.AddComponentParameter(69, "Text", "Customers you add at the till or from the back office show here.");
                builder.AddComponentParameter(70, "Muted", true);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<PosEmptyState>(71);
                builder.AddComponentParameter(72, "Icon", "search");
                builder.AddComponentParameter(73, "Title", "No match");
                builder.AddComponentParameter(74, "Text", "Search by the full phone number or email address.");
                builder.AddComponentParameter(75, "Muted", true);
                builder.AddAttribute(76, "ChildContent", (RenderFragment)(clear =>
                {
                    clear.OpenElement(77, "button");
                    clear.AddAttribute(78, "type", "button");
                    clear.AddAttribute(79, "class", "pos-btn");
                    clear.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
                    clear.AddContent(81, "Clear search");
                    clear.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        else
        {
            // The same customers are rendered twice, first as a table and then as a card list
            // further down. Both are emitted on every render.
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "pos-card pos-card--white pos-card--flush pos-table-wrap");
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "style", "overflow:auto");
            builder.OpenElement(86, "table");
            builder.AddAttribute(87, "class", "pos-table");
            builder.AddMarkupContent(88, "<thead><tr><th>Name</th><th>Contact</th><th class=\"text-right\">Transactions</th><th class=\"text-right\">Total spent</th><th>Points</th></tr></thead>\n                    ");
            builder.OpenElement(89, "tbody");
            foreach (var customer in _customers)
            {
                builder.OpenElement(90, "tr");
                // Keying rows by customer id lets Blazor match rows across renders by identity
                // rather than by position when the list is replaced.
                builder.SetKey(customer.Id);
                builder.OpenElement(91, "td");
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "row gap-2");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "pos-avatar");
                builder.AddContent(96, Initial(customer.FirstName));
                builder.CloseElement();
                builder.AddMarkupContent(97, "\n                                        ");
                builder.OpenElement(98, "span");
                builder.AddAttribute(99, "class", "fw-600");
                builder.AddContent(100, customer.FirstName);
                builder.AddContent(101, " ");
                builder.AddContent(102, customer.LastName);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(103, "\n                                ");
                builder.OpenElement(104, "td");
                builder.AddAttribute(105, "class", "muted tnum");
                // Contact prefers phone, then email, and shows a dash when both are null.
                builder.AddContent(106, customer.Phone ?? customer.Email ?? "—");
                builder.CloseElement();
                builder.AddMarkupContent(107, "\n                                ");
                builder.OpenElement(108, "td");
                builder.AddAttribute(109, "class", "text-right num");
                builder.AddContent(110, customer.TotalTransactions);
                builder.CloseElement();
                builder.AddMarkupContent(111, "\n                                ");
                builder.OpenElement(112, "td");
                builder.AddAttribute(113, "class", "text-right num");
                builder.AddContent(114, Money.F(customer.TotalSpent, 2));
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n                                ");
                builder.OpenElement(116, "td");
                // Zero or negative points show a faint dash instead of the star pill.
                if (customer.LoyaltyPoints > 0)
                {
                    builder.OpenElement(117, "span");
                    builder.AddAttribute(118, "class", "pos-pill pos-pill--xs pos-pill--orange");
                    builder.OpenComponent<PosIcon>(119);
                    builder.AddComponentParameter(120, "Name", "star");
                    builder.AddComponentParameter(121, "Size", 10);
                    builder.CloseComponent();
                    builder.AddContent(122, " ");
                    builder.AddContent(123, customer.LoyaltyPoints);
                    builder.AddContent(124, " pts");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(125, "<span class=\"faint\">—</span>");
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The card list repeats the name, contact, total spent and points from the table,
            // leaving out the transaction count.
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "pos-txcards");
            foreach (var customer in _customers)
            {
                builder.OpenElement(128, "div");
                builder.AddAttribute(129, "class", "pos-txcard");
                // Keys only need to be unique among siblings, so reusing the table's ids under a
                // different parent element does not clash.
                builder.SetKey(customer.Id);
                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "row gap-3");
                builder.OpenElement(132, "div");
                builder.AddAttribute(133, "class", "pos-avatar");
                builder.AddContent(134, Initial(customer.FirstName));
                builder.CloseElement();
                builder.AddMarkupContent(135, "\n                        ");
                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "grow");
                builder.OpenElement(138, "div");
                builder.AddAttribute(139, "class", "fw-600 truncate");
                builder.AddContent(140, customer.FirstName);
                builder.AddContent(141, " ");
                builder.AddContent(142, customer.LastName);
                builder.CloseElement();
                builder.AddMarkupContent(143, "\n                            ");
                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "class", "t-sm muted truncate");
                builder.AddContent(146, customer.Phone ?? customer.Email ?? "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(147, "\n                        ");
                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "fw-700 tnum shrink-0");
                builder.AddContent(150, Money.F(customer.TotalSpent, 2));
                builder.CloseElement();
                builder.CloseElement();
                if (customer.LoyaltyPoints > 0)
                {
                    builder.OpenElement(151, "div");
                    builder.OpenElement(152, "span");
                    builder.AddAttribute(153, "class", "pos-pill pos-pill--xs pos-pill--orange");
                    builder.OpenComponent<PosIcon>(154);
                    builder.AddComponentParameter(155, "Name", "star");
                    builder.AddComponentParameter(156, "Size", 10);
                    builder.CloseComponent();
                    builder.AddContent(157, " ");
                    builder.AddContent(158, customer.LoyaltyPoints);
                    builder.AddContent(159, " pts");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Blazor renders once when this first yields and again when it completes, so the skeleton
    /// stays up while all pages load.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// Fetches pages of 100 starting at page 1 and concatenates them until the reported total is
    /// reached, an empty page comes back, or page 100 has been read.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true; _error = null;
        // Captured before any await so the checks below can tell whether a newer load or search
        // started in the meantime.
        var version = ++_loadVersion;
        try
        {
            // A missing shop id is sent as an empty string rather than null.
            var shopId = Session.ShopId ?? "";
            var first = await CustomerService.GetAllAsync(shopId, 1, 100);
            var all = new List<CustomerDto>(first.Items);
            // With TotalCount 250, pages 2 and 3 are fetched (200, then 250 rows) and the loop
            // stops. With TotalCount 20000, it stops after page 100 with 10000 rows.
            for (var page = 2; all.Count < first.TotalCount && page <= 100; page++)
            {
                var nextPage = await CustomerService.GetAllAsync(shopId, page, 100);
                // Ends early when the service returns an empty page before the reported total is
                // reached, instead of requesting further pages up to the cap.
                if (nextPage.Items.Count == 0) break;
                all.AddRange(nextPage.Items);
            }
            // A newer request started while this one awaited, so every field, including _loading,
            // is left for that request to set.
            if (version != _loadVersion) return;
            _customers = all;
            // The larger of the two numbers is shown, e.g. 20000 reported with 10000 fetched shows
            // 20000.
            _total = Math.Max(first.TotalCount, all.Count);
        }
        catch (Exception ex)
        {
            if (version != _loadVersion) return;
            _customers = new();
            _total = 0;
            // The list and count are reset, and the message from UserMessages fills the error
            // card.
            _error = UserMessages.ToUserMessage(ex);
        }
        // Only the latest request gets here. The early returns above stop an older request from
        // clearing the newer one's loading state.
        _loading = false;
    }

    private async Task OnSearchInput(ChangeEventArgs e)
    {
        // Stored immediately, so the render after this handler's first await already reflects the
        // typed text and shows the clear button.
        _search = e.Value?.ToString() ?? "";
        // Cancelling the previous source makes its pending Task.Delay throw. Only a keystroke
        // followed by 300 ms of quiet reaches the search, e.g. typing "071" quickly searches once,
        // for "071".
        _debounce?.Cancel();
        var cts = _debounce = new CancellationTokenSource();
        // A cancelled delay means a later keystroke or a clear superseded this one, so it ends
        // without searching.
        try { await Task.Delay(300, cts.Token); } catch (TaskCanceledException) { return; }
        await OnSearchAfter();
    }

    private async Task ClearSearch()
    {
        // Cancels first so a delay still pending from typing cannot run a search after the text
        // has been cleared.
        _debounce?.Cancel();
        _search = "";
        await LoadAsync();
    }

    private async Task OnSearchAfter()
    {
        // Blank or whitespace-only text falls back to the full list.
        if (string.IsNullOrWhiteSpace(_search)) { await LoadAsync(); return; }
        _loading = true; _error = null;
        var version = ++_loadVersion;
        try
        {
            // Any "@" selects the email lookup, and everything else goes to the phone lookup, e.g.
            // "anna@x" by email and "0712" by phone.
            var found = _search.Contains("@")
                ? await CustomerService.SearchByEmailAsync(_search, Session.ShopId ?? "")
                : await CustomerService.SearchByPhoneAsync(_search, Session.ShopId ?? "");
            if (version != _loadVersion) return;
            // Each lookup yields at most one customer, so the list holds zero or one entry. An
            // empty result with search text renders the "No match" card.
            _customers = found is null ? new() : new() { found };
            _total = _customers.Count;
        }
        catch (Exception ex)
        {
            if (version != _loadVersion) return;
            _customers = new(); _total = 0;
            _error = UserMessages.ToUserMessage(ex);
        }
        _loading = false;
    }

    /// <summary>
    /// Uppercased first non-space character of the name, e.g. "  anna" gives "A", while null or "
    /// " gives "?".
    /// </summary>
    private static string Initial(string? name) => string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[0].ToString().ToUpperInvariant();

    /// <summary>
    /// Only posts an informational message through PosUiService. No form is opened.
    /// </summary>
    private void OpenAddDialog() => Ui.Info("Add customer — coming in next build");

    /// <summary>
    /// Cancelling stops a pending search from running against a disposed page, then the source is
    /// released.
    /// </summary>
    public void Dispose() { _debounce?.Cancel(); _debounce?.Dispose(); }
}
