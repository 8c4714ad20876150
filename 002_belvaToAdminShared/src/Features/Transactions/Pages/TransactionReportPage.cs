/*
 * Builds a sales report page as a hand-written Blazor render tree. The operator picks a date range
 * with two date pickers or a quick-range chip, and Run report loads the shop's transactions for
 * that range. LoadReport pages through the transaction service and keeps only transactions inside
 * the range whose status is completed or refunded. From those it derives a net revenue total and
 * one DailySummary per local calendar day. BuildRenderTree reads the shared fields _loading,
 * _transactions, _daily and _revenue to choose between a skeleton, an empty state, or the metric
 * strip and daily table. Editing the dates only changes _from and _to; the numbers change only
 * when LoadReport runs, first from OnInitializedAsync and then from the button.
 */
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Transactions.Pages;

/// <summary>
/// Sales report - completed sales (and revenue) summed by day over the selected date range.
/// </summary>
[Route("/admin/transactions/report")]
public class TransactionReportPage : ComponentBase
{
    /// <summary>
    /// SVG path markup handed to the Icon and StartIcon parameters of the MudBlazor components
    /// below.
    /// </summary>
    private const string ReportIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM8 17c-.55 0-1-.45-1-1v-5c0-.55.45-1 1-1s1 .45 1 1v5c0 .55-.45 1-1 1zm4 0c-.55 0-1-.45-1-1V8c0-.55.45-1 1-1s1 .45 1 1v8c0 .55-.45 1-1 1zm4 0c-.55 0-1-.45-1-1v-2c0-.55.45-1 1-1s1 .45 1 1v2c0 .55-.45 1-1 1z\"/>";
    private const string ReceiptIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 2.21c-.13 0-.26.05-.35.15l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.8-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.09-.09-.22-.14-.35-.14V21.8c.13 0 .26-.05.35-.15l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.1.1.23.15.35.15V2.21zM17 17H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string DownloadIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.59 9H15V4c0-.55-.45-1-1-1h-4c-.55 0-1 .45-1 1v5H7.41c-.89 0-1.34 1.08-.71 1.71l4.59 4.59c.39.39 1.02.39 1.41 0l4.59-4.59c.63-.63.19-1.71-.7-1.71zM5 19c0 .55.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1H6c-.55 0-1 .45-1 1z\"/>";
    private const string PlayIcon = "<path d=\"M8 6.82v10.36c0 .79.87 1.27 1.54.84l8.14-5.18c.62-.39.62-1.29 0-1.69L9.54 5.98C8.87 5.55 8 6.03 8 6.82z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 16.17L5.53 12.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.18 4.18c.39.39 1.02.39 1.41 0L20.29 7.71c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L9 16.17z\"/>";

    /// <summary>
    /// Snackbar shows error notices, Session supplies the shop id for the query, and TxService
    /// fetches the transactions.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private ITransactionService TxService { get; set; } = null!;

    /// <summary>
    /// Filtered transactions from the last successful load; the metrics and the empty-state check
    /// both read this list.
    /// </summary>
    private List<TransactionDto> _transactions = new();
    private List<DailySummary> _daily = new();
    /// <summary>
    /// Sum of Kept over _transactions, so it is revenue net of refunds and is never lowered by an
    /// over-refunded sale.
    /// </summary>
    private decimal _revenue;
    /// <summary>
    /// Starts true so the first render shows the skeleton while OnInitializedAsync is still
    /// loading.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// These defaults equal the "Last 30 days" entry in _ranges, so that chip shows as active on
    /// first render.
    /// </summary>
    private DateTime? _from = DateTime.Today.AddDays(-30);
    private DateTime? _to = DateTime.Today;

    /// <summary>
    /// Keys become the quick-range chip labels. Both ends are inclusive in LoadReport, so "Last 7
    /// days" (today minus 7 through today) covers eight calendar days. "Last 3 months" is a fixed
    /// 90 days.
    /// </summary>
    private readonly Dictionary<string, (DateTime from, DateTime to)> _ranges = new()
    {
        { "Today", (DateTime.Today, DateTime.Today) },
        { "Yesterday", (DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)) },
        { "Last 7 days", (DateTime.Today.AddDays(-7), DateTime.Today) },
        { "Last 30 days", (DateTime.Today.AddDays(-30), DateTime.Today) },
        { "Last 3 months", (DateTime.Today.AddDays(-90), DateTime.Today) },
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are constant literals so Blazor's diff can match frames between
        // renders; the helper methods get their own numbering through regions.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Sales Report — Store Admin")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Sales report");
        builder.AddComponentParameter(5, "Icon", ReportIcon);
        builder.AddComponentParameter(6, "Subtitle", "Completed sales and revenue by day for the dates you choose");
        builder.AddAttribute(7, "Actions", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(8);
        builder.AddComponentParameter(9, "Class", "glass-card pa-4 mb-4");
        builder.AddComponentParameter(10, "Elevation", 0);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderFilters);
        builder.CloseComponent();

        // Exactly one of three states renders under the always-visible filters: loading, no
        // matching sales, or the report itself.
        if (_loading)
        {
            builder.OpenComponent<MudSkeleton>(12);
            builder.AddComponentParameter(13, "Height", "160px");
            builder.AddComponentParameter(14, "Class", "glass-card mb-4");
            builder.CloseComponent();
        }
        else if (_transactions.Count == 0)
        {
            builder.OpenComponent<EmptyState>(15);
            builder.AddComponentParameter(16, "Icon", ReportIcon);
            builder.AddComponentParameter(17, "Title", "No completed sales in this date range");
            builder.AddComponentParameter(18, "Message", "Pick other dates or a quick range, then run the report again.");
            builder.CloseComponent();
        }
        else
        {
            // OpenRegion gives RenderMetrics a fresh sequence space, so its own numbers starting
            // at 0 cannot clash with the ones used here.
            builder.OpenRegion(19);
            RenderMetrics(builder);
            builder.CloseRegion();

            builder.OpenRegion(20);
            RenderDailyTable(builder);
            builder.CloseRegion();
        }

        // Layout rules for the range-chips container emitted in RenderFilters.
        builder.AddMarkupContent(21, "<style>\n    .range-chips { display:flex; gap:6px; margin-top:12px; flex-wrap:wrap; align-items:center; }\n</style>");
    }

    private void RenderHeaderActions(RenderTreeBuilder builder)
    {
        // Outlined link button that navigates to the transaction list through Href, with no click
        // handler.
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "StartIcon", ReceiptIcon);
        builder.AddComponentParameter(3, "Href", "/admin/transactions");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(5, "Transactions")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(6);
        builder.AddComponentParameter(7, "Variant", Variant.Outlined);
        builder.AddComponentParameter(8, "StartIcon", DownloadIcon);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            Snackbar.Add("CSV export coming soon", Severity.Info);
        }));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content => content.AddContent(11, "Export")));
        builder.CloseComponent();
    }

    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddComponentParameter(2, "Class", "align-center");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(4);
            grid.AddComponentParameter(5, "xs", 12);
            grid.AddComponentParameter(6, "sm", 6);
            grid.AddComponentParameter(7, "md", 4);
            // Each picker gets the current field value and a setter lambda that writes the chosen
            // date back into _from or _to.
            grid.AddAttribute(8, "ChildContent", (RenderFragment)(item => RenderDatePicker(item, "From", _from, value => _from = value)));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(9);
            grid.AddComponentParameter(10, "xs", 12);
            grid.AddComponentParameter(11, "sm", 6);
            grid.AddComponentParameter(12, "md", 4);
            grid.AddAttribute(13, "ChildContent", (RenderFragment)(item => RenderDatePicker(item, "To", _to, value => _to = value)));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(14);
            grid.AddComponentParameter(15, "xs", 12);
            grid.AddComponentParameter(16, "md", 4);
            grid.AddAttribute(17, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudButton>(18);
                item.AddComponentParameter(19, "Variant", Variant.Filled);
                item.AddComponentParameter(20, "Color", Color.Primary);
                item.AddComponentParameter(21, "FullWidth", true);
                // While loading, the icon is dropped in favour of a spinner in the content, and
                // Disabled stops another LoadReport from starting through this button.
                item.AddComponentParameter(22, "StartIcon", _loading ? null : PlayIcon);
                item.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReport));
                item.AddComponentParameter(24, "Disabled", _loading);
                item.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
                {
                    if (_loading)
                    {
                        content.OpenComponent<MudProgressCircular>(26);
                        content.AddComponentParameter(27, "Size", Size.Small);
                        content.AddComponentParameter(28, "Indeterminate", true);
                        content.AddComponentParameter(29, "Class", "mr-2");
                        content.CloseComponent();
                    }
                    content.AddContent(30, "Run report");
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "range-chips");
        builder.AddAttribute(33, "role", "group");
        builder.AddAttribute(34, "aria-label", "Quick date ranges");
        builder.AddMarkupContent(35, "<span class=\"ix-overline mr-1\">Quick range</span>");
        // One chip per quick range, marked active when the picked dates fall on the same calendar
        // days as that entry.
        foreach (var label in _ranges.Keys)
        {
            var active = IsActiveRange(label);
            builder.OpenComponent<MudChip<string>>(36);
            builder.AddComponentParameter(37, "Size", Size.Medium);
            // The active chip is shown in the primary colour with a check icon, and aria-pressed
            // tells assistive technology which chip is selected.
            builder.AddComponentParameter(38, "Variant", active ? Variant.Text : Variant.Outlined);
            builder.AddComponentParameter(39, "Color", active ? Color.Primary : Color.Default);
            builder.AddComponentParameter(40, "Icon", active ? CheckIcon : null);
            builder.AddAttribute(41, "aria-pressed", active ? "true" : "false");
            // A chip click only sets _from and _to; the component re-renders so the pickers and
            // chips update, but the report data stays until Run report is pressed.
            builder.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRange(label)));
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(content => content.AddContent(44, label)));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void RenderDatePicker(RenderTreeBuilder builder, string label, DateTime? value, Action<DateTime?> setValue)
    {
        builder.OpenComponent<MudDatePicker>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Date", value);
        // Creating the callback with this component as receiver makes Blazor re-render the page
        // after the setter runs.
        builder.AddComponentParameter(5, "DateChanged", EventCallback.Factory.Create(this, setValue));
        builder.CloseComponent();
    }

    private void RenderMetrics(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ix-metrics");
        // Revenue is the net _revenue. The transaction count includes fully refunded sales, which
        // add zero to revenue.
        RenderMetric(builder, 2, "Revenue", Money.F(_revenue, 2));
        RenderMetric(builder, 3, "Transactions", _transactions.Count);
        // Average divides net revenue by all counted transactions. For example, 90 over 3 gives
        // 30. The zero guard avoids dividing by zero.
        RenderMetric(builder, 4, "Average sale", Money.F(_transactions.Count > 0 ? _revenue / _transactions.Count : 0m, 2));
        // Counts item quantities across every kept transaction, refunded ones included.
        RenderMetric(builder, 5, "Items sold", _transactions.Sum(t => t.Items.Sum(i => i.Quantity)));
        builder.CloseElement();
    }

    private static void RenderMetric(RenderTreeBuilder builder, int sequence, string label, object? value)
    {
        // The caller's sequence opens a region so the fixed inner numbers 0 to 7 can be reused for
        // each metric.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ix-metric");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ix-metric-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ix-metric-value");
        builder.AddContent(7, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderDailyTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "glass-card");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudTable<DailySummary>>(4);
            // _daily is already sorted newest day first in LoadReport; the table pages over it
            // with MudTablePager.
            paper.AddComponentParameter(5, "Items", (IEnumerable<DailySummary>)_daily);
            paper.AddComponentParameter(6, "Hover", true);
            paper.AddComponentParameter(7, "Dense", true);
            paper.AddComponentParameter(8, "Breakpoint", Breakpoint.Sm);
            paper.AddComponentParameter(9, "FixedHeader", true);
            // With FixedHeader, this height keeps the header visible and scrolls the rows inside
            // the table.
            paper.AddComponentParameter(10, "Height", "calc(100vh - 500px)");
            paper.AddComponentParameter(11, "Class", "transparent-table");
            paper.AddComponentParameter(12, "Elevation", 0);
            paper.AddAttribute(13, "HeaderContent", (RenderFragment)(header =>
            {
                RenderHeaderCell(header, 14, "Date", false);
                RenderHeaderCell(header, 15, "Transactions", true);
                RenderHeaderCell(header, 16, "Revenue", true);
                RenderHeaderCell(header, 17, "Average sale", true);
                RenderHeaderCell(header, 18, "Items", true);
            }));
            // For each DailySummary, MudTable calls this template, which writes the five cells
            // through RenderDailyRow.
            paper.AddAttribute(19, "RowTemplate", (RenderFragment<DailySummary>)(day => row => RenderDailyRow(row, day)));
            paper.AddAttribute(20, "PagerContent", (RenderFragment)(pager =>
            {
                pager.OpenComponent<MudTablePager>(21);
                pager.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void RenderHeaderCell(RenderTreeBuilder builder, int sequence, string text, bool alignRight)
    {
        // Each header cell gets its own region so the shared inner sequence numbers stay valid
        // across the five calls.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        if (alignRight)
        {
            // Numeric columns are right-aligned to match the right-aligned cells in
            // RenderDailyRow.
            builder.AddComponentParameter(1, "Style", "text-align:right");
        }
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(3, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderDailyRow(RenderTreeBuilder builder, DailySummary day)
    {
        builder.OpenComponent<MudTd>(0);
        // MudTable shows DataLabel as the cell caption when rows stack below the Sm breakpoint.
        builder.AddComponentParameter(1, "DataLabel", "Date");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(3, "span");
            cell.AddAttribute(4, "style", "white-space:nowrap");
            // Formats the date as short weekday, two-digit day, short month name and four-digit
            // year, using the current culture.
            cell.AddContent(5, day.Date.ToString("ddd dd MMM yyyy"));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(6);
        builder.AddComponentParameter(7, "DataLabel", "Transactions");
        builder.AddComponentParameter(8, "Style", "text-align:right");
        builder.AddComponentParameter(9, "Class", "ix-num");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(cell => cell.AddContent(11, day.TxCount)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(12);
        builder.AddComponentParameter(13, "DataLabel", "Revenue");
        builder.AddComponentParameter(14, "Style", "text-align:right");
        builder.AddComponentParameter(15, "Class", "ix-card-amount");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(17, "span");
            cell.AddAttribute(18, "class", "ix-num");
            cell.AddAttribute(19, "style", "font-weight:600;white-space:nowrap");
            cell.AddContent(20, Money.F(day.Revenue, 2));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(21);
        builder.AddComponentParameter(22, "DataLabel", "Average");
        builder.AddComponentParameter(23, "Style", "text-align:right");
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(25, "span");
            cell.AddAttribute(26, "class", "ix-num");
            cell.AddAttribute(27, "style", "white-space:nowrap");
            // Per-day average. For example, a day with revenue 120 and 4 transactions shows 30.
            cell.AddContent(28, Money.F(day.TxCount > 0 ? day.Revenue / day.TxCount : 0m, 2));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(29);
        builder.AddComponentParameter(30, "DataLabel", "Items");
        builder.AddComponentParameter(31, "Style", "text-align:right");
        builder.AddComponentParameter(32, "Class", "ix-num");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(cell => cell.AddContent(34, day.Items)));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Loads the default 30-day range before the first full render finishes; _loading is
        // already true, so the skeleton shows meanwhile.
        await LoadReport();
    }

    private void SetRange(string key)
    {
        // key must be one of the _ranges keys, or the indexer throws; the chips pass only those
        // keys.
        var (f, t) = _ranges[key];
        _from = f;
        _to = t;
    }

    /// <summary>True when the selected calendar range matches this quick-range key.</summary>
    private bool IsActiveRange(string key)
    {
        // A cleared picker gives null here, so no chip matches and none shows as active.
        var fromKey = _from?.Date;
        var toKey = _to?.Date;
        var (f, t) = _ranges[key];
        return fromKey == f.Date && toKey == t.Date;
    }

    private async Task LoadReport()
    {
        // StateHasChanged before the first await makes the skeleton and the disabled button appear
        // while the fetch runs.
        _loading = true;
        StateHasChanged();

        // The start bound is local midnight of the From day, converted to UTC. For example, at
        // UTC+2, midnight local becomes 22:00 UTC on the previous day.
        var fromUtc = (_from ?? DateTime.Today.AddDays(-30)).Date.ToUniversalTime();
        // Adding a day and removing one tick gives the last instant of the To day in local time,
        // so the To day is included in full before conversion to UTC.
        var toUtc = (_to ?? DateTime.Today).AddDays(1).AddTicks(-1).ToUniversalTime();

        // Pages of up to 1000 transactions are requested until a short page comes back, so every
        // matching sale in the range is summed. An empty string is passed when the session has no
        // shop id.
        var fetched = new List<TransactionDto>();
        try
        {
            var page = 1;
            while (true)
            {
                // For example, 2350 matching sales take three calls (1000, 1000, 350). Exactly
                // 2000 takes a third call that returns an empty page and ends the loop.
                var resp = await TxService.GetByShopAsync(Session.ShopId ?? "", fromUtc, toUtc, page, 1000);
                var batch = resp.Items.ToList();
                fetched.AddRange(batch);
                if (batch.Count < 1000) break;
                page++;
            }
        }
        catch (Exception)
        {
            // Returning here leaves _transactions, _daily and _revenue as they were, so the
            // previous report stays on screen.
            Snackbar.Add("Could not load the report", Severity.Error);
            _loading = false;
            return;
        }

        // Completed sales, including partly or fully refunded ones.
        _transactions = fetched
            .Where(t =>
            {
                // TransactionDate is treated as UTC whatever its Kind, so the comparison with the
                // UTC bounds does not shift it by the local offset.
                var d = DateTime.SpecifyKind(t.TransactionDate, DateTimeKind.Utc);
                return d >= fromUtc && d <= toUtc
                    && (t.Status == "Completed" || t.Status == "PartialRefund" || t.Status == "Refunded");
            })
            .ToList();

        // Revenue shown to the operator is net of refunds (what is still counted).
        _revenue = _transactions.Sum(Kept);
        // Days are grouped by the local calendar date of TransactionDate (stored as UTC), so
        // each sale lands on the same day as the local range bounds. Newest day first; days with
        // no sales get no row.
        _daily = _transactions
            .GroupBy(t => DateTime.SpecifyKind(t.TransactionDate, DateTimeKind.Utc).ToLocalTime().Date)
            .Select(g => new DailySummary(
                g.Key,
                g.Count(),
                g.Sum(Kept),
                g.Sum(t => t.Items.Sum(i => i.Quantity))))
            .OrderByDescending(d => d.Date)
            .ToList();

        // Set after all lists are rebuilt; the event callback that called this re-renders
        // afterwards. If the service call throws, the catch above shows a notice and clears the
        // loading state instead.
        _loading = false;
    }

    /// <summary>
    /// One table row: a local calendar day, its transaction count, its net revenue from Kept, and
    /// its total item quantity.
    /// </summary>
    private record DailySummary(DateTime Date, int TxCount, decimal Revenue, int Items);

    /// <summary>
    /// Net amount kept from a sale, floored at zero. For example, a total of 50 with 20 refunded
    /// gives 30, and 60 refunded gives 0.
    /// </summary>
    private static decimal Kept(TransactionDto t) => Math.Max(0, t.TotalAmount - t.RefundedAmount);
}
