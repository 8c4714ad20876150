/*
 * Builds the owner's daily summary page by hand in BuildRenderTree rather than from markup.
 * OnInitializedAsync hooks hub and module events and then calls LoadAsync, which fills the private
 * count fields, the row list and the chosen pay run. The first render shows skeletons while
 * _loading is true. Every later render reads only those fields and Modules.Payroll. Hub events
 * rerun LoadAsync and re-render, module changes only re-render, and Dispose removes all three
 * handlers.
 */
using System.Globalization;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Workforce.Components;

/// <summary>
/// The shop owner's home page. It shows, on one screen and in plain words, who is in work,
/// whether anything needs a decision, and where the latest pay run stands.
///
/// The board, pending leave and active loans are read in parallel; the pay runs are read
/// only when the payroll module is on. The page reloads whenever attendance or leave
/// changes arrive over the hub.
/// </summary>
public class TimesHome : ComponentBase, IDisposable
{
    /// <summary>
    /// Icon markup strings handed to MudBlazor components as icon parameters; each is referenced
    /// from exactly one place in the render code below.
    /// </summary>
    private const string ClockIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm-.22-13h-.06c-.4 0-.72.32-.72.72v4.72c0 .35.18.68.49.86l4.15 2.49c.34.2.78.1.98-.24.21-.34.1-.79-.25-.99l-3.87-2.3V7.72c0-.4-.32-.72-.72-.72z\"/>";
    private const string TeamIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M12,12.75c1.63,0,3.07,0.39,4.24,0.9c1.08,0.48,1.76,1.56,1.76,2.73L18,17c0,0.55-0.45,1-1,1H7c-0.55,0-1-0.45-1-1l0-0.61 c0-1.18,0.68-2.26,1.76-2.73C8.93,13.14,10.37,12.75,12,12.75z M4,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2 C2,12.1,2.9,13,4,13z M5.13,14.1C4.76,14.04,4.39,14,4,14c-0.99,0-1.93,0.21-2.78,0.58C0.48,14.9,0,15.62,0,16.43L0,17 c0,0.55,0.45,1,1,1l3.5,0v-1.61C4.5,15.56,4.73,14.78,5.13,14.1z M20,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2 C18,12.1,18.9,13,20,13z M24,16.43c0-0.81-0.48-1.53-1.22-1.85C21.930,14.21,20.99,14,20,14c-0.39,0-0.76,0.04-1.13,0.1 c0.4,0.68,0.63,1.46,0.63,2.29V18l3.5,0c0.55,0,1-0.45,1-1L24,16.43z M12,6c1.66,0,3,1.34,3,3c0,1.66-1.34,3-3,3s-3-1.34-3-3 C9,7.34,10.34,6,12,6z\"/></g>";
    private const string LeaveIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M13.13 14.56l1.43-1.43 5.73 5.73c.39.39.39 1.03 0 1.43-.39.39-1.03.39-1.43 0l-5.73-5.73zm4.29-5.73l1.27-1.27c.89-.89.77-2.43-.31-3.08-3.89-2.38-9.03-1.89-12.4 1.47 3.93-1.3 8.31-.25 11.44 2.88zM5.95 5.98c-3.36 3.37-3.85 8.51-1.48 12.4.66 1.08 2.19 1.21 3.08.31l1.27-1.27C5.7 14.29 4.65 9.91 5.95 5.98zm.02-.02l-.01.01c-.38 3.01 1.17 6.880 4.3 10.02l5.73-5.73c-3.13-3.13-7.01-4.68-10.02-4.3z\"/>";
    private const string SettingsIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 18c0 .55.45 1 1 1h5v-2H4c-.55 0-1 .45-1 1zM3 6c0 .55.45 1 1 1h9V5H4c-.55 0-1 .45-1 1zm10 14v-1h7c.55 0 1-.45 1-1s-.45-1-1-1h-7v-1c0-.55-.45-1-1-1s-1 .45-1 1v4c0 .55.45 1 1 1s1-.45 1-1zM7 10v1H4c-.55 0-1 .45-1 1s.45 1 1 1h3v1c0 .55.45 1 1 1s1-.45 1-1v-4c0-.55-.45-1-1-1s-1 .45-1 1zm14 2c0-.55-.45-1-1-1h-9v2h9c.55 0 1-.45 1-1zm-5-3c.55 0 1-.45 1-1V7h3c.55 0 1-.45 1-1s-.45-1-1-1h-3V4c0-.55-.45-1-1-1s-1 .45-1 1v4c0 .55.45 1 1 1z\"/>";
    private const string PayrollIcon = "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>";
    private const string ModulesIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20.5 11H19V7c0-1.1-.9-2-2-2h-4V3.5C13 2.12 11.88 1 10.5 1S8 2.12 8 3.5V5H4c-1.1 0-1.99.9-1.99 2v3.8H3.5c1.49 0 2.7 1.21 2.7 2.7s-1.21 2.7-2.7 2.7H2V20c0 1.1.9 2 2 2h3.8v-1.5c0-1.49 1.21-2.7 2.7-2.7s2.7 1.21 2.7 2.7V22H17c1.1 0 2-.9 2-2v-4h1.5c1.38 0 2.5-1.12 2.5-2.5S21.88 11 20.5 11z\"/>";
    private const string AddPersonIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm-9-2V8c0-.55-.45-1-1-1s-1 .45-1 1v2H2c-.55 0-1 .45-1 1s.45 1 1 1h2v2c0 .55.45 1 1 1s1-.45 1-1v-2h2c.55 0 1-.45 1-1s-.45-1-1-1H6zm9 4c-2.67 0-8 1.34-8 4v1c0 .55.45 1 1 1h14c.55 0 1-.45 1-1v-1c0-2.66-5.33-4-8-4z\"/>";
    private const string WarningIcon = "<path d=\"M12 5.99L19.53 19H4.47L12 5.99M2.74 18c-.77 1.33.19 3 1.73 3h15.06c1.54 0 2.5-1.67 1.73-3L13.73 4.99c-.77-1.33-2.69-1.33-3.46 0L2.74 18zM11 11v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1s-1 .45-1 1zm0 5h2v2h-2z\"/>";

    /// <summary>
    /// Emitted as raw markup at the end of every render. The --ok, --warn and --small value
    /// modifiers are picked by the tiles, and the th-dot--in and th-dot--onbreak rules are matched
    /// by lowercased ClockState names in WhoIsIn. The media rule stretches each quick link button
    /// to about half the row on narrow screens.
    /// </summary>
    private const string Styles = "<style>\n    .th-kpi { all: unset; box-sizing: border-box; display: flex; flex-direction: column; gap: 2px; width: 100%; min-height: 96px; padding: 14px 16px; cursor: pointer; border-radius: 14px; }\n    .th-kpi:focus-visible { outline: 2px solid var(--mud-palette-primary); outline-offset: 2px; }\n    .th-kpi__label { font-size: .8rem; color: var(--mud-palette-text-secondary); font-weight: 600; }\n    .th-kpi__value { font-size: 1.7rem; font-weight: 800; line-height: 1.15; color: var(--mud-palette-text-primary); }\n    .th-kpi__value small { font-size: .95rem; font-weight: 600; color: var(--mud-palette-text-secondary); }\n    .th-kpi__value--ok { color: var(--mud-palette-success); }\n    .th-kpi__value--warn { color: var(--mud-palette-warning-darken); }\n    .th-kpi__value--small { font-size: 1.15rem; }\n    .th-kpi__hint { font-size: .78rem; color: var(--mud-palette-text-secondary); }\n    .th-list { display: flex; flex-direction: column; }\n    .th-row { display: flex; align-items: center; gap: 10px; min-height: 48px; padding: 6px 4px; border-bottom: 1px solid var(--mud-palette-lines-default); color: inherit; text-decoration: none; }\n    .th-row:last-child { border-bottom: 0; }\n    .th-row__name { flex: 1; min-width: 0; font-weight: 600; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }\n    .th-row__state { font-size: .85rem; color: var(--mud-palette-text-secondary); white-space: nowrap; }\n    .th-dot { width: 10px; height: 10px; border-radius: 50%; flex: none; background: var(--mud-palette-lines-default); }\n    .th-dot--in { background: var(--mud-palette-success); }\n    .th-dot--onbreak { background: var(--mud-palette-warning); }\n    .th-actions { display: flex; flex-wrap: wrap; gap: 8px; }\n    @media (max-width: 599px) { .th-actions .mud-button-root { flex: 1 1 calc(50% - 8px); } }\n</style>";

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AdminHubService Hub { get; set; } = default!;
    [Inject] private ModuleState Modules { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IPayrollApi PayrollApi { get; set; } = default!;
    [Inject] private IWorkforceApi Api { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, which happens before LoadAsync finishes, shows skeletons.
    /// It is only ever set back to false, so later reloads keep the old numbers on screen until new
    /// ones arrive.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// The board rows and the counts derived from them; _review is taken as sent by the server
    /// rather than counted from rows.
    /// </summary>
    private List<BoardRowDto> _rows = [];
    private int _in;
    private int _break;
    private int _team;
    private int _review;
    private int _leave;
    private int _loans;
    /// <summary>
    /// The newest unsettled pay run, or null; LoadAsync only assigns it while the payroll module is
    /// on.
    /// </summary>
    private PayRunDto? _run;

    protected override async Task OnInitializedAsync()
    {
        // Handlers are attached before the first load, so an event arriving during that load
        // already triggers a reload.
        Hub.OnAttendance += OnLive;
        Hub.OnLeave += OnLeave;
        Modules.Changed += OnModules;

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var shop = Session.ShopId ?? "";

        try
        {
            // All three requests are started before any is awaited, so they run concurrently; the
            // awaits below only collect the results in order.
            var board = Api.GetBoardAsync(shop);
            var leave = Api.GetLeaveAsync(shop, LeaveRequestStatus.Pending);
            var loans = Api.GetLoansAsync(shop, activeOnly: true);

            // A null Data yields an empty list and zero counts, so the tiles still render.
            var b = (await board).Data;
            _rows = b?.Rows ?? [];
            _team = _rows.Count;
            // Anyone not Out counts as in, so people on break are included. Example: rows In, In,
            // OnBreak, Out, Out give _in 3, _break 1, _team 5.
            _in = _rows.Count(r => r.State != ClockState.Out);
            _break = _rows.Count(r => r.State == ClockState.OnBreak);
            _review = b?.NeedsReview ?? 0;

            var lv = (await leave).Data;
            _leave = lv?.Count ?? 0;
            var ln = (await loans).Data;
            // The returned loans are filtered on Active again before counting, so only loans with
            // that status reach the tile.
            _loans = ln?.Count(l => l.Status == LoanStatus.Active) ?? 0;

            // The pay runs are read only after the three reads above. When the module is off, _run
            // keeps whatever it held before.
            if (Modules.Payroll)
            {
                var runs = (await PayrollApi.GetRunsAsync(shop, 5)).Data;
                // Newest first by CreatedAt, keeping the first run that is neither Paid nor
                // Cancelled. If every returned run is settled, the result is null and the tile
                // reads "No run yet".
                _run = runs?.OrderByDescending(r => r.CreatedAt)
                           .FirstOrDefault(r => r.Status is not (PayRunStatus.Paid or PayRunStatus.Cancelled));
            }
        }
        catch { /* The page must still open even if one read fails. */ }
        finally { _loading = false; }
    }

    /// <summary>
    /// Hub events are not UI events, so the work is marshalled onto the renderer with InvokeAsync,
    /// and StateHasChanged is needed because nothing re-renders on its own. The event's arguments
    /// are ignored and the whole page is reloaded.
    /// </summary>
    private void OnLive(string shiftId, bool synced) => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });
    private void OnLeave(string _) => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });
    /// <summary>
    /// Only re-renders; switching payroll on does not fetch runs, so the tile stays on "No run yet"
    /// until the next reload.
    /// </summary>
    private void OnModules() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the three handlers added in OnInitializedAsync. Without this, the services would
    /// keep holding this page's delegates and would go on reloading and re-rendering it after it
    /// has closed.
    /// </summary>
    public void Dispose()
    {
        Hub.OnAttendance -= OnLive;
        Hub.OnLeave -= OnLeave;
        Modules.Changed -= OnModules;
    }

    /// <summary>
    /// Sequence numbers are fixed literals for each position so the diff can match frames between
    /// renders. Ranges are spaced apart so that helpers which use sequence+1 to sequence+4 do not
    /// overlap their neighbours.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Your team today");
        builder.AddComponentParameter(2, "Icon", ClockIcon);
        // The invariant culture always gives English day and month names in this fixed
        // day-date-month order, whatever the browser's culture.
        builder.AddComponentParameter(3, "Subtitle", DateTime.Now.ToString("dddd d MMMM", CultureInfo.InvariantCulture));
        builder.CloseComponent();

        // Four 96px skeletons in the same grid slots as the tiles keep the layout from jumping
        // when the real tiles replace them.
        if (_loading)
        {
            builder.OpenComponent<MudGrid>(4);
            builder.AddComponentParameter(5, "Spacing", 3);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(grid =>
            {
                // All four iterations reuse sequence 7, which Blazor accepts for frames emitted
                // from a loop.
                for (var i = 0; i < 4; i++)
                {
                    Item(grid, 7, 6, 3, item =>
                    {
                        item.OpenComponent<MudSkeleton>(0);
                        item.AddComponentParameter(1, "SkeletonType", SkeletonType.Rectangle);
                        item.AddComponentParameter(2, "Height", "96px");
                        item.AddComponentParameter(3, "Class", "rounded-lg");
                        item.CloseComponent();
                    });
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            // Each tile is a 6-of-12 column cell on small screens and a 3-of-12 cell from md
            // upward, so the tiles sit two per row or four per row.
            builder.OpenComponent<MudGrid>(15);
            builder.AddComponentParameter(16, "Spacing", 3);
            builder.AddComponentParameter(17, "Class", "mb-2");
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(grid =>
            {
                // Shows everyone not clocked out against the whole board, for example "3 / 5".
                Item(grid, 20, 6, 3, item => Tile(item, () => "/admin/attendance", tile =>
                {
                    tile.AddMarkupContent(0, "<span class=\"th-kpi__label\">In now</span>");
                    tile.OpenElement(1, "span");
                    tile.AddAttribute(2, "class", "th-kpi__value th-kpi__value--ok");
                    tile.AddContent(3, _in);
                    tile.OpenElement(4, "small");
                    tile.AddContent(5, " / ");
                    tile.AddContent(6, _team);
                    tile.CloseElement();
                    tile.CloseElement();
                    tile.OpenElement(7, "span");
                    tile.AddAttribute(8, "class", "th-kpi__hint");
                    // With one person on break this reads "1 on break"; with none it falls back to
                    // "clocked in".
                    tile.AddContent(9, _break > 0 ? $"{_break} on break" : "clocked in");
                    tile.CloseElement();
                }));

                Item(grid, 30, 6, 3, item => Tile(item, () => "/admin/attendance", tile =>
                {
                    tile.AddMarkupContent(0, "<span class=\"th-kpi__label\">Needs review</span>");
                    tile.OpenElement(1, "span");
                    // A nonzero count turns the number warning-coloured; at zero the class string
                    // just ends in a space.
                    tile.AddAttribute(2, "class", "th-kpi__value " + (_review > 0 ? "th-kpi__value--warn" : ""));
                    tile.AddContent(3, _review);
                    tile.CloseElement();
                    tile.AddMarkupContent(4, "<span class=\"th-kpi__hint\">clockings to check</span>");
                }));

                Item(grid, 40, 6, 3, item => Tile(item, () => "/admin/leave", tile =>
                {
                    // Pending leave and active loans are added into one number. Example: 2 leave
                    // and 1 loan show 3 with the hint "2 leave · 1 loan", and 0 loans reads "0
                    // loans".
                    var waiting = _leave + _loans;
                    tile.AddMarkupContent(0, "<span class=\"th-kpi__label\">Waiting for you</span>");
                    tile.OpenElement(1, "span");
                    tile.AddAttribute(2, "class", "th-kpi__value " + (waiting > 0 ? "th-kpi__value--warn" : ""));
                    tile.AddContent(3, waiting);
                    tile.CloseElement();
                    tile.OpenElement(4, "span");
                    tile.AddAttribute(5, "class", "th-kpi__hint");
                    tile.AddContent(6, _leave);
                    tile.AddMarkupContent(7, " leave · ");
                    tile.AddContent(8, _loans);
                    tile.AddContent(9, " loan");
                    tile.AddContent(10, _loans == 1 ? "" : "s");
                    tile.CloseElement();
                }));

                // The target is a delegate evaluated on click, so it uses the module flag at that
                // moment. The tile has three states: module off, no unsettled run, or the run's
                // status, reference and pay date.
                Item(grid, 50, 6, 3, item => Tile(item, () => Modules.Payroll ? "/admin/payroll" : "/admin/modules", tile =>
                {
                    tile.AddMarkupContent(0, "<span class=\"th-kpi__label\">Payroll</span>");
                    if (!Modules.Payroll)
                    {
                        tile.AddMarkupContent(1, "<span class=\"th-kpi__value th-kpi__value--small\">Off</span>");
                        tile.AddMarkupContent(2, "<span class=\"th-kpi__hint\">switch on under Modules</span>");
                    }
                    else if (_run is null)
                    {
                        tile.AddMarkupContent(3, "<span class=\"th-kpi__value th-kpi__value--small\">No run yet</span>");
                        tile.AddMarkupContent(4, "<span class=\"th-kpi__hint\">start one from real hours</span>");
                    }
                    else
                    {
                        tile.OpenElement(5, "span");
                        tile.AddAttribute(6, "class", "th-kpi__value th-kpi__value--small");
                        // The status enum is rendered as its member name.
                        tile.AddContent(7, (object)_run.Status);
                        tile.CloseElement();
                        tile.OpenElement(8, "span");
                        tile.AddAttribute(9, "class", "th-kpi__hint");
                        tile.AddContent(10, _run.Reference);
                        tile.AddMarkupContent(11, " · pay ");
                        tile.AddContent(12, _run.PayDate);
                        tile.CloseElement();
                    }
                }));
            }));
            builder.CloseComponent();

            // The "Who's in" panel takes 7 of 12 columns beside quick links at 5 from md upward;
            // on small screens both span 12 and stack.
            builder.OpenComponent<MudGrid>(97);
            builder.AddComponentParameter(98, "Spacing", 3);
            builder.AddAttribute(99, "ChildContent", (RenderFragment)(grid =>
            {
                Item(grid, 100, 12, 7, item => Panel(item, WhoIsIn));
                Item(grid, 110, 12, 5, item => Panel(item, QuickLinks));
            }));
            builder.CloseComponent();
        }

        // Added after both branches so the styles are present during loading as well as after.
        builder.AddMarkupContent(202, Styles);
    }

    /// <summary>
    /// Wraps content in a MudItem using sequence through sequence+3, which is why callers step
    /// their sequence by 10. The content fragment gets its own sequence space, so it can start
    /// again at 0.
    /// </summary>
    private static void Item(RenderTreeBuilder builder, int sequence, int xs, int md, RenderFragment content)
    {
        builder.OpenComponent<MudItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "xs", xs);
        builder.AddComponentParameter(sequence + 2, "md", md);
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// A real button element makes the tile focusable and clickable from the keyboard.
    /// type="button" keeps it from submitting any enclosing form.
    /// </summary>
    private void Tile(RenderTreeBuilder builder, Func<string> target, RenderFragment content)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "glass-card th-kpi");
        // Navigates in-app to whatever target returns at click time.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(target())));
        builder.AddContent(4, content);
        builder.CloseElement();
    }

    /// <summary>
    /// Borderless paper card; the h-100 class lets the two side-by-side panels fill the grid cell
    /// height.
    /// </summary>
    private static void Panel(RenderTreeBuilder builder, RenderFragment content)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "glass-card pa-4 h-100");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Outlined navigation button using sequence through sequence+4; the text goes in as a child
    /// fragment.
    /// </summary>
    private static void LinkButton(RenderTreeBuilder builder, int sequence, string icon, string href, string text)
    {
        builder.OpenComponent<MudButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(sequence + 2, "StartIcon", icon);
        builder.AddComponentParameter(sequence + 3, "Href", href);
        builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the header row with an Attendance link and then either an empty-state prompt or one
    /// linked row per board entry. Its two branches use separate sequence ranges, 10–20 and 30–48.
    /// </summary>
    private void WhoIsIn(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center justify-space-between mb-2");
        builder.AddMarkupContent(2, "<p class=\"ix-section-title ma-0\">Who's in</p>");
        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.AddComponentParameter(5, "Variant", Variant.Text);
        builder.AddComponentParameter(6, "Href", "/admin/attendance");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Attendance")));
        builder.CloseComponent();
        builder.CloseElement();

        // With no rows, the prompt and an "Add your team" button are rendered and the method
        // returns before the list container is opened.
        if (_rows.Count == 0)
        {
            builder.OpenComponent<MudText>(10);
            builder.AddComponentParameter(11, "Typo", Typo.body2);
            builder.AddComponentParameter(12, "Class", "ix-muted");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Nobody yet. Add your team, then they clock in on the iNdex Times app, a site kiosk or WhatsApp.")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(14);
            builder.AddComponentParameter(15, "Class", "mt-2");
            builder.AddComponentParameter(16, "Variant", Variant.Filled);
            builder.AddComponentParameter(17, "Color", Color.Primary);
            builder.AddComponentParameter(18, "StartIcon", AddPersonIcon);
            builder.AddComponentParameter(19, "Href", "/admin/team");
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Add your team")));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "th-list");
        // Ordering on the bool puts false first, so anyone not Out comes before those who are Out,
        // each group sorted by full name. For example, Out "Ann" lists after In "Zoe".
        foreach (var row in _rows.OrderBy(r => r.State == ClockState.Out).ThenBy(r => r.Employee.FullName))
        {
            // The In branch shows local clock-in time, for example "In since 08:05"; a null Since
            // leaves the time blank.
            var state = row.State switch
            {
                ClockState.OnBreak => "On break",
                ClockState.In => $"In since {row.Since?.ToLocalTime():HH:mm}",
                _ => "Out"
            };

            builder.OpenElement(32, "a");
            builder.AddAttribute(33, "class", "th-row");
            builder.AddAttribute(34, "href", "/admin/team/" + row.Employee.Id);
            builder.OpenElement(35, "span");
            // The lowercased state name picks the dot colour class: th-dot--in, th-dot--onbreak,
            // or th-dot--out, which has no rule and keeps the default grey line colour.
            builder.AddAttribute(36, "class", "th-dot th-dot--" + row.State.ToString().ToLowerInvariant());
            builder.AddAttribute(37, "aria-hidden", "true");
            builder.CloseElement();
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "th-row__name");
            builder.AddContent(40, row.Employee.FullName);
            builder.CloseElement();
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "th-row__state");
            builder.AddContent(43, state);
            builder.CloseElement();
            // Flags rows the board marks as exceptional with a warning icon whose tooltip matches
            // the "Needs review" tile.
            if (row.HasException)
            {
                builder.OpenComponent<MudIcon>(44);
                builder.AddComponentParameter(45, "Icon", WarningIcon);
                builder.AddComponentParameter(46, "Size", Size.Small);
                builder.AddComponentParameter(47, "Color", Color.Warning);
                builder.AddComponentParameter(48, "Title", "Needs review");
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Fixed sequence slots per button let the payroll button come and go without disturbing the
    /// diff of the buttons around it.
    /// </summary>
    private void QuickLinks(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<p class=\"ix-section-title\">Quick links</p>");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "th-actions");
        LinkButton(builder, 10, TeamIcon, "/admin/team", "Team");
        LinkButton(builder, 20, LeaveIcon, "/admin/leave", "Leave & loans");
        LinkButton(builder, 30, SettingsIcon, "/admin/workforce/settings", "Sites, shifts & rules");
        // Pay runs are only offered while the payroll module is on; a module change re-renders
        // through OnModules.
        if (Modules.Payroll)
        {
            LinkButton(builder, 40, PayrollIcon, "/admin/payroll", "Pay runs");
        }
        LinkButton(builder, 50, ModulesIcon, "/admin/modules", "Modules");
        builder.CloseElement();

        builder.OpenComponent<MudText>(60);
        builder.AddComponentParameter(61, "Typo", Typo.caption);
        builder.AddComponentParameter(62, "Class", "ix-muted d-block mt-3");
        builder.AddAttribute(63, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Selling too? Switch on \"Point of sale\" under Modules and the till menus appear.")));
        builder.CloseComponent();
    }
}
