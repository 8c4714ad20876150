/*
 * Lets the cashier find a customer by typing and attach one to the sale, reporting the chosen Id,
 * or null on removal, through OnCustomerSelected. Each keystroke goes to OnInput, which waits 200
 * ms under a fresh CancellationTokenSource so only the last keystroke survives. OnTermChanged then
 * chooses an email, phone or name lookup on the customer service, scoped to the session's shop,
 * and fills _results. The render shows the search field with either a result list or a "no
 * customers" note, or, once Select sets _selected, a summary card whose remove button calls Clear.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Components;

/// <summary>
/// Search a customer and attach them to a sale. Renders the finder as an inline
/// search field + dropdown, shown right where the cashier is picking a customer.
/// Picking a customer raises their ID; removing the customer raises null.
/// </summary>
public class CustomerQuickSelect : ComponentBase, IDisposable
{
    [Parameter] public EventCallback<string?> OnCustomerSelected { get; set; }

    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ICustomerService CustomerService { get; set; } = default!;

    /// <summary>
    /// Unique per instance, so several pickers on one page get distinct label-for, input and
    /// listbox ids; the listbox id is this value plus "-list".
    /// </summary>
    private readonly string _inputId = $"cqs-{Guid.NewGuid():N}";
    /// <summary>
    /// When non-null the render swaps the whole search UI for the summary card; only Select sets it
    /// and only Clear resets it.
    /// </summary>
    private CustomerDto? _selected;
    /// <summary>
    /// Raw text as typed; it is trimmed only for the lookup, so the two-character checks count
    /// leading and trailing spaces.
    /// </summary>
    private string _term = "";
    private List<CustomerDto> _results = [];
    /// <summary>
    /// True only while a lookup is awaited; it shows the spinner and hides both the result list and
    /// the "no customers" note.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Source for the most recent keystroke's delay; each new keystroke cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? _debounce;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cqs-wrap mt-3");
        if (_selected == null)
        {
            __builder.OpenElement(2, "label");
            __builder.AddAttribute(3, "class", "pos-label");
            __builder.AddAttribute(4, "for", _inputId);
            __builder.AddContent(5, "Customer (optional)");
            __builder.CloseElement();
            __builder.AddMarkupContent(6, "\n        ");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "pos-search pos-search--lg");
            __builder.OpenComponent<belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(9);
            __builder.AddComponentParameter(10, "Name", "search");
            __builder.AddComponentParameter(11, "Size", 16);
            __builder.AddComponentParameter(12, "Class", "faint");
            __builder.CloseComponent();
            __builder.AddMarkupContent(13, "\n            ");
            __builder.OpenElement(14, "input");
            __builder.AddAttribute(15, "id", _inputId);
            __builder.AddAttribute(16, "type", "search");
            __builder.AddAttribute(17, "autocomplete", "off");
            __builder.AddAttribute(18, "placeholder", "Name, phone or email");
            __builder.AddAttribute(19, "value", _term);
            // Fires on every keystroke rather than on blur, which is why OnInput debounces.
            __builder.AddAttribute<ChangeEventArgs>(20, "oninput", EventCallback.Factory.Create<ChangeEventArgs>((object)this, OnInput));
            __builder.AddAttribute(21, "aria-controls", _inputId + "-list");
            __builder.CloseElement();
            if (_loading)
            {
                __builder.AddMarkupContent(22, "<span class=\"pos-spinner\" aria-label=\"Searching\"></span>");
            }
            __builder.CloseElement();
            // Results take priority; the "no customers" note appears only when the list is empty,
            // the term has at least two characters and no lookup is running.
            if (!_loading && _results.Any())
            {
                __builder.OpenElement(23, "div");
                __builder.AddAttribute(24, "class", "cqs-dropdown");
                __builder.AddAttribute(25, "id", _inputId + "-list");
                __builder.AddAttribute(26, "role", "listbox");
                foreach (var cust in _results)
                {
                    __builder.OpenElement(27, "button");
                    __builder.AddAttribute(28, "type", "button");
                    __builder.AddAttribute(29, "class", "cqs-option");
                    __builder.AddAttribute(30, "role", "option");
                    __builder.AddAttribute(31, "aria-selected", "false");
                    // Each lambda captures that iteration's cust, so clicking a row selects that
                    // row's customer.
                    __builder.AddAttribute<MouseEventArgs>(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, () => Select(cust)));
                    __builder.OpenElement(33, "span");
                    __builder.AddAttribute(34, "class", "pos-avatar");
                    __builder.AddContent(35, Initial(cust.FirstName));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(36, "\n                        ");
                    __builder.OpenElement(37, "span");
                    __builder.AddAttribute(38, "class", "grow");
                    __builder.AddAttribute(39, "style", "min-width:0");
                    __builder.OpenElement(40, "span");
                    __builder.AddAttribute(41, "class", "t-base fw-600 truncate");
                    __builder.AddAttribute(42, "style", "display:block");
                    __builder.AddContent(43, cust.FirstName);
                    __builder.AddContent(44, " ");
                    __builder.AddContent(45, cust.LastName);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(46, "\n                            ");
                    __builder.OpenElement(47, "span");
                    __builder.AddAttribute(48, "class", "t-sm muted row gap-2");
                    __builder.OpenElement(49, "span");
                    __builder.AddAttribute(50, "class", "truncate");
                    // Phone wins over email; a customer with neither gets a placeholder line.
                    __builder.AddContent(51, cust.Phone ?? cust.Email ?? "No contact info");
                    __builder.CloseElement();
                    // The points pill is omitted for zero or negative balances.
                    if (cust.LoyaltyPoints > 0)
                    {
                        __builder.OpenElement(52, "span");
                        __builder.AddAttribute(53, "class", "pos-pill pos-pill--xs pos-pill--orange shrink-0");
                        __builder.OpenComponent<belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(54);
                        __builder.AddComponentParameter(55, "Name", "star");
                        __builder.AddComponentParameter(56, "Size", 10);
                        __builder.CloseComponent();
                        __builder.AddContent(57, " ");
                        __builder.AddContent(58,cust.LoyaltyPoints);
                        __builder.AddContent(59, " pts");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (_term.Length >= 2 && !_loading)
            {
                __builder.OpenElement(60, "div");
                __builder.AddAttribute(61, "class", "cqs-dropdown");
                __builder.AddAttribute(62, "id", _inputId + "-list");
                __builder.AddAttribute(63, "role", "status");
                __builder.OpenElement(64, "div");
                __builder.AddAttribute(65, "class", "p-3 t-sm muted");
                __builder.AddContent(66, "No customers found for \"");
                __builder.AddContent(67, _term);
                __builder.AddContent(68, "\"");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        else
        {
            // Summary card for the attached customer; its avatar uses the same Initial helper as
            // the result rows.
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "cqs-selected");
            __builder.OpenElement(71, "span");
            __builder.AddAttribute(72, "class", "pos-avatar");
            __builder.AddContent(73, Initial(_selected.FirstName));
            __builder.CloseElement();
            __builder.AddMarkupContent(74, "\n            ");
            __builder.OpenElement(75, "div");
            __builder.AddAttribute(76, "class", "grow");
            __builder.AddAttribute(77, "style", "min-width:0");
            __builder.OpenElement(78, "div");
            __builder.AddAttribute(79, "class", "t-base fw-600 truncate");
            __builder.AddContent(80, _selected.FirstName);
            __builder.AddContent(81, " ");
            __builder.AddContent(82, _selected.LastName);
            __builder.CloseElement();
            // Customers with no points get a plain "Customer attached" line instead of the star
            // row.
            if (_selected.LoyaltyPoints > 0)
            {
                __builder.OpenElement(83, "div");
                __builder.AddAttribute(84, "class", "t-sm c-warning row gap-1");
                __builder.OpenComponent<belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(85);
                __builder.AddComponentParameter(86, "Name", "star");
                __builder.AddComponentParameter(87, "Size", 12);
                __builder.CloseComponent();
                __builder.AddContent(88, " ");
                __builder.AddContent(89, _selected.LoyaltyPoints);
                __builder.AddContent(90, " loyalty pts");
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(91, "<div class=\"t-sm muted\">Customer attached</div>");
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(92, "\n            ");
            __builder.OpenElement(93, "button");
            __builder.AddAttribute(94, "type", "button");
            __builder.AddAttribute(95, "class", "pos-iconbtn pos-iconbtn--lg");
            __builder.AddAttribute(96, "aria-label", "Remove customer");
            __builder.AddAttribute(97, "title", "Remove customer");
            // Clear only unsets the customer; the search field that reappears starts empty because
            // Select already reset _term.
            __builder.AddAttribute<MouseEventArgs>(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, Clear));
            __builder.OpenComponent<belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(99);
            __builder.AddComponentParameter(100, "Name", "x");
            __builder.AddComponentParameter(101, "Size", 16);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(102, "\n\n");
        // The component's scoped styles are emitted after the wrapper on every render; the
        // dropdown is absolutely positioned against the relatively positioned wrapper.
        __builder.AddMarkupContent(103, @"<style>
    .cqs-wrap     { position: relative; }
    .cqs-dropdown { position: absolute; z-index: 1100; left: 0; right: 0; max-height: 240px; overflow-y: auto; margin-top: 4px;
                    background: var(--pos-white); border: 1px solid var(--pos-border); border-radius: var(--pos-r-md); box-shadow: var(--pos-shadow-lg); }
    .cqs-option   { display: flex; align-items: center; gap: 10px; width: 100%; min-height: 52px; padding: 8px 12px; text-align: left; color: var(--pos-text);
                    background: transparent; border: 0; border-bottom: 1px solid var(--pos-border-soft); cursor: pointer; transition: background var(--pos-t-fast); }
    .cqs-option:last-child { border-bottom: 0; }
    .cqs-option:hover, .cqs-option:focus-visible { background: var(--pos-surface-muted); outline: none; }
    .cqs-selected { display: flex; align-items: center; gap: 10px; padding: 8px 8px 8px 12px; border-radius: var(--pos-r-md);
                    background: var(--pos-info-bg); border: 1px solid var(--pos-info-border); }
</style>");
    }

    /// <summary>
    /// Example: typing "jo" quickly, the call for "j" is cancelled by the call for "o", returns
    /// from its catch, and only the "o" call waits the full 200 ms and runs the lookup.
    /// </summary>
    private async Task OnInput(ChangeEventArgs e)
    {
        _term = e.Value?.ToString() ?? "";
        _debounce?.Cancel();
        // The local cts keeps this call's own source, so a later keystroke replacing _debounce
        // does not change which token this delay watches.
        var cts = _debounce = new CancellationTokenSource();
        // A cancelled delay means a newer keystroke took over, so this call stops without
        // searching.
        try { await Task.Delay(200, cts.Token); } catch (TaskCanceledException) { return; }
        await OnTermChanged();
    }

    private async Task OnTermChanged()
    {
        // Terms shorter than two characters clear the results with no service call. The length is
        // measured before trimming, so " a" still passes and is searched as "a".
        if (string.IsNullOrWhiteSpace(_term) || _term.Length < 2)
        {
            _results = [];
            return;
        }
        _loading = true;
        // Renders the spinner now, before the await; the final state is rendered when the event
        // handler's task completes.
        StateHasChanged();
        // With no shop id on the session an empty string is passed to every lookup.
        var shopId = Session.ShopId ?? "";
        var t = _term.Trim();
        try
        {
            // Any "@" means an email lookup, checked first so "1@2" counts as email. A term of
            // only digits, "+" and spaces means a phone lookup, and both of these yield at most
            // one customer. Anything else, such as "Ann 2", is a name search returning a list.
            if (t.Contains("@"))
            {
                var c = await CustomerService.SearchByEmailAsync(t, shopId);
                _results = c != null ? [c] : [];
            }
            else if (t.All(c => char.IsDigit(c) || c == '+' || c == ' '))
            {
                // "+1 555" passes the character test above and lands here.
                var c = await CustomerService.SearchByPhoneAsync(t, shopId);
                _results = c != null ? [c] : [];
            }
            else
            {
                _results = await CustomerService.SearchByNameAsync(t, shopId);
            }
        }
        catch
        {
            // Any lookup failure shows as an empty list, which for a term of two or more
            // characters renders the "no customers" note.
            _results = [];
        }
        // Reached after both success and failure, so the spinner always clears once a lookup has
        // started.
        _loading = false;
    }

    /// <summary>
    /// Upper-cased first character after trimming: "  ann" gives "A"; null, empty or whitespace
    /// gives "?".
    /// </summary>
    private static string Initial(string? name)
        => string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[0].ToString().ToUpperInvariant();

    private async Task Select(CustomerDto c)
    {
        // Setting _selected first switches the next render to the summary card. Clearing _results
        // and _term means the search field comes back empty if the customer is later removed.
        _selected = c;
        _results = [];
        _term = "";
        await OnCustomerSelected.InvokeAsync(c.Id);
    }

    private async Task Clear()
    {
        _selected = null;
        await OnCustomerSelected.InvokeAsync(null);
    }

    /// <summary>
    /// Cancelling the pending delay keeps a debounced lookup from running after the component is
    /// gone.
    /// </summary>
    public void Dispose()
    {
        _debounce?.Cancel();
        _debounce?.Dispose();
    }
}
