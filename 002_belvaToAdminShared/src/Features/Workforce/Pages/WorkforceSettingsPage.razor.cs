/*
 * Renders the admin page for one shop's workforce settings: work sites, shift templates,
 * departments and positions, clocking rules, and payroll details. The render tree is built by hand
 * in C#. On initialization it loads the payroll country list and the shop's settings object. Every
 * tab then writes straight into that one object through setter lambdas, so edits live only in
 * memory until Save sends the whole object and replaces it with the server's reply. The country
 * list decides the payroll labels and the certification notice. Small helpers wrap each MudBlazor
 * component in its own render region, so callers can reuse local sequence numbers.
 */
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;

namespace belvaTo.Admin.Shared.Features.Workforce.Pages;

/// <summary>The shop's shifts, departments and roster rules.</summary>
[Route("/admin/workforce/settings")]
public class WorkforceSettingsPage : ComponentBase
{
    /// <summary>
    /// Fetches and stores the settings object; used only by OnInitializedAsync and Save.
    /// </summary>
    [Inject] private IWorkforceApi Api { get; set; } = default!;
    /// <summary>
    /// Used only to fetch the list of payroll countries during initialization.
    /// </summary>
    [Inject] private IPayrollApi PayrollApi { get; set; } = default!;
    /// <summary>
    /// Starts empty and is replaced only when the country fetch succeeds. While it stays empty,
    /// Country resolves to null and the payroll labels use their fallbacks.
    /// </summary>
    private List<PayrollCountryDto> _countries = new();
    /// <summary>
    /// Supplies ShopId for loading and saving, and ShopName for naming the first site.
    /// </summary>
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Gives the device position for UseHere; a null result is handled there with a warning.
    /// </summary>
    [Inject] private ILocationProvider Location { get; set; } = default!;
    /// <summary>
    /// The single object every field edits in place. It is null before loading, null after a failed
    /// load, and replaced by the server's copy after a successful save.
    /// </summary>
    private WorkforceSettingsDto? _s;
    /// <summary>
    /// True while Save is running. The header button reads it to disable itself and show "Saving…",
    /// so a second click cannot start another save.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Tells "still loading" apart from "loading finished with no data" when _s is null;
    /// BuildRenderTree picks its body from the pair.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Holds the date picker's value between picking a day and pressing Add day; AddHoliday clears
    /// it.
    /// </summary>
    private DateTime? _newHoliday;

    /// <summary>
    /// Icon markup constants, passed as Icon or StartIcon parameters to the MudBlazor components
    /// below.
    /// </summary>
    private const string TuneIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 18c0 .55.45 1 1 1h5v-2H4c-.55 0-1 .45-1 1zM3 6c0 .55.45 1 1 1h9V5H4c-.55 0-1 .45-1 1zm10 14v-1h7c.55 0 1-.45 1-1s-.45-1-1-1h-7v-1c0-.55-.45-1-1-1s-1 .45-1 1v4c0 .55.45 1 1 1s1-.45 1-1zM7 10v1H4c-.55 0-1 .45-1 1s.45 1 1 1h3v1c0 .55.45 1 1 1s1-.45 1-1v-4c0-.55-.45-1-1-1s-1 .45-1 1zm14 2c0-.55-.45-1-1-1h-9v2h9c.55 0 1-.45 1-1zm-5-3c.55 0 1-.45 1-1V7h3c.55 0 1-.45 1-1s-.45-1-1-1h-3V4c0-.55-.45-1-1-1s-1 .45-1 1v4c0 .55.45 1 1 1z\"/>";
    private const string SaveIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.59 3.59c-.38-.38-.89-.59-1.42-.59H5c-1.11 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V7.83c0-.53-.21-1.04-.59-1.41l-2.82-2.83zM12 19c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm1-10H7c-1.1 0-2-.9-2-2s.9-2 2-2h6c1.1 0 2 .9 2 2s-.9 2-2 2z\"/>";
    private const string PlaceIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M12 2c-4.2 0-8 3.22-8 8.2 0 3.18 2.45 6.92 7.34 11.23.38.33.95.33 1.33 0C17.55 17.12 20 13.38 20 10.2 20 5.22 16.2 2 12 2zm0 10c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\" enable-background=\"new\"/></g>";
    private const string MyLocationIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 8c-2.21 0-4 1.79-4 4s1.79 4 4 4 4-1.79 4-4-1.79-4-4-4zm8.94 3c-.46-4.17-3.77-7.48-7.94-7.94V2c0-.55-.45-1-1-1s-1 .45-1 1v1.06C6.83 3.52 3.52 6.83 3.06 11H2c-.55 0-1 .45-1 1s.45 1 1 1h1.06c.46 4.17 3.77 7.48 7.94 7.94V22c0 .55.45 1 1 1s1-.45 1-1v-1.06c4.17-.46 7.48-3.77 7.94-7.94H22c.55 0 1-.45 1-1s-.45-1-1-1h-1.06zM12 19c-3.87 0-7-3.13-7-7s3.13-7 7-7 7 3.13 7 7-3.13 7-7 7z\"/>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM9 9h6c.55 0 1 .45 1 1v8c0 .55-.45 1-1 1H9c-.55 0-1-.45-1-1v-8c0-.55.45-1 1-1zm6.5-5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1h-2.5z\"/>";
    private const string AddLocationIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\" y=\"0\"/></g><g><path d=\"M19,0c0.55,0,1,0.45,1,1v2h2c0.55,0,1,0.45,1,1s-0.45,1-1,1h-2v2c0,0.55-0.45,1-1,1s-1-0.45-1-1V5h-2c-0.55,0-1-0.45-1-1 s0.45-1,1-1h2V1C18,0.45,18.45,0,19,0z M12,12c1.1,0,2-0.9,2-2s-0.9-2-2-2s-2,0.9-2,2S10.9,12,12,12z M14.72,2.47 C14.28,2.83,14,3.38,14,4c0,1.1,0.9,2,2,2h1v1c0,1.1,0.9,2,2,2c0.32,0,0.62-0.08,0.89-0.21C19.96,9.24,20,9.71,20,10.2 c0,3.18-2.45,6.92-7.34,11.23c-0.38,0.33-0.95,0.33-1.33,0C6.45,17.12,4,13.38,4,10.2C4,5.22,7.8,2,12,2 C12.94,2,13.86,2.16,14.72,2.47z\"/></g>";
    private const string ScheduleIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm-.22-13h-.06c-.4 0-.72.32-.72.72v4.72c0 .35.18.68.49.86l4.15 2.49c.34.2.78.1.98-.24.21-.34.1-.79-.25-.99l-3.87-2.3V7.72c0-.4-.32-.72-.72-.72z\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string DepartmentsIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M17,11h3c1.11,0,2-0.9,2-2V5c0-1.11-0.9-2-2-2h-3c-1.11,0-2,0.9-2,2v1H9.01V5c0-1.11-0.9-2-2-2H4C2.9,3,2,3.9,2,5v4 c0,1.11,0.9,2,2,2h3c1.11,0,2-0.9,2-2V8H11v7.01c0,1.65,1.34,2.99,2.99,2.99H15v1c0,1.11,0.9,2,2,2h3c1.11,0,2-0.9,2-2v-4 c0-1.11-0.9-2-2-2h-3c-1.11,0-2,0.9-2,2v1h-1.01C13.45,16,13,15.55,13,15.01V8h2v1C15,10.1,15.9,11,17,11z\"/>";
    private const string RuleIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M15.83,10.29l-2.12-2.12c-0.39-0.39-0.39-1.02,0-1.41l0,0c0.39-0.39,1.02-0.39,1.41,0l1.41,1.41l3.54-3.54 c0.39-0.39,1.02-0.39,1.41,0l0,0c0.39,0.39,0.39,1.02,0,1.41l-4.24,4.24C16.85,10.68,16.22,10.68,15.83,10.29z M10,7H3 C2.45,7,2,7.45,2,8v0c0,0.55,0.45,1,1,1h7c0.55,0,1-0.45,1-1v0C11,7.45,10.55,7,10,7z M20.29,12.71L20.29,12.71 c-0.39-0.39-1.02-0.39-1.41,0L17,14.59l-1.88-1.88c-0.39-0.39-1.02-0.39-1.41,0l0,0c-0.39,0.39-0.39,1.02,0,1.41L15.59,16 l-1.88,1.88c-0.39,0.39-0.39,1.02,0,1.41l0,0c0.39,0.39,1.02,0.39,1.41,0L17,17.41l1.88,1.88c0.39,0.39,1.02,0.39,1.41,0l0,0 c0.39-0.39,0.39-1.02,0-1.41L18.41,16l1.88-1.88C20.68,13.73,20.68,13.1,20.29,12.71z M10,15H3c-0.55,0-1,0.45-1,1v0 c0,0.55,0.45,1,1,1h7c0.55,0,1-0.45,1-1v0C11,15.45,10.55,15,10,15z\"/></g>";
    private const string PayrollIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 11.5v4c0 .83.67 1.5 1.5 1.5S7 16.33 7 15.5v-4c0-.83-.67-1.5-1.5-1.5S4 10.67 4 11.5zm6 0v4c0 .83.67 1.5 1.5 1.5s1.5-.67 1.5-1.5v-4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5zM3.5 22h16c.83 0 1.5-.67 1.5-1.5s-.67-1.5-1.5-1.5h-16c-.83 0-1.5.67-1.5 1.5S2.67 22 3.5 22zM16 11.5v4c0 .83.67 1.5 1.5 1.5s1.5-.67 1.5-1.5v-4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5zM10.57 1.49l-7.9 4.16c-.41.21-.67.64-.67 1.1C2 7.44 2.56 8 3.25 8h16.51C20.44 8 21 7.44 21 6.75c0-.46-.26-.89-.67-1.1l-7.9-4.16c-.58-.31-1.28-.31-1.86 0z\"/>";

    /// <summary>
    /// Finds the country whose CountryCode equals the settings' code. It is null while _s is null,
    /// when no entry matches, or when the list is empty. It is computed again on every access, so
    /// changing the country select updates the labels on the next render.
    /// </summary>
    private PayrollCountryDto? Country => _countries.FirstOrDefault(c => c.CountryCode == _s?.CountryCode);
    /// <summary>
    /// Falls back to "UIF" and "SDL" when no country resolves. PayrollTab treats a country value of
    /// "—" as "this scheme does not exist" and disables the matching field.
    /// </summary>
    private string SocialName => Country?.SocialSecurityName ?? "UIF";
    private string LevyName => Country?.PayrollLevyName ?? "SDL";

    /// <summary>
    /// Always renders the title and header, then exactly one body. If _s is null and _loaded is
    /// true, it shows the error state with a retry. If _s is null and _loaded is false, it shows a
    /// progress bar. Otherwise it shows the five tabs. The early returns keep every tab method from
    /// running while _s is null, which is why they can use _s! without checks.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The PageTitle content becomes the browser document title.
        builder.AddAttribute(1, "ChildContent", Text("Times settings — iNdex Admin"));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Times settings");
        builder.AddComponentParameter(4, "Icon", TuneIcon);
        builder.AddComponentParameter(5, "Subtitle", "Where people work, which shifts exist, and the clocking rules");
        // The Save button lives in the header so it stays visible on every tab. Its disabled state
        // and label are read again on each render from _saving and _s.
        builder.AddAttribute(6, "Actions", (RenderFragment)(a =>
        {
            a.OpenComponent<MudButton>(0);
            a.AddComponentParameter(1, "Variant", Variant.Filled);
            a.AddComponentParameter(2, "Color", Color.Primary);
            a.AddComponentParameter(3, "StartIcon", SaveIcon);
            a.AddComponentParameter(4, "Disabled", _saving || _s is null);
            // EventCallback.Factory with this as the receiver makes Blazor re-render the page
            // after Save's task finishes, so the label and disabled state update.
            a.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            a.AddAttribute(6, "ChildContent", Text(_saving ? "Saving…" : "Save settings"));
            a.CloseComponent();
        }));
        builder.CloseComponent();

        // Load finished but produced no settings, either because the response carried no data or
        // because the call threw.
        if (_s is null && _loaded)
        {
            builder.OpenComponent<EmptyState>(7);
            builder.AddComponentParameter(8, "IsError", true);
            builder.AddComponentParameter(9, "Title", "Couldn't load Times settings");
            builder.AddComponentParameter(10, "Message", "Check your connection and try again.");
            builder.AddComponentParameter(11, "ActionText", "Try again");
            // Retry reruns the whole initialization, including the country fetch.
            builder.AddComponentParameter(12, "OnAction", EventCallback.Factory.Create(this, Retry));
            builder.CloseComponent();
            return;
        }

        // _loaded is still false, either on first load or during a Retry.
        if (_s is null)
        {
            builder.OpenComponent<MudProgressLinear>(13);
            builder.AddComponentParameter(14, "Indeterminate", true);
            builder.AddComponentParameter(15, "Color", Color.Primary);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTabs>(16);
        builder.AddComponentParameter(17, "Elevation", 0);
        builder.AddComponentParameter(18, "Rounded", true);
        builder.AddComponentParameter(19, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(20, "TabPanelsClass", "pt-4");
        // Each content argument is a method group such as SitesTab. It fits the RenderFragment
        // delegate because it takes a RenderTreeBuilder and returns nothing.
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(tabs =>
        {
            Tab(tabs, 0, "Sites", PlaceIcon, SitesTab);
            Tab(tabs, 1, "Shifts", ScheduleIcon, ShiftsTab);
            Tab(tabs, 2, "Departments & positions", DepartmentsIcon, DepartmentsTab);
            Tab(tabs, 3, "Clocking rules", RuleIcon, ClockingTab);
            Tab(tabs, 4, "Payroll & statutory", PayrollIcon, PayrollTab);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one editable card per site, followed by the two add buttons. Every field's setter
    /// writes directly into the site object held in _s.Sites.
    /// </summary>
    private void SitesTab(RenderTreeBuilder b)
    {
        Hint(b, 0, "A site is a place staff clock in at. Phone clock-ins must be within the radius; the till never needs GPS.");
        // The empty card appears above the add buttons only while the list has no sites; the
        // buttons are always shown.
        if (_s!.Sites.Count == 0)
            EmptyCard(b, 1, PlaceIcon, "No sites yet", "Add your shop as a site so phone clock-ins can be checked against its location.");

        // A foreach loop variable is fresh on each pass, so each row's lambdas, including remove
        // and UseHere, act on that row's own site and not the last one.
        foreach (var site in _s.Sites)
        {
            // Every row reuses sequence number 2. Blazor expects loop bodies to repeat the same
            // sequence and matches rows by position when it compares renders.
            RowCard(b, 2, grid =>
            {
                Item(grid, 0, 12, 4, null, f => TextField(f, 0, "Name", site.Name, v => site.Name = v, Margin.Dense));
                Item(grid, 1, 6, 2, null, f => DecimalField(f, 0, "Latitude", site.Latitude, v => site.Latitude = v));
                Item(grid, 2, 6, 2, null, f => DecimalField(f, 0, "Longitude", site.Longitude, v => site.Longitude = v));
                // The radius is kept between 10 and 5000 metres by the numeric field's Min and
                // Max.
                Item(grid, 3, 6, 2, null, f => IntField(f, 0, "Radius (m)", site.RadiusMetres, v => site.RadiusMetres = v, 10, 5000, Margin.Dense));
                Item(grid, 4, 6, 2, null, f =>
                {
                    // UseHere is asynchronous. The EventCallback waits for it and then re-renders,
                    // so the new coordinates appear in the row.
                    TooltipButton(f, 0, "Use this device's location", MyLocationIcon,
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => UseHere(site)));
                    TooltipButton(f, 1, "Remove site", DeleteIcon,
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => { _s!.Sites.Remove(site); }), Color.Error);
                }, "d-flex gap-1 justify-end");
            });
        }

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "d-flex gap-2 flex-wrap");
        // AddSite only appends a named site. The second button also fills in the device's
        // coordinates through AddHereSite.
        Button(b, 5, "Add site", Variant.Outlined, EventCallback.Factory.Create<MouseEventArgs>(this, AddSite), AddLocationIcon);
        Button(b, 6, "Add a site where I am now", Variant.Text, EventCallback.Factory.Create<MouseEventArgs>(this, AddHereSite), MyLocationIcon);
        b.CloseElement();
    }

    /// <summary>
    /// Renders one card per shift template. Start and end are stored as minutes since midnight and
    /// edited through time pickers.
    /// </summary>
    private void ShiftsTab(RenderTreeBuilder b)
    {
        Hint(b, 0, "Shift templates go on each person's weekly roster. An end time earlier than the start means the shift runs past midnight.");
        if (_s!.ShiftTemplates.Count == 0)
            EmptyCard(b, 1, ScheduleIcon, "No shifts yet", "Add the shifts you work (e.g. Morning 07:00–15:00) and put them on each person's roster.");

        foreach (var t in _s.ShiftTemplates)
        {
            RowCard(b, 2, grid =>
            {
                Item(grid, 0, 12, 3, null, f => TextField(f, 0, "Name", t.Name, v => t.Name = v, Margin.Dense));
                // For example, StartMinutes 420 shows as 07:00 and EndMinutes 900 shows as 15:00.
                // Start 1320 with end 360 is the overnight 22:00–06:00 case the hint describes.
                Item(grid, 1, 6, 2, null, f => TimeField(f, 0, "Start", t.StartMinutes, v => t.StartMinutes = v));
                Item(grid, 2, 6, 2, null, f => TimeField(f, 0, "End", t.EndMinutes, v => t.EndMinutes = v));
                // The unpaid break is kept between 0 and 240 minutes by the field's bounds.
                Item(grid, 3, 6, 2, null, f => IntField(f, 0, "Unpaid break (min)", t.UnpaidBreakMinutes, v => t.UnpaidBreakMinutes = v, 0, 240, Margin.Dense));
                Item(grid, 4, 4, 2, null, f => Switch(f, 0, "Active", t.Active, v => t.Active = v));
                Item(grid, 5, 2, 1, null, f => TooltipButton(f, 0, "Remove shift", DeleteIcon,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { _s!.ShiftTemplates.Remove(t); }), Color.Error), "d-flex justify-end");
            });
        }

        // Only the name is set on a new template; every other field keeps ShiftTemplateDto's
        // defaults until the user edits it.
        Button(b, 3, "Add shift", Variant.Outlined,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => { _s!.ShiftTemplates.Add(new ShiftTemplateDto { Name = "New shift" }); }), AddIcon);
    }

    /// <summary>
    /// Places the two lists side by side from the md breakpoint up (six of twelve columns each) and
    /// stacks them on narrower screens.
    /// </summary>
    private void DepartmentsTab(RenderTreeBuilder b)
    {
        Grid(b, 0, 3, g =>
        {
            Item(g, 0, 12, null, 6, c => NamedList(c, 0, "Departments", _s!.Departments, "Department name", "Remove department", "Add department"));
            Item(g, 1, 12, null, 6, c => NamedList(c, 0, "Positions", _s!.Positions, "Position name", "Remove position", "Add position"));
        });
    }

    /// <summary>
    /// Shared by departments and positions. It receives the list object itself, so the add and
    /// remove buttons change _s.Departments or _s.Positions directly. The region lets its numbering
    /// start at 0 wherever it is placed.
    /// </summary>
    private void NamedList(RenderTreeBuilder b, int seq, string title, List<NamedItemDto> items, string label, string removeText, string addText)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "p");
        b.AddAttribute(1, "class", "ix-section-title");
        b.AddContent(2, title);
        b.CloseElement();
        foreach (var item in items)
        {
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "d-flex gap-2 align-center mb-2");
            TextField(b, 5, label, item.Name, v => item.Name = v, Margin.Dense);
            TooltipButton(b, 6, removeText, DeleteIcon,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { items.Remove(item); }), Color.Error, Size.Small);
            b.CloseElement();
        }
        // A new entry has NamedItemDto's default name and shows as an empty text field ready to
        // fill in.
        Button(b, 7, addText, Variant.Text, EventCallback.Factory.Create<MouseEventArgs>(this, () => { items.Add(new NamedItemDto()); }), AddIcon);
        b.CloseRegion();
    }

    /// <summary>
    /// Edits the clocking rules object. Some WhatsApp options appear only when the options they
    /// depend on are set.
    /// </summary>
    private void ClockingTab(RenderTreeBuilder b)
    {
        Grid(b, 0, 2, g =>
        {
            // Clocking is read once per render, and every field below reads and writes through
            // this same object.
            var c = _s!.Clocking;
            // The bounds set what each field accepts: early clock-in and late grace 0–120 minutes,
            // late clock-out grace 0–240, auto-close 30–1440 (up to one day), and long shift 8–24
            // hours.
            Item(g, 0, 12, 6, 3, f => IntField(f, 0, "Can clock in early by (min)", c.EarlyClockInMinutes, v => c.EarlyClockInMinutes = v, 0, 120));
            Item(g, 1, 12, 6, 3, f => IntField(f, 0, "Late after (min)", c.LateGraceMinutes, v => c.LateGraceMinutes = v, 0, 120));
            Item(g, 2, 12, 6, 3, f => IntField(f, 0, "Late clock-out grace (min)", c.LateClockOutMinutes, v => c.LateClockOutMinutes = v, 0, 240));
            Item(g, 3, 12, 6, 3, f => IntField(f, 0, "Auto-close forgotten clock-out after (min)", c.AutoCloseAfterMinutes, v => c.AutoCloseAfterMinutes = v, 30, 1440));
            Item(g, 4, 12, 6, 3, f => IntField(f, 0, "Flag shifts longer than (h)", c.LongShiftHours, v => c.LongShiftHours = v, 8, 24));
            // The stored values are whole minutes: 0, 5 or 15. Zero is labelled "The minute".
            Item(g, 5, 12, 6, 3, f => Select(f, 0, "Round worked time to", c.RoundToMinutes, v => c.RoundToMinutes = v, o =>
            {
                Option(o, 0, 0, Text("The minute"));
                Option(o, 1, 5, Text("5 minutes"));
                Option(o, 2, 15, Text("15 minutes"));
            }));
            // The generic Select takes GeofenceMode as its type, so the stored value is the enum
            // member and not its label.
            Item(g, 6, 12, 6, 3, f => Select(f, 0, "Phone outside the site radius", c.GeofenceMode, v => c.GeofenceMode = v, o =>
            {
                Option(o, 0, GeofenceMode.Block, Text("Refuse the clock-in"));
                Option(o, 1, GeofenceMode.Flag, Text("Accept but flag for review"));
            }));
            Item(g, 7, 12, 6, 3, f => Switch(f, 0, "Phone clock-ins need location", c.RequireGeofenceForMobile, v => c.RequireGeofenceForMobile = v));
            Item(g, 8, 12, 6, 4, f => Switch(f, 0, "Allow clock-in when not on the roster (flagged)", c.AllowUnscheduledClockIn, v => c.AllowUnscheduledClockIn = v));
            Item(g, 9, 12, 6, 4, f => Switch(f, 0, "A manager must approve every entry before it is paid", c.RequireApprovalBeforePay, v => c.RequireApprovalBeforePay = v));
            Item(g, 10, 12, 6, 4, f => Switch(f, 0, "Breaks are paid", c.BreaksPaidByDefault, v => c.BreaksPaidByDefault = v));
            Item(g, 11, 12, 6, 4, f => Switch(f, 0, "Staff may clock by WhatsApp (IN / OUT to the shop number)", c.AllowWhatsAppClocking, v => c.AllowWhatsAppClocking = v));
            // The two WhatsApp sub-options are rendered only while WhatsApp clocking is on.
            // Turning it off hides them but leaves their values in the object, and they are still
            // saved.
            if (c.AllowWhatsAppClocking)
            {
                Item(g, 12, 12, 6, 4, f =>
                {
                    Switch(f, 0, "Send a location link instead (needs mobile data)", c.ClockLinkInsteadOfShare, v => c.ClockLinkInsteadOfShare = v);
                    Caption(f, 1, "Off (best for most teams): staff share their current location inside WhatsApp, so WhatsApp bundles are enough. On: they get a one-time link that opens in the browser and needs normal data.");
                });
                // The selfie option applies only to share mode, so it is hidden whenever the
                // location-link option is on.
                if (!c.ClockLinkInsteadOfShare)
                {
                    Item(g, 13, 12, 6, 4, f =>
                    {
                        Switch(f, 0, "Also ask for a selfie", c.RequireWhatsAppSelfie, v => c.RequireWhatsAppSelfie = v);
                        Caption(f, 1, "WhatsApp can't share a live location with a business, so a fresh selfie shows it's really them. You see it on the attendance entry. Forwarded photos are refused.");
                    });
                }
            }
        });

        // The alert sits below the grid at sequence 1, so it shows however many switches the grid
        // rendered above it.
        Alert(b, 1, Severity.Info, Text("A forgotten clock-out is never paid as a full shift. It is closed at the scheduled end and lands in the review queue for a manager to confirm."), "mt-3");
    }

    /// <summary>
    /// Edits the payroll country, tax references, employee number prefix, time zone and extra
    /// company holidays. Labels and disabled states follow the selected country.
    /// </summary>
    private void PayrollTab(RenderTreeBuilder b)
    {
        Grid(b, 0, 2, g =>
        {
            Item(g, 0, 12, 4, null, f => Select(f, 0, "Payroll country", _s!.CountryCode, v => _s!.CountryCode = v, o =>
            {
                // Every option uses sequence 0 inside the loop; Option wraps each one in its own
                // region. If the country list is empty, the select has no options.
                foreach (var c in _countries)
                    Option(o, 0, c.CountryCode, Text($"{c.CountryName} ({c.TaxAuthority} · {c.CurrencySymbol})"));
            }, "Decides the tax tables, contributions, hours and public holidays."));

            // The country is looked up once here so the certification notice tests and shows one
            // consistent entry.
            var cc = Country;
            if (cc is not null)
            {
                Item(g, 1, 12, 8, null, f =>
                {
                    // A verified country shows only the success notice, and the return skips the
                    // warning. An unverified one shows the warning instead.
                    if (cc.Verified)
                    {
                        Alert(f, 0, Severity.Success, Text($"{cc.CountryName} rule pack {cc.RuleSetVersion} ({cc.TaxYearStart} → {cc.TaxYearEnd}) is certified."));
                        return;
                    }
                    Alert(f, 1, Severity.Warning, t =>
                    {
                        t.AddContent(0, $"{cc.CountryName} rule pack {cc.RuleSetVersion} is ");
                        // Only the fixed bold fragment is passed as markup. The country's
                        // TaxAuthority is added as plain content, so Blazor encodes it.
                        t.AddMarkupContent(1, "<b>not yet certified</b> against ");
                        t.AddContent(2, cc.TaxAuthority);
                        t.AddContent(3, "'s current tables — every pay run will carry a warning until a local practitioner has checked the figures.");
                    });
                });
            }

            // The label names the country's tax authority, or "SARS" when no country resolves; the
            // value is always stored in PayeReference.
            Item(g, 2, 12, 4, null, f => TextField(f, 0, "PAYE reference (" + (Country?.TaxAuthority ?? "SARS") + ")", _s!.PayeReference, v => _s!.PayeReference = v));
            // Whatever the label says, the value goes to UifReference. The field is disabled when
            // the country reports "—" for its social security scheme.
            Item(g, 3, 12, 4, null, f => TextField(f, 0, SocialName + " reference", _s!.UifReference, v => _s!.UifReference = v, disabled: SocialName == "—"));
            Item(g, 4, 12, 4, null, f => TextField(f, 0, LevyName + " reference", _s!.SdlReference, v => _s!.SdlReference = v, disabled: LevyName == "—"));
            // With no levy ("—"), the switch is disabled and its label changes, but SdlExempt
            // keeps its current value and is still saved.
            Item(g, 5, 12, 6, null, f => Switch(f, 0,
                LevyName == "—" ? "No payroll levy in this country" : LevyName + " exempt (payroll under the threshold)",
                _s!.SdlExempt, v => _s!.SdlExempt = v, LevyName == "—"));
            Item(g, 6, 12, 3, null, f => TextField(f, 0, "Employee number prefix", _s!.EmployeeNumberPrefix, v => _s!.EmployeeNumberPrefix = v));
            Item(g, 7, 12, 3, null, f => TextField(f, 0, "Time zone", _s!.TimeZone, v => _s!.TimeZone = v));
            // Leaving both sm and md empty makes this item span the full width at every
            // breakpoint.
            Item(g, 8, 12, null, null, f =>
            {
                f.OpenElement(0, "p");
                f.AddAttribute(1, "class", "ix-section-title mt-3");
                f.AddAttribute(2, "style", "margin-bottom:4px");
                f.AddContent(3, "Extra company holidays");
                f.CloseElement();
                Caption(f, 4, "Days paid at the public-holiday rate on top of the official South African calendar (e.g. a shutdown day).");

                f.OpenElement(5, "div");
                f.AddAttribute(6, "class", "d-flex gap-2 align-center flex-wrap mt-2");
                // One closable chip per extra holiday. Closing a chip removes the first equal
                // entry from the list, and the display text comes from Wf.D.
                foreach (var h in _s!.ExtraHolidays)
                {
                    f.OpenComponent<MudChip<string>>(7);
                    f.AddComponentParameter(8, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, () => { _s!.ExtraHolidays.Remove(h); }));
                    f.AddAttribute(9, "ChildContent", (RenderFragment)(t => t.AddContent(0, Wf.D(h))));
                    f.CloseComponent();
                }

                // Date and DateChanged are wired by hand, so the picked date only updates
                // _newHoliday and nothing is added until Add day is pressed.
                f.OpenComponent<MudDatePicker>(10);
                f.AddComponentParameter(11, "Date", _newHoliday);
                f.AddComponentParameter(12, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, (DateTime? d) => { _newHoliday = d; }));
                f.AddComponentParameter(13, "Variant", Variant.Outlined);
                f.AddComponentParameter(14, "Margin", Margin.Dense);
                f.AddComponentParameter(15, "Label", "Add a day");
                f.AddComponentParameter(16, "Style", "max-width:200px");
                f.CloseComponent();

                // The button is disabled until a date is picked, and disabled again after
                // AddHoliday clears _newHoliday.
                Button(f, 17, "Add day", Variant.Outlined, EventCallback.Factory.Create<MouseEventArgs>(this, AddHoliday), disabled: !_newHoliday.HasValue);
                f.CloseElement();
            });
        });
    }

    /// <summary>
    /// Wraps a fixed string as a RenderFragment, used for every ChildContent that is plain text.
    /// </summary>
    private static RenderFragment Text(string text) => t => t.AddContent(0, text);

    /// <summary>
    /// Like every helper below, it opens a region at the caller's sequence number. Inside a region
    /// numbering starts again, so each helper can use 0, 1, 2… and callers only pick one number per
    /// call.
    /// </summary>
    private static void Tab(RenderTreeBuilder b, int seq, string text, string icon, RenderFragment content)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudTabPanel>(0);
        b.AddComponentParameter(1, "Text", text);
        b.AddComponentParameter(2, "Icon", icon);
        b.AddAttribute(3, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Muted body text shown at the top of a tab.
    /// </summary>
    private static void Hint(RenderTreeBuilder b, int seq, string text)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.body2);
        b.AddComponentParameter(2, "Class", "ix-muted mb-3");
        b.AddAttribute(3, "ChildContent", Text(text));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Small muted text; d-block puts it on its own line under a switch or title.
    /// </summary>
    private static void Caption(RenderTreeBuilder b, int seq, string text)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.caption);
        b.AddComponentParameter(2, "Class", "ix-muted d-block");
        b.AddAttribute(3, "ChildContent", Text(text));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// A compact empty-state panel inside a flat card, used when a tab's list has no entries.
    /// </summary>
    private static void EmptyCard(RenderTreeBuilder b, int seq, string icon, string title, string message)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudPaper>(0);
        b.AddComponentParameter(1, "Class", "glass-card mb-2");
        b.AddComponentParameter(2, "Elevation", 0);
        b.AddAttribute(3, "ChildContent", (RenderFragment)(p =>
        {
            p.OpenComponent<EmptyState>(0);
            p.AddComponentParameter(1, "Compact", true);
            p.AddComponentParameter(2, "Icon", icon);
            p.AddComponentParameter(3, "Title", title);
            p.AddComponentParameter(4, "Message", message);
            p.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The card each list row sits in. It holds a grid with spacing 2 and vertically centred items,
    /// filled by the caller's Item calls.
    /// </summary>
    private static void RowCard(RenderTreeBuilder b, int seq, RenderFragment gridContent)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudPaper>(0);
        b.AddComponentParameter(1, "Class", "glass-card pa-3 mb-2");
        b.AddComponentParameter(2, "Elevation", 0);
        b.AddAttribute(3, "ChildContent", (RenderFragment)(p => Grid(p, 0, 2, gridContent, "align-center")));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// MudGrid with the given spacing. Class is only set when a value is given, so the grid
    /// otherwise keeps its default classes.
    /// </summary>
    private static void Grid(RenderTreeBuilder b, int seq, int spacing, RenderFragment content, string? cls = null)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudGrid>(0);
        b.AddComponentParameter(1, "Spacing", spacing);
        if (cls is not null) b.AddComponentParameter(2, "Class", cls);
        b.AddAttribute(3, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Column widths are on MudBlazor's twelve-column grid. For example, xs 12 with sm 4 is full
    /// width on phones and a third of the row from sm up. sm and md are left out when null, so
    /// narrower settings carry upward.
    /// </summary>
    private static void Item(RenderTreeBuilder b, int seq, int xs, int? sm, int? md, RenderFragment content, string? cls = null)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudItem>(0);
        b.AddComponentParameter(1, "xs", xs);
        if (sm is not null) b.AddComponentParameter(2, "sm", sm.Value);
        if (md is not null) b.AddComponentParameter(3, "md", md.Value);
        if (cls is not null) b.AddComponentParameter(4, "Class", cls);
        b.AddAttribute(5, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// A dense MudAlert. The content is a RenderFragment, so callers can mix plain text with
    /// markup, as the certification warning does.
    /// </summary>
    private static void Alert(RenderTreeBuilder b, int seq, Severity severity, RenderFragment content, string? cls = null)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudAlert>(0);
        b.AddComponentParameter(1, "Severity", severity);
        b.AddComponentParameter(2, "Dense", true);
        if (cls is not null) b.AddComponentParameter(3, "Class", cls);
        b.AddAttribute(4, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The icon is optional, and StartIcon is left out when it is null. Disabled is always sent, so
    /// leaving the argument out means enabled.
    /// </summary>
    private static void Button(RenderTreeBuilder b, int seq, string text, Variant variant, EventCallback<MouseEventArgs> onClick, string? icon = null, bool disabled = false)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "Variant", variant);
        if (icon is not null) b.AddComponentParameter(2, "StartIcon", icon);
        b.AddComponentParameter(3, "Disabled", disabled);
        b.AddComponentParameter(4, "OnClick", onClick);
        b.AddAttribute(5, "ChildContent", Text(text));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The tooltip text is also the icon button's aria-label, so the icon-only button has an
    /// accessible name.
    /// </summary>
    private static void TooltipButton(RenderTreeBuilder b, int seq, string text, string icon, EventCallback<MouseEventArgs> onClick, Color color = Color.Default, Size size = Size.Medium)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudTooltip>(0);
        b.AddComponentParameter(1, "Text", text);
        b.AddAttribute(2, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<MudIconButton>(0);
            t.AddComponentParameter(1, "Icon", icon);
            t.AddComponentParameter(2, "Size", size);
            t.AddComponentParameter(3, "Color", color);
            t.AddComponentParameter(4, "aria-label", text);
            t.AddComponentParameter(5, "OnClick", onClick);
            t.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// An instance method, unlike the static helpers, because EventCallback.Factory.Create needs
    /// this as the receiver. That makes the page re-render after every change and keeps derived
    /// state such as labels and hidden options current.
    /// </summary>
    private void TextField(RenderTreeBuilder b, int seq, string label, string value, Action<string> set, Margin margin = Margin.None, bool disabled = false)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", margin);
        b.AddComponentParameter(4, "Disabled", disabled);
        b.AddComponentParameter(5, "Value", value);
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, set));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Shows five decimal places, so a coordinate stored with six by UseHere appears rounded to
    /// five in the field.
    /// </summary>
    private void DecimalField(RenderTreeBuilder b, int seq, string label, double value, Action<double> set)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudNumericField<double>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", Margin.Dense);
        b.AddComponentParameter(4, "Format", "0.00000");
        b.AddComponentParameter(5, "Value", value);
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<double>(this, set));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// min and max become the numeric field's Min and Max; the setter receives whatever value the
    /// field reports.
    /// </summary>
    private void IntField(RenderTreeBuilder b, int seq, string label, int value, Action<int> set, int min, int max, Margin margin = Margin.None)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudNumericField<int>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", margin);
        b.AddComponentParameter(4, "Min", min);
        b.AddComponentParameter(5, "Max", max);
        b.AddComponentParameter(6, "Value", value);
        b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, set));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Converts stored minutes to a TimeSpan for the picker, so 420 becomes 07:00. The picker's
    /// result is passed through Wf.ToMins before the setter is called. HH:mm shows a 24-hour clock.
    /// </summary>
    private void TimeField(RenderTreeBuilder b, int seq, string label, int minutes, Action<int> set)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudTimePicker>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Time", (TimeSpan?)TimeSpan.FromMinutes(minutes));
        b.AddComponentParameter(3, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, (TimeSpan? v) => { set(Wf.ToMins(v)); }));
        b.AddComponentParameter(4, "Variant", Variant.Outlined);
        b.AddComponentParameter(5, "Margin", Margin.Dense);
        b.AddComponentParameter(6, "TimeFormat", "HH:mm");
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The label is the switch's ChildContent. disabled greys the switch out but leaves its value
    /// as it is.
    /// </summary>
    private void Switch(RenderTreeBuilder b, int seq, string text, bool value, Action<bool> set, bool disabled = false)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudSwitch<bool>>(0);
        b.AddComponentParameter(1, "Color", Color.Primary);
        b.AddComponentParameter(2, "Disabled", disabled);
        b.AddComponentParameter(3, "Value", value);
        b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, set));
        b.AddAttribute(5, "ChildContent", Text(text));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// T is inferred from value, so the options passed in must use the same type: int for rounding,
    /// GeofenceMode for the geofence choice, and the country code type for the payroll country.
    /// </summary>
    private void Select<T>(RenderTreeBuilder b, int seq, string label, T value, Action<T> set, RenderFragment items, string? helperText = null)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudSelect<T>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        if (helperText is not null) b.AddComponentParameter(3, "HelperText", helperText);
        b.AddComponentParameter(4, "Value", value);
        b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<T>(this, set));
        b.AddAttribute(6, "ChildContent", items);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// One MudSelectItem with a typed value and rendered content; T must match the enclosing
    /// Select.
    /// </summary>
    private static void Option<T>(RenderTreeBuilder b, int seq, T value, RenderFragment content)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudSelectItem<T>>(0);
        b.AddComponentParameter(1, "Value", value);
        b.AddAttribute(2, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Runs two independent fetches. A failure in the country list is swallowed, leaving _countries
    /// as it was. A failure in the settings shows a snackbar and leaves _s null. _loaded is set in
    /// either case, so the page then shows either the tabs or the error state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var c = await PayrollApi.GetCountriesAsync();
            _countries = c.Data ?? new();
        }
        catch { }
        try
        {
            var res = await Api.GetSettingsAsync(Session.ShopId ?? "");
            _s = res.Data;
            // The call returned without throwing but with no data. The response message is shown
            // if there is one, otherwise a generic one.
            if (_s is null) Snackbar.Add(res.Message ?? "Could not load settings", Severity.Error);
        }
        catch (Exception ex) { Snackbar.Add(ex.ToUserMessage(), Severity.Error); }
        _loaded = true;
    }

    /// <summary>
    /// Resetting _loaded first makes the page show the progress bar while the fetch is waiting,
    /// because an EventCallback re-renders once before the awaited task finishes. Otherwise the
    /// error state would stay on screen.
    /// </summary>
    private async Task Retry()
    {
        _loaded = false;
        await OnInitializedAsync();
    }

    /// <summary>
    /// The first site takes the shop's name, or "Main site" if there is none. Every later site is
    /// called "New site".
    /// </summary>
    private void AddSite()
    {
        _s!.Sites.Add(new WorkSiteDto { Name = _s.Sites.Count == 0 ? Session.ShopName ?? "Main site" : "New site" });
    }

    private void AddHoliday()
    {
        // Extra guard for an Add day click that arrives with no picked date.
        if (_newHoliday is null) return;
        var d = Wf.Iso(_newHoliday.Value);
        // The value from Wf.Iso is added only if it is not already in the list, so adding the same
        // day twice leaves one entry.
        if (!_s!.ExtraHolidays.Contains(d)) _s.ExtraHolidays.Add(d);
        _newHoliday = null;
    }

    /// <summary>
    /// Read the device's current position and drop it onto a site — the fast way to capture the
    /// till's exact location rather than typing coordinates by hand.
    /// </summary>
    private async Task UseHere(WorkSiteDto site)
    {
        // Asks the device for its position. The row is left unchanged if none is returned.
        var p = await Location.GetCurrentAsync();
        if (p is null)
        {
            Snackbar.Add("Could not read this device's location. Allow location access and try again.", Severity.Warning);
            return;
        }
        // Stored to six decimal places; for example, 12.34567891 becomes 12.345679.
        site.Latitude = Math.Round(p.Latitude, 6);
        site.Longitude = Math.Round(p.Longitude, 6);
        // The confirmation shows four decimals and the accuracy in whole metres; for example,
        // 12.3457 and an accuracy of 14.6 shown as ±15 m.
        Snackbar.Add($"Set to {site.Latitude:0.0000}, {site.Longitude:0.0000} (±{p.AccuracyMetres:0} m)", Severity.Success);
    }

    private async Task AddHereSite()
    {
        // The site is added before the location is read, so if the read fails it stays in the list
        // with default coordinates and can be fixed by hand.
        var site = new WorkSiteDto { Name = _s!.Sites.Count == 0 ? Session.ShopName ?? "Main site" : "New site" };
        _s.Sites.Add(site);
        await UseHere(site);
    }

    /// <summary>
    /// Sends the whole settings object. On success it replaces _s with the server's copy; on
    /// failure it keeps the local edits so the user can try again.
    /// </summary>
    private async Task Save()
    {
        // Guard for a call made before settings have loaded; the Save button is also disabled
        // then.
        if (_s is null) return;
        _saving = true;
        try
        {
            // The session's shop id takes priority, and the object keeps its own id only when the
            // session has none.
            _s.ShopId = Session.ShopId ?? _s.ShopId;
            var res = await Api.SaveSettingsAsync(_s);
            if (res.Success && res.Data is not null)
            {
                // Every field is redrawn from the saved copy on the next render, so values set by
                // the server show up.
                _s = res.Data;
                Snackbar.Add("Settings saved", Severity.Success);
            }
            else Snackbar.Add(res.Message ?? "Could not save", Severity.Error);
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.ToUserMessage(), Severity.Error);
        }
        finally
        {
            // Runs whether the save succeeded, failed or threw, so the Save button is always
            // enabled again.
            _saving = false;
        }
    }
}
