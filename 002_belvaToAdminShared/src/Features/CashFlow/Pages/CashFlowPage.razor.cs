/*
 * Blazor page at /cashflow that shows a cash flow forecast for the current shop and lets the user
 * edit the fixed monthly costs it is built from. LoadAsync fetches the projection and the saved
 * costs through ICashFlowApi. GenerateProjection asks the server for a new projection from the
 * entered starting cash and reloads it. SaveCosts posts the cost fields and then calls
 * GenerateProjection. Every assignment to _projection is followed by BuildChart, which turns its
 * days into grid rows, axis labels and one chart series. BuildRenderTree draws the page by hand
 * from those fields, and the loading, error and projection state decides which panel appears.
 */
using System.Linq.Expressions;
using System.Text.Json;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.CashFlow.Pages;

[Route("/cashflow")]
public class CashFlowPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Supplies the shop id used by every API call on this page.
    /// </summary>
    [Inject] private UserSession State { get; set; } = default!;
    [Inject] private ICashFlowApi CashFlowApi { get; set; } = default!;

    /// <summary>
    /// Falls back to an empty string when no shop is selected, and that empty id is still sent to
    /// the API.
    /// </summary>
    private string _shopId => State.CurrentShopId ?? "";

    /// <summary>
    /// While true, the refresh button is disabled, the progress bar shows, and the error and
    /// empty-state panels are hidden.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Holds the UserMessages text of the last exception from loading or generating. It is cleared
    /// at the start of each of those calls.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Stays null until a response carries Data. BuildChart returns early while it is null.
    /// </summary>
    private belvaTo.Shared.Models.DTOs.CashFlowDetailDto? _projection;

    // Editable fixed monthly costs.
    private decimal _rent;
    private decimal _salaries;
    private decimal _utilities;
    private decimal _insurance;
    private decimal _subscriptions;
    private decimal _other;            // single "other" value + JSON rows preserved for extra categories
    /// <summary>
    /// LoadAsync puts 2000 back whenever the server reports zero, a negative value or no value.
    /// </summary>
    private decimal _threshold = 2000m; // minimum cash to keep (warning level)
    /// <summary>
    /// Filled from OpeningBalance only while it is still null (??=), so a value the user typed
    /// survives later reloads. It is sent as 0 when left empty.
    /// </summary>
    private decimal? _startingCash;     // cash today → projection opening balance
    /// <summary>
    /// Needs more than one row. A single row is loaded into _other as an ordinary editable amount.
    /// </summary>
    private bool _otherIsList;          // true when multiple named costs exist — shown as one read-only total
    /// <summary>
    /// The raw rows are kept so that SaveCosts can send them back unchanged while _otherIsList is
    /// true.
    /// </summary>
    private List<object> _otherItems = new();

    /// <summary>
    /// SVG path markup strings, passed as the Icon or StartIcon parameter of the components below.
    /// </summary>
    private const string IconBank = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 11.5v4c0 .83.67 1.5 1.5 1.5S7 16.33 7 15.5v-4c0-.83-.67-1.5-1.5-1.5S4 10.67 4 11.5zm6 0v4c0 .83.67 1.5 1.5 1.5s1.5-.67 1.5-1.5v-4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5zM3.5 22h16c.83 0 1.5-.67 1.5-1.5s-.67-1.5-1.5-1.5h-16c-.83 0-1.5.67-1.5 1.5S2.67 22 3.5 22zM16 11.5v4c0 .83.67 1.5 1.5 1.5s1.5-.67 1.5-1.5v-4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5zM10.57 1.49l-7.9 4.16c-.41.21-.67.64-.67 1.1C2 7.44 2.56 8 3.25 8h16.51C20.44 8 21 7.44 21 6.75c0-.46-.26-.89-.67-1.1l-7.9-4.16c-.58-.31-1.28-.31-1.86 0z\"/>";
    private const string IconRefresh = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.65 6.35c-1.63-1.63-3.94-2.57-6.48-2.31-3.67.37-6.69 3.350-7.1 7.02C3.52 15.91 7.27 20 12 20c3.19 0 5.930-1.87 7.21-4.56.32-.67-.16-1.44-.9-1.44-.37 0-.72.2-.88.53-1.13 2.43-3.84 3.97-6.8 3.31-2.22-.49-4.01-2.3-4.48-4.52C5.31 9.44 8.26 6 12 6c1.66 0 3.14.69 4.22 1.78l-1.51 1.51c-.63.63-.19 1.71.7 1.71H19c.55 0 1-.45 1-1V6.41c0-.89-1.08-1.34-1.71-.71l-.64.65z\"/>";
    private const string IconWarning = "<path d=\"M4.47 21h15.06c1.54 0 2.5-1.67 1.73-3L13.73 4.99c-.77-1.33-2.69-1.33-3.46 0L2.74 18c-.77 1.33.19 3 1.73 3zM12 14c-.55 0-1-.45-1-1v-2c0-.55.45-1 1-1s1 .45 1 1v2c0 .55-.45 1-1 1zm1 4h-2v-2h2v2z\"/>";
    private const string IconChart = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4.2 17.78l5.3-5.3 3.25 3.25c.41.41 1.07.39 1.45-.04l7.17-8.07c.35-.39.33-.99-.04-1.37-.4-.4-1.07-.39-1.45.04l-6.39 7.18-3.29-3.29c-.39-.39-1.02-.39-1.41 0l-6.09 6.1c-.39.39-.39 1.02 0 1.41l.09.09c.39.39 1.03.39 1.41 0z\"/>";
    private const string IconPlay = "<path d=\"M8 6.82v10.36c0 .79.87 1.27 1.54.84l8.14-5.18c.62-.39.62-1.29 0-1.69L9.54 5.98C8.87 5.55 8 6.03 8 6.82z\"/>";
    private const string IconSave = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.59 3.59c-.38-.38-.89-.59-1.42-.59H5c-1.11 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V7.83c0-.53-.21-1.04-.59-1.41l-2.82-2.83zM12 19c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm1-10H7c-1.1 0-2-.9-2-2s.9-2 2-2h6c1.1 0 2 .9 2 2s-.9 2-2 2z\"/>";

    /// <summary>
    /// The page loads once, on first initialization. Later reloads come only from the buttons.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Loads in two steps, the projection first and then the costs, so _startingCash can be seeded
    /// from OpeningBalance before the form is filled.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true; _error = null;
        try
        {
            var resp = await CashFlowApi.GetAsync(_shopId);
            _projection = resp?.Data;
            _startingCash ??= _projection?.OpeningBalance;

            // The costs Data is read only when it is a JsonElement. Any other shape leaves the
            // cost fields as they were.
            var costs = (await CashFlowApi.GetCostsAsync(_shopId))?.Data;
            if (costs is JsonElement je)
            {
                // Each field is read with Dtj, so a missing or non-numeric property becomes 0
                // instead of throwing.
                _rent = Dtj("rentMonthly", je);
                _salaries = Dtj("salariesMonthly", je);
                _utilities = Dtj("utilitiesMonthly", je);
                _insurance = Dtj("insuranceMonthly", je);
                _subscriptions = Dtj("subscriptionMonthly", je);
                var th = Dtj("minimumCashThreshold", je);
                // Example: a stored threshold of 0 becomes 2000, while 500 stays 500.
                _threshold = th > 0 ? th : 2000m;
                // Cleared before re-reading so that repeated loads neither duplicate rows nor add
                // the same amounts twice.
                _otherItems.Clear();
                _other = 0;
                if (je.TryGetProperty("other", out var otherProp) && otherProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var row in otherProp.EnumerateArray())
                    {
                        // Each row becomes its own deserialized copy from its raw text,
                        // independent of the response's JsonElement.
                        _otherItems.Add(JsonSerializer.Deserialize<object>(row.GetRawText())!);
                        // A row without a numeric monthlyAmount is still kept in the list but adds
                        // nothing. Example: rows of 150 and 50 give _other = 200 and, with two
                        // rows, _otherIsList = true.
                        if (row.TryGetProperty("monthlyAmount", out var m) && m.ValueKind == JsonValueKind.Number)
                            _other += m.GetDecimal();
                    }
                }
                // With exactly one row this is false, so on save that row is replaced by a single
                // row labelled "Other" carrying the edited amount.
                _otherIsList = _otherItems.Count > 1;
            }

            // Runs inside the try, so a failure while building the chart also ends up in _error.
            BuildChart();
        }
        catch (Exception e) { _error = UserMessages.ToUserMessage(e); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Returns the named numeric property as a decimal. A missing property, null or string yields
    /// 0m.
    /// </summary>
    private static decimal Dtj(string name, JsonElement je)
        => je.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;

    // "Generate forecast" — asks for a fresh 30-day projection from today's cash, then reloads it.
    private async Task GenerateProjection()
    {
        // Shares _loading with LoadAsync, so the refresh button stays disabled while a generation
        // is in flight.
        _loading = true; _error = null;
        try
        {
            // An empty "cash today" field is sent as 0.
            await CashFlowApi.GenerateAsync(_shopId, new GenerateCashFlowRequest(_startingCash ?? 0m));
            // Only the projection is re-fetched. The cost fields and _startingCash keep their
            // current values.
            var resp = await CashFlowApi.GetAsync(_shopId);
            _projection = resp?.Data;
            BuildChart();
        }
        catch (Exception e) { _error = UserMessages.ToUserMessage(e); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Does not set _loading. Failures here go to a snackbar rather than _error.
    /// </summary>
    private async Task SaveCosts()
    {
        try
        {
            // Picks the "other" payload: the preserved rows when there are several, otherwise one
            // "Other" row when _other is positive, otherwise an empty list. Example: _other = 80
            // with _otherIsList false sends [{label "Other", monthlyAmount 80}].
            var other = _otherIsList ? _otherItems
                : _other > 0 ? new List<object> { new { label = "Other", monthlyAmount = _other } } : new List<object>();
            var resp = await CashFlowApi.UpdateCostsAsync(_shopId,
                new UpdateFixedCostsRequest(_rent, _salaries, _utilities, _insurance, _subscriptions, other, _threshold));
            // Anything but an explicit Success of true, including a null response, shows the
            // server message or a fallback and stops without regenerating.
            if (resp?.Success != true) { Snackbar.Add(resp?.Message ?? "The costs were not saved", Severity.Error); return; }
            Snackbar.Add("Costs saved — updating the forecast", Severity.Success);
            // Regenerates so the forecast reflects the new costs. Errors from this step land in
            // _error, because GenerateProjection catches them itself.
            await GenerateProjection();
        }
        catch (Exception e) { Snackbar.Add(UserMessages.ToUserMessage(e), Severity.Error); }
    }

    // ── Chart: closing balance per forecast day ────────────────────────────────
    private List<DayRow> _dayRows = new();
    /// <summary>
    /// Rebuilt by BuildChart. The chart component reads these fields on every render.
    /// </summary>
    private List<MudBlazor.ChartSeries<double>> _chartSeries = new();
    private string[] _chartLabels = Array.Empty<string>();
    /// <summary>
    /// Left at its defaults in this component.
    /// </summary>
    private ChartOptions _chartOptions = new();

    /// <summary>
    /// DayOffset is the 1-based position in Days, not a difference computed from the dates.
    /// </summary>
    private record DayRow(DateTime Date, int DayOffset, decimal Revenue, decimal Costs, decimal Balance);

    /// <summary>
    /// Turns _projection.Days into grid rows, axis labels and the balance series, keeping all three
    /// aligned by index.
    /// </summary>
    private void BuildChart()
    {
        if (_projection is null) return;
        _dayRows = _projection.Days.Select((d, i) =>
            new DayRow(d.Date, i + 1, d.ProjectedRevenue, d.ProjectedCosts, d.ClosingBalance)).ToList();
        var n = _projection.Days.Count;
        // Example: 30 days gives every = 5, so indexes 0, 5, 10, 15, 20, 25 and the last one, 29,
        // get labels and the rest get "". With 12 days every = 3, and with 10 or fewer every day
        // is labelled.
        var every = n > 20 ? 5 : n > 10 ? 3 : 1;   // label every Nth day so the axis stays readable
        _chartLabels = _projection.Days
            .Select((d, i) => (i % every == 0 || i == n - 1) ? d.Date.ToString("d MMM") : "")
            .ToArray();
        // One series only. Each decimal balance is cast to double because the chart is
        // MudChart<double>.
        _chartSeries = new()
        {
            new() { Name = "Balance", Data = _projection.Days.Select(d => (double)d.ClosingBalance).ToArray() },
        };
    }

    // ── Layout ─────────────────────────────────────────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title. The sequence numbers are constant literals so Blazor can
        // match frames between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Cash flow forecast — belvaTo")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "30-day cash flow forecast");
        builder.AddComponentParameter(5, "Subtitle", "Your cash for the next 30 days: today's cash, plus the sales you usually make on each weekday and money customers owe you, minus your fixed monthly costs.");
        builder.AddComponentParameter(6, "Icon", IconBank);
        // The header's Actions slot holds the refresh button, which runs GenerateProjection.
        builder.AddAttribute(7, "Actions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(8);
            b.AddComponentParameter(9, "Variant", Variant.Filled);
            b.AddComponentParameter(10, "Color", Color.Primary);
            b.AddComponentParameter(11, "StartIcon", IconRefresh);
            // Blocks a second generation request while one is already running.
            b.AddComponentParameter(12, "Disabled", _loading);
            b.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateProjection));
            b.AddAttribute(14, "ChildContent", (RenderFragment)(c => c.AddContent(15, "Refresh forecast")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // The alert depends only on the projection's HasCashAlert, so it shows no matter which
        // panel appears below it.
        if (_projection is { HasCashAlert: true })
        {
            builder.OpenComponent<MudAlert>(16);
            builder.AddComponentParameter(17, "Severity", Severity.Error);
            builder.AddComponentParameter(18, "Class", "mb-3");
            builder.AddComponentParameter(19, "Icon", IconWarning);
            // The fragment runs during this same render, after the pattern check above, so
            // _projection is not null here.
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(b => b.AddContent(21, _projection!.AlertMessage)));
            builder.CloseComponent();
        }

        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(22);
            builder.AddComponentParameter(23, "Indeterminate", true);
            builder.AddComponentParameter(24, "Color", Color.Primary);
            builder.AddComponentParameter(25, "Class", "mb-3");
            builder.CloseComponent();
        }

        // Order of precedence: an error panel first, then the forecast when there are days, then
        // the empty state, and nothing while loading with no data.
        if (_error != null && !_loading)
        {
            builder.OpenComponent<MudPaper>(26);
            builder.AddComponentParameter(27, "Class", "glass-card mb-4");
            builder.AddComponentParameter(28, "Elevation", 0);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<EmptyState>(30);
                b.AddComponentParameter(31, "IsError", true);
                b.AddComponentParameter(32, "Title", "Couldn't load the forecast");
                b.AddComponentParameter(33, "Message", _error);
                b.AddComponentParameter(34, "ActionText", "Try again");
                // Retrying calls LoadAsync, which reloads both the projection and the costs.
                b.AddComponentParameter(35, "OnAction", EventCallback.Factory.Create(this, LoadAsync));
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_projection is { Days.Count: > 0 })
        {
            var p = _projection;

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "ix-metrics");

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "ix-metric");
            builder.AddMarkupContent(40, "<div class=\"ix-metric-label\">Opening balance</div>");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "ix-metric-value");
            // Money.F0 formats the amount for every figure in this section.
            builder.AddContent(43, Money.F0(p.OpeningBalance));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "ix-metric");
            builder.AddMarkupContent(46, "<div class=\"ix-metric-label\">Day 30 balance</div>");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "ix-metric-value");
            // A zero closing balance counts as success colour. Only a negative one turns red.
            builder.AddAttribute(49, "style", "color:" + (p.ProjectedClosingBalance >= 0 ? "var(--mud-palette-success)" : "var(--mud-palette-error)"));
            builder.AddContent(50, Money.F0(p.ProjectedClosingBalance));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "ix-metric");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "ix-metric-label");
            builder.AddContent(55, "Lowest point · day ");
            // The day offset of the lowest balance comes from the server's projection, not from
            // _dayRows.
            builder.AddContent(56, p.MinBalanceDayOffset);
            builder.CloseElement();
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "ix-metric-value");
            // Red only below zero. The warning threshold does not affect this colour.
            builder.AddAttribute(59, "style", "color:" + (p.MinProjectedBalance < 0 ? "var(--mud-palette-error)" : "var(--mud-palette-text-primary)"));
            builder.AddContent(60, Money.F0(p.MinProjectedBalance));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "ix-metric");
            builder.AddMarkupContent(63, "<div class=\"ix-metric-label\">Days projected</div>");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "ix-metric-value");
            // Shows the real count of days, which can differ from the "Day 30" label above.
            builder.AddContent(66, p.Days.Count);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenComponent<MudPaper>(67);
            builder.AddComponentParameter(68, "Class", "glass-card pa-4 mb-4");
            builder.AddComponentParameter(69, "Elevation", 0);
            builder.AddAttribute(70, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudText>(71);
                b.AddComponentParameter(72, "Typo", Typo.subtitle1);
                b.AddComponentParameter(73, "Style", "font-weight:700");
                b.AddComponentParameter(74, "Class", "mb-2");
                b.AddAttribute(75, "ChildContent", (RenderFragment)(c => c.AddContent(76, "Daily closing balance")));
                b.CloseComponent();

                b.OpenComponent<MudChart<double>>(77);
                b.AddComponentParameter(78, "ChartType", ChartType.Line);
                // These are the fields BuildChart filled from the same projection that is shown
                // here.
                b.AddComponentParameter(79, "ChartSeries", _chartSeries);
                b.AddComponentParameter(80, "ChartLabels", _chartLabels);
                b.AddComponentParameter(81, "Width", "100%");
                b.AddComponentParameter(82, "Height", "240px");
                b.AddComponentParameter(83, "ChartOptions", _chartOptions);
                b.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudPaper>(84);
            builder.AddComponentParameter(85, "Class", "glass-card mb-4");
            builder.AddComponentParameter(86, "Elevation", 0);
            builder.AddAttribute(87, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudDataGrid<DayRow>>(88);
                // Cast so the value matches the grid's IEnumerable<DayRow> parameter type.
                b.AddComponentParameter(89, "Items", (IEnumerable<DayRow>)_dayRows);
                b.AddComponentParameter(90, "Dense", true);
                b.AddComponentParameter(91, "Hover", true);
                b.AddComponentParameter(92, "Elevation", 0);
                // RenderColumns is passed as the grid's Columns fragment.
                b.AddAttribute(93, "Columns", (RenderFragment)RenderColumns);
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (!_loading)
        {
            builder.OpenComponent<MudPaper>(94);
            builder.AddComponentParameter(95, "Class", "glass-card mb-4");
            builder.AddComponentParameter(96, "Elevation", 0);
            builder.AddAttribute(97, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<EmptyState>(98);
                b.AddComponentParameter(99, "Icon", IconChart);
                b.AddComponentParameter(100, "Title", "No forecast yet");
                b.AddComponentParameter(101, "Message", "Enter your fixed monthly costs below, then generate a forecast. It uses your recent sales to project the next 30 days.");
                b.AddComponentParameter(102, "ActionText", "Generate forecast");
                b.AddComponentParameter(103, "ActionIcon", IconPlay);
                b.AddComponentParameter(104, "OnAction", EventCallback.Factory.Create(this, GenerateProjection));
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudExpansionPanels>(105);
        builder.AddComponentParameter(106, "Class", "mt-4");
        builder.AddComponentParameter(107, "Elevation", 0);
        builder.AddAttribute(108, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudExpansionPanel>(109);
            b.AddComponentParameter(110, "Text", "Your cash today and fixed monthly costs");
            // The panel is opened when there is no forecast with days, so a first-time user sees
            // the form. The value is recomputed on every render.
            b.AddComponentParameter(111, "Expanded", _projection is null || _projection.Days.Count == 0);
            b.AddAttribute(112, "ChildContent", (RenderFragment)RenderCostsForm);
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Defines five columns: date, day offset, revenue, costs and closing balance.
    /// </summary>
    private void RenderColumns(RenderTreeBuilder b)
    {
        b.OpenComponent<TemplateColumn<DayRow>>(0);
        b.AddComponentParameter(1, "Title", "Date");
        // Uses the same "d MMM" format as the chart's axis labels.
        b.AddComponentParameter(2, "CellTemplate", (RenderFragment<CellContext<DayRow>>)(ctx => cell =>
            cell.AddContent(3, ctx.Item.Date.ToString("d MMM"))));
        b.CloseComponent();

        b.OpenComponent<PropertyColumn<DayRow, int>>(4);
        b.AddComponentParameter(5, "Property", (Expression<Func<DayRow, int>>)(x => x.DayOffset));
        b.AddComponentParameter(6, "Title", "Day");
        b.AddComponentParameter(7, "CellClass", "ix-card-meta");
        b.CloseComponent();

        b.OpenComponent<TemplateColumn<DayRow>>(8);
        b.AddComponentParameter(9, "Title", "Est. revenue");
        b.AddComponentParameter(10, "HeaderStyle", "text-align:right");
        b.AddComponentParameter(11, "CellStyle", "text-align:right");
        // AmountCell reads the Revenue field. The Costs column reuses it with a different
        // selector.
        b.AddComponentParameter(12, "CellTemplate", AmountCell(r => r.Revenue));
        b.CloseComponent();

        b.OpenComponent<TemplateColumn<DayRow>>(13);
        b.AddComponentParameter(14, "Title", "Costs");
        b.AddComponentParameter(15, "HeaderStyle", "text-align:right");
        b.AddComponentParameter(16, "CellStyle", "text-align:right");
        b.AddComponentParameter(17, "CellTemplate", AmountCell(r => r.Costs));
        b.CloseComponent();

        b.OpenComponent<TemplateColumn<DayRow>>(18);
        b.AddComponentParameter(19, "Title", "Closing balance");
        b.AddComponentParameter(20, "HeaderStyle", "text-align:right");
        b.AddComponentParameter(21, "CellStyle", "text-align:right");
        b.AddComponentParameter(22, "CellClass", "ix-card-amount");
        b.AddComponentParameter(23, "CellTemplate", (RenderFragment<CellContext<DayRow>>)(ctx => cell =>
        {
            // A negative balance is drawn as an error chip ending in " · short". Zero and positive
            // balances go down the plain span path below.
            if (ctx.Item.Balance < 0)
            {
                cell.OpenComponent<MudChip<string>>(24);
                cell.AddComponentParameter(25, "Size", (Size?)Size.Small);
                cell.AddComponentParameter(26, "Variant", (Variant?)Variant.Text);
                cell.AddComponentParameter(27, "Color", (Color?)Color.Error);
                cell.AddComponentParameter(28, "Icon", IconWarning);
                cell.AddAttribute(29, "ChildContent", (RenderFragment)(chip =>
                    chip.AddContent(30, Money.F0(ctx.Item.Balance) + " · short")));
                cell.CloseComponent();
                // Returning here keeps the plain span from also rendering for a negative row.
                return;
            }
            cell.OpenElement(31, "span");
            cell.AddAttribute(32, "class", "ix-num");
            cell.AddContent(33, Money.F0(ctx.Item.Balance));
            cell.CloseElement();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Builds a right-aligned numeric cell from whichever decimal the pick function selects from
    /// the row.
    /// </summary>
    private static RenderFragment<CellContext<DayRow>> AmountCell(Func<DayRow, decimal> pick) => ctx => cell =>
    {
        cell.OpenElement(0, "span");
        cell.AddAttribute(1, "class", "ix-num");
        cell.AddContent(2, Money.F0(pick(ctx.Item)));
        cell.CloseElement();
    };

    /// <summary>
    /// Draws the starting-cash field, the threshold field, the five named cost fields, the "other"
    /// field and the save button.
    /// </summary>
    private void RenderCostsForm(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.body2);
        b.AddComponentParameter(2, "Class", "ix-muted mb-3");
        b.AddAttribute(3, "ChildContent", (RenderFragment)(c =>
            c.AddContent(4, "Start from the cash you have now (till, safe and bank), then add the costs you pay every month.")));
        b.CloseComponent();

        b.OpenComponent<MudGrid>(5);
        b.AddComponentParameter(6, "Spacing", 3);
        b.AddAttribute(7, "ChildContent", (RenderFragment)(g =>
        {
            // GridItem uses sequence numbers seq through seq+3, so each item's base number steps
            // by 10 to keep them distinct.
            GridItem(g, 0, c =>
            {
                // A nullable numeric field, so an emptied field stores null and the forecast then
                // starts from 0.
                c.OpenComponent<MudNumericField<decimal?>>(0);
                c.AddComponentParameter(1, "Variant", Variant.Outlined);
                c.AddComponentParameter(2, "Label", "Cash you have today");
                c.AddComponentParameter(3, "Adornment", Adornment.Start);
                c.AddComponentParameter(4, "AdornmentText", Money.Symbol);
                c.AddComponentParameter(5, "HelperText", "The forecast starts from this amount");
                c.AddComponentParameter(6, "Value", _startingCash);
                // Typing only updates the field. Nothing is saved until the save button is
                // pressed.
                c.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => _startingCash = v));
                c.CloseComponent();
            });
            GridItem(g, 10, MoneyField("Warn me below", _threshold, v => _threshold = v, "A warning shows if cash is forecast to drop under this"));
            GridItem(g, 20, MoneyField("Rent (per month)", _rent, v => _rent = v));
            GridItem(g, 30, MoneyField("Salaries (per month)", _salaries, v => _salaries = v));
            GridItem(g, 40, MoneyField("Utilities / electricity (per month)", _utilities, v => _utilities = v));
            GridItem(g, 50, MoneyField("Insurance (per month)", _insurance, v => _insurance = v));
            GridItem(g, 60, MoneyField("Subscriptions & software (per month)", _subscriptions, v => _subscriptions = v));
            // Disabled when several named rows exist, so their total cannot be edited and
            // SaveCosts sends the rows back unchanged.
            GridItem(g, 70, MoneyField("Other fixed costs (per month)", _other, v => _other = v,
                _otherIsList ? "Several named costs are set up — shown as their total" : null, _otherIsList));
        }));
        b.CloseComponent();

        b.OpenComponent<MudButton>(8);
        b.AddComponentParameter(9, "Variant", Variant.Outlined);
        b.AddComponentParameter(10, "Color", Color.Primary);
        b.AddComponentParameter(11, "Class", "mt-3");
        b.AddComponentParameter(12, "StartIcon", IconSave);
        // SaveCosts posts every field, including the threshold, and then regenerates the forecast.
        b.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCosts));
        b.AddAttribute(14, "ChildContent", (RenderFragment)(c => c.AddContent(15, "Save and update forecast")));
        b.CloseComponent();
    }

    /// <summary>
    /// Wraps the content in a MudItem that takes the full width on extra-small screens and half the
    /// width from sm up.
    /// </summary>
    private static void GridItem(RenderTreeBuilder b, int seq, RenderFragment content)
    {
        b.OpenComponent<MudItem>(seq);
        b.AddComponentParameter(seq + 1, "xs", 12);
        b.AddComponentParameter(seq + 2, "sm", 6);
        b.AddAttribute(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Captures the value at render time and writes edits back through onChange. The EventCallback
    /// is bound to this component, so it re-renders after each change.
    /// </summary>
    private RenderFragment MoneyField(string label, decimal value, Action<decimal> onChange, string? helperText = null, bool disabled = false) => b =>
    {
        b.OpenComponent<MudNumericField<decimal>>(0);
        b.AddComponentParameter(1, "Variant", Variant.Outlined);
        b.AddComponentParameter(2, "Disabled", disabled);
        b.AddComponentParameter(3, "Label", label);
        b.AddComponentParameter(4, "Adornment", Adornment.Start);
        b.AddComponentParameter(5, "AdornmentText", Money.Symbol);
        b.AddComponentParameter(6, "HelperText", helperText);
        b.AddComponentParameter(7, "Value", value);
        b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, onChange));
        b.CloseComponent();
    };
}
