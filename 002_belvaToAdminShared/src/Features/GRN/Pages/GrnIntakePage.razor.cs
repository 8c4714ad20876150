/*
 * A Blazor page at /grn/new that records a delivery (goods-received note) against a purchase
 * order, and changes what it shows based on the poId query value. With no poId, LoadAsync fetches
 * the shop's orders, keeps those still awaiting stock and shows them as a picker. Choosing one
 * navigates back to this same page with poId set. OnParametersSetAsync sees the new value through
 * _loadedFor and reloads that single order into editable GrnItem rows. ConfirmGrn creates the note
 * from the entered quantities, confirms it, offers a price review for received products and then
 * leaves. The render tree is built by hand, and the current state comes from _loading, PoId,
 * _openOrders and _po.
 */
using belvaTo.Admin.Shared.Features.PurchaseOrders.Pages;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.GRN.Pages;

/// <summary>
/// The only route is /grn/new. The chosen order arrives in the query string, so moving between the
/// picker and an intake keeps the same component instance and relies on parameter changes rather
/// than a remount.
/// </summary>
[Route("/grn/new")]
public class GrnIntakePage : ComponentBase
{
    /// <summary>
    /// Inner SVG markup strings, passed to MudBlazor components as Icon or StartIcon parameter
    /// values.
    /// </summary>
    private const string ReceiveIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M5,5h2v1c0,1.1,0.9,2,2,2h6c1.1,0,2-0.9,2-2V5h2v5h2V5c0-1.1-0.9-2-2-2h-4.18C14.4,1.84,13.3,1,12,1S9.6,1.84,9.18,3H5 C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h6v-2H5V5z M12,3c0.55,0,1,0.45,1,1s-0.45,1-1,1s-1-0.45-1-1S11.45,3,12,3z\"/><path d=\"M21.75,12.25c-0.41-0.41-1.09-0.41-1.5,0L15.51,17l-2.26-2.25c-0.41-0.41-1.08-0.41-1.5,0l0,0c-0.41,0.41-0.41,1.09,0,1.5 l3.05,3.04c0.39,0.39,1.02,0.39,1.41,0l5.53-5.54C22.16,13.34,22.16,12.66,21.75,12.25z\"/></g></g>";
    private const string BackIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";
    private const string TruckIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.5 8H17V6c0-1.1-.9-2-2-2H3c-1.1 0-2 .9-2 2v9c0 1.1.9 2 2 2 0 1.66 1.34 3 3 3s3-1.34 3-3h6c0 1.66 1.34 3 3 3s3-1.34 3-3h1c.55 0 1-.45 1-1v-3.33c0-.43-.14-.85-.4-1.2L20.3 8.4c-.19-.25-.49-.4-.8-.4zM6 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm13.5-8.5l1.96 2.5H17V9.5h2.5zM18 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1z\"/>";
    private const string CartIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7 18c-1.1 0-1.99.9-1.99 2S5.9 22 7 22s2-.9 2-2-.9-2-2-2zM1 3c0 .55.45 1 1 1h1l3.6 7.59-1.35 2.44C4.52 15.37 5.48 17 7 17h11c.55 0 1-.45 1-1s-.45-1-1-1H7l1.1-2h7.45c.75 0 1.41-.41 1.75-1.03l3.58-6.49c.37-.66-.11-1.48-.87-1.48H5.21l-.67-1.43c-.16-.35-.52-.57-.9-.57H2c-.55 0-1 .45-1 1zm16 15c-1.1 0-1.99.9-1.99 2s.89 2 1.99 2 2-.9 2-2-.9-2-2-2z\"/>";
    private const string InboxIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M19,5v9h-3.56 c-0.36,0-0.68,0.19-0.86,0.5C14.06,15.4,13.11,16,12,16s-2.06-0.6-2.58-1.5C9.24,14.19,8.91,14,8.56,14H5V5H19z\"/></g>";
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM9.29 16.29 5.7 12.7c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L10 14.17l6.88-6.88c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41l-7.59 7.59c-.38.39-1.02.39-1.41 0z\"/>";

    /// <summary>
    /// Injected by the framework before any lifecycle method runs; the default! initialisers only
    /// silence nullable warnings.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private IProductApi ProductApi { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private IDialogService DialogSvc { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private NavigationManager Nav { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Listing open orders reads State.ShopId, falling back to an empty string when it is null,
    /// while creating the note and the price review read State.CurrentShopId.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private UserSession State { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private IPurchaseOrderApi PoApi { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private IGoodsReceivedNoteApi GoodsReceivedNoteApi { get; set; } = default!;

    /// <summary>
    /// Null both before an order is chosen and when loading one failed or returned no data;
    /// BuildRenderTree separates these cases by checking PoId.
    /// </summary>
    private PurchaseOrderDto? _po;
    /// <summary>
    /// Rebuilt on every load; each GrnItem is then changed in place by its row's numeric field, so
    /// ConfirmGrn and the render read the clerk's current entries.
    /// </summary>
    private List<GrnItem> _items = new();
    /// <summary>
    /// Only filled, and only rendered, when no PoId is present.
    /// </summary>
    private List<PurchaseOrderListItemDto> _openOrders = new();
    /// <summary>
    /// Starts true, so the first render, which happens before the load finishes, shows the skeleton
    /// instead of an empty picker.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// True while ConfirmGrn runs; it disables the confirm button and swaps its label so the same
    /// delivery is not submitted twice.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// The PoId value, with null stored as "", that the current data was loaded for. It starts as
    /// null, so even the first call with no query compares "" to null and loads.
    /// </summary>
    private string? _loadedFor;

    /// <summary>
    /// Filled from the query string key that matches the property name, so /grn/new?poId=abc sets
    /// it to "abc" and plain /grn/new leaves it null.
    /// </summary>
    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery]
    public string? PoId { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per call site, including those in the helper methods, so Blazor's
    /// diff can match frames between renders. The final style block uses 226 so it stays clear of
    /// every number used in the branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser document title for this page.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(2, "Record Delivery (GRN) — belvaTo")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Record stock delivery (GRN)");
        builder.AddComponentParameter(6, "Icon", ReceiveIcon);
        // The subtitle names the order and supplier only once _po has loaded; before that it
        // prompts for a choice.
        builder.AddComponentParameter(7, "Subtitle", _po == null
            ? "Choose the purchase order this delivery is for."
            : $"Delivery against {_po.OrderNumber} from {_po.SupplierName}");
        builder.AddComponentParameter(8, "Actions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(9);
            b.AddComponentParameter(10, "Variant", Variant.Outlined);
            b.AddComponentParameter(11, "StartIcon", BackIcon);
            // Without a loaded order, Back leaves for the goods-received list. With one, it
            // returns to the picker by dropping the query, which clears PoId and triggers a reload
            // of the open orders.
            b.AddComponentParameter(12, "Href", _po == null ? "/procurement/goods-received" : "/grn/new");
            b.AddComponentParameter(13, "ChildContent", (RenderFragment)(c => c.AddContent(14, "Back")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // The order of checks matters: loading wins first, then a missing PoId means the picker,
        // and a PoId with a null _po means the load failed or found no order.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(15);
            builder.AddComponentParameter(16, "Rows", 5);
            builder.CloseComponent();
        }
        else if (string.IsNullOrEmpty(PoId))
        {
            if (_openOrders.Count == 0)
                RenderNoOpenOrders(builder);
            else
                RenderOpenOrders(builder);
        }
        else if (_po == null)
        {
            RenderLoadError(builder);
        }
        else
        {
            RenderIntake(builder);
        }

        // Emitted in every state. Rows that RenderIntake marks with grn-short get the soft error
        // background.
        builder.AddMarkupContent(226, "<style>\r\n    .grn-intake-table tr.grn-short td { background: var(--ix-error-soft); }\r\n</style>");
    }

    /// <summary>
    /// Shown when the filtered list is empty. On a first load that threw, _openOrders is also still
    /// empty, so that failure ends up here too.
    /// </summary>
    private void RenderNoOpenOrders(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(17);
        builder.AddComponentParameter(18, "Class", "glass-card pa-4");
        builder.AddComponentParameter(19, "Elevation", 0);
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<EmptyState>(21);
            b.AddComponentParameter(22, "Icon", TruckIcon);
            b.AddComponentParameter(23, "Title", "No orders waiting for delivery");
            b.AddComponentParameter(24, "Message", "A GRN is recorded against a purchase order that has been sent to the supplier. Create an order, send it, then come back here when the stock arrives.");
            b.AddComponentParameter(25, "ActionContent", (RenderFragment)(c =>
            {
                c.OpenComponent<MudButton>(26);
                c.AddComponentParameter(27, "Variant", Variant.Filled);
                c.AddComponentParameter(28, "Color", Color.Primary);
                c.AddComponentParameter(29, "StartIcon", CartIcon);
                c.AddComponentParameter(30, "Href", "/procurement/purchase-orders");
                c.AddComponentParameter(31, "ChildContent", (RenderFragment)(d => d.AddContent(32, "Go to purchase orders")));
                c.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lists the open orders. Each row carries a Receive button that hands that row's order to
    /// SelectOrder.
    /// </summary>
    private void RenderOpenOrders(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(33);
        builder.AddComponentParameter(34, "Class", "glass-card");
        builder.AddComponentParameter(35, "Elevation", 0);
        builder.AddComponentParameter(36, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTable<PurchaseOrderListItemDto>>(37);
            // The explicit cast gives the parameter value the enumerable type that MudTable's
            // Items expects.
            b.AddComponentParameter(38, "Items", (IEnumerable<PurchaseOrderListItemDto>)_openOrders);
            b.AddComponentParameter(39, "Hover", true);
            b.AddComponentParameter(40, "Dense", true);
            b.AddComponentParameter(41, "Breakpoint", Breakpoint.Sm);
            b.AddComponentParameter(42, "Class", "transparent-table");
            b.AddComponentParameter(43, "Elevation", 0);
            b.AddComponentParameter(44, "HeaderContent", (RenderFragment)(h =>
            {
                h.OpenComponent<MudTh>(45);
                h.AddComponentParameter(46, "ChildContent", (RenderFragment)(c => c.AddContent(47, "Order #")));
                h.CloseComponent();
                h.AddMarkupContent(48, "\r\n                    ");
                h.OpenComponent<MudTh>(49);
                h.AddComponentParameter(50, "ChildContent", (RenderFragment)(c => c.AddContent(51, "Supplier")));
                h.CloseComponent();
                h.AddMarkupContent(52, "\r\n                    ");
                h.OpenComponent<MudTh>(53);
                h.AddComponentParameter(54, "ChildContent", (RenderFragment)(c => c.AddContent(55, "Status")));
                h.CloseComponent();
                h.AddMarkupContent(56, "\r\n                    ");
                h.OpenComponent<MudTh>(57);
                h.AddComponentParameter(58, "ChildContent", (RenderFragment)(c => c.AddContent(59, "Expected")));
                h.CloseComponent();
                h.AddMarkupContent(60, "\r\n                    ");
                h.OpenComponent<MudTh>(61);
                h.AddComponentParameter(62, "Style", "text-align:right");
                h.AddComponentParameter(63, "ChildContent", (RenderFragment)(c => c.AddContent(64, "Received")));
                h.CloseComponent();
                h.AddMarkupContent(65, "\r\n                    ");
                h.OpenComponent<MudTh>(66);
                h.AddComponentParameter(67, "Style", "text-align:right");
                h.AddComponentParameter(68, "ChildContent", (RenderFragment)(c => c.AddContent(69, "Action")));
                h.CloseComponent();
            }));
            // Called once per order. The order variable is captured by every closure in the row,
            // so each Receive button navigates for its own row.
            b.AddComponentParameter(70, "RowTemplate", (RenderFragment<PurchaseOrderListItemDto>)(order => r =>
            {
                r.OpenComponent<MudTd>(71);
                r.AddComponentParameter(72, "DataLabel", "Order #");
                r.AddComponentParameter(73, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenElement(74, "span");
                    c.AddAttribute(75, "class", "ix-mono");
                    c.AddAttribute(76, "style", "font-weight:600;white-space:nowrap");
                    c.AddContent(77, order.OrderNumber);
                    c.CloseElement();
                }));
                r.CloseComponent();
                r.AddMarkupContent(78, "\r\n                    ");

                r.OpenComponent<MudTd>(79);
                r.AddComponentParameter(80, "DataLabel", "Supplier");
                r.AddComponentParameter(81, "Class", "ix-card-meta");
                r.AddComponentParameter(82, "ChildContent", (RenderFragment)(c => c.AddContent(83, order.SupplierName)));
                r.CloseComponent();
                r.AddMarkupContent(84, "\r\n                    ");

                r.OpenComponent<MudTd>(85);
                // An empty DataLabel leaves the status cell without a caption in the stacked
                // layout below the Sm breakpoint.
                r.AddComponentParameter(86, "DataLabel", "");
                r.AddComponentParameter(87, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<PurchaseOrderStatusChip>(88);
                    c.AddComponentParameter(89, "Status", order.Status);
                    c.CloseComponent();
                    // An extra Overdue chip is added beside the status chip, only for orders the
                    // API marks as overdue.
                    if (order.IsOverdue)
                    {
                        c.OpenComponent<MudChip<string>>(90);
                        c.AddComponentParameter(91, "Size", (Size?)Size.Small);
                        c.AddComponentParameter(92, "Variant", (Variant?)Variant.Text);
                        c.AddComponentParameter(93, "Color", (Color?)Color.Error);
                        c.AddComponentParameter(94, "ChildContent", (RenderFragment)(d => d.AddContent(95, "Overdue")));
                        c.CloseComponent();
                    }
                }));
                r.CloseComponent();
                r.AddMarkupContent(96, "\r\n                    ");

                r.OpenComponent<MudTd>(97);
                r.AddComponentParameter(98, "DataLabel", "Expected");
                r.AddComponentParameter(99, "Style", "white-space:nowrap");
                // Year <= 1 catches the default DateTime (0001-01-01), so an order with no
                // expected date shows "Not set" rather than "01 Jan 0001".
                r.AddComponentParameter(100, "ChildContent", (RenderFragment)(c => c.AddContent(101,
                    order.ExpectedDeliveryDate.Year <= 1 ? "Not set" : order.ExpectedDeliveryDate.ToString("dd MMM yyyy"))));
                r.CloseComponent();
                r.AddMarkupContent(102, "\r\n                    ");

                r.OpenComponent<MudTd>(103);
                r.AddComponentParameter(104, "DataLabel", "Received");
                r.AddComponentParameter(105, "Style", "text-align:right");
                r.AddComponentParameter(106, "Class", "ix-num");
                r.AddComponentParameter(107, "ChildContent", (RenderFragment)(c =>
                {
                    // Rendered as received over ordered, for example "3 / 10" for a partly
                    // delivered order.
                    c.AddContent(108, order.TotalItemsReceived);
                    c.AddContent(109, " / ");
                    c.AddContent(110, order.TotalItemsOrdered);
                }));
                r.CloseComponent();
                r.AddMarkupContent(111, "\r\n                    ");

                r.OpenComponent<MudTd>(112);
                r.AddComponentParameter(113, "DataLabel", "Action");
                r.AddComponentParameter(114, "Style", "text-align:right");
                r.AddComponentParameter(115, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudButton>(116);
                    c.AddComponentParameter(117, "Variant", Variant.Outlined);
                    c.AddComponentParameter(118, "Size", Size.Small);
                    c.AddComponentParameter(119, "StartIcon", ReceiveIcon);
                    // The callback targets this component, so Blazor re-renders it after the
                    // click, although the navigation itself does the real work.
                    c.AddComponentParameter(120, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOrder(order)));
                    c.AddComponentParameter(121, "ChildContent", (RenderFragment)(d => d.AddContent(122, "Receive")));
                    c.CloseComponent();
                }));
                r.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shown when a PoId is present but _po is still null after loading.
    /// </summary>
    private void RenderLoadError(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(123);
        builder.AddComponentParameter(124, "Class", "glass-card pa-4");
        builder.AddComponentParameter(125, "Elevation", 0);
        builder.AddComponentParameter(126, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<EmptyState>(127);
            b.AddComponentParameter(128, "IsError", true);
            b.AddComponentParameter(129, "Title", "Couldn't load this purchase order");
            b.AddComponentParameter(130, "Message", "It may have been deleted, or the connection dropped.");
            b.AddComponentParameter(131, "ActionText", "Try again");
            // Try again calls LoadAsync directly with the same PoId. This resets _loadedFor to the
            // same value, and the page re-renders when the task completes.
            b.AddComponentParameter(132, "OnAction", EventCallback.Factory.Create(this, LoadAsync));
            b.AddComponentParameter(133, "ActionContent", (RenderFragment)(c =>
            {
                c.OpenComponent<MudButton>(134);
                c.AddComponentParameter(135, "Variant", Variant.Text);
                // Points at the picker without a query, which clears PoId and loads the open
                // orders list.
                c.AddComponentParameter(136, "Href", "/grn/new");
                c.AddComponentParameter(137, "ChildContent", (RenderFragment)(d => d.AddContent(138, "Choose another order")));
                c.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The intake form: one row per order line, a shortage warning when needed, and the confirm and
    /// cancel buttons.
    /// </summary>
    private void RenderIntake(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(139);
        builder.AddComponentParameter(140, "Class", "glass-card pa-4 mb-3");
        builder.AddComponentParameter(141, "Elevation", 0);
        builder.AddComponentParameter(142, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(143, "<h2 class=\"ix-section-title\">Items delivered</h2>\r\n        ");
            b.AddMarkupContent(144, "<p class=\"ix-muted mt-0 mb-3\" style=\"font-size:.875rem\">Enter the quantity that actually arrived for each line. Shortages are flagged for supplier follow-up.</p>");
            // The return leaves only this ChildContent fragment. The alert and buttons below still
            // render, and the confirm button is disabled because _items is empty.
            if (_items.Count == 0)
            {
                b.OpenComponent<EmptyState>(145);
                b.AddComponentParameter(146, "Compact", true);
                b.AddComponentParameter(147, "Icon", InboxIcon);
                b.AddComponentParameter(148, "Title", "This order has no items");
                b.AddComponentParameter(149, "Message", "There is nothing to receive on this purchase order.");
                b.CloseComponent();
                return;
            }

            b.OpenComponent<MudSimpleTable>(150);
            b.AddComponentParameter(151, "Hover", true);
            b.AddComponentParameter(152, "Dense", true);
            b.AddComponentParameter(153, "Class", "transparent-table grn-intake-table");
            b.AddComponentParameter(154, "ChildContent", (RenderFragment)(t =>
            {
                t.AddMarkupContent(155, "<thead><tr><th>Product</th>\r\n                        <th style=\"text-align:right\">Ordered</th>\r\n                        <th>Received</th>\r\n                        <th style=\"text-align:right\">Difference</th></tr></thead>\r\n                ");
                t.OpenElement(156, "tbody");
                // Every row reuses the same sequence numbers inside the loop and has no key, so
                // the diff matches rows by position. That holds because _items keeps its order
                // until the next load replaces it.
                foreach (var item in _items)
                {
                    t.OpenElement(157, "tr");
                    // The class is set only for short rows; over and exact rows get an empty
                    // class.
                    t.AddAttribute(158, "class", item.Discrepancy < 0 ? "grn-short" : "");

                    t.OpenElement(159, "td");
                    t.AddAttribute(160, "data-label", "Product");
                    t.AddContent(161, item.ProductName);
                    t.CloseElement();
                    t.AddMarkupContent(162, "\r\n                            ");

                    t.OpenElement(163, "td");
                    t.AddAttribute(164, "data-label", "Ordered");
                    t.AddAttribute(165, "style", "text-align:right");
                    t.AddAttribute(166, "class", "ix-num");
                    t.AddContent(167, item.OrderedQty);
                    t.CloseElement();
                    t.AddMarkupContent(168, "\r\n                            ");

                    t.OpenElement(169, "td");
                    t.AddAttribute(170, "data-label", "Received");
                    t.OpenComponent<MudNumericField<int>>(171);
                    t.AddComponentParameter(172, "Label", "Received");
                    // The field is limited to between zero and twice the ordered amount; for an
                    // ordered quantity of 5, the clerk can enter 0 to 10.
                    t.AddComponentParameter(173, "Min", 0);
                    t.AddComponentParameter(174, "Max", item.OrderedQty * 2);
                    t.AddComponentParameter(175, "Variant", Variant.Outlined);
                    t.AddComponentParameter(176, "Margin", Margin.Dense);
                    t.AddComponentParameter(177, "Style", "max-width:120px");
                    t.AddComponentParameter(178, "Value", item.ReceivedQty);
                    // Writes straight into the captured GrnItem. The EventCallback then re-renders
                    // this component, so the Difference chip, row highlight and shortage alert
                    // follow the new value.
                    t.AddComponentParameter(179, "ValueChanged", EventCallback.Factory.Create<int>(this, value => item.ReceivedQty = value));
                    t.CloseComponent();
                    t.CloseElement();
                    t.AddMarkupContent(180, "\r\n                            ");

                    t.OpenElement(181, "td");
                    t.AddAttribute(182, "data-label", "Difference");
                    t.AddAttribute(183, "style", "text-align:right");
                    // Worked example: ordered 10 and received 8 gives Discrepancy -2, so the red
                    // chip reads "Short -2" and the row is flagged. Received 12 gives +2 and the
                    // warning chip "Over +2". Exactly 10 shows Match.
                    if (item.Discrepancy == 0)
                    {
                        t.OpenComponent<MudChip<string>>(184);
                        t.AddComponentParameter(185, "Size", (Size?)Size.Small);
                        t.AddComponentParameter(186, "Variant", (Variant?)Variant.Text);
                        t.AddComponentParameter(187, "Color", (Color?)Color.Success);
                        t.AddComponentParameter(188, "ChildContent", (RenderFragment)(c => c.AddContent(189, "Match")));
                        t.CloseComponent();
                    }
                    else if (item.Discrepancy < 0)
                    {
                        t.OpenComponent<MudChip<string>>(190);
                        t.AddComponentParameter(191, "Size", (Size?)Size.Small);
                        t.AddComponentParameter(192, "Variant", (Variant?)Variant.Text);
                        t.AddComponentParameter(193, "Color", (Color?)Color.Error);
                        t.AddComponentParameter(194, "ChildContent", (RenderFragment)(c =>
                        {
                            c.AddContent(195, "Short ");
                            c.AddContent(196, item.Discrepancy);
                        }));
                        t.CloseComponent();
                    }
                    else
                    {
                        t.OpenComponent<MudChip<string>>(197);
                        t.AddComponentParameter(198, "Size", (Size?)Size.Small);
                        t.AddComponentParameter(199, "Variant", (Variant?)Variant.Text);
                        t.AddComponentParameter(200, "Color", (Color?)Color.Warning);
                        t.AddComponentParameter(201, "ChildContent", (RenderFragment)(c =>
                        {
                            c.AddContent(202, "Over +");
                            c.AddContent(203, item.Discrepancy);
                        }));
                        t.CloseComponent();
                    }
                    t.CloseElement();
                    t.CloseElement();
                }
                t.CloseElement();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // Any single short row is enough to show the warning; over-deliveries alone do not raise
        // it.
        if (_items.Any(i => i.Discrepancy < 0))
        {
            builder.OpenComponent<MudAlert>(204);
            builder.AddComponentParameter(205, "Severity", Severity.Warning);
            builder.AddComponentParameter(206, "Dense", true);
            builder.AddComponentParameter(207, "Class", "mb-3");
            builder.AddComponentParameter(208, "ChildContent", (RenderFragment)(b =>
                b.AddMarkupContent(209, "\r\n            Shortages detected — these will be flagged for supplier follow-up.\r\n        ")));
            builder.CloseComponent();
        }

        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "d-flex gap-2 flex-wrap");
        builder.OpenComponent<MudButton>(212);
        builder.AddComponentParameter(213, "Variant", Variant.Filled);
        builder.AddComponentParameter(214, "Color", Color.Primary);
        builder.AddComponentParameter(215, "StartIcon", CheckCircleIcon);
        // ConfirmGrn runs with this component as the receiver, so the page re-renders when its
        // task yields and again when it completes.
        builder.AddComponentParameter(216, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmGrn));
        // Disabled while a save is in flight, or when the order has no lines to receive.
        builder.AddComponentParameter(217, "Disabled", _saving || _items.Count == 0);
        builder.AddComponentParameter(218, "ChildContent", (RenderFragment)(b =>
            b.AddContent(219, _saving ? "Saving…" : "Confirm receipt and update stock")));
        builder.CloseComponent();
        builder.AddMarkupContent(220, "\r\n        ");
        builder.OpenComponent<MudButton>(221);
        builder.AddComponentParameter(222, "Variant", Variant.Text);
        // Cancel leaves without calling any API, so the quantities entered here are discarded.
        builder.AddComponentParameter(223, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/procurement/purchase-orders")));
        builder.AddComponentParameter(224, "ChildContent", (RenderFragment)(b =>
            b.AddMarkupContent(225, "\r\n            Cancel\r\n        ")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Worked example: moving from /grn/new to /grn/new?poId=abc compares "" with "abc" and
    /// reloads. A later parameter set that still carries "abc" returns early and keeps the clerk's
    /// edits.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // PoId is a query parameter, not a route parameter — the component isn't
        // force-remounted when it changes, so a plain boolean flag would never
        // reset and the intake list would never appear. Reload whenever the value
        // changes, including selecting a different order without recreating it.
        if (_loadedFor == (PoId ?? "")) return;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The old order and rows are cleared before the first await, so the render that happens
        // while waiting shows only the skeleton. Setting _loadedFor here, and not after the await,
        // stops a repeated parameter set for the same value from starting a second load.
        _loading = true;
        _loadedFor = PoId ?? "";
        _po = null;
        _items = new();
        try
        {
            if (string.IsNullOrEmpty(PoId))
            {
                // No order chosen yet — offer the shop's orders that are actually
                // waiting on a delivery, soonest first.
                var orders = await PoApi.GetByShopAsync(State.ShopId ?? "");
                // A null response, null data or null order list all become an empty list. Ordering
                // is ascending, so orders whose expected date is the default DateTime sort ahead
                // of every dated one.
                _openOrders = (orders?.Data?.Orders ?? new List<PurchaseOrderListItemDto>())
                    .Where(o => o.Status is "Sent" or "Acknowledged" or "PartiallyReceived")
                    .OrderBy(o => o.ExpectedDeliveryDate)
                    .ToList();
                return;
            }

            // A null response or null Data leaves _po null, which the render shows as the load
            // error view.
            var response = await PoApi.GetByIdAsync(PoId);
            _po = response?.Data;
            // ReceivedQty starts at the ordered quantity, so untouched rows read as Match and the
            // clerk only changes the lines that differ. An order with null Items yields an empty
            // list.
            _items = _po?.Items?.Select(i => new GrnItem
            {
                ProductId = i.ProductId,
                ProductName = i.ProductName,
                OrderedQty = i.Quantity,
                ReceivedQty = i.Quantity
            }).ToList() ?? new();
        }
        catch (Exception ex)
        {
            // The error is only reported through the snackbar; the finally block still clears
            // _loading, so the render then falls through to the picker or the load error view.
            Snackbar.Add(belvaTo.Shared.Infrastructure.UserMessages.ToUserMessage(ex), MudBlazor.Severity.Error);
        }
        finally { _loading = false; }
    }

    /// <summary>Picks an order to receive against, by pointing at this same page with
    /// it supplied as <see cref="PoId"/> — the page then loads that single order
    /// and lets the clerk enter what actually arrived.</summary>
    private void SelectOrder(PurchaseOrderListItemDto order)
        => Nav.NavigateTo($"/grn/new?poId={Uri.EscapeDataString(order.Id)}");

    /// <summary>
    /// A two-step save. The note is created first and then confirmed by its returned id; any
    /// failure stops before navigation and leaves the entered quantities on screen.
    /// </summary>
    private async Task ConfirmGrn()
    {
        // Set before the first await, so the render that happens while the create call is pending
        // shows "Saving…" and a disabled button.
        _saving = true;
        try
        {
            // Raise the GRN with the quantities as entered, then confirm it —
            // confirming is what actually adds the stock.
            var request = new CreateGrnRequest(
                State.CurrentShopId,
                PoId,
                _items.Select(i => new GrnLineItemRequest(i.ProductId, i.ReceivedQty, i.ProductName, 0m, "Good", null)).ToList(),
                DateTime.UtcNow);

            // Every row becomes a line, including rows with zero received, carrying the product
            // id, received quantity and name, plus the same fixed 0m, "Good" and null values on
            // each. The timestamp is taken in UTC.
            var created = await GoodsReceivedNoteApi.CreateAsync(request);
            var grnId = created?.Data?.Id;
            // Without an id there is nothing to confirm, so the method reports and stops here; the
            // finally block still clears _saving.
            if (string.IsNullOrWhiteSpace(grnId))
            {
                Snackbar.Add("Failed to create GRN record", MudBlazor.Severity.Error);
                return;
            }

            var result = await GoodsReceivedNoteApi.ConfirmAsync(grnId);

            // A null result counts as failure, in the same way as an explicit false Success.
            if (result?.Success ?? false)
            {
                Snackbar.Add("Delivery confirmed — stock updated", MudBlazor.Severity.Success);
                // Only products with a positive received quantity are passed to the price review.
                // The dialog is awaited, so navigation waits until it is closed.
                await belvaTo.Admin.Shared.Features.Products.Dialogs.PriceReviewDialog.ShowAsync(
                    DialogSvc, ProductApi, State.CurrentShopId,
                    _items.Where(i => i.ReceivedQty > 0).Select(i => i.ProductId));
                Nav.NavigateTo("/procurement/purchase-orders");
            }
            else
            {
                Snackbar.Add("Error confirming GRN", MudBlazor.Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // Covers a throw from either call and from the price review dialog, so a failure there
            // after a successful confirm still shows this error and skips the navigation.
            Snackbar.Add($"Error: {belvaTo.Shared.Infrastructure.UserMessages.ToUserMessage(ex)}", MudBlazor.Severity.Error);
        }
        finally
        {
            // Runs on every path, including after the navigation call, so the button is re-enabled
            // whenever the page stays on screen.
            _saving = false;
        }
    }

    /// <summary>
    /// One editable delivery line: the ordered amount is fixed from the purchase order and the
    /// received amount is bound to the row's numeric field.
    /// </summary>
    private class GrnItem
    {
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public int OrderedQty { get; set; }
        public int ReceivedQty { get; set; }
        /// <summary>
        /// Positive means over-delivered and negative means short; for example, ordered 6 and
        /// received 4 gives -2.
        /// </summary>
        public int Discrepancy => ReceivedQty - OrderedQty;
    }
}
