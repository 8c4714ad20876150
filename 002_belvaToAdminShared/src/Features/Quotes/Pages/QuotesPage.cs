/*
 * Lists a shop's quotes on an admin page, filtered by a row of status chips and a debounced search
 * box, and opens a dialog to create or edit a quote. The markup is built by hand on a
 * RenderTreeBuilder. Chip clicks, search changes, the retry button and dialog closes all end in
 * LoadAsync. LoadAsync sets the loading, error and list fields, and the next render reads them to
 * choose between a skeleton, an error panel and the table. The status and search fields persist
 * between loads, so a reload after a dialog keeps the current filter.
 */
using belvaTo.Admin.Shared.Features.Quotes.Dialogs;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Quotes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Quotes.Pages;

[Route("/admin/quotes")]
public class QuotesPage : ComponentBase
{
    /// <summary>
    /// Services filled in by the component framework before OnInitializedAsync runs. Session
    /// supplies the shop id and Quotes does the fetching.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDialogService       DialogSvc { get; set; } = default!;
    [Inject] private UserSession          Session { get; set; } = default!;
    [Inject] private QuoteService         Quotes { get; set; } = default!;

    /// <summary>
    /// Chip order and captions for the filter bar. The key is what LoadAsync sends as the status.
    /// The label is only shown, so "Accepted" reads as "Sold". The empty key means All: LoadAsync
    /// turns it into a null status.
    /// </summary>
    private static readonly (string Key, string Label)[] Filters =
        [("Open", "Open"), ("Accepted", "Sold"), ("Expired", "Expired"),
         ("Cancelled", "Cancelled"), ("", "All")];

    /// <summary>
    /// Layout rules for the filter bar, written out as raw markup on every render. Chips and search
    /// share one wrapping flex row. Below 600px wide the search box takes a full line of its own.
    /// </summary>
    private const string PageStyle =
        "<style>\n" +
        "    .qp-bar { display:flex; flex-wrap:wrap; align-items:center; gap:8px 16px; }\n" +
        "    .qp-chips { display:flex; flex-wrap:wrap; min-width:0; flex:1 1 320px; }\n" +
        "    .qp-search { flex:0 1 280px; }\n" +
        "    @media (max-width: 600px) { .qp-search { flex:1 1 100%; } }\n" +
        "</style>";

    /// <summary>
    /// Rows for the table. LoadAsync replaces the whole list on each load instead of merging into
    /// it.
    /// </summary>
    private List<QuoteDto> _quotes = new();
    /// <summary>
    /// Starts true so the first render, before the first load finishes, shows the skeleton rather
    /// than an empty table.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Non-null switches the body to the error panel. LoadAsync clears it at the start of every
    /// load.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Current filter key, matched against Filters keys to highlight a chip. It defaults to "Open",
    /// so the page first lists open quotes.
    /// </summary>
    private string _status = "Open";
    /// <summary>
    /// Raw search text. LoadAsync trims it and sends null when it is blank.
    /// </summary>
    private string? _search;

    /// <summary>
    /// Renders three stacked parts: the header with its New quote button, the filter bar, and a
    /// body chosen from the loading and error fields. Sequence numbers are fixed literals so the
    /// diff stays stable between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Quotes — Tillbook Admin")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Quotes");
        builder.AddComponentParameter(5, "Subtitle", "Prices for a customer, held until a day you choose. Sell them at the till.");
        builder.AddComponentParameter(6, "Icon", Icons.Material.Rounded.RequestQuote);
        builder.AddAttribute(7, "Actions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(8);
            b.AddComponentParameter(9, "Variant", Variant.Filled);
            b.AddComponentParameter(10, "Color", Color.Primary);
            b.AddComponentParameter(11, "StartIcon", Icons.Material.Rounded.Add);
            b.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(null)));
            b.AddAttribute(13, "ChildContent", (RenderFragment)(c => c.AddContent(14, "New quote")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "qp-bar mb-3");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "qp-chips");
        builder.AddAttribute(19, "role", "group");
        builder.AddAttribute(20, "aria-label", "Show");
        // Each chip's handler captures its own key. Clicking a chip sets that filter and reloads
        // even when it is already selected.
        foreach (var (key, label) in Filters)
        {
            builder.OpenComponent<MudChip<string>>(21);
            // The selected chip is filled in the primary colour and the others are outlined, both
            // decided by comparing with the current status.
            builder.AddComponentParameter(22, "Color", _status == key ? Color.Primary : Color.Default);
            builder.AddComponentParameter(23, "Variant", _status == key ? Variant.Filled : Variant.Outlined);
            builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStatus(key)));
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(b => b.AddContent(26, label)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenComponent<MudTextField<string>>(27);
        builder.AddComponentParameter(28, "Placeholder", "Customer or Q-number");
        builder.AddComponentParameter(29, "Variant", Variant.Outlined);
        builder.AddComponentParameter(30, "Margin", Margin.Dense);
        builder.AddComponentParameter(31, "Adornment", Adornment.Start);
        builder.AddComponentParameter(32, "AdornmentIcon", Icons.Material.Rounded.Search);
        builder.AddComponentParameter(33, "Clearable", true);
        // A 400 ms debounce means typing only triggers a load once input pauses, not on every
        // keystroke.
        builder.AddComponentParameter(34, "DebounceInterval", 400d);
        builder.AddComponentParameter(35, "Class", "qp-search");
        builder.AddComponentParameter(36, "Value", _search);
        // Stores the new text before loading, because LoadAsync reads the search field rather than
        // taking it as an argument. Clearing the box sends an empty value, which reloads without a
        // search.
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string value) =>
        {
            _search = value;
            await LoadAsync();
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.AddMarkupContent(38, PageStyle);

        // Loading wins over error, and error wins over the table. While a reload is running, the
        // old rows and any old error are hidden.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(39);
            builder.CloseComponent();
        }
        else if (_error is not null)
        {
            builder.OpenComponent<EmptyState>(40);
            builder.AddComponentParameter(41, "IsError", true);
            builder.AddComponentParameter(42, "Compact", true);
            builder.AddComponentParameter(43, "Title", "Couldn't load the quotes");
            builder.AddComponentParameter(44, "Message", _error);
            builder.AddComponentParameter(45, "ActionText", "Try again");
            // Retry calls the same LoadAsync with the current status and search unchanged.
            builder.AddComponentParameter(46, "OnAction", EventCallback.Factory.Create(this, LoadAsync));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(47);
            builder.AddComponentParameter(48, "Class", "glass-card");
            builder.AddComponentParameter(49, "Elevation", 0);
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudTable<QuoteDto>>(51);
                paper.AddComponentParameter(52, "Items", _quotes);
                paper.AddComponentParameter(53, "Hover", true);
                paper.AddComponentParameter(54, "Dense", true);
                paper.AddComponentParameter(55, "Breakpoint", Breakpoint.Sm);
                paper.AddComponentParameter(56, "Class", "transparent-table");
                paper.AddComponentParameter(57, "Elevation", 0);
                // Clicking any row opens the dialog for that quote. The list reloads once the
                // dialog closes.
                paper.AddComponentParameter(58, "OnRowClick",
                    EventCallback.Factory.Create<TableRowClickEventArgs<QuoteDto>>(this, e => Open(e.Item)));
                paper.AddComponentParameter(59, "RowStyle", "cursor:pointer");

                paper.AddAttribute(60, "HeaderContent", (RenderFragment)(head =>
                {
                    head.OpenComponent<MudTh>(61);
                    head.AddAttribute(62, "ChildContent", (RenderFragment)(t => t.AddContent(63, "Quote")));
                    head.CloseComponent();

                    head.OpenComponent<MudTh>(64);
                    head.AddAttribute(65, "ChildContent", (RenderFragment)(t => t.AddContent(66, "Customer")));
                    head.CloseComponent();

                    head.OpenComponent<MudTh>(67);
                    head.AddAttribute(68, "ChildContent", (RenderFragment)(t => t.AddContent(69, "Holds until")));
                    head.CloseComponent();

                    head.OpenComponent<MudTh>(70);
                    head.AddAttribute(71, "ChildContent", (RenderFragment)(t => t.AddContent(72, "Status")));
                    head.CloseComponent();

                    head.OpenComponent<MudTh>(73);
                    head.AddComponentParameter(74, "Style", "text-align:right");
                    head.AddAttribute(75, "ChildContent", (RenderFragment)(t => t.AddContent(76, "Total")));
                    head.CloseComponent();
                }));

                // Runs once per quote, with context as the row's item. Each cell sets a DataLabel
                // so the small-screen stacked layout can label its values.
                paper.AddAttribute(77, "RowTemplate", (RenderFragment<QuoteDto>)(context => row =>
                {
                    row.OpenComponent<MudTd>(78);
                    row.AddComponentParameter(79, "DataLabel", "Quote");
                    row.AddAttribute(80, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenComponent<MudText>(81);
                        cell.AddComponentParameter(82, "Typo", Typo.body2);
                        cell.AddComponentParameter(83, "Style", "font-weight:600");
                        cell.AddComponentParameter(84, "Class", "ix-num");
                        cell.AddAttribute(85, "ChildContent", (RenderFragment)(t => t.AddContent(86, context.Number)));
                        cell.CloseComponent();

                        cell.OpenComponent<MudText>(87);
                        cell.AddComponentParameter(88, "Typo", Typo.caption);
                        cell.AddComponentParameter(89, "Class", "ix-muted");
                        cell.AddAttribute(90, "ChildContent", (RenderFragment)(t =>
                        {
                            // Creation time is converted to local time and shown as day and short
                            // month, for example "5 Mar", then the creator's name.
                            t.AddContent(91, context.CreatedAt.ToLocalTime().ToString("d MMM"));
                            t.AddContent(92, " · ");
                            t.AddContent(93, context.CreatedByName);
                        }));
                        cell.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(94);
                    row.AddComponentParameter(95, "DataLabel", "Customer");
                    row.AddAttribute(96, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenElement(97, "span");
                        cell.AddContent(98, context.CustomerName);
                        cell.CloseElement();

                        cell.OpenComponent<MudText>(99);
                        cell.AddComponentParameter(100, "Typo", Typo.caption);
                        cell.AddComponentParameter(101, "Class", "ix-muted d-block");
                        cell.AddAttribute(102, "ChildContent", (RenderFragment)(t =>
                        {
                            // Pluralises by count: 1 gives "1 item" and 3 gives "3 items". The
                            // phone is appended after a separator only when it is non-empty.
                            t.AddContent(103, context.Lines.Count);
                            t.AddContent(104, " item");
                            t.AddContent(105, context.Lines.Count == 1 ? "" : "s");
                            t.AddContent(106, string.IsNullOrEmpty(context.CustomerPhone) ? "" : " · " + context.CustomerPhone);
                        }));
                        cell.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(107);
                    row.AddComponentParameter(108, "DataLabel", "Holds until");
                    row.AddAttribute(109, "ChildContent", (RenderFragment)(cell =>
                        cell.AddContent(110, context.ValidUntil.ToString("ddd d MMM"))));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(111);
                    row.AddComponentParameter(112, "DataLabel", "Status");
                    row.AddAttribute(113, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenComponent<MudChip<string>>(114);
                        cell.AddComponentParameter(115, "Size", Size.Small);
                        cell.AddComponentParameter(116, "Variant", Variant.Text);
                        // Colour comes from StatusColor and text from QuoteStatus.Label, so the
                        // raw status string never appears in the cell.
                        cell.AddComponentParameter(117, "Color", StatusColor(context.Status));
                        cell.AddAttribute(118, "ChildContent", (RenderFragment)(t => t.AddContent(119, QuoteStatus.Label(context.Status))));
                        cell.CloseComponent();

                        // The sale reference line appears only for accepted quotes that carry a
                        // transaction number. An accepted quote without one shows just the chip.
                        if (context.Status == "Accepted" && context.AcceptedTransactionNumber is not null)
                        {
                            // Copied into a local so the nested fragment captures a plain string
                            // rather than reading it off context again.
                            var sale = context.AcceptedTransactionNumber;
                            cell.OpenComponent<MudText>(120);
                            cell.AddComponentParameter(121, "Typo", Typo.caption);
                            cell.AddComponentParameter(122, "Class", "ix-muted d-block");
                            cell.AddAttribute(123, "ChildContent", (RenderFragment)(t =>
                            {
                                t.AddContent(124, "sale ");
                                t.AddContent(125, sale);
                            }));
                            cell.CloseComponent();
                        }
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(126);
                    row.AddComponentParameter(127, "DataLabel", "Total");
                    row.AddComponentParameter(128, "Style", "text-align:right");
                    row.AddComponentParameter(129, "Class", "ix-num");
                    row.AddAttribute(130, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenElement(131, "b");
                        // Money.F formats the total. The cell is right-aligned to line up with its
                        // header.
                        cell.AddContent(132, Money.F(context.Total));
                        cell.CloseElement();
                    }));
                    row.CloseComponent();
                }));

                paper.AddAttribute(133, "NoRecordsContent", (RenderFragment)(empty =>
                {
                    empty.OpenComponent<EmptyState>(134);
                    empty.AddComponentParameter(135, "Compact", true);
                    empty.AddComponentParameter(136, "Icon", Icons.Material.Rounded.RequestQuote);
                    // Only the Open filter gets its own empty title. Every other filter, including
                    // All, shares the generic one.
                    empty.AddComponentParameter(137, "Title", _status == "Open" ? "No open quotes" : "No quotes here");
                    empty.AddComponentParameter(138, "Message", "Make a quote, send it on WhatsApp or as a PDF, and sell it at the till when the customer says yes.");
                    empty.AddComponentParameter(139, "ActionText", "New quote");
                    empty.AddComponentParameter(140, "ActionIcon", Icons.Material.Rounded.Add);
                    empty.AddComponentParameter(141, "OnAction", EventCallback.Factory.Create(this, () => Open(null)));
                    empty.CloseComponent();
                }));

                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Loads before checking the address, so the list is already filled behind the dialog.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        // The check is a plain substring test on the whole address, so "new=1" anywhere in it
        // opens a blank quote dialog.
        if (Nav.Uri.Contains("new=1")) await Open(null);
    }

    /// <summary>
    /// Changes the filter and reloads. The search text is left as it is, so both narrow the result
    /// together.
    /// </summary>
    private async Task SetStatus(string s)
    {
        _status = s;
        await LoadAsync();
    }

    /// <summary>
    /// Shared by every refresh path. It raises the loading flag and clears the old error before the
    /// call, then stores whatever list and error the service returns. The flag is lowered after
    /// both are assigned.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error   = null;

        // A missing shop id is sent as an empty string. The All filter's empty key becomes a null
        // status, and blank search text becomes null, otherwise trimmed.
        var (items, err) = await Quotes.ListAsync(Session.ShopId ?? "",
            _status.Length == 0 ? null : _status, string.IsNullOrWhiteSpace(_search) ? null : _search.Trim());
        _quotes = items;
        _error  = err;
        _loading = false;
    }

    /// <summary>
    /// Null means a new quote: the title becomes "New quote" and the dialog receives a null Quote.
    /// Clicking the backdrop does not close it, so only the dialog's own controls or the close
    /// button end it.
    /// </summary>
    private async Task Open(QuoteDto? q)
    {
        var dialog = await DialogSvc.ShowAsync<QuoteDialog>(q is null ? "New quote" : "Quote",
            new DialogParameters<QuoteDialog> { { x => x.Quote, q } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, CloseButton = true, BackdropClick = false });
        // Waits for the dialog to close whatever its result, then reloads so any change appears in
        // the list.
        await dialog.Result;
        await LoadAsync();
    }

    /// <summary>
    /// Cancelled and any unrecognised status fall through to the default colour.
    /// </summary>
    private static Color StatusColor(string s) => s switch
    {
        "Open"     => Color.Primary,
        "Accepted" => Color.Success,
        "Expired"  => Color.Warning,
        _          => Color.Default,
    };
}
