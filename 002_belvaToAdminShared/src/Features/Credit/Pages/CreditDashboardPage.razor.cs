/*
 * Builds the customer-credit dashboard page in code with a RenderTreeBuilder rather than Razor
 * markup. On initialisation LoadAsync fetches two things from ICreditService at the same time: a
 * dashboard summary covering the last _days days, and the full account list. _rows holds the
 * account list, and Apply narrows it into _filtered using three pieces of shared state: the preset
 * view, an optional ageing bucket and the search text. Every control that changes one of those
 * calls Apply, while changing the period reloads both fetches. BuildRenderTree chooses between a
 * skeleton, an error panel and the dashboard, which helpers assemble from stat cards, ageing bars,
 * attention counts, filters and a sortable, paged table.
 */
using System.Globalization;
using belvaTo.Admin.Shared.Shared.Components.Cards;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Credit.Pages;

/// <summary>
/// Tab ledger dashboard — running balance, ageing (interactive: tap a bucket to list
/// the customers in it), due today, payments in/sales in the period, who's near their
/// limit or over it, and the per-account table — click a customer to open it.
/// </summary>
[Route("/admin/credit")]
[Route("/admin/tab-ledger")]
public class CreditDashboardPage : ComponentBase
{
    /// <summary>
    /// Inline SVG inner markup strings, passed as the Icon or StartIcon parameter of the page
    /// header, stat cards, buttons, empty states and the search field.
    /// </summary>
    private const string WalletIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 16V8c0-1.1.89-2 2-2h9V5c0-1.1-.9-2-2-2H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-1h-9c-1.11 0-2-.9-2-2zm3-8c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h9V8h-9zm3 5.5c-.83 0-1.5-.67-1.5-1.5s.67-1.5 1.5-1.5 1.5.67 1.5 1.5-.67 1.5-1.5 1.5z\"/>";
    private const string SheetIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M19,7H9C7.9,7,7,7.9,7,9v10c0,1.1,0.9,2,2,2h10c1.1,0,2-0.9,2-2V9C21,7.9,20.1,7,19,7z M19,10L19,10c0,0.55-0.45,1-1,1h-8 c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h8C18.55,9,19,9.45,19,10z M13,15v-2h2v2H13z M15,17v2h-2v-2H15z M11,15H9v-2h2V15z M17,13 h2v2h-2V13z M9,17h2v2H9V17z M17,19v-2h2v2H17z M6,17H5c-1.1,0-2-0.9-2-2V5c0-1.1,0.9-2,2-2h10c1.1,0,2,0.9,2,2v1h-2V5H5v10h1V17z\"/></g>";
    private const string ReportsIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM8 17c-.55 0-1-.45-1-1v-5c0-.55.45-1 1-1s1 .45 1 1v5c0 .55-.45 1-1 1zm4 0c-.55 0-1-.45-1-1V8c0-.55.45-1 1-1s1 .45 1 1v8c0 .55-.45 1-1 1zm4 0c-.55 0-1-.45-1-1v-2c0-.55.45-1 1-1s1 .45 1 1v2c0 .55-.45 1-1 1z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.65 6.35c-1.63-1.63-3.94-2.57-6.48-2.31-3.67.37-6.69 3.35-7.1 7.02C3.52 15.91 7.27 20 12 20c3.19 0 5.93-1.87 7.21-4.56.32-.67-.16-1.44-.9-1.44-.37 0-.72.2-.88.53-1.13 2.43-3.84 3.97-6.8 3.31-2.22-.49-4.010-2.3-4.48-4.52C5.31 9.44 8.26 6 12 6c1.66 0 3.14.69 4.22 1.78l-1.51 1.51c-.63.63-.19 1.71.7 1.71H19c.55 0 1-.45 1-1V6.41c0-.89-1.08-1.34-1.71-.71l-.64.65z\"/>";
    private const string CloudOffIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M24 15c0-2.64-2.05-4.78-4.65-4.96C18.67 6.59 15.64 4 12 4c-1.33 0-2.57.36-3.65.97l1.49 1.49C10.51 6.17 11.23 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 .99-.48 1.85-1.21 2.4l1.41 1.41c1.09-.92 1.8-2.27 1.8-3.81zM3.71 4.56c-.39.39-.39 1.02 0 1.41l2.06 2.06h-.42c-3.28.35-5.76 3.34-5.29 6.79C.46 17.84 3.19 20 6.22 20h11.51l1.29 1.29c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L5.12 4.56c-.39-.39-1.02-.39-1.41 0zM6 18c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73l8 8H6z\"/>";
    private const string OverdueIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.84 16.47l1.91-1.91 1.91 1.91c.29.29.77.29 1.06 0 .29-.29.29-.77 0-1.06l-1.91-1.91 1.91-1.91c.29-.29.29-.77 0-1.06-.29-.29-.77-.29-1.06 0l-1.91 1.91-1.91-1.91c-.29-.29-.77-.29-1.06 0-.29.29-.29.77 0 1.06l1.91 1.91-1.910 1.91c-.29.29-.29.77 0 1.06.29.29.77.29 1.06 0zM19 3h-1V2c0-.55-.45-1-1-1s-1 .45-1 1v1H8V2c0-.55-.45-1-1-1s-1 .45-1 1v1H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-1 16H6c-.55 0-1-.45-1-1V8h14v10c0 .55-.45 1-1 1z\"/>";
    private const string DueIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3h-1V2c0-.55-.45-1-1-1s-1 .45-1 1v1H8V2c0-.55-.45-1-1-1s-1 .45-1 1v1H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-1 16H6c-.55 0-1-.45-1-1V8h14v10c0 .55-.45 1-1 1zM8 10h3c.55 0 1 .45 1 1v3c0 .55-.45 1-1 1H8c-.55 0-1-.45-1-1v-3c0-.55.45-1 1-1z\"/>";
    private const string PaymentsIcon = "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.990 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    /// <summary>
    /// Page-local CSS, emitted as a raw style element at the end of every render; the cd- prefix
    /// keeps these rules apart from shared classes. Below 600px the ageing row drops to two columns
    /// and the bar moves onto its own second grid row.
    /// </summary>
    private const string Styles = "<style>\n    .cd-age { display: grid; grid-template-columns: 150px 1fr 110px; align-items: center; gap: 10px; width: 100%; padding: 6px 8px; border: 0; background: transparent;\n              border-radius: 8px; cursor: pointer; color: inherit; text-align: left; font: inherit; }\n    .cd-age:hover, .cd-age:focus-visible, .cd-age--on { background: var(--mud-palette-action-default-hover); }\n    .cd-age-label { font-size: .875rem; }\n    .cd-age-bar { height: 10px; border-radius: 6px; background: var(--mud-palette-background-gray); overflow: hidden; }\n    .cd-age-bar span { display: block; height: 100%; border-radius: 6px; }\n    .cd-age-val { text-align: right; font-weight: 600; }\n    .cd-attn { display: flex; flex-direction: column; gap: 4px; }\n    .cd-attn-row { display: flex; justify-content: space-between; padding: 8px; border: 0; background: transparent; border-radius: 8px; cursor: pointer; color: inherit; font: inherit; }\n    .cd-attn-row:hover, .cd-attn-row:focus-visible { background: var(--mud-palette-action-default-hover); }\n    .cd-sub { font-size: .8125rem; font-weight: 700; text-transform: uppercase; letter-spacing: .04em; color: var(--mud-palette-text-secondary); margin: 0 0 4px; }\n    .cd-line { font-size: .875rem; padding: 2px 0; }\n    .cd-bad { color: var(--mud-palette-error); font-weight: 700; }\n    .cd-name { color: var(--mud-palette-text-primary); font-weight: 600; text-decoration: none; }\n    .cd-name:hover, .cd-name:focus-visible { color: var(--mud-palette-primary); text-decoration: underline; }\n    .cd-small { font-size: .8125rem; }\n    @media (max-width: 600px) { .cd-age { grid-template-columns: 1fr 90px; } .cd-age-bar { grid-column: 1 / -1; grid-row: 2; } }\n</style>";

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    /// <summary>
    /// Source of both the dashboard summary and the account rows; each call result carries Data and
    /// Error, which LoadAsync reads.
    /// </summary>
    [Inject] private ICreditService Credit { get; set; } = null!;

    /// <summary>
    /// Falls back to an empty string when the session has no shop, so the service calls always
    /// receive a non-null id.
    /// </summary>
    private string ShopId => Session.ShopId ?? "";

    /// <summary>
    /// Null until the first successful dashboard fetch. It drives which of the three page states
    /// BuildRenderTree shows.
    /// </summary>
    private CreditDashboardDto? _dash;
    /// <summary>
    /// Every account from the last successful fetch. The table never shows this list directly, but
    /// the option counts, the attention overdue count and the empty-table wording read it.
    /// </summary>
    private List<CreditAccountRowDto> _rows = new();
    /// <summary>
    /// The subset shown in the table and counted in the subtitle. Only Apply assigns it, so any
    /// change to _rows, _view, _ageing or _search must be followed by Apply.
    /// </summary>
    private List<CreditAccountRowDto> _filtered = new();
    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows the
    /// skeleton and not an empty page.
    /// </summary>
    private bool _loading = true;
    private string? _error;
    private string _search = "";
    /// <summary>
    /// Preset slice key matched in Apply's switch: owing, overdue, overlimit, near or held; "all"
    /// or any other value lets every row through.
    /// </summary>
    private string _view = "owing";
    /// <summary>
    /// Length of the look-back window in days. It sets the since-date of the dashboard fetch and
    /// the wording of the payments stat.
    /// </summary>
    private int _days = 30;
    /// <summary>
    /// Index into each row's Ageing array, or null for no bucket filter; for example, 2 keeps only
    /// rows whose third bucket is above zero.
    /// </summary>
    private int? _ageing;

    /// <summary>
    /// Human wording for the period stat: 365 gives "12 months", and any other value, such as 90,
    /// gives "90 days".
    /// </summary>
    private string PeriodLabel => _days switch
    {
        7 => "7 days",
        365 => "12 months",
        _ => $"{_days} days"
    };

    /// <summary>
    /// Before any dashboard data exists it shows a fixed description; afterwards it reflects the
    /// filtered count, so 1 gives "1 account shown" and 3 gives "3 accounts shown".
    /// </summary>
    private string Subtitle => _dash is null
        ? "Who owes you money, how late it is, and what came in"
        : $"{_filtered.Count} account{(_filtered.Count == 1 ? "" : "s")} shown";

    /// <summary>
    /// The first load runs once per component instance; later reloads come from Refresh, Try again
    /// or a period change.
    /// </summary>
    protected override async Task OnInitializedAsync()
        => await LoadAsync();

    /// <summary>
    /// Reloads both data sets and recomputes the table, keeping earlier data on screen if a call
    /// returns no data.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        // Both requests are started before either is awaited, so the two service calls overlap
        // instead of running one after the other. The since-date is measured in UTC from now, so
        // 30 days means the 30 days before this instant.
        var dashTask = Credit.GetDashboardAsync(ShopId, DateTime.UtcNow.AddDays(-_days));
        var rowsTask = Credit.GetAccountsAsync(ShopId);
        var dash = await dashTask;
        var rows = await rowsTask;
        // A null Data keeps the previous value, so a failed refresh leaves the last good dashboard
        // and rows visible rather than blanking the page.
        _dash = dash.Data ?? _dash;
        _rows = rows.Data ?? _rows;
        // Only one message is kept: the dashboard error wins over the accounts error, and a fully
        // successful load clears it.
        _error = dash.Error ?? rows.Error;
        // Refilters the fresh rows against the current view, bucket and search before the loading
        // flag drops.
        Apply();
        _loading = false;
    }

    /// <summary>Jump the table to a preset slice (needs attention etc.).</summary>
    private void SetView(string view)
    {
        // Clearing the bucket means a preset from the attention panel always shows its whole slice
        // and never a leftover ageing subset.
        _view = view;
        _ageing = null;
        Apply();
    }

    /// <summary>Tap an ageing row — show just those customers; tap again to clear.</summary>
    private void ToggleAgeing(int bucket)
    {
        // Tapping the selected bucket again sets it back to null, which clears the filter; tapping
        // a different bucket replaces it.
        _ageing = _ageing == bucket ? null : bucket;
        // Switches to "all" so the bucket filter is not also limited to the owing slice; the Show
        // dropdown then reads All credit accounts.
        _view = "all";
        Apply();
    }

    private void Apply()
    {
        // Trimming means a search made of spaces only counts as empty and matches every row in the
        // view.
        var term = _search.Trim();
        _filtered = _rows.Where(r =>
        {
            // First gate: the preset view. The default arm covers "all" and any unrecognised key.
            var inView = _view switch
            {
                "owing" => r.Balance > 0,
                "overdue" => r.Overdue > 0,
                "overlimit" => r.Balance > r.CreditLimit,
                "near" => r.LimitLevel is "Approaching" or "AtLimit" && r.Balance > 0,
                "held" => r.Status is "Suspended" or "Blocked",
                _ => true
            };

            if (!inView)
                return false;

            // Second gate: with a bucket selected, a row passes only if its Ageing array reaches
            // that index and the amount there is positive. Shorter arrays are excluded, not
            // treated as zero.
            if (_ageing is { } bucket && (r.Ageing.Length <= bucket || r.Ageing[bucket] <= 0))
                return false;

            // Third gate: a name match ignores case, for example "ann" matches "Ann Lee".
            return term.Length == 0
                   || r.CustomerName.Contains(term, StringComparison.OrdinalIgnoreCase)
                   || (r.Phone ?? "").Replace(" ", "").Contains(term.Replace(" ", ""));
        }).ToList();
    }

    /// <summary>
    /// Sequence numbers in this method are fixed literals, so the diff engine can match frames
    /// between renders; the three branches use disjoint numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Customer credit — iNdex Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Customer credit");
        builder.AddComponentParameter(5, "Icon", WalletIcon);
        builder.AddComponentParameter(6, "Subtitle", Subtitle);
        // The header buttons render from their own fragment, so they are rebuilt with the current
        // _loading value on each render.
        builder.AddComponentParameter(7, "Actions", (RenderFragment)BuildHeaderActions);
        builder.CloseComponent();

        // The skeleton appears only while nothing has loaded yet. During a later reload the
        // existing dashboard stays visible and only the Refresh button is disabled.
        if (_loading && _dash is null)
        {
            builder.OpenComponent<DataTableSkeleton>(8);
            builder.AddComponentParameter(9, "Rows", 8);
            builder.CloseComponent();
        }
        else if (_error is not null && _dash is null)
        {
            builder.OpenComponent<EmptyState>(10);
            builder.AddComponentParameter(11, "IsError", true);
            builder.AddComponentParameter(12, "Icon", CloudOffIcon);
            builder.AddComponentParameter(13, "Title", "Couldn't load customer credit");
            builder.AddComponentParameter(14, "Message", _error);
            builder.AddComponentParameter(15, "ActionText", "Try again");
            // Try again reruns the same load, which resets _loading and _error before fetching.
            builder.AddComponentParameter(16, "OnAction", EventCallback.Factory.Create(this, LoadAsync));
            builder.CloseComponent();
        }
        else if (_dash is { } d)
        {
            builder.OpenComponent<MudGrid>(17);
            builder.AddComponentParameter(18, "Spacing", 3);
            builder.AddComponentParameter(19, "Class", "mb-4");
            builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(b => BuildStats(b, d)));
            builder.CloseComponent();

            builder.OpenComponent<MudGrid>(21);
            builder.AddComponentParameter(22, "Spacing", 3);
            builder.AddComponentParameter(23, "Class", "mb-4");
            builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(b =>
            {
                // Ageing takes 7 of the 12 grid columns on medium screens and attention takes the
                // other 5; below that breakpoint each takes the full width.
                AddPanel(b, 0, 7, p => BuildAgeing(p, d));
                b.AddMarkupContent(1, "\n");
                AddPanel(b, 2, 5, p => BuildAttention(p, d));
            }));
            builder.CloseComponent();

            // BuildFilters numbers its frames from zero, so the region keeps them from clashing
            // with this method's sequence numbers.
            builder.OpenRegion(25);
            BuildFilters(builder);
            builder.CloseRegion();

            builder.OpenComponent<MudPaper>(26);
            builder.AddComponentParameter(27, "Class", "glass-card");
            builder.AddComponentParameter(28, "Elevation", 0);
            // The table content is a separate fragment, so it rebuilds from the current _filtered
            // list each time the paper renders.
            builder.AddComponentParameter(29, "ChildContent", (RenderFragment)BuildTable);
            builder.CloseComponent();
        }

        builder.AddMarkupContent(30, Styles);
    }

    /// <summary>
    /// Two fixed navigation links to the credit reports route plus a Refresh button that reloads in
    /// place.
    /// </summary>
    private void BuildHeaderActions(RenderTreeBuilder builder)
    {
        AddLinkButton(builder, 0, SheetIcon, "/admin/credit/reports?report=daily-sheet", "Today's sheet");
        builder.AddMarkupContent(1, "\n");
        AddLinkButton(builder, 2, ReportsIcon, "/admin/credit/reports", "Reports");
        builder.AddMarkupContent(3, "\n");

        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "StartIcon", RefreshIcon);
        builder.AddComponentParameter(7, "Disabled", _loading);
        // The button is disabled while loading, which stops a second overlapping LoadAsync from
        // being started from here.
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddComponentParameter(9, "Class", "ph-refresh");
        builder.AddComponentParameter(10, "aria-label", "Refresh");
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Refresh")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps the button in a region at the given sequence, so callers can place several link
    /// buttons with one number each.
    /// </summary>
    private static void AddLinkButton(RenderTreeBuilder builder, int sequence, string icon, string href, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "StartIcon", icon);
        builder.AddComponentParameter(3, "Href", href);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Four stat cards: total owed with account count, overdue, due today with the week's total,
    /// and payments in the period with credit sales beside them.
    /// </summary>
    private void BuildStats(RenderTreeBuilder builder, CreditDashboardDto d)
    {
        AddStat(builder, 0, WalletIcon, null,
            $"Owed to you · {d.AccountsWithBalance} customers",
            Money.F(d.TotalOutstanding, 2));
        builder.AddMarkupContent(1, "\n");
        AddStat(builder, 2, OverdueIcon, Color.Error,
            "Overdue",
            Money.F(d.TotalOverdue, 2));
        builder.AddMarkupContent(3, "\n");
        AddStat(builder, 4, DueIcon, Color.Warning,
            "Due today · " + Money.F(d.DueThisWeek, 2) + " this week",
            Money.F(d.DueToday, 2));
        builder.AddMarkupContent(5, "\n");
        AddStat(builder, 6, PaymentsIcon, Color.Success,
            $"Paid in {PeriodLabel} · {Money.F(d.CreditSalesInPeriod, 2)} sold on credit",
            Money.F(d.PaymentsInPeriod, 2));
    }

    /// <summary>
    /// Places one StatCard in a grid item. Color is passed only when given, so the card's own
    /// default applies for the owed total.
    /// </summary>
    private static void AddStat(RenderTreeBuilder builder, int sequence, string icon, Color? color, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        // Half width on extra-small screens (two cards per row) and a quarter from medium up (all
        // four in one row).
        builder.AddComponentParameter(1, "xs", 6);
        builder.AddComponentParameter(2, "md", 3);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<StatCard>(0);
            b.AddComponentParameter(1, "Icon", icon);
            if (color is { } c)
                b.AddComponentParameter(2, "Color", c);
            b.AddComponentParameter(3, "Label", label);
            b.AddComponentParameter(4, "Value", value);
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared panel shell: a full-width item on small screens and md columns wide from medium up,
    /// holding a paper stretched to the item's full height.
    /// </summary>
    private static void AddPanel(RenderTreeBuilder builder, int sequence, int md, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", md);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudPaper>(0);
            b.AddComponentParameter(1, "Class", "glass-card pa-5");
            b.AddComponentParameter(2, "Elevation", 0);
            b.AddComponentParameter(3, "Style", "height:100%");
            b.AddComponentParameter(4, "ChildContent", content);
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one clickable bar per ageing bucket, scaled against the largest bucket, followed by a
    /// caption of cumulative overdue totals.
    /// </summary>
    private void BuildAgeing(RenderTreeBuilder builder, CreditDashboardDto d)
    {
        builder.AddMarkupContent(0, "<h2 class=\"ix-section-title\">Ageing</h2>");
        // The floor of 1 prevents a division by zero when all buckets are zero or the array is
        // empty. With buckets 200, 50, 0 the maximum is 200, giving bar widths of 100, 25 and 0
        // percent.
        var max = Math.Max(1m, d.Ageing.DefaultIfEmpty(0m).Max());
        // Stops at the shorter of the data array and the label list, so a length mismatch never
        // indexes past either one.
        for (var i = 0; i < d.Ageing.Length && i < CreditUi.AgeingBuckets.Length; i++)
        {
            // Copies the loop variable, because a for-loop variable is shared across iterations;
            // without the copy every button's click lambda would see the final index.
            var bucket = i;
            var selected = _ageing == bucket;
            builder.OpenElement(1, "button");
            builder.AddAttribute(2, "type", "button");
            // The --on modifier highlights the bucket currently filtering the table; the same
            // value drives aria-pressed for assistive tech.
            builder.AddAttribute(3, "class", "cd-age " + (selected ? "cd-age--on" : ""));
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAgeing(bucket)));
            builder.AddAttribute(5, "aria-pressed", selected);

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "cd-age-label");
            builder.AddContent(8, CreditUi.AgeingBuckets[bucket]);
            // Bucket 0 is labelled plainly and every later bucket gets " overdue" appended.
            builder.AddContent(9, bucket == 0 ? "" : " overdue");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n");

            // Formatted with the invariant culture so the CSS width always uses a dot decimal
            // separator, whatever the current culture.
            var width = ((double)(d.Ageing[bucket] / max * 100)).ToString(CultureInfo.InvariantCulture);
            // Bucket 0 is green, buckets 1 and 2 are amber, and bucket 3 and later are red.
            var colour = bucket == 0 ? "var(--mud-palette-success)"
                : bucket < 3 ? "var(--mud-palette-warning)"
                : "var(--mud-palette-error)";
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "cd-age-bar");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "style", $"width:{width}%;background:{colour}");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "ix-num cd-age-val");
            builder.AddContent(18, Money.F(d.Ageing[bucket], 2));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Thresholds of 7, 30, 60 and 90 days, read straight from the dashboard fields and not
        // summed from the bars above.
        builder.OpenComponent<MudText>(19);
        builder.AddComponentParameter(20, "Typo", Typo.caption);
        builder.AddComponentParameter(21, "Class", "ix-muted d-block mt-2");
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(b => b.AddContent(0,
            "7+ days overdue " + Money.F(d.Overdue7Plus, 2)
            + " • 30+ " + Money.F(d.Overdue30Plus, 2)
            + " • 60+ " + Money.F(d.Overdue60Plus, 2)
            + " • 90+ " + Money.F(d.Overdue90Plus, 2)
            + ". Tap a row to list those customers.")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Counts that switch the table to a preset view when clicked, plus up to five recent payments
    /// and credit sales.
    /// </summary>
    private void BuildAttention(RenderTreeBuilder builder, CreditDashboardDto d)
    {
        // The overdue count comes from the loaded rows, while the other three counts come from the
        // dashboard summary; the two data sets can differ if one fetch fails.
        var overdueCount = _rows.Count(r => r.Overdue > 0);

        builder.AddMarkupContent(0, "<h2 class=\"ix-section-title\">Needs attention</h2>\n");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "cd-attn");
        // The red class is applied only for a non-zero count; passing an empty string renders an
        // empty class attribute instead of the red styling.
        AddAttentionRow(builder, 3, "overlimit", "Over their credit limit", d.CustomersOverLimit, d.CustomersOverLimit > 0 ? "cd-bad" : "");
        AddAttentionRow(builder, 4, "near", "Near their limit", d.CustomersApproachingLimit, null);
        AddAttentionRow(builder, 5, "overdue", "With overdue invoices", overdueCount, overdueCount > 0 ? "cd-bad" : "");
        AddAttentionRow(builder, 6, "held", "Credit suspended or blocked", d.CustomersSuspended, null);
        builder.CloseElement();

        // Each list is rendered only when it has entries, and only payments show the reversed
        // marker.
        if (d.RecentPayments.Count > 0)
            AddEntryLines(builder, 7, "<h3 class=\"cd-sub mt-4\">Recent payments</h3>", d.RecentPayments.Take(5), true);

        if (d.RecentCreditSales.Count > 0)
            AddEntryLines(builder, 8, "<h3 class=\"cd-sub mt-3\">Recent credit sales</h3>", d.RecentCreditSales.Take(5), false);
    }

    /// <summary>
    /// Renders one clickable count row. The count is taken as object so int or other numeric fields
    /// can be passed, and a null countClass omits the class attribute entirely.
    /// </summary>
    private void AddAttentionRow(RenderTreeBuilder builder, int sequence, string view, string label, object count, string? countClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "cd-attn-row");
        // The view key is captured per call, so each row calls SetView with its own preset.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(view)));
        builder.OpenElement(4, "span");
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.OpenElement(6, "strong");
        if (countClass is not null)
            builder.AddAttribute(7, "class", countClass);
        builder.AddContent(8, count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lists entries as a customer link beside an amount. Repeated sequence numbers inside the loop
    /// are the usual pattern for looped frames.
    /// </summary>
    private static void AddEntryLines(RenderTreeBuilder builder, int sequence, string heading, IEnumerable<CreditEntryRowDto> entries, bool markReversed)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, heading);
        foreach (var entry in entries)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "d-flex justify-space-between cd-line");
            builder.OpenElement(3, "a");
            // A plain anchor, so following it is ordinary browser navigation to the customer page.
            builder.AddAttribute(4, "href", "/admin/customers/" + entry.CustomerId);
            builder.AddContent(5, entry.CustomerName);
            builder.CloseElement();
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "ix-num");
            builder.AddContent(8, Money.F(entry.Amount, 2));
            // Adds the suffix only when markReversed is set, so credit sales never show it even if
            // an entry is flagged.
            if (markReversed)
                builder.AddContent(9, entry.Reversed ? " (reversed)" : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// Search box, view dropdown and period dropdown in one wrapping flex row. Only the period
    /// change goes back to the service.
    /// </summary>
    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex gap-3 mb-3 align-center flex-wrap");

        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Label", "Search");
        builder.AddComponentParameter(4, "Placeholder", "Customer or phone");
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "Adornment", Adornment.Start);
        builder.AddComponentParameter(7, "AdornmentIcon", SearchIcon);
        // Immediate with a 250 ms debounce: the value is pushed while typing, but only after a
        // pause, so Apply is not run on every keystroke.
        builder.AddComponentParameter(8, "Immediate", true);
        builder.AddComponentParameter(9, "DebounceInterval", 250d);
        builder.AddComponentParameter(10, "Margin", Margin.Dense);
        builder.AddComponentParameter(11, "Class", "glass-input flex-grow-1");
        builder.AddComponentParameter(12, "Style", "min-width:0");
        builder.AddComponentParameter(13, "Value", _search);
        // Filtering runs locally on the loaded rows; no service call is made.
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            _search = value;
            Apply();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n");

        builder.OpenComponent<MudSelect<string>>(16);
        builder.AddComponentParameter(17, "Label", "Show");
        builder.AddComponentParameter(18, "Variant", Variant.Outlined);
        builder.AddComponentParameter(19, "Margin", Margin.Dense);
        builder.AddComponentParameter(20, "Style", "min-width:210px");
        builder.AddComponentParameter(21, "Value", _view);
        // Unlike SetView, choosing a view here leaves any selected ageing bucket in place, so both
        // filters apply together.
        builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            _view = value;
            Apply();
        }));
        builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(b =>
        {
            // Counts are worked out from the unfiltered rows at render time, so they ignore the
            // search text and the bucket filter.
            AddSelectItem(b, 0, "owing", $"Owing money ({_rows.Count(r => r.Balance > 0)})");
            AddSelectItem(b, 1, "overdue", "Overdue");
            AddSelectItem(b, 2, "overlimit", "Over the limit");
            AddSelectItem(b, 3, "near", "Near the limit");
            AddSelectItem(b, 4, "held", "Suspended or blocked");
            AddSelectItem(b, 5, "all", $"All credit accounts ({_rows.Count})");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\n");

        builder.OpenComponent<MudSelect<int>>(25);
        builder.AddComponentParameter(26, "Label", "Payments & sales period");
        builder.AddComponentParameter(27, "Variant", Variant.Outlined);
        builder.AddComponentParameter(28, "Margin", Margin.Dense);
        builder.AddComponentParameter(29, "Style", "min-width:170px");
        builder.AddComponentParameter(30, "Value", _days);
        // The new period alters the since-date, so both fetches reload. Returning the task lets
        // the callback await the reload before the next render.
        builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
        {
            _days = value;
            return LoadAsync();
        }));
        builder.AddComponentParameter(32, "ChildContent", (RenderFragment)(b =>
        {
            AddSelectItem(b, 0, 7, "Last 7 days");
            AddSelectItem(b, 1, 30, "Last 30 days");
            AddSelectItem(b, 2, 90, "Last 90 days");
            AddSelectItem(b, 3, 365, "Last 12 months");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Generic, so the same helper serves the string-keyed view options and the int-keyed period
    /// options.
    /// </summary>
    private static void AddSelectItem<T>(RenderTreeBuilder builder, int sequence, T value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The paged, sortable account table. Sorting and paging are handled by the table component
    /// over _filtered.
    /// </summary>
    private void BuildTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<CreditAccountRowDto>>(0);
        // Passes the filtered list itself; each Apply assigns a new list, which the table picks up
        // on the next render.
        builder.AddComponentParameter(1, "Items", (IEnumerable<CreditAccountRowDto>)_filtered);
        builder.AddComponentParameter(2, "Hover", true);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Breakpoint", Breakpoint.Sm);
        builder.AddComponentParameter(5, "Class", "transparent-table");
        builder.AddComponentParameter(6, "Elevation", 0);
        builder.AddComponentParameter(7, "RowsPerPage", 25);
        // The clicked row's item decides the destination; a click that carries no item does
        // nothing.
        builder.AddComponentParameter(8, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<CreditAccountRowDto>>(this, e =>
        {
            if (e.Item is { } row)
                Nav.NavigateTo("/admin/customers/" + row.CustomerId);
        }));
        builder.AddComponentParameter(9, "RowStyle", "cursor:pointer");
        builder.AddComponentParameter(10, "HeaderContent", (RenderFragment)BuildHeader);
        // Builds a fragment per row that defers to BuildRow, so each row's cells close over that
        // row.
        builder.AddComponentParameter(11, "RowTemplate", (RenderFragment<CreditAccountRowDto>)(row => b => BuildRow(b, row)));
        builder.AddComponentParameter(12, "PagerContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTablePager>(0);
            // Matches the default of 25 rows per page set above, with larger pages offered.
            b.AddComponentParameter(1, "PageSizeOptions", new[] { 25, 50, 100 });
            b.CloseComponent();
        }));
        builder.AddComponentParameter(13, "NoRecordsContent", (RenderFragment)(b =>
        {
            b.OpenComponent<EmptyState>(0);
            b.AddComponentParameter(1, "Compact", true);
            b.AddComponentParameter(2, "Icon", WalletIcon);
            // Tells "no accounts at all", with setup guidance, apart from "accounts exist but the
            // filters hide them".
            b.AddComponentParameter(3, "Title", _rows.Count == 0 ? "No credit accounts yet" : "Nobody matches");
            b.AddComponentParameter(4, "Message", _rows.Count == 0
                ? "Open a customer and choose Give credit, or switch credit on under Shop settings → Customer credit."
                : "Try another search or view.");
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Six columns; Limit and Status have no sort key and render as plain headings.
    /// </summary>
    private static void BuildHeader(RenderTreeBuilder builder)
    {
        AddHeader(builder, 0, "Customer", null, r => r.CustomerName);
        builder.AddMarkupContent(1, "\n");
        // The only column with a starting direction, so the table opens sorted by balance with the
        // largest debts first.
        AddHeader(builder, 2, "Owes", "text-align:right", r => r.Balance, SortDirection.Descending);
        builder.AddMarkupContent(3, "\n");
        AddHeader(builder, 4, "Limit", "text-align:right", null);
        builder.AddMarkupContent(5, "\n");
        AddHeader(builder, 6, "Overdue", "text-align:right", r => r.Overdue);
        builder.AddMarkupContent(7, "\n");
        // Rows with no due date sort as the latest possible date, which puts them last when
        // sorting ascending.
        AddHeader(builder, 8, "Next due", null, r => r.NextDueDate ?? DateTime.MaxValue);
        builder.AddMarkupContent(9, "\n");
        AddHeader(builder, 10, "Status", null, null);
    }

    /// <summary>
    /// A null sortBy gives a plain heading; otherwise the title sits inside a sort label bound to
    /// that key.
    /// </summary>
    private static void AddHeader(RenderTreeBuilder builder, int sequence, string title, string? style,
        Func<CreditAccountRowDto, object>? sortBy, SortDirection? initialDirection = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        if (style is not null)
            builder.AddComponentParameter(1, "Style", style);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b =>
        {
            if (sortBy is null)
            {
                b.AddContent(0, title);
                return;
            }

            b.OpenComponent<MudTableSortLabel<CreditAccountRowDto>>(1);
            b.AddComponentParameter(2, "SortBy", sortBy);
            if (initialDirection is { } direction)
                b.AddComponentParameter(3, "InitialDirection", direction);
            b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, title)));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one table row. The DataLabel on each cell is the caption the table shows when it
    /// stacks below the Sm breakpoint.
    /// </summary>
    private static void BuildRow(RenderTreeBuilder builder, CreditAccountRowDto row)
    {
        AddCell(builder, 0, "Customer", null, null, b =>
        {
            b.OpenElement(0, "a");
            b.AddAttribute(1, "href", "/admin/customers/" + row.CustomerId);
            b.AddAttribute(2, "class", "cd-name");
            // Stops the click from reaching the row, so the row's own click handler does not start
            // a second navigation to the same customer.
            b.AddEventStopPropagationAttribute(3, "onclick", true);
            b.AddContent(4, row.CustomerName);
            b.CloseElement();
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "ix-muted cd-small");
            b.AddContent(7, row.Phone);
            b.CloseElement();
        });
        builder.AddMarkupContent(1, "\n");

        AddCell(builder, 2, "Owes", "text-align:right", "ix-num ix-card-amount",
            b => b.AddContent(0, Money.F(row.Balance, 2)));
        builder.AddMarkupContent(3, "\n");

        AddCell(builder, 4, "Limit", "text-align:right", "ix-num", b =>
        {
            b.AddContent(0, Money.F(row.CreditLimit, 2));
            b.OpenElement(1, "div");
            b.AddAttribute(2, "class", "ix-muted cd-small");
            // The amount still available under the limit, shown as a muted second line beneath the
            // limit.
            b.AddContent(3, Money.F(row.Available, 2));
            b.AddContent(4, " left");
            b.CloseElement();
        });
        builder.AddMarkupContent(5, "\n");

        // A positive overdue amount is shown in red; zero or less shows a dash instead of 0.00.
        AddCell(builder, 6, "Overdue", "text-align:right", row.Overdue > 0 ? "ix-num cd-bad" : "ix-num",
            b => b.AddContent(0, row.Overdue > 0 ? Money.F(row.Overdue, 2) : "—"));
        builder.AddMarkupContent(7, "\n");

        AddCell(builder, 8, "Next due", "white-space:nowrap", "ix-card-meta",
            b => b.AddContent(0, row.NextDueDate?.ToString("d MMM yyyy") ?? "—"));
        builder.AddMarkupContent(9, "\n");

        // An empty DataLabel means the status chip has no caption in the stacked layout; the
        // chip's colour and text both come from the row.
        AddCell(builder, 10, "", null, null, b =>
        {
            b.OpenComponent<MudChip<string>>(0);
            b.AddComponentParameter(1, "Size", (Size?)Size.Small);
            b.AddComponentParameter(2, "Variant", (Variant?)Variant.Text);
            b.AddComponentParameter(3, "Color", (Color?)CreditUi.RowColour(row));
            b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, CreditUi.RowStatus(row))));
            b.CloseComponent();
        });
    }

    /// <summary>
    /// Wraps one MudTd in a region. Style and Class are set only when given, so the component's
    /// defaults stay in force otherwise.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string dataLabel, string? style, string? cssClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", dataLabel);
        if (style is not null)
            builder.AddComponentParameter(2, "Style", style);
        if (cssClass is not null)
            builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
