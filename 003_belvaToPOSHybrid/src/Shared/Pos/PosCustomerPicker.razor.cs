/*
 * Lets the cashier find a customer and attach them to the current sale, or hand the choice back to
 * a caller through OnPicked. Each keystroke restarts a short debounce. After it, a search reads
 * the local customer cache and, when online, also queries the server. Results are deduped by Id
 * and capped at eight. When two or more characters match nothing, a quick-create form appears, and
 * a newly created customer goes through the same Select path as a clicked result.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Pick (or create) a customer — English UI.
/// </summary>
public class PosCustomerPicker : ComponentBase
{
    [Inject] private ICustomerService Customers { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private CartState Cart { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;

    /// <summary>Closes without selecting.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>When set (e.g. gift-card recipient), called with the chosen customer and
    /// nothing else happens — no cart mutation, no close.</summary>
    [Parameter] public EventCallback<CustomerDto> OnPicked { get; set; }

    /// <summary>
    /// Captured during render so OnAfterRenderAsync can focus the search box once the modal first
    /// appears.
    /// </summary>
    private ElementReference _input;
    /// <summary>
    /// Drives which results branch renders and whether quick-create shows.
    /// </summary>
    private string _term = "";
    private string _newName = "";
    /// <summary>
    /// Prefilled from the search term when the term looks like a phone number, so quick-create
    /// starts with the typed digits.
    /// </summary>
    private string _newPhone = "";
    private List<CustomerDto> _results = new();
    private bool _loading;
    private bool _creating;
    /// <summary>
    /// One source per keystroke. Cancelling the previous one makes the earlier OnInput's delay
    /// throw, so only the latest input goes on to search.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// The modal's own close and the header's X button both route through Close.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Size", "md");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.AddComponentParameter(3, "AriaLabel", "Attach customer");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder b)
    {
        // Header: icon, title, loyalty summary and close button.
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "pos-modal__head");
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
        b.OpenComponent<PosIcon>(9);
        b.AddComponentParameter(10, "Name", "user-plus");
        b.AddComponentParameter(11, "Size", 18);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(12, "\n");
        b.OpenElement(13, "div");
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "pos-modal__title");
        // Wording changes when a caller handles the pick itself.
        b.AddContent(16, OnPicked.HasDelegate ? "Choose the customer" : "Attach customer");
        b.CloseElement();
        b.AddMarkupContent(17, "\n");
        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "pos-modal__sub");
        var loyalty = PosLocale.Current.Loyalty;
        // Singular "point" only when PointsPerRand is exactly 1. For example, 2.5 gives "Earns 2.5
        // points per …". Replace strips a ".00" from the one-unit currency label if Money.F
        // produces one.
        var subtitle = loyalty == null
            ? "Add the customer to the sale"
            : $"Earns {loyalty.PointsPerRand:0.##} point{(loyalty.PointsPerRand == 1m ? "" : "s")} per {Money.F(1m, 2).Replace(".00", "")} • {loyalty.PointsPerRandRedemption:N0} points = {Money.F(1m, 2)}";
        b.AddContent(20, subtitle);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(21, "\n");
        b.OpenElement(22, "button");
        b.AddAttribute(23, "type", "button");
        b.AddAttribute(24, "class", "pos-iconbtn pos-iconbtn--sm pos-modal__close");
        b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(26, "aria-label", "Close");
        b.OpenComponent<PosIcon>(27);
        b.AddComponentParameter(28, "Name", "x");
        b.AddComponentParameter(29, "Size", 14);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(30, "\n\n");

        // Search box.
        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "pos-search pos-search--lg");
        b.OpenComponent<PosIcon>(33);
        b.AddComponentParameter(34, "Name", "search");
        b.AddComponentParameter(35, "Size", 16);
        b.AddComponentParameter(36, "Class", "faint");
        b.CloseComponent();
        b.AddMarkupContent(37, "\n");
        b.OpenElement(38, "input");
        b.AddAttribute(39, "placeholder", "Phone, name or email");
        b.AddAttribute(40, "value", _term);
        b.AddAttribute(41, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        b.AddAttribute(42, "inputmode", "search");
        b.AddAttribute(43, "autocomplete", "off");
        b.AddElementReferenceCapture(44, el => _input = el);
        b.CloseElement();
        // The clear button only appears once something is typed. It resets the term and results
        // but leaves _newPhone as it was.
        if (!string.IsNullOrEmpty(_term))
        {
            b.OpenElement(45, "button");
            b.AddAttribute(46, "type", "button");
            b.AddAttribute(47, "class", "pos-iconbtn pos-iconbtn--xs");
            b.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _term = "";
                _results = new();
            }));
            b.AddAttribute(49, "aria-label", "Clear");
            b.OpenComponent<PosIcon>(50);
            b.AddComponentParameter(51, "Name", "x");
            b.AddComponentParameter(52, "Size", 12);
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(53, "\n\n");

        // Results.
        b.OpenElement(54, "div");
        b.AddAttribute(55, "class", "mt-3 col gap-2");
        b.AddAttribute(56, "style", "max-height:320px;overflow:auto");
        // Branch order matters: the spinner wins over stale results, then the list, then the
        // no-match state for terms of two or more characters, otherwise the typing hint.
        if (_loading)
        {
            b.AddMarkupContent(57, "<div class=\"pos-inline-loading\"><span class=\"pos-spinner\"></span> Searching customers…</div>");
        }
        else if (_results.Count > 0)
        {
            foreach (var cust in _results)
            {
                // Gives each row's click handler its own customer to select.
                var customer = cust;
                b.OpenElement(58, "button");
                b.AddAttribute(59, "type", "button");
                b.AddAttribute(60, "class", "pos-device pos-device--clickable");
                b.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(customer)));
                b.OpenElement(62, "div");
                b.AddAttribute(63, "class", "pos-avatar");
                b.AddAttribute(64, "style", "background:var(--pos-teal-600)");
                // Avatar initial is the first letter of FirstName, or "?" when it is missing.
                b.AddContent(65, string.IsNullOrEmpty(customer.FirstName) ? "?" : customer.FirstName[0].ToString());
                b.CloseElement();
                b.AddMarkupContent(66, "\n");
                b.OpenElement(67, "div");
                b.AddAttribute(68, "class", "grow");
                b.AddAttribute(69, "style", "min-width:0");
                b.OpenElement(70, "div");
                b.AddAttribute(71, "class", "t-base fw-500 truncate");
                b.AddContent(72, customer.FirstName);
                b.AddContent(73, " ");
                b.AddContent(74, customer.LastName);
                b.CloseElement();
                b.AddMarkupContent(75, "\n");
                b.OpenElement(76, "div");
                b.AddAttribute(77, "class", "t-sm muted");
                // Phone is preferred over email. The points badge is shown only for a positive
                // balance.
                b.AddContent(78, customer.Phone ?? customer.Email ?? "No contact");
                b.AddContent(79, " ");
                b.AddContent(80, customer.LoyaltyPoints > 0 ? $"• ★ {customer.LoyaltyPoints} pts" : "");
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(81, "\n");
                b.OpenComponent<PosIcon>(82);
                b.AddComponentParameter(83, "Name", "chevron-right");
                b.AddComponentParameter(84, "Size", 14);
                b.AddComponentParameter(85, "Class", "faint");
                b.CloseComponent();
                b.CloseElement();
            }
        }
        else if (_term.Length >= 2)
        {
            b.OpenComponent<PosEmptyState>(86);
            b.AddComponentParameter(87, "Icon", "user");
            b.AddComponentParameter(88, "Title", "No customer found");
            b.AddComponentParameter(89, "Text", "No match for “" + _term + "”. Create one with just a phone number.");
            b.AddComponentParameter(90, "Small", true);
            b.AddComponentParameter(91, "Muted", true);
            b.CloseComponent();
        }
        else
        {
            b.AddMarkupContent(92, "<div class=\"t-sm muted text-center p-3\">Type at least 2 characters — phone numbers work best.</div>");
        }
        b.CloseElement();

        // Quick create when nothing matched.
        if (_term.Length >= 2 && !_loading && _results.Count == 0)
        {
            // Shown under exactly the same condition as the no-match state: a term of two or more
            // characters, not loading, and no results.
            b.OpenElement(93, "div");
            b.AddAttribute(94, "class", "mt-3 pos-card pos-card--dashed");
            b.AddMarkupContent(95, "<div class=\"t-sm fw-600 mb-2\">Quick create</div>\n");
            b.OpenElement(96, "div");
            b.AddAttribute(97, "class", "row gap-2");
            b.OpenElement(98, "input");
            b.AddAttribute(99, "class", "pos-input pos-input--sm grow");
            b.AddAttribute(100, "placeholder", "Name (optional)");
            b.AddAttribute(101, "value", BindConverter.FormatValue(_newName));
            // Binds on change rather than on input, so the field updates when the value is
            // committed. SetUpdatesAttributeName tells the renderer this handler owns the value
            // attribute.
            b.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, v => _newName = v, _newName));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(103, "\n");
            b.OpenElement(104, "input");
            b.AddAttribute(105, "class", "pos-input pos-input--sm");
            b.AddAttribute(106, "style", "width:150px");
            b.AddAttribute(107, "placeholder", "Phone");
            b.AddAttribute(108, "inputmode", "tel");
            b.AddAttribute(109, "value", BindConverter.FormatValue(_newPhone));
            b.AddAttribute(110, "onchange", EventCallback.Factory.CreateBinder(this, v => _newPhone = v, _newPhone));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(111, "\n");
            b.OpenElement(112, "button");
            b.AddAttribute(113, "type", "button");
            b.AddAttribute(114, "class", "pos-btn pos-btn--primary pos-btn--block mt-2 " + (_creating ? "pos-btn--loading" : ""));
            b.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
            // Phone is the only required field; the name may stay blank.
            b.AddAttribute(116, "disabled", _creating || string.IsNullOrWhiteSpace(_newPhone));
            b.OpenComponent<PosIcon>(117);
            b.AddComponentParameter(118, "Name", "user-plus");
            b.AddComponentParameter(119, "Size", 14);
            b.CloseComponent();
            b.AddMarkupContent(120, " Create & attach");
            b.CloseElement();
            b.CloseElement();
        }
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Runs only on the first render. A failed JS call is swallowed so focusing cannot break
        // the modal.
        if (first) try { await JS.InvokeVoidAsync("posInterop.focus", _input); } catch { /* best-effort */ }
    }

    private async Task OnInput(ChangeEventArgs e)
    {
        _term = e.Value?.ToString() ?? "";
        // An empty term also passes All, which clears _newPhone. For example, "082 555" prefills
        // the phone, while "Ann" does not.
        if (_term.All(ch => char.IsDigit(ch) || ch == ' ' || ch == '+')) _newPhone = _term;

        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var tok = _cts.Token;
        // 220 ms debounce. A cancelled delay throws, and this call returns without touching state.
        try { await Task.Delay(220, tok); } catch { return; }
        // Terms shorter than two characters clear the list instead of searching.
        if (tok.IsCancellationRequested || _term.Length < 2) { _results = new(); _loading = false; return; }

        // Renders the spinner before the awaits that follow.
        _loading = true; StateHasChanged();
        var shopId = Session.ShopId ?? "";
        var found = new List<CustomerDto>();
        try
        {
            // Instant, offline-safe cached first; merge a live server search when online.
            var cached = await Customers.GetCachedAsync(shopId);
            if (AppState.IsOnline)
            {
                try
                {
                    // Server exposes dedicated phone + email lookups and a name search.
                    if (_term.Contains('@'))
                    {
                        var byEmail = await Customers.SearchByEmailAsync(_term, shopId);
                        if (byEmail != null) found.Add(byEmail);
                    }
                    else if (_term.Any(char.IsDigit) && _term.Count(char.IsDigit) >= 4)
                    {
                        var p = await Customers.SearchByPhoneAsync(_term.Replace(" ", ""), shopId);
                        if (p != null) found.Add(p);
                    }
                    else found.AddRange(await Customers.SearchByNameAsync(_term, shopId));
                }
                catch { /* keep cached fallback */ }
            }
            // Cached matches are appended after the server hits, so the dedupe below keeps the
            // server's copy of a customer found by both.
            found.AddRange(cached.Where(ctx => Match(ctx)));
        }
        catch { }
        // Drops this result if a newer keystroke arrived during the awaits.
        if (tok.IsCancellationRequested) return;

        // GroupBy keeps the first entry per Id in first-seen order, then caps the list at eight
        // rows.
        _results = found.GroupBy(c => c.Id).Select(g => g.First()).Take(8).ToList();
        _loading = false; StateHasChanged();
    }

    /// <summary>
    /// Name and email use case-insensitive substring matching; a null email never matches. Phone
    /// comparison is delegated to PhoneNumbers.Matches.
    /// </summary>
    private bool Match(CustomerDto c) =>
        (c.FirstName + " " + c.LastName).Contains(_term, StringComparison.OrdinalIgnoreCase)
        || belvaTo.Shared.Infrastructure.State.PhoneNumbers.Matches(c.Phone, _term)
        || (c.Email?.Contains(_term, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// With OnPicked set, only the callback runs: no cart change, no toast, no close. Otherwise the
    /// name is trimmed so an empty last name leaves no trailing space.
    /// </summary>
    private async Task Select(CustomerDto c)
    {
        if (OnPicked.HasDelegate)
        {
            await OnPicked.InvokeAsync(c);
            return;
        }
        Cart.SetCustomer(c.Id, (c.FirstName + " " + c.LastName).Trim(), c.LoyaltyPoints, c.LoyaltyTier);
        Ui.Success($"{c.FirstName} attached • {c.LoyaltyPoints} pts");
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Splits the name at the first space. For example, "Thandi van Wyk" gives first "Thandi" and
    /// last "van Wyk", and a blank name gives first "Walk-in". The shop id becomes empty when the
    /// session has none.
    /// </summary>
    private async Task Create()
    {
        _creating = true;
        var parts = (_newName ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var first = parts.Length > 0 ? parts[0] : "Walk-in";
        var last = parts.Length > 1 ? parts[1] : "";
        var created = await Customers.CreateAsync(new CreateCustomerRequest(Session.ShopId ?? "", first, last, null, _newPhone.Trim(), null));
        _creating = false;
        // A null result keeps the modal open with the form filled, so the cashier can retry.
        if (created == null) { Ui.Error("Could not create the customer. Check the connection and try again."); return; }
        await Select(created);
    }

    private Task Close() => OnClose.InvokeAsync();
}
