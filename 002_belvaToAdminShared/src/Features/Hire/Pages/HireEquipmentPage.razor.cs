/*
 * A Blazor admin page, with its markup written by hand in BuildRenderTree, lists the shop's hire
 * assets as linked cards. It has a debounced text search and status filter chips above the list.
 * On first load it reads two query flags, fetches assets through IHireService for the session's
 * shop, and may then open the add dialog. _assets stays null until a load succeeds, and that null
 * decides between the error, skeleton, empty and grid views. _filter and _search feed the lazy
 * Shown sequence, which is worked out again on every render.
 */
#nullable disable
using belvaTo.Admin.Shared.Features.Hire.Components;
using belvaTo.Admin.Shared.Features.Hire.Dialogs;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Pages;

/// <summary>
/// Hire equipment — every distinct piece a business hires out, searchable
/// and filterable by where it is now.
/// </summary>
[Route("/admin/hire/equipment")]
public class HireEquipmentPage : ComponentBase
{
    /// <summary>
    /// Query flag: only the exact value "1" opens the add dialog after the first load, and only for
    /// managers.
    /// </summary>
    [SupplyParameterFromQuery] public string? Add { get; set; }
    /// <summary>
    /// Query flag: only the exact value "1" starts the page on the "service" filter.
    /// </summary>
    [SupplyParameterFromQuery] public string? Service { get; set; }
    /// <summary>
    /// Null means nothing has loaded yet. A failed reload leaves the earlier list in place, because
    /// LoadAsync only assigns this field on success.
    /// </summary>
    private List<HireAssetDto>? _assets;
    /// <summary>
    /// Holds a key from Filters, matched by In: "all", "service", or a Status value compared
    /// exactly.
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// Starts empty so Shown skips searching until the user types.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// LoadAsync clears this at the start of each call, so a retry hides the old message while it
    /// waits.
    /// </summary>
    private string? _error;

    [Inject] private ISnackbar Snackbar { get; set; }
    [Inject] private IDialogService Dialogs { get; set; }
    [Inject] private NavigationManager Nav { get; set; }
    [Inject] private UserSession Session { get; set; }
    [Inject] private IHireService Hire { get; set; }

    /// <summary>
    /// SVG inner markup strings, passed as Icon or StartIcon parameters to PageHeader, MudButton,
    /// MudTextField, EmptyState and MudIcon.
    /// </summary>
    private const string IconChecklist = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M5,5h2v1c0,1.1,0.9,2,2,2h6c1.1,0,2-0.9,2-2V5h2v5h2V5c0-1.1-0.9-2-2-2h-4.18C14.4,1.84,13.3,1,12,1S9.6,1.84,9.18,3H5 C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h6v-2H5V5z M12,3c0.55,0,1,0.45,1,1s-0.45,1-1,1s-1-0.45-1-1S11.45,3,12,3z\"/><path d=\"M21.75,12.25c-0.41-0.41-1.09-0.41-1.5,0L15.51,17l-2.26-2.25c-0.41-0.41-1.08-0.41-1.5,0l0,0c-0.41,0.41-0.41,1.09,0,1.5 l3.05,3.04c0.39,0.39,1.02,0.39,1.41,0l5.53-5.54C22.16,13.34,22.16,12.66,21.75,12.25z\"/></g></g>";
    private const string IconMap = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14.65 4.98l-5-1.75c-.42-.15-.88-.15-1.3-.01L4.36 4.56C3.55 4.84 3 5.6 3 6.46v11.850c0 1.41 1.41 2.37 2.72 1.86l2.93-1.14c.22-.09.47-.09.69-.01l5 1.75c.42.15.88.15 1.3.01l3.99-1.34c.81-.27 1.36-1.04 1.36-1.9V5.69c0-1.41-1.41-2.37-2.72-1.86l-2.93 1.14c-.22.08-.46.09-.69.01zM15 18.89l-6-2.11V5.11l6 2.11v11.67z\"/>";
    private const string IconAdd = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string IconSearch = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.230-.52-7.79 3.04-7.27 7.270.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string IconOffline = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M24 15c0-2.64-2.05-4.78-4.65-4.96C18.67 6.59 15.64 4 12 4c-1.33 0-2.57.36-3.65.97l1.49 1.49C10.51 6.17 11.23 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 .99-.48 1.85-1.21 2.4l1.41 1.41c1.09-.92 1.8-2.27 1.8-3.81zM3.71 4.56c-.39.39-.39 1.02 0 1.41l2.06 2.06h-.42c-3.28.35-5.76 3.34-5.29 6.79C.46 17.84 3.19 20 6.22 20h11.51l1.29 1.29c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L5.12 4.56c-.39-.39-1.02-.39-1.41 0zM6 18c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73l8 8H6z\"/>";
    private const string IconPin = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M12 2c-4.2 0-8 3.22-8 8.2 0 3.18 2.45 6.92 7.34 11.23.38.33.95.33 1.33 0C17.55 17.12 20 13.38 20 10.2 20 5.22 16.2 2 12 2zm0 10c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\" enable-background=\"new\"/></g>";

    /// <summary>
    /// Raw CSS added as markup at the end of every render. On screens narrower than 600px the chip
    /// row scrolls sideways and the card grid drops to one column.
    /// </summary>
    private const string Styles = """
        <style>
            .he-filters { display: flex; gap: 8px; flex-wrap: wrap; }
            .he-grid { display: grid; grid-template-columns: repeat(auto-fill, minmax(250px, 1fr)); gap: 12px; }
            .he-card { display: flex; flex-direction: column; gap: 4px; padding: 14px; border-radius: 14px; border: 1px solid var(--mud-palette-lines-default); background: var(--mud-palette-surface); color: inherit; text-decoration: none; }
            .he-card:hover { border-color: var(--mud-palette-primary); }
            .he-top { display: flex; justify-content: space-between; align-items: center; }
            .he-num { font-family: var(--ix-font-mono, monospace); font-weight: 800; font-size: 1.05rem; }
            .he-name { font-weight: 700; overflow-wrap: anywhere; }
            .he-small { font-size: .8rem; }
            .he-money { display: flex; gap: 16px; margin-top: 6px; flex-wrap: wrap; }
            .he-bar { height: 6px; border-radius: 3px; background: var(--mud-palette-lines-default); overflow: hidden; margin-top: 6px; }
            .he-bar > span { display: block; height: 100%; background: var(--mud-palette-success); }
            .he-where { display: flex; align-items: center; gap: 4px; color: var(--mud-palette-info); margin-top: 4px; }
            @media (max-width: 599px) { .he-filters { flex-wrap: nowrap; overflow-x: auto; scrollbar-width: none; } .he-grid { grid-template-columns: 1fr; } }
        </style>
        """;

    /// <summary>
    /// Falls back to an empty string when the session has no shop id, and that value goes to
    /// GetAssetsAsync unchanged.
    /// </summary>
    private string ShopId => Session.ShopId ?? "";

    /// <summary>
    /// Example: three assets that earned 100, 50 and 0 give "3 pieces · " followed by Money.F(150)
    /// and " earned". A single asset gives "1 piece".
    /// </summary>
    private string Subtitle => _assets is null
        ? "Everything you hire out"
        : $"{_assets.Count} piece{(_assets.Count == 1 ? "" : "s")} · {Money.F(_assets.Sum(a => a.Earned))} earned";

    /// <summary>
    /// "all" matches every asset and "service" matches any asset with ServiceDue set. Any other key
    /// is compared to Status with an exact, case-sensitive string match, so "Placed" only matches a
    /// Status of "Placed".
    /// </summary>
    private static bool In(HireAssetDto a, string k) => k switch
    {
        "all" => true,
        "service" => a.ServiceDue is not null,
        _ => a.Status == k,
    };

    /// <summary>
    /// Returns 0 before the first load. It counts across all assets, not the searched subset, and
    /// scans the full list on each call.
    /// </summary>
    private int Count(string k) => _assets?.Count(a => In(a, k)) ?? 0;

    /// <summary>
    /// The order here is the order of the chips. Each Key is what In tests and each Label is the
    /// text on the chip.
    /// </summary>
    private static readonly (string Key, string Label)[] Filters =
    [
        ("all", "All"),
        ("Available", "Available"),
        ("Out", "Out"),
        ("Workshop", "Workshop"),
        ("Placed", "At venues"),
        ("RentToOwn", "Rent-to-own"),
        ("service", "Service due"),
    ];

    /// <summary>
    /// The first four chips always show. "At venues", "Rent-to-own" and "Service due" appear only
    /// when at least one asset matches, so before loading only the four fixed chips are listed.
    /// </summary>
    private IEnumerable<(string Key, string Label)> ShownFilters =>
        Filters.Where(f => f.Key is "all" or "Available" or "Out" or "Workshop"
                           || Count(f.Key) > 0);

    private IEnumerable<HireAssetDto> Shown
    {
        get
        {
            // The status filter is applied before the search, so a search only looks within the
            // selected chip.
            IEnumerable<HireAssetDto> rows = (_assets ?? []).Where(a => In(a, _filter));
            if (_search.Length > 0)
            {
                // Keeps only the digits of the search text, so "A-42" becomes "42".
                string digits() => new(_search.Where(char.IsDigit).ToArray());
                // A row matches if its number, name, category and description joined with spaces
                // contain the trimmed search, ignoring case. It also matches by number: leading
                // 'A' and '-' characters and then leading zeros are stripped from AssetNumber, and
                // the result is compared with the search digits minus their leading zeros.
                // Example: searching "A-42" against "A-0042" fails the text test, but "0042"
                // becomes "42", which equals "42". A search of only spaces trims to "", which
                // every row contains.
                rows = rows.Where(a =>
                    $"{a.AssetNumber} {a.Name} {a.Category} {a.Description}"
                        .Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase)
                    || (digits() is { Length: > 0 } d
                        && a.AssetNumber.TrimStart('A', '-').TrimStart('0') == d.TrimStart('0')));
            }
            // Deferred: the query only runs when the grid loop enumerates it during rendering.
            return rows;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can pair each frame with the same frame
    /// on the next render. Those inside loops and conditionals repeat or are skipped rather than
    /// being renumbered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Equipment — Tillora Admin")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Equipment");
        builder.AddComponentParameter(5, "Icon", IconChecklist);
        builder.AddComponentParameter(6, "Subtitle", Subtitle);
        builder.AddComponentParameter(7, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(8);
            actions.AddComponentParameter(9, "Variant", Variant.Outlined);
            actions.AddComponentParameter(10, "StartIcon", IconMap);
            actions.AddComponentParameter(11, "Href", "/admin/hire");
            actions.AddComponentParameter(12, "ChildContent", (RenderFragment)(c => c.AddContent(13, "Map")));
            actions.CloseComponent();
            // Only managers get the add button. The same check guards the query-flag path in
            // OnInitializedAsync.
            if (Session.IsManager)
            {
                actions.OpenComponent<MudButton>(14);
                actions.AddComponentParameter(15, "Variant", Variant.Filled);
                actions.AddComponentParameter(16, "Color", Color.Primary);
                actions.AddComponentParameter(17, "StartIcon", IconAdd);
                actions.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
                actions.AddComponentParameter(19, "ChildContent", (RenderFragment)(c => c.AddContent(20, "Add equipment")));
                actions.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "d-flex gap-3 mb-3 align-center flex-wrap");
        builder.OpenComponent<MudTextField<string>>(23);
        builder.AddComponentParameter(24, "Placeholder", "Number, name or kind");
        builder.AddComponentParameter(25, "Variant", Variant.Outlined);
        builder.AddComponentParameter(26, "Margin", Margin.Dense);
        builder.AddComponentParameter(27, "Clearable", true);
        // The value is in milliseconds, so ValueChanged fires only after typing pauses for 200 ms,
        // which limits re-filtering.
        builder.AddComponentParameter(28, "DebounceInterval", 200d);
        builder.AddComponentParameter(29, "Adornment", Adornment.Start);
        builder.AddComponentParameter(30, "AdornmentIcon", IconSearch);
        builder.AddComponentParameter(31, "Class", "flex-grow-1");
        builder.AddComponentParameter(32, "Style", "min-width:0");
        builder.AddAttribute(33, "aria-label", "Search equipment");
        builder.AddComponentParameter(34, "Value", _search);
        // An EventCallback created with this as the receiver re-renders the page after the handler
        // runs, so Shown picks up the new text.
        builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _search = v));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "he-filters mb-3");
        builder.AddAttribute(38, "role", "group");
        builder.AddAttribute(39, "aria-label", "Show");
        foreach ((string key, string label) in ShownFilters)
        {
            // The click handler and the chip label both close over this key.
            string k = key;
            builder.OpenComponent<MudChip<string>>(40);
            builder.AddComponentParameter(41, "Variant", _filter == k ? Variant.Filled : Variant.Outlined);
            builder.AddComponentParameter(42, "Color", _filter == k ? Color.Primary : Color.Default);
            // Selecting a chip only changes _filter. The re-render that follows reapplies In
            // through Shown and redraws the chip colours.
            builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _filter = k));
            builder.AddComponentParameter(44, "ChildContent", (RenderFragment)(c =>
            {
                c.AddContent(45, label);
                c.AddContent(46, " (");
                // The count ignores the search text, so it can be larger than the number of cards
                // shown.
                c.AddContent(47, Count(k));
                c.AddContent(48, ")");
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The error view appears only while no list has ever loaded. If a reload fails after an
        // earlier success, the old cards stay and this message is not shown.
        if (_error is not null && _assets is null)
        {
            builder.OpenComponent<EmptyState>(49);
            builder.AddComponentParameter(50, "IsError", true);
            builder.AddComponentParameter(51, "Icon", IconOffline);
            builder.AddComponentParameter(52, "Title", "Couldn't load equipment");
            builder.AddComponentParameter(53, "Message", _error);
            builder.AddComponentParameter(54, "ActionText", "Try again");
            // "Try again" reruns LoadAsync, and the callback re-renders once it completes.
            builder.AddComponentParameter(55, "OnAction", EventCallback.Factory.Create(this, LoadAsync));
            builder.CloseComponent();
        }
        else if (_assets is null)
        {
            // Placeholder shown while the first load is still running.
            builder.OpenComponent<DataTableSkeleton>(56);
            builder.AddComponentParameter(57, "Rows", 6);
            builder.CloseComponent();
        }
        else if (_assets.Count == 0)
        {
            builder.OpenComponent<EmptyState>(58);
            builder.AddComponentParameter(59, "Icon", IconChecklist);
            builder.AddComponentParameter(60, "Title", "No equipment yet");
            builder.AddComponentParameter(61, "Message", "Add each piece you hire out. Several identical pieces can be added at once — each gets its own number.");
            // Non-managers get a null action text, while OnAction is still bound to AddAsync.
            builder.AddComponentParameter(62, "ActionText", Session.IsManager ? "Add equipment" : null);
            builder.AddComponentParameter(63, "OnAction", EventCallback.Factory.Create(this, AddAsync));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "he-grid");
            // If the search or filter leaves no rows, the grid renders empty with no message,
            // because only the zero-asset case above has its own state.
            foreach (HireAssetDto asset in Shown)
            {
                builder.OpenElement(66, "a");
                builder.AddAttribute(67, "class", "he-card");
                // The whole card is a link to the asset's detail route, built from its Id.
                builder.AddAttribute(68, "href", "/admin/hire/equipment/" + asset.Id);

                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "he-top");
                builder.OpenElement(71, "span");
                builder.AddAttribute(72, "class", "he-num");
                builder.AddContent(73, asset.AssetNumber);
                builder.CloseElement();
                builder.OpenComponent<HireStatusChip>(74);
                builder.AddComponentParameter(75, "Status", asset.Status);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "he-name");
                builder.AddContent(78, asset.Name);
                builder.CloseElement();

                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "ix-muted he-small");
                builder.AddContent(81, asset.Category);
                // The separator is added only when a description exists.
                builder.AddContent(82, asset.Description is { } description ? " · " + description : "");
                builder.CloseElement();

                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "he-money");
                builder.OpenElement(85, "span");
                builder.AddMarkupContent(86, "<span class=\"ix-muted he-small d-block\">Per day</span>");
                builder.OpenElement(87, "strong");
                builder.AddAttribute(88, "class", "ix-num");
                builder.AddContent(89, Money.F(asset.DailyRate, 2));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(90, "span");
                builder.AddMarkupContent(91, "<span class=\"ix-muted he-small d-block\">Earned</span>");
                builder.OpenElement(92, "strong");
                builder.AddAttribute(93, "class", "ix-num");
                builder.AddContent(94, Money.F(asset.Earned, 2));
                builder.CloseElement();
                builder.CloseElement();
                // A null PaybackPercent hides both the "Paid back" figure and the progress bar
                // below it.
                if (asset.PaybackPercent is decimal paid)
                {
                    builder.OpenElement(95, "span");
                    builder.AddMarkupContent(96, "<span class=\"ix-muted he-small d-block\">Paid back</span>");
                    builder.OpenElement(97, "strong");
                    builder.AddAttribute(98, "class", "ix-num");
                    builder.AddContent(99, paid);
                    builder.AddContent(100, "%");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (asset.PaybackPercent is decimal percent)
                {
                    builder.OpenElement(101, "div");
                    builder.AddAttribute(102, "class", "he-bar");
                    builder.AddAttribute(103, "title", $"{percent}% of what it cost");
                    builder.OpenElement(104, "span");
                    // The bar width is capped at 100 while the tooltip and figure show the raw
                    // value. Example: 130 gives "width:100%" but reads "130%".
                    builder.AddAttribute(105, "style", "width:" + Math.Min(100m, percent) + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The booking line appears only when the asset is out and has a current booking
                // number.
                if (asset.IsOut && asset.CurrentBookingNumber is { } booking)
                {
                    builder.OpenElement(106, "div");
                    builder.AddAttribute(107, "class", "he-small he-where");
                    builder.OpenComponent<MudIcon>(108);
                    builder.AddComponentParameter(109, "Icon", IconPin);
                    builder.AddComponentParameter(110, "Size", Size.Small);
                    builder.CloseComponent();
                    builder.AddContent(111, " ");
                    builder.AddContent(112, booking);
                    // The location label is appended only when both Location and its Label are
                    // present.
                    builder.AddContent(113, asset.Location?.Label is { } place ? " · " + place : "");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.AddMarkupContent(114, Styles);
    }

    /// <summary>
    /// The order matters. The filter is set before loading so the first filled render already uses
    /// it. Loading comes before the dialog so its category list is built from real assets.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (Service == "1") _filter = "service";
        await LoadAsync();
        if (Add == "1" && Session.IsManager) await AddAsync();
    }

    private async Task LoadAsync()
    {
        _error = null;
        // On failure only the error text is kept, and _assets is left as it was.
        CreditResult<List<HireAssetDto>> r = await Hire.GetAssetsAsync(ShopId);
        // A successful result with no data counts as an empty list, which shows the "No equipment
        // yet" state.
        if (r.Ok) _assets = r.Data ?? [];
        else _error = r.Error;
    }

    private async Task AddAsync()
    {
        // The distinct categories of the loaded assets are offered to the dialog as kinds, and the
        // list is empty if nothing has loaded yet.
        IReadOnlyList<string> kinds = (_assets ?? []).Select(a => a.Category).Distinct().ToList();
        // The outer await opens the dialog and the inner await on Result waits until it closes.
        DialogResult? result = await (await Dialogs.ShowAsync<HireAssetDialog>("Add equipment",
            new DialogParameters<HireAssetDialog> { { x => x.Kinds, kinds } },
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true })).Result;
        // Only a dialog that was not cancelled and returned a HireAssetDto counts as a successful
        // add. Anything else does nothing.
        if (result is not null && !result.Canceled
            && result.Data is HireAssetDto created)
        {
            // The message quotes the returned AssetNumber. The list then reloads from the service
            // so the new pieces appear with their numbers.
            Snackbar.Add($"Added from {created.AssetNumber} — write the number on a sticker on it", Severity.Success);
            await LoadAsync();
        }
    }
}
