/*
 * Renders the admin inventory page, which lists a shop's stock movements with three totals above
 * the list and chips that filter by movement type. The render tree is built by hand, and it reads
 * state that LoadAsync fills: the movement list, the selected type and the in, out and lost
 * totals. LoadAsync runs once when the page initialises, again when a filter chip is clicked, and
 * again after either dialog closes without being cancelled. While `_loading` is set, a skeleton
 * stands in place of the table. The header, totals and chips are still drawn.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Admin.Shared.Features.Inventory.Components;
using belvaTo.Admin.Shared.Shared.Components.Cards;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Inventory.Pages;

/// <summary>
/// The page answers at this route and draws its markup in BuildRenderTree below.
/// </summary>
[Route("/admin/inventory")]
public class InventoryPage : ComponentBase
{
    [Inject] private IDialogService DialogSvc { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Only ShopId is read from the session, and LoadAsync uses it to pick which shop's movements
    /// to fetch.
    /// </summary>
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IInventoryService InvService { get; set; } = default!;

    /// <summary>
    /// The icon constants hold raw SVG inner markup, passed unchanged as Icon or StartIcon
    /// parameters to PageHeader, MudButton, StatCard and EmptyState.
    /// </summary>
    private const string HeaderIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 17.01V11c0-.55-.45-1-1-1s-1 .45-1 1v6.01h-1.79c-.45 0-.67.54-.35.85l2.79 2.78c.2.19.51.19.71 0l2.79-2.78c.32-.31.09-.85-.35-.85H16zM8.65 3.35L5.86 6.14c-.32.31-.1.85.35.85H8V13c0 .55.45 1 1 1s1-.45 1-1V6.99h1.79c.45 0 .67-.54.35-.85L9.35 3.35c-.19-.19-.51-.19-.7 0z\"/>";
    private const string SupplierReturnIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1s-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm4 12h-4v3l-4.65-4.65c-.2-.2-.2-.51 0-.71L12 8v3h4v4z\"/>";
    private const string BulkAdjustIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 18c0 .55.45 1 1 1h5v-2H4c-.55 0-1 .45-1 1zM3 6c0 .55.45 1 1 1h9V5H4c-.55 0-1 .45-1 1zm10 14v-1h7c.55 0 1-.45 1-1s-.45-1-1-1h-7v-1c0-.55-.45-1-1-1s-1 .45-1 1v4c0 .55.45 1 1 1s1-.45 1-1zM7 10v1H4c-.55 0-1 .45-1 1s.45 1 1 1h3v1c0 .55.45 1 1 1s1-.45 1-1v-4c0-.55-.45-1-1-1s-1 .45-1 1zm14 2c0-.55-.45-1-1-1h-9v2h9c.55 0 1-.45 1-1zm-5-3c.55 0 1-.45 1-1V7h3c.55 0 1-.45 1-1s-.45-1-1-1h-3V4c0-.55-.45-1-1-1s-1 .45-1 1v4c0 .55.45 1 1 1z\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string UnitsInIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-3 10h-3v3c0 .55-.45 1-1 1s-1-.45-1-1v-3H8c-.55 0-1-.45-1-1s.45-1 1-1h3V8c0-.55.45-1 1-1s1 .45 1 1v3h3c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string UnitsOutIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm4 11H8c-.55 0-1-.45-1-1s.45-1 1-1h8c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string LostIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 5v6.59l-2.29-2.3c-.39-.39-1.03-.39-1.42 0L14 12.59 10.71 9.3c-.39-.39-1.02-.39-1.41 0L6 12.59 3 9.58V5c0-1.1.9-2 2-2h14c1.1 0 2 .9 2 2zm-3 6.42l3 3.01V19c0 1.1-.9 2-2 2H5c-1.1 0-2-.9-2-2v-6.58l2.29 2.29c.39.39 1.02.39 1.41 0l3.3-3.3 3.29 3.29c.39.39 1.02.39 1.41 0l3.3-3.28z\"/>";
    private const string EmptyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M5,5h2v1c0,1.1,0.9,2,2,2h6c1.1,0,2-0.9,2-2V5h2v5h2V5c0-1.1-0.9-2-2-2h-4.18C14.4,1.84,13.3,1,12,1S9.6,1.84,9.18,3H5 C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h6v-2H5V5z M12,3c0.55,0,1,0.45,1,1s-0.45,1-1,1s-1-0.45-1-1S11.45,3,12,3z\"/><path d=\"M21.75,12.25c-0.41-0.41-1.09-0.41-1.5,0L15.51,17l-2.26-2.25c-0.41-0.41-1.08-0.41-1.5,0l0,0c-0.41,0.41-0.41,1.09,0,1.5 l3.05,3.04c0.39,0.39,1.02,0.39,1.41,0l5.53-5.54C22.16,13.34,22.16,12.66,21.75,12.25z\"/></g></g>";

    /// <summary>
    /// Each Value is sent to the service as the movement-type filter, and each Label is the chip
    /// text. The null entry means no filter. Because `_type` starts as null, "All" is the
    /// highlighted chip on first render.
    /// </summary>
    private static readonly (string Value, string Label)[] Filters =
    [
        (null, "All"),
        ("StockIn", "Received"),
        ("StockOut", "Sold / out"),
        ("Damage", "Damaged"),
        ("Shrinkage", "Lost or stolen"),
        ("Return", "Returns"),
        ("Adjustment", "Corrections"),
    ];

    /// <summary>
    /// LoadAsync replaces this list on each call. The table and all three totals are drawn from it.
    /// </summary>
    private List<InventoryDto> _movements = new();
    /// <summary>
    /// Holds the selected filter value; null selects all types.
    /// </summary>
    private string? _type;
    /// <summary>
    /// Starts true so the first render, which can come before OnInitializedAsync finishes, shows
    /// the skeleton rather than an empty table.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// The sequence numbers are fixed literals so Blazor can match frames between renders by
    /// position. Moving or renumbering a call changes how the diff pairs old and new frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Inventory — iNdex Admin")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Inventory movements");
        builder.AddComponentParameter(5, "Subtitle", "Every unit in and out: deliveries, sales, damage, returns and corrections");
        builder.AddComponentParameter(6, "Icon", HeaderIcon);
        // The three header actions: the first navigates by Href, and the other two open dialogs
        // that reload the list on confirm.
        builder.AddAttribute(7, "Actions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(8);
            b.AddComponentParameter(9, "Variant", Variant.Outlined);
            b.AddComponentParameter(10, "Color", Color.Default);
            b.AddComponentParameter(11, "StartIcon", SupplierReturnIcon);
            b.AddComponentParameter(12, "Href", "/admin/inventory/supplier-returns");
            b.AddAttribute(13, "ChildContent", (RenderFragment)(c => c.AddContent(14, "Supplier returns")));
            b.CloseComponent();

            b.OpenComponent<MudButton>(15);
            b.AddComponentParameter(16, "Variant", Variant.Outlined);
            b.AddComponentParameter(17, "Color", Color.Default);
            b.AddComponentParameter(18, "StartIcon", BulkAdjustIcon);
            b.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBulkAdjust));
            b.AddAttribute(20, "ChildContent", (RenderFragment)(c => c.AddContent(21, "Bulk adjust")));
            b.CloseComponent();

            b.OpenComponent<MudButton>(22);
            b.AddComponentParameter(23, "Variant", Variant.Filled);
            b.AddComponentParameter(24, "Color", Color.Primary);
            b.AddComponentParameter(25, "StartIcon", AddIcon);
            b.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRecordMovement));
            b.AddAttribute(27, "ChildContent", (RenderFragment)(c => c.AddContent(28, "Record movement")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(29);
        builder.AddComponentParameter(30, "Spacing", 3);
        builder.AddComponentParameter(31, "Class", "mb-4");
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(b =>
        {
            // RenderStat uses sequence numbers seq through seq+7 in each call. Until the first
            // load finishes, the totals show 0.
            RenderStat(b, 33, UnitsInIcon, Color.Success, "Units in", _in);
            RenderStat(b, 40, UnitsOutIcon, Color.Error, "Units out", _out);
            RenderStat(b, 47, LostIcon, Color.Warning, "Damaged or lost", _lost);
        }));
        builder.CloseComponent();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "d-flex flex-wrap gap-2 mb-3");
        builder.AddAttribute(56, "style", "min-width:0;max-width:100%");
        // Every chip in this loop reuses sequences 57 to 63, so Blazor matches chips by their
        // order in Filters.
        foreach (var filter in Filters)
        {
            // The click callback captures f and passes its Value to SetFilter.
            var f = filter;
            builder.OpenComponent<MudChip<string>>(57);
            builder.AddComponentParameter(58, "Size", (Size?)Size.Small);
            // A chip is highlighted when its Value equals `_type`. The null-to-null comparison is
            // what marks "All" when no filter is set.
            builder.AddComponentParameter(59, "Color", (Color?)(_type == f.Value ? Color.Primary : Color.Default));
            builder.AddComponentParameter(60, "Variant", (Variant?)(_type == f.Value ? Variant.Filled : Variant.Outlined));
            builder.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(f.Value)));
            builder.AddAttribute(62, "ChildContent", (RenderFragment)(b => b.AddContent(63, f.Label)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The early return skips only the table. Everything above it has already been added to the
        // tree.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(64);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(65);
        builder.AddComponentParameter(66, "Class", "glass-card");
        builder.AddComponentParameter(67, "Elevation", 0);
        builder.AddAttribute(68, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTable<InventoryDto>>(69);
            b.AddComponentParameter(70, "Items", (IEnumerable<InventoryDto>)_movements);
            b.AddComponentParameter(71, "Hover", true);
            b.AddComponentParameter(72, "Dense", true);
            b.AddComponentParameter(73, "Breakpoint", Breakpoint.Sm);
            b.AddComponentParameter(74, "Class", "transparent-table");
            b.AddComponentParameter(75, "Elevation", 0);
            // This matches the 500-row limit passed in LoadAsync, so a full fetch fits on one
            // page.
            b.AddComponentParameter(76, "RowsPerPage", 500);
            b.AddAttribute(77, "HeaderContent", (RenderFragment)(h =>
            {
                RenderHeader(h, 78, "Product", null);
                RenderHeader(h, 81, "Date", null);
                RenderHeader(h, 84, "What", null);
                RenderHeader(h, 87, "Qty", "text-align:right");
                RenderHeader(h, 90, "Reference", null);
                RenderHeader(h, 93, "Notes", null);
            }));
            // Builds one row of six cells for each InventoryDto in `_movements`.
            b.AddAttribute(96, "RowTemplate", (RenderFragment<InventoryDto>)(context => r =>
            {
                r.OpenComponent<MudTd>(97);
                r.AddComponentParameter(98, "DataLabel", "Product");
                r.AddAttribute(99, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudLink>(100);
                    // The link target is built by appending the ProductId to the product path.
                    c.AddComponentParameter(101, "Href", "/admin/inventory/product/" + context.ProductId);
                    c.AddComponentParameter(102, "Typo", Typo.body2);
                    c.AddComponentParameter(103, "Style", "font-weight:500");
                    c.AddAttribute(104, "ChildContent", (RenderFragment)(t => t.AddContent(105, context.ProductName)));
                    c.CloseComponent();
                }));
                r.CloseComponent();

                r.OpenComponent<MudTd>(106);
                r.AddComponentParameter(107, "DataLabel", "Date");
                r.AddComponentParameter(108, "Class", "ix-card-meta");
                r.AddAttribute(109, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudText>(110);
                    c.AddComponentParameter(111, "Typo", Typo.caption);
                    c.AddAttribute(112, "ChildContent", (RenderFragment)(t =>
                        t.AddContent(113, context.CreatedAt.ToLocalTime().ToString("dd MMM HH:mm"))));
                    c.CloseComponent();
                }));
                r.CloseComponent();

                r.OpenComponent<MudTd>(114);
                r.AddComponentParameter(115, "DataLabel", "What");
                r.AddComponentParameter(116, "Class", "ix-card-meta");
                r.AddAttribute(117, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudChip<string>>(118);
                    c.AddComponentParameter(119, "Size", (Size?)Size.Small);
                    c.AddComponentParameter(120, "Variant", (Variant?)Variant.Text);
                    c.AddComponentParameter(121, "Color", (Color?)KindColor(context));
                    c.AddAttribute(122, "ChildContent", (RenderFragment)(t =>
                        t.AddContent(123, StockMovementKinds.Label(context.MovementType, context.Delta))));
                    c.CloseComponent();
                }));
                r.CloseComponent();

                r.OpenComponent<MudTd>(124);
                r.AddComponentParameter(125, "DataLabel", "Qty");
                r.AddComponentParameter(126, "Style", "text-align:right");
                r.AddComponentParameter(127, "Class", "ix-card-amount");
                r.AddAttribute(128, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudText>(129);
                    c.AddComponentParameter(130, "Typo", Typo.body2);
                    c.AddComponentParameter(131, "Class", "ix-num");
                    c.AddComponentParameter(132, "Style", "font-weight:600");
                    c.AddComponentParameter(133, "Color", context.IsIn ? Color.Success : Color.Error);
                    c.AddAttribute(134, "ChildContent", (RenderFragment)(t =>
                    {
                        // The sign comes from IsIn and the digits from the absolute Quantity, so
                        // the stored sign of Quantity never reaches the screen. For example, IsIn
                        // false with Quantity 3 or -3 both print "−3", using a Unicode minus.
                        t.AddContent(135, context.IsIn ? "+" : "−");
                        t.AddContent(136, Math.Abs(context.Quantity));
                    }));
                    c.CloseComponent();
                }));
                r.CloseComponent();

                r.OpenComponent<MudTd>(137);
                r.AddComponentParameter(138, "DataLabel", "Reference");
                r.AddAttribute(139, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudText>(140);
                    c.AddComponentParameter(141, "Typo", Typo.caption);
                    // A null Reference or Notes is shown as an em dash.
                    c.AddAttribute(142, "ChildContent", (RenderFragment)(t => t.AddContent(143, context.Reference ?? "—")));
                    c.CloseComponent();
                }));
                r.CloseComponent();

                r.OpenComponent<MudTd>(144);
                r.AddComponentParameter(145, "DataLabel", "Notes");
                r.AddAttribute(146, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudText>(147);
                    c.AddComponentParameter(148, "Typo", Typo.caption);
                    c.AddComponentParameter(149, "Class", "ix-muted");
                    c.AddAttribute(150, "ChildContent", (RenderFragment)(t => t.AddContent(151, context.Notes ?? "—")));
                    c.CloseComponent();
                }));
                r.CloseComponent();
            }));
            // MudTable shows this when `_movements` is empty. Its action opens the same Record
            // movement dialog as the header button.
            b.AddAttribute(152, "NoRecordsContent", (RenderFragment)(n =>
            {
                n.OpenComponent<EmptyState>(153);
                n.AddComponentParameter(154, "Compact", true);
                n.AddComponentParameter(155, "Icon", EmptyIcon);
                n.AddComponentParameter(156, "Title", "No movements yet");
                n.AddComponentParameter(157, "Message", "Stock received, sold, damaged, returned or corrected shows here.");
                n.AddComponentParameter(158, "ActionText", "Record movement");
                n.AddComponentParameter(159, "ActionIcon", AddIcon);
                n.AddComponentParameter(160, "OnAction", EventCallback.Factory.Create(this, OpenRecordMovement));
                n.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one grid item holding a StatCard. With xs set to 4 on a 12-column grid, the three cards
    /// share one row. Value is formatted with N0 in the current culture, so 12345 shows as "12,345"
    /// in English cultures.
    /// </summary>
    private static void RenderStat(RenderTreeBuilder b, int seq, string icon, Color color, string label, int value)
    {
        b.OpenComponent<MudItem>(seq);
        b.AddComponentParameter(seq + 1, "xs", 4);
        b.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenComponent<StatCard>(seq + 3);
            c.AddComponentParameter(seq + 4, "Icon", icon);
            c.AddComponentParameter(seq + 5, "Color", color);
            c.AddComponentParameter(seq + 6, "Label", label);
            c.AddComponentParameter(seq + 7, "Value", value.ToString("N0"));
            c.CloseComponent();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Adds one table header cell. The Style parameter is added only when style is given, but seq+2
    /// and seq+3 are used either way, so each call keeps the same numbers. The callers space their
    /// calls three apart.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder b, int seq, string text, string? style)
    {
        b.OpenComponent<MudTh>(seq);
        if (style is not null)
            b.AddComponentParameter(seq + 1, "Style", style);
        b.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(c => c.AddContent(seq + 3, text)));
        b.CloseComponent();
    }

    /// <summary>
    /// The finally block clears `_loading` even if LoadAsync throws, so the skeleton goes away. The
    /// exception still propagates.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try { await LoadAsync(); }
        finally { _loading = false; }
    }

    /// <summary>
    /// `_type` is set before loading because LoadAsync reads it. Setting `_loading` makes the
    /// skeleton show on the render Blazor runs once this handler yields at its first await. The
    /// render after the handler completes shows the refreshed table.
    /// </summary>
    private async Task SetFilter(string? type)
    {
        _type = type;
        _loading = true;
        try { await LoadAsync(); }
        finally { _loading = false; }
    }

    /// <summary>
    /// If the session has no ShopId, an empty string is sent. At most 500 movements are requested.
    /// The totals are computed from the fetched rows only, so under a filter or a capped fetch they
    /// describe that subset.
    /// </summary>
    private async Task LoadAsync()
    {
        _movements = await InvService.GetShopMovementsAsync(Session.ShopId ?? "", _type, 500);
        // Quantity is summed as stored. For example, a received row of 10 and an outgoing Damage
        // row of 4 give 10 in, 4 out and 4 lost.
        _in = _movements.Where(m => m.IsIn).Sum(m => m.Quantity);
        _out = _movements.Where(m => !m.IsIn).Sum(m => m.Quantity);
        // Damage and Shrinkage rows count toward the lost total whatever their IsIn value. An
        // outgoing one is counted in both out and lost.
        _lost = _movements.Where(m => m.MovementType is "Damage"
            or "Shrinkage").Sum(m => m.Quantity);
    }

    /// <summary>
    /// These totals are zero until the first LoadAsync and are replaced on each reload.
    /// </summary>
    private int _in, _out, _lost;

    /// <summary>
    /// Maps a movement to its chip colour. StockOut and any unlisted type fall through to the last
    /// arm, which uses green for inbound rows and the default colour otherwise.
    /// </summary>
    private static Color KindColor(InventoryDto m) => m.MovementType switch
    {
        "StockIn" => Color.Success,
        "Return" => Color.Info,
        "Damage" or "Shrinkage" => Color.Warning,
        "Adjustment" => Color.Secondary,
        _ => m.IsIn ? Color.Success : Color.Default,
    };

    /// <summary>
    /// Opens the dialog without parameters and waits for it to close. The list reloads only when a
    /// result exists and was not cancelled. `_loading` is not set here, so the current table stays
    /// visible during the refresh.
    /// </summary>
    private async Task OpenRecordMovement()
    {
        var dialog = await DialogSvc.ShowAsync<RecordMovementDialog>("Record movement",
            new DialogParameters<RecordMovementDialog>(), new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        if (result is not null && !result.Canceled)
            await LoadAsync();
    }

    /// <summary>
    /// Works like OpenRecordMovement, but opens the bulk adjustment dialog. A confirmed close
    /// reloads the list under the current filter.
    /// </summary>
    private async Task OpenBulkAdjust()
    {
        var dialog = await DialogSvc.ShowAsync<BulkAdjustDialog>("Bulk stock adjustment",
            new DialogParameters<BulkAdjustDialog>(), new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        if (result is not null && !result.Canceled)
            await LoadAsync();
    }
}
