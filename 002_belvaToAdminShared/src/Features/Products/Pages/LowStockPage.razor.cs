/*
 * Renders an admin page listing products whose stock is at or below their reorder threshold, built
 * directly with RenderTreeBuilder instead of Razor markup. OnInitializedAsync subscribes to
 * AppState.CatalogChanged and loads the list for the session's shop through IProductService. Until
 * that load finishes, BuildRenderTree shows a skeleton instead of the table. Static helpers build
 * the table's header and rows, wrapping each cell in its own region, and Text builds the MudText
 * fragment that most cells share. Each catalog change reloads the list on the renderer's context,
 * and Dispose removes the subscription.
 */
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Route = Microsoft.AspNetCore.Components.RouteAttribute;

namespace belvaTo.Admin.Shared.Features.Products.Pages;

[@Route("/admin/products/low-stock")]
public class LowStockPage : ComponentBase, IDisposable
{
    /// <summary>
    /// SVG markup fragments, passed as raw strings to MudBlazor Icon and StartIcon parameters.
    /// </summary>
    private const string WarningIcon = "<path d=\"M12 5.99L19.53 19H4.47L12 5.99M2.74 18c-.77 1.33.19 3 1.73 3h15.06c1.54 0 2.5-1.67 1.73-3L13.73 4.99c-.77-1.33-2.69-1.33-3.46 0L2.74 18zM11 11v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1s-1 .45-1 1zm0 5h2v2h-2z\"/>";
    private const string InventoryIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M14,14h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,13.55,14.55,14,14,14z M20,7H4V4 h16V7z\"/></g>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 17.46v3.04c0 .28.22.5.5.5h3.04c.13 0 .26-.05.35-.15L17.81 9.94l-3.75-3.75L3.15 17.1c-.1.1-.15.22-.15.36zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM9.29 16.29 5.7 12.7c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L10 14.17l6.88-6.88c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41l-7.59 7.59c-.38.39-1.02.39-1.41 0z\"/>";

    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IProductService ProductService { get; set; } = default!;

    /// <summary>
    /// _items starts empty and _loading starts true, so the first render, which happens before the
    /// service call completes, shows the skeleton. OnInitializedAsync clears the flag after
    /// assigning the loaded list.
    /// </summary>
    private List<ProductDto> _items = new();
    private bool _loading = true;

    /// <summary>
    /// Sequence numbers are fixed literals so the diffing algorithm can match frames between
    /// renders. Each nested RenderFragment lambda gets its own builder, so its numbering restarts
    /// at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Low stock — iNdex Admin")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Low stock alerts");
        builder.AddComponentParameter(4, "Icon", WarningIcon);
        builder.AddComponentParameter(5, "Subtitle", "Products at or below their reorder threshold");
        builder.AddAttribute(6, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            actions.AddComponentParameter(1, "Variant", Variant.Outlined);
            actions.AddComponentParameter(2, "Color", Color.Default);
            actions.AddComponentParameter(3, "StartIcon", InventoryIcon);
            actions.AddComponentParameter(4, "Href", "/admin/inventory/stock");
            actions.AddAttribute(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Stock levels")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        // Returning early skips the table entirely, so MudTable never receives the initial empty
        // list and the well-stocked empty state is not shown while loading.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(7);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(8);
        builder.AddComponentParameter(9, "Class", "glass-card");
        builder.AddComponentParameter(10, "Elevation", 0);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudTable<ProductDto>>(0);
            paper.AddComponentParameter(1, "Items", (IEnumerable<ProductDto>)_items);
            paper.AddComponentParameter(2, "Hover", true);
            paper.AddComponentParameter(3, "Dense", true);
            paper.AddComponentParameter(4, "Breakpoint", Breakpoint.Sm);
            paper.AddComponentParameter(5, "Class", "transparent-table");
            paper.AddComponentParameter(6, "Elevation", 0);
            paper.AddAttribute(7, "HeaderContent", (RenderFragment)RenderHeader);
            // MudTable calls RowTemplate once per item. RenderRow writes that product's eight
            // cells in the same column order as RenderHeader.
            paper.AddAttribute(8, "RowTemplate", (RenderFragment<ProductDto>)(product => row => RenderRow(row, product)));
            paper.AddAttribute(9, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<EmptyState>(0);
                empty.AddComponentParameter(1, "Compact", true);
                empty.AddComponentParameter(2, "Icon", CheckCircleIcon);
                empty.AddComponentParameter(3, "Title", "All products are well stocked");
                empty.AddComponentParameter(4, "Message", "Products that drop to their low stock threshold will show here.");
                empty.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Seven labelled columns plus a blank trailing MudTh at sequence 7 above the Restock button
    /// column, so header and rows both have eight cells. Numeric columns are right-aligned.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder builder)
    {
        AddHeaderCell(builder, 0, "Product", false);
        AddHeaderCell(builder, 1, "SKU", false);
        AddHeaderCell(builder, 2, "Status", false);
        AddHeaderCell(builder, 3, "Stock", true);
        AddHeaderCell(builder, 4, "Threshold", true);
        AddHeaderCell(builder, 5, "Shortfall", true);
        AddHeaderCell(builder, 6, "On order", true);

        builder.OpenComponent<MudTh>(7);
        builder.CloseComponent();
    }

    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string text, bool alignRight)
    {
        // The region gives this helper its own sequence-number scope, so inner frames can start at
        // 0 whatever sequence the caller passes. Without it, repeated calls would emit duplicate
        // sequence numbers under the same parent.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        if (alignRight)
            builder.AddComponentParameter(1, "Style", "text-align:right");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderRow(RenderTreeBuilder builder, ProductDto product)
    {
        AddCell(builder, 0, "Product", false, null,
            Text(Typo.body2, null, "font-weight:500", null, product.Name));

        AddCell(builder, 1, "SKU", false, "ix-card-meta",
            Text(Typo.caption, "ix-mono", null, null, product.SKU));

        // The status column has an empty DataLabel. A stock of zero or below counts as out of
        // stock and gets the error-colored chip. Any positive stock, such as 3 against a threshold
        // of 10, gets the warning-colored Low stock chip.
        AddCell(builder, 2, "", false, null, chip =>
        {
            var outOfStock = product.StockQuantity <= 0;
            chip.OpenComponent<MudChip<string>>(0);
            chip.AddComponentParameter(1, "Size", (Size?)Size.Small);
            chip.AddComponentParameter(2, "Variant", (Variant?)Variant.Text);
            chip.AddComponentParameter(3, "Color", (Color?)(outOfStock ? Color.Error : Color.Warning));
            chip.AddAttribute(4, "ChildContent", (RenderFragment)(label => label.AddContent(0, outOfStock ? "Out of stock" : "Low stock")));
            chip.CloseComponent();
        });

        AddCell(builder, 3, "Stock", true, "ix-card-amount",
            Text(Typo.body2, "ix-num", "font-weight:600", null, product.StockQuantity));

        AddCell(builder, 4, "Threshold", true, null,
            Text(Typo.body2, "ix-num", null, null, product.LowStockThreshold));

        // Shortfall is threshold minus stock: threshold 10 and stock 3 gives 7, and a stock of -2
        // gives 12. It is always shown in the error color.
        AddCell(builder, 5, "Shortfall", true, null,
            Text(Typo.body2, "ix-num", "font-weight:600", Color.Error, product.LowStockThreshold - product.StockQuantity));

        // Only a positive on-order quantity is shown, in the info color. Zero or less shows a dash
        // in the default color.
        AddCell(builder, 6, "On order", true, null,
            Text(Typo.body2, "ix-num", null, product.OnOrder > 0 ? Color.Info : Color.Default,
                product.OnOrder > 0 ? product.OnOrder.ToString() : "—"));

        AddCell(builder, 7, "", true, null, button =>
        {
            button.OpenComponent<MudButton>(0);
            button.AddComponentParameter(1, "Size", Size.Small);
            button.AddComponentParameter(2, "Variant", Variant.Text);
            button.AddComponentParameter(3, "Color", Color.Primary);
            button.AddComponentParameter(4, "StartIcon", EditIcon);
            // The link is built from the product Id, so Id 42 gives /admin/products/42/edit.
            button.AddComponentParameter(5, "Href", "/admin/products/" + product.Id + "/edit");
            button.AddAttribute(6, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Restock")));
            button.CloseComponent();
        });
    }

    /// <summary>
    /// Wraps content in a MudTd inside its own region, as AddHeaderCell does. DataLabel is the
    /// caption MudTable shows beside a value when rows collapse below the Sm breakpoint.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string dataLabel, bool alignRight, string? cssClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", dataLabel);
        if (alignRight)
            builder.AddComponentParameter(2, "Style", "text-align:right");
        // Optional parameters are left out when null. Their fixed sequence numbers 2 and 3 keep
        // the following frames' positions stable whether or not they are present.
        if (cssClass != null)
            builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddAttribute(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a deferred fragment that captures its arguments, so nothing is built until the cell
    /// invokes it. A null class, style or color leaves that parameter unset, so MudText keeps its
    /// defaults. Content is typed as object so numbers and strings both go through AddContent.
    /// </summary>
    private static RenderFragment Text(Typo typo, string? cssClass, string? style, Color? color, object? content) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        if (cssClass != null)
            builder.AddComponentParameter(2, "Class", cssClass);
        if (color != null)
            builder.AddComponentParameter(3, "Color", color.Value);
        if (style != null)
            builder.AddComponentParameter(4, "Style", style);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, content)));
        builder.CloseComponent();
    };

    protected override async Task OnInitializedAsync()
    {
        // The handler is subscribed before the await, so a catalog change during the first load
        // also triggers a reload.
        AppState.CatalogChanged += OnCatalogChanged;

        // A null ShopId is passed to the service as an empty string.
        var page = await ProductService.GetLowStockAsync(Session.ShopId ?? "");
        _items = page;
        _loading = false;
    }

    private void OnCatalogChanged()
    {
        // The event handler returns void, so the reload and StateHasChanged are queued through
        // InvokeAsync onto the component's dispatcher and the returned task is discarded.
        _ = InvokeAsync(async () =>
        {
            try
            {
                var page = await ProductService.GetLowStockAsync(Session.ShopId ?? "");
                _items = page;
            }
            catch { /* keep stale data on transient failure */ }
            // This runs even after a failed reload, so the component re-renders with the previous
            // list.
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribing stops AppState from holding a reference to this component and calling into it
    /// after it is removed.
    /// </summary>
    public void Dispose() => AppState.CatalogChanged -= OnCatalogChanged;
}
