/*
 * Shows one purchase order, picked by the route Id, and lets the operator send it, cancel it,
 * receive goods against it and record a supplier invoice. The page builds its render tree in code
 * rather than markup. OnInitializedAsync calls ReloadAsync, which fetches the order into _order
 * and toggles _loading. BuildRenderTree uses those two fields to choose a skeleton, the two-column
 * detail layout or an error state. Helper methods render the header buttons, the items and notes
 * column, and the summary, timeline and invoice column, all from the order captured at render
 * time. Each action handler opens a dialog or calls IPurchaseOrderService, shows a snackbar and,
 * on success, reloads the order so the status-dependent buttons and timeline update.
 */
using belvaTo.Admin.Shared.Features.PurchaseOrders.Dialogs;

namespace belvaTo.Admin.Shared.Features.PurchaseOrders.Pages;

using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

/// <summary>
/// The Id segment has no route constraint, so any text in that position reaches GetByIdAsync
/// unchanged as a string.
/// </summary>
[Route("/procurement/purchase-orders/{Id}")]
public class PurchaseOrderDetailPage : ComponentBase
{
    /// <summary>
    /// These constants hold raw SVG markup that is passed as the Icon and StartIcon parameters of
    /// MudBlazor components, which render such strings as inline icon content.
    /// </summary>
    private const string CartIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7 18c-1.1 0-1.99.9-1.99 2S5.9 22 7 22s2-.9 2-2-.9-2-2-2zM1 3c0 .55.45 1 1 1h1l3.6 7.59-1.35 2.44C4.52 15.37 5.48 17 7 17h11c.55 0 1-.45 1-1s-.45-1-1-1H7l1.1-2h7.45c.75 0 1.41-.41 1.75-1.03l3.58-6.49c.37-.66-.11-1.48-.87-1.48H5.21l-.67-1.43c-.16-.35-.52-.57-.9-.57H2c-.55 0-1 .45-1 1zm16 15c-1.1 0-1.99.9-1.99 2s.89 2 1.99 2 2-.9 2-2-.9-2-2-2z\"/>";
    private const string BackIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";
    private const string CancelIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\" opacity=\".87\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm4.3 14.3c-.39.39-1.02.39-1.41 0L12 13.41 9.11 16.3c-.39.39-1.02.39-1.41 0-.39-.39-.39-1.02 0-1.41L10.59 12 7.7 9.11c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L12 10.59l2.89-2.89c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41L13.41 12l2.89 2.89c.38.38.38 1.02 0 1.41z\"/>";
    private const string SendIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3.4 20.4l17.45-7.48c.81-.35.81-1.49 0-1.84L3.4 3.6c-.66-.29-1.39.2-1.39.91L2 9.12c0 .5.37.93.87.99L17 12 2.87 13.88c-.5.07-.87.5-.87 1l.01 4.61c0 .71.73 1.2 1.39.91z\"/>";
    private const string ReceiveIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M5,5h2v1c0,1.1,0.9,2,2,2h6c1.1,0,2-0.9,2-2V5h2v5h2V5c0-1.1-0.9-2-2-2h-4.18C14.4,1.84,13.3,1,12,1S9.6,1.84,9.18,3H5 C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h6v-2H5V5z M12,3c0.55,0,1,0.45,1,1s-0.45,1-1,1s-1-0.45-1-1S11.45,3,12,3z\"/><path d=\"M21.75,12.25c-0.41-0.41-1.09-0.41-1.5,0L15.51,17l-2.26-2.25c-0.41-0.41-1.08-0.41-1.5,0l0,0c-0.41,0.41-0.41,1.09,0,1.5 l3.05,3.04c0.39,0.39,1.02,0.39,1.41,0l5.53-5.54C22.16,13.34,22.16,12.66,21.75,12.25z\"/></g></g>";
    private const string InboxIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M19,5v9h-3.56 c-0.36,0-0.68,0.19-0.86,0.5C14.06,15.4,13.11,16,12,16s-2.06-0.6-2.58-1.5C9.24,14.19,8.91,14,8.56,14H5V5H19z\"/></g>";
    private const string ReceiptIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 2.21c-.13 0-.26.05-.35.15l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.8-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.09-.09-.22-.14-.35-.14V21.8c.13 0 .26-.05.35-.15l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.1.1.23.15.35.15V2.21zM17 17H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";

    /// <summary>
    /// This style block is emitted at the end of every render, in every branch. It defines the flex
    /// rows used by RenderSummary, which put the label and value at opposite ends, and the larger,
    /// bolder pod-total row.
    /// </summary>
    private const string PageStyles = "<style>\n    .pod-row { display: flex; justify-content: space-between; align-items: center; gap: 12px; margin-bottom: 10px; font-size: .875rem; min-width: 0; }\n    .pod-total { font-size: 1.05rem; font-weight: 700; margin-bottom: 0; }\n</style>";

    /// <summary>
    /// The value is a string and stays empty until the router supplies it. It is read only by
    /// ReloadAsync.
    /// </summary>
    [Parameter] public string Id { get; set; } = "";
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IProductApi ProductApi { get; set; } = default!;
    [Inject] private IDialogService DialogSvc { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IPurchaseOrderService PurchaseOrderService { get; set; } = default!;

    /// <summary>
    /// This starts true so that the first render, which happens before OnInitializedAsync finishes,
    /// shows the skeleton rather than the "couldn't load" error state.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Null after loading means the fetch returned nothing, and BuildRenderTree then shows the
    /// error state. This field is replaced on every ReloadAsync.
    /// </summary>
    private PurchaseOrderDto? _order;
    /// <summary>
    /// Holds the text of the invoice-number field. The ValueChanged callback writes it on each
    /// keystroke, and RecordInvoice clears it after a successful save.
    /// </summary>
    private string _invoiceNumber = "";

    /// <summary>
    /// An order is overdue only while it is Sent, Acknowledged or PartiallyReceived and its
    /// expected date is set and already past. The Year &gt; 1 test treats default(DateTime) as "not
    /// set". The comparison against UtcNow ignores DateTimeKind, so a date stored at midnight
    /// counts as overdue from the start of that day.
    /// </summary>
    private bool IsOverdue => _order is not null
        && (_order.Status == "Sent" || _order.Status == "Acknowledged" || _order.Status == "PartiallyReceived")
        && _order.ExpectedDeliveryDate.Year > 1
        && _order.ExpectedDeliveryDate < DateTime.UtcNow;

    /// <summary>
    /// True when the order date falls on an earlier calendar day than the record's creation, for
    /// example created on day 10 but ordered on day 8. The same day at different times gives false.
    /// Once the pattern matches, _order is known to be non-null, so reading CreatedAt is safe.
    /// </summary>
    private bool IsCapturedLate => _order?.OrderDate is { } o && o.Date < _order.CreatedAt.Date;
    /// <summary>
    /// Year &lt;= 1 catches default(DateTime), so unset dates read "Not set" instead of a year-one
    /// date. Month names follow the current culture.
    /// </summary>
    private static string FormatDate(DateTime d) => d.Year <= 1 ? "Not set" : d.ToString("dd MMM yyyy");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The browser title is set in every branch. While loading, or after a failed load, it
        // falls back to "Purchase Order".
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _order?.OrderNumber ?? "Purchase Order");
            title.AddMarkupContent(3, " — iNdex Admin");
        }));
        builder.CloseComponent();

        // The three branches are mutually exclusive: still loading, loaded with an order, or
        // loaded with nothing. The skeleton is told to draw six placeholder rows.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(4);
            builder.AddComponentParameter(5, "Rows", 6);
            builder.CloseComponent();
        }
        else if (_order is not null)
        {
            // The local captures the instance this branch just checked for null. The nested
            // RenderFragments run later, inside child components, and they all use this same
            // non-null object.
            var order = _order;

            builder.OpenComponent<PageHeader>(6);
            builder.AddComponentParameter(7, "Title", order.OrderNumber);
            builder.AddComponentParameter(8, "Icon", CartIcon);
            // When the order has no OrderDate, the subtitle shows CreatedAt instead. FormatDate
            // then turns a default value into "Not set".
            builder.AddComponentParameter(9, "Subtitle",
                order.SupplierName + " · Ordered " + FormatDate(order.OrderDate ?? order.CreatedAt));
            builder.AddAttribute(10, "Actions", (RenderFragment)(actions => RenderHeaderActions(actions, order)));
            builder.CloseComponent();

            // On md screens and wider, the grid splits 8 and 4 columns; below that, both items
            // take all 12 columns and stack. The jumps in sequence numbers leave room for the
            // literals used inside the helper methods, so each call site keeps its own fixed
            // number for render diffing.
            builder.OpenComponent<MudGrid>(38);
            builder.AddComponentParameter(39, "Spacing", 3);
            builder.AddAttribute(40, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(41);
                grid.AddComponentParameter(42, "xs", 12);
                grid.AddComponentParameter(43, "md", 8);
                grid.AddAttribute(44, "ChildContent", (RenderFragment)(main => RenderMainColumn(main, order)));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(153);
                grid.AddComponentParameter(154, "xs", 12);
                grid.AddComponentParameter(155, "md", 4);
                grid.AddAttribute(156, "ChildContent", (RenderFragment)(side => RenderSideColumn(side, order)));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            // This branch runs only when loading has finished and GetByIdAsync returned null. Its
            // sequence numbers differ from the detail branch, so the diff never confuses the two
            // headers.
            builder.OpenComponent<PageHeader>(323);
            builder.AddComponentParameter(324, "Title", "Purchase order");
            builder.AddComponentParameter(325, "Icon", CartIcon);
            builder.CloseComponent();

            builder.OpenComponent<EmptyState>(327);
            builder.AddComponentParameter(328, "IsError", true);
            builder.AddComponentParameter(329, "Title", "Couldn't load this purchase order");
            builder.AddComponentParameter(330, "Message", "It may have been deleted, or the connection dropped.");
            builder.AddComponentParameter(331, "ActionText", "Try again");
            // Try again calls ReloadAsync directly through an EventCallback bound to this
            // component. If the fetch does not complete synchronously, ComponentBase re-renders
            // while it awaits, and the skeleton shows because _loading is already true.
            builder.AddComponentParameter(332, "OnAction", EventCallback.Factory.Create(this, ReloadAsync));
            builder.AddAttribute(333, "ActionContent", (RenderFragment)(action =>
            {
                action.OpenComponent<MudButton>(334);
                action.AddComponentParameter(335, "Href", "/procurement/purchase-orders");
                action.AddComponentParameter(336, "Variant", Variant.Text);
                action.AddAttribute(337, "ChildContent", (RenderFragment)(text => text.AddContent(338, "Back to purchase orders")));
                action.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Added last and unconditionally, so the pod-row classes exist whichever branch rendered.
        builder.AddMarkupContent(339, PageStyles);
    }

    private void RenderHeaderActions(RenderTreeBuilder b, PurchaseOrderDto order)
    {
        // Back is always present. The other buttons depend on status: a Draft shows Cancel plus
        // either Send or Receive, Sent shows Cancel and Receive, Acknowledged and
        // PartiallyReceived show only Receive, and any other status shows Back alone.
        b.OpenComponent<MudButton>(11);
        b.AddComponentParameter(12, "Variant", Variant.Outlined);
        b.AddComponentParameter(13, "StartIcon", BackIcon);
        b.AddComponentParameter(14, "Href", "/procurement/purchase-orders");
        b.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, "Back")));
        b.CloseComponent();

        // Status checks are exact, case-sensitive string comparisons, so a status spelled
        // differently matches none of the buttons.
        if (order.Status is "Draft" or "Sent")
        {
            b.OpenComponent<MudButton>(17);
            b.AddComponentParameter(18, "Variant", Variant.Outlined);
            b.AddComponentParameter(19, "Color", Color.Error);
            b.AddComponentParameter(20, "StartIcon", CancelIcon);
            b.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelOrder));
            b.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, "Cancel order")));
            b.CloseComponent();
        }

        // A Draft whose order date predates its creation is treated as already placed. It gets no
        // Send button and goes straight to receiving through the condition below.
        if (order.Status == "Draft" && !IsCapturedLate)
        {
            b.OpenComponent<MudButton>(24);
            b.AddComponentParameter(25, "Variant", Variant.Filled);
            b.AddComponentParameter(26, "Color", Color.Primary);
            b.AddComponentParameter(27, "StartIcon", SendIcon);
            b.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendOrder));
            b.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, "Send to supplier")));
            b.CloseComponent();
        }

        // IsCapturedLate reads _order rather than the order parameter. The two agree because
        // BuildRenderTree passes the instance held in _order.
        if (order.Status is "Sent" or "Acknowledged" or "PartiallyReceived"
            || (order.Status == "Draft" && IsCapturedLate))
        {
            b.OpenComponent<MudButton>(31);
            b.AddComponentParameter(32, "Variant", Variant.Filled);
            b.AddComponentParameter(33, "Color", Color.Primary);
            b.AddComponentParameter(34, "StartIcon", ReceiveIcon);
            b.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReceiveGoods));
            b.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, "Receive goods")));
            b.CloseComponent();
        }
    }

    private void RenderMainColumn(RenderTreeBuilder b, PurchaseOrderDto order)
    {
        b.OpenComponent<MudPaper>(45);
        b.AddComponentParameter(46, "Class", "glass-card pa-5 mb-3");
        b.AddComponentParameter(47, "Elevation", 0);
        b.AddAttribute(48, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(49, "<h2 class=\"ix-section-title\">Order items</h2>");

            card.OpenComponent<MudTable<PurchaseOrderItemDto>>(50);
            // The cast makes the generic parameter type match MudTable's Items parameter exactly.
            // When the collection is empty, the table shows NoRecordsContent instead of rows.
            card.AddComponentParameter(51, "Items", (IEnumerable<PurchaseOrderItemDto>)order.Items);
            card.AddComponentParameter(52, "Dense", true);
            card.AddComponentParameter(53, "Hover", true);
            card.AddComponentParameter(54, "Breakpoint", Breakpoint.Sm);
            card.AddComponentParameter(55, "Class", "transparent-table");
            card.AddComponentParameter(56, "Elevation", 0);
            card.AddAttribute(57, "HeaderContent", (RenderFragment)RenderItemHeader);
            // The row template is a curried fragment: for each item, MudTable gets a fragment that
            // renders that item's cells with RenderItemRow.
            card.AddAttribute(84, "RowTemplate", (RenderFragment<PurchaseOrderItemDto>)(item => row => RenderItemRow(row, item)));
            card.AddAttribute(136, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<EmptyState>(137);
                empty.AddComponentParameter(138, "Compact", true);
                empty.AddComponentParameter(139, "Icon", InboxIcon);
                empty.AddComponentParameter(140, "Title", "No items on this order");
                empty.AddComponentParameter(141, "Message", "This purchase order has no product lines.");
                empty.CloseComponent();
            }));
            card.CloseComponent();
        }));
        b.CloseComponent();

        // The notes card is left out entirely for null, empty or whitespace-only notes.
        if (!string.IsNullOrWhiteSpace(order.Notes))
        {
            b.OpenComponent<MudPaper>(142);
            b.AddComponentParameter(143, "Class", "glass-card pa-5");
            b.AddComponentParameter(144, "Elevation", 0);
            b.AddAttribute(145, "ChildContent", (RenderFragment)(card =>
            {
                card.AddMarkupContent(146, "<h2 class=\"ix-section-title\">Notes</h2>");
                card.OpenComponent<MudText>(147);
                card.AddComponentParameter(148, "Typo", Typo.body2);
                // pre-line keeps the line breaks typed into the notes while still wrapping long
                // lines.
                card.AddComponentParameter(149, "Style", "white-space:pre-line");
                card.AddAttribute(150, "ChildContent", (RenderFragment)(text => text.AddContent(151, order.Notes)));
                card.CloseComponent();
            }));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// The six header cells must stay in the same order as the six MudTd cells in RenderItemRow.
    /// Only the numeric columns are right-aligned, and Received holds a chip.
    /// </summary>
    private static void RenderItemHeader(RenderTreeBuilder h)
    {
        h.OpenComponent<MudTh>(58);
        h.AddAttribute(59, "ChildContent", (RenderFragment)(text => text.AddContent(60, "Product")));
        h.CloseComponent();

        h.OpenComponent<MudTh>(62);
        h.AddAttribute(63, "ChildContent", (RenderFragment)(text => text.AddContent(64, "SKU")));
        h.CloseComponent();

        h.OpenComponent<MudTh>(66);
        h.AddComponentParameter(67, "Style", "text-align:right");
        h.AddAttribute(68, "ChildContent", (RenderFragment)(text => text.AddContent(69, "Ordered")));
        h.CloseComponent();

        h.OpenComponent<MudTh>(71);
        h.AddAttribute(72, "ChildContent", (RenderFragment)(text => text.AddContent(73, "Received")));
        h.CloseComponent();

        h.OpenComponent<MudTh>(75);
        h.AddComponentParameter(76, "Style", "text-align:right");
        h.AddAttribute(77, "ChildContent", (RenderFragment)(text => text.AddContent(78, "Unit cost")));
        h.CloseComponent();

        h.OpenComponent<MudTh>(80);
        h.AddComponentParameter(81, "Style", "text-align:right");
        h.AddAttribute(82, "ChildContent", (RenderFragment)(text => text.AddContent(83, "Line total")));
        h.CloseComponent();
    }

    private static void RenderItemRow(RenderTreeBuilder r, PurchaseOrderItemDto item)
    {
        r.OpenComponent<MudTd>(85);
        // MudTable shows each cell's DataLabel as its caption when it switches to the stacked
        // layout below the Sm breakpoint.
        r.AddComponentParameter(86, "DataLabel", "Product");
        r.AddAttribute(87, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(88);
            cell.AddComponentParameter(89, "Typo", Typo.body2);
            cell.AddComponentParameter(90, "Style", "font-weight:500");
            cell.AddAttribute(91, "ChildContent", (RenderFragment)(text => text.AddContent(92, item.ProductName)));
            cell.CloseComponent();
        }));
        r.CloseComponent();

        r.OpenComponent<MudTd>(94);
        r.AddComponentParameter(95, "DataLabel", "SKU");
        r.AddComponentParameter(96, "Class", "ix-card-meta");
        r.AddAttribute(97, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(98, "span");
            cell.AddAttribute(99, "class", "ix-mono ix-muted");
            // A null SKU shows as an em dash. An empty string passes through and renders as an
            // empty span.
            cell.AddContent(100, item.SKU ?? "—");
            cell.CloseElement();
        }));
        r.CloseComponent();

        r.OpenComponent<MudTd>(102);
        r.AddComponentParameter(103, "DataLabel", "Ordered");
        r.AddComponentParameter(104, "Style", "text-align:right");
        r.AddComponentParameter(105, "Class", "ix-num");
        r.AddAttribute(106, "ChildContent", (RenderFragment)(cell => cell.AddContent(107, item.Quantity)));
        r.CloseComponent();

        r.OpenComponent<MudTd>(109);
        r.AddComponentParameter(110, "DataLabel", "Received");
        r.AddAttribute(111, "ChildContent", (RenderFragment)(cell =>
        {
            // The received state comes from comparing ReceivedQty with Quantity. For 0 of 10 the
            // chip is default colour with "None · 0 / 10"; for 4 of 10 it is warning with "Part ·
            // 4 / 10"; for 10 of 10, or over-receipt such as 12 of 10, it is success with "All".
            var rcvColor = item.ReceivedQty == 0 ? Color.Default
                : item.ReceivedQty < item.Quantity ? Color.Warning
                : Color.Success;
            var rcvWord = item.ReceivedQty == 0 ? "None"
                : item.ReceivedQty < item.Quantity ? "Part"
                : "All";

            cell.OpenComponent<MudChip<string>>(112);
            cell.AddComponentParameter(113, "Size", Size.Small);
            cell.AddComponentParameter(114, "Color", rcvColor);
            // Only the "None" chip uses the filled variant. The coloured states use the text
            // variant.
            cell.AddComponentParameter(115, "Variant", rcvColor == Color.Default ? Variant.Filled : Variant.Text);
            cell.AddAttribute(116, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(117, rcvWord);
                chip.AddMarkupContent(118, " · ");
                chip.AddContent(119, item.ReceivedQty);
                chip.AddContent(120, " / ");
                chip.AddContent(121, item.Quantity);
            }));
            cell.CloseComponent();
        }));
        r.CloseComponent();

        r.OpenComponent<MudTd>(123);
        r.AddComponentParameter(124, "DataLabel", "Unit cost");
        r.AddComponentParameter(125, "Style", "text-align:right;white-space:nowrap");
        r.AddComponentParameter(126, "Class", "ix-num");
        r.AddAttribute(127, "ChildContent", (RenderFragment)(cell => cell.AddContent(128, Money.F(item.UnitCost, 2))));
        r.CloseComponent();

        r.OpenComponent<MudTd>(130);
        r.AddComponentParameter(131, "DataLabel", "Line total");
        r.AddComponentParameter(132, "Style", "text-align:right;white-space:nowrap;font-weight:600");
        r.AddComponentParameter(133, "Class", "ix-num ix-card-amount");
        // The line total is read from the DTO as supplied, not computed here from quantity and
        // unit cost.
        r.AddAttribute(134, "ChildContent", (RenderFragment)(cell => cell.AddContent(135, Money.F(item.LineTotal, 2))));
        r.CloseComponent();
    }

    private void RenderSideColumn(RenderTreeBuilder b, PurchaseOrderDto order)
    {
        // The summary and timeline cards always render. The invoice card below depends on status.
        b.OpenComponent<MudPaper>(157);
        b.AddComponentParameter(158, "Class", "glass-card pa-5 mb-3");
        b.AddComponentParameter(159, "Elevation", 0);
        b.AddAttribute(160, "ChildContent", (RenderFragment)(card => RenderSummary(card, order)));
        b.CloseComponent();

        b.OpenComponent<MudPaper>(222);
        b.AddComponentParameter(223, "Class", "glass-card pa-5 mb-3");
        b.AddComponentParameter(224, "Elevation", 0);
        b.AddAttribute(225, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(226, "<h2 class=\"ix-section-title\">Timeline</h2>");
            card.OpenComponent<MudTimeline>(227);
            card.AddComponentParameter(228, "TimelinePosition", TimelinePosition.Start);
            card.AddComponentParameter(229, "TimelineAlign", TimelineAlign.Start);
            card.AddAttribute(230, "ChildContent", (RenderFragment)(timeline => RenderTimeline(timeline, order)));
            card.CloseComponent();
        }));
        b.CloseComponent();

        // An invoice can be recorded once the order has gone to the supplier, including after full
        // receipt. Draft and Cancelled orders get no invoice form.
        if (order.Status is "Sent" or "Acknowledged" or "PartiallyReceived" or "Received")
        {
            b.OpenComponent<MudPaper>(299);
            b.AddComponentParameter(300, "Class", "glass-card pa-4");
            b.AddComponentParameter(301, "Elevation", 0);
            b.AddAttribute(302, "ChildContent", (RenderFragment)(card =>
            {
                card.AddMarkupContent(303, "<h2 class=\"ix-section-title\">Record supplier invoice</h2>");

                card.OpenComponent<MudTextField<string>>(304);
                card.AddComponentParameter(305, "Label", "Invoice number");
                card.AddComponentParameter(306, "HelperText", "As printed on the supplier's invoice");
                card.AddComponentParameter(307, "Variant", Variant.Outlined);
                card.AddComponentParameter(308, "Margin", Margin.Dense);
                card.AddComponentParameter(309, "Class", "glass-input mb-2");
                // Immediate makes the field raise ValueChanged on each keystroke instead of on
                // blur. Because the callback is bound to this component, each change re-renders,
                // and the button's Disabled state updates as the user types.
                card.AddComponentParameter(310, "Immediate", true);
                card.AddComponentParameter(311, "Value", _invoiceNumber);
                card.AddComponentParameter(312, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => _invoiceNumber = value));
                card.CloseComponent();

                card.OpenComponent<MudButton>(314);
                card.AddComponentParameter(315, "Variant", Variant.Outlined);
                card.AddComponentParameter(316, "Color", Color.Primary);
                card.AddComponentParameter(317, "FullWidth", true);
                card.AddComponentParameter(318, "StartIcon", ReceiptIcon);
                card.AddComponentParameter(319, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecordInvoice));
                // The button stays disabled until the field holds at least one non-whitespace
                // character. RecordInvoice checks the same rule again.
                card.AddComponentParameter(320, "Disabled", string.IsNullOrWhiteSpace(_invoiceNumber));
                card.AddAttribute(321, "ChildContent", (RenderFragment)(text => text.AddContent(322, "Record invoice")));
                card.CloseComponent();
            }));
            b.CloseComponent();
        }
    }

    private void RenderSummary(RenderTreeBuilder s, PurchaseOrderDto order)
    {
        s.AddMarkupContent(161, "<h2 class=\"ix-section-title\">Summary</h2>");

        s.OpenElement(162, "div");
        s.AddAttribute(163, "class", "pod-row");
        s.AddMarkupContent(164, "<span class=\"ix-muted\">Status</span>");
        // The raw status string goes to PurchaseOrderStatusChip, which decides how it looks.
        s.OpenComponent<PurchaseOrderStatusChip>(165);
        s.AddComponentParameter(166, "Status", order.Status);
        s.CloseComponent();
        s.CloseElement();

        s.OpenElement(168, "div");
        s.AddAttribute(169, "class", "pod-row");
        s.AddMarkupContent(170, "<span class=\"ix-muted\">Supplier</span>");
        s.OpenComponent<MudLink>(171);
        // The link target is built by concatenating SupplierId onto the suppliers path.
        s.AddComponentParameter(172, "Href", "/suppliers/" + order.SupplierId);
        s.AddComponentParameter(173, "Typo", Typo.body2);
        s.AddComponentParameter(174, "Underline", Underline.Always);
        s.AddAttribute(175, "ChildContent", (RenderFragment)(text => text.AddContent(176, order.SupplierName)));
        s.CloseComponent();
        s.CloseElement();

        s.OpenElement(178, "div");
        s.AddAttribute(179, "class", "pod-row");
        s.AddMarkupContent(180, "<span class=\"ix-muted\">Expected</span>");
        s.OpenElement(181, "span");
        s.AddAttribute(182, "class", "d-flex align-center gap-1");
        s.OpenElement(183, "span");
        s.AddContent(184, FormatDate(order.ExpectedDeliveryDate));
        s.CloseElement();
        // The Overdue chip sits inline after the expected date, in the same flex span, and appears
        // only when IsOverdue holds.
        if (IsOverdue)
        {
            s.OpenComponent<MudChip<string>>(185);
            s.AddComponentParameter(186, "Size", Size.Small);
            s.AddComponentParameter(187, "Variant", Variant.Text);
            s.AddComponentParameter(188, "Color", Color.Error);
            s.AddAttribute(189, "ChildContent", (RenderFragment)(text => text.AddContent(190, "Overdue")));
            s.CloseComponent();
        }
        s.CloseElement();
        s.CloseElement();

        s.OpenComponent<MudDivider>(192);
        s.AddComponentParameter(193, "Class", "my-4");
        s.CloseComponent();

        s.OpenElement(195, "div");
        s.AddAttribute(196, "class", "pod-row");
        s.AddMarkupContent(197, "<span class=\"ix-muted\">Subtotal</span>");
        s.OpenElement(198, "span");
        s.AddAttribute(199, "class", "ix-num");
        // Subtotal, tax and total are taken from the order as stored. The page does no arithmetic
        // on them.
        s.AddContent(200, Money.F(order.SubTotal, 2));
        s.CloseElement();
        s.CloseElement();

        s.OpenElement(202, "div");
        s.AddAttribute(203, "class", "pod-row");
        s.OpenElement(204, "span");
        s.AddAttribute(205, "class", "ix-muted");
        // The tax row's label comes from PosLocale.Current.TaxName rather than fixed text.
        s.AddContent(206, PosLocale.Current.TaxName);
        s.CloseElement();
        s.OpenElement(208, "span");
        s.AddAttribute(209, "class", "ix-num");
        s.AddContent(210, Money.F(order.TaxAmount, 2));
        s.CloseElement();
        s.CloseElement();

        s.OpenComponent<MudDivider>(212);
        s.AddComponentParameter(213, "Class", "my-2");
        s.CloseComponent();

        s.OpenElement(215, "div");
        s.AddAttribute(216, "class", "pod-row pod-total");
        s.AddMarkupContent(217, "<span>Total</span>");
        s.OpenElement(218, "span");
        s.AddAttribute(219, "class", "ix-num");
        s.AddContent(220, Money.F(order.TotalAmount, 2));
        s.CloseElement();
        s.CloseElement();
    }

    private void RenderTimeline(RenderTreeBuilder t, PurchaseOrderDto order)
    {
        t.OpenComponent<MudTimelineItem>(231);
        t.AddComponentParameter(232, "Color", Color.Primary);
        t.AddComponentParameter(233, "Size", Size.Small);
        t.AddAttribute(234, "ItemContent", (RenderFragment)(entry =>
        {
            entry.OpenComponent<MudText>(235);
            entry.AddComponentParameter(236, "Typo", Typo.body2);
            entry.AddComponentParameter(237, "Style", "font-weight:500");
            entry.AddAttribute(238, "ChildContent", (RenderFragment)(text => text.AddContent(239, "Created")));
            entry.CloseComponent();

            entry.OpenComponent<MudText>(241);
            entry.AddComponentParameter(242, "Typo", Typo.caption);
            entry.AddComponentParameter(243, "Class", "ix-muted");
            entry.AddAttribute(244, "ChildContent", (RenderFragment)(text => text.AddContent(245, order.CreatedAt.ToString("dd MMM yyyy HH:mm"))));
            entry.CloseComponent();

            // The late-capture note appears under the Created entry, showing the actual order date
            // alongside the creation timestamp.
            if (IsCapturedLate)
            {
                // The null-forgiving operator holds because IsCapturedLate is true only when
                // OrderDate has a value.
                var ordered = order.OrderDate!.Value;
                entry.OpenComponent<MudText>(246);
                entry.AddComponentParameter(247, "Typo", Typo.caption);
                entry.AddComponentParameter(248, "Class", "ix-muted d-block");
                entry.AddAttribute(249, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(250, "Captured late — ordered on ");
                    text.AddContent(251, ordered.ToString("dd MMM yyyy"));
                }));
                entry.CloseComponent();
            }
        }));
        t.CloseComponent();

        // Each later timeline entry appears only when its timestamp exists, so the timeline grows
        // as the order moves on. Timestamps are formatted as stored, with no time-zone conversion.
        if (order.SentAt.HasValue)
        {
            t.OpenComponent<MudTimelineItem>(252);
            t.AddComponentParameter(253, "Color", Color.Info);
            t.AddComponentParameter(254, "Size", Size.Small);
            t.AddAttribute(255, "ItemContent", (RenderFragment)(entry =>
            {
                entry.OpenComponent<MudText>(256);
                entry.AddComponentParameter(257, "Typo", Typo.body2);
                entry.AddComponentParameter(258, "Style", "font-weight:500");
                entry.AddAttribute(259, "ChildContent", (RenderFragment)(text => text.AddContent(260, "Sent to supplier")));
                entry.CloseComponent();

                entry.OpenComponent<MudText>(262);
                entry.AddComponentParameter(263, "Typo", Typo.caption);
                entry.AddComponentParameter(264, "Class", "ix-muted");
                entry.AddAttribute(265, "ChildContent", (RenderFragment)(text => text.AddContent(266, order.SentAt.Value.ToString("dd MMM yyyy HH:mm"))));
                entry.CloseComponent();
            }));
            t.CloseComponent();
        }

        if (order.ReceivedAt.HasValue)
        {
            t.OpenComponent<MudTimelineItem>(267);
            t.AddComponentParameter(268, "Color", Color.Success);
            t.AddComponentParameter(269, "Size", Size.Small);
            t.AddAttribute(270, "ItemContent", (RenderFragment)(entry =>
            {
                entry.OpenComponent<MudText>(271);
                entry.AddComponentParameter(272, "Typo", Typo.body2);
                entry.AddComponentParameter(273, "Style", "font-weight:500");
                entry.AddAttribute(274, "ChildContent", (RenderFragment)(text => text.AddContent(275, "Received")));
                entry.CloseComponent();

                entry.OpenComponent<MudText>(277);
                entry.AddComponentParameter(278, "Typo", Typo.caption);
                entry.AddComponentParameter(279, "Class", "ix-muted");
                entry.AddAttribute(280, "ChildContent", (RenderFragment)(text => text.AddContent(281, order.ReceivedAt.Value.ToString("dd MMM yyyy HH:mm"))));
                entry.CloseComponent();
            }));
            t.CloseComponent();
        }

        // A pending "Expected delivery" entry stands in for the Received entry. It appears until
        // ReceivedAt is set, and never for cancelled orders.
        if (!order.ReceivedAt.HasValue && order.Status != "Cancelled")
        {
            t.OpenComponent<MudTimelineItem>(282);
            t.AddComponentParameter(283, "Color", IsOverdue ? Color.Error : Color.Default);
            t.AddComponentParameter(284, "Size", Size.Small);
            t.AddAttribute(285, "ItemContent", (RenderFragment)(entry =>
            {
                entry.OpenComponent<MudText>(286);
                entry.AddComponentParameter(287, "Typo", Typo.body2);
                entry.AddComponentParameter(288, "Style", "font-weight:500");
                entry.AddAttribute(289, "ChildContent", (RenderFragment)(text => text.AddContent(290, "Expected delivery")));
                entry.CloseComponent();

                entry.OpenComponent<MudText>(292);
                entry.AddComponentParameter(293, "Typo", Typo.caption);
                // When overdue, the muted class is dropped and the caption uses the error colour
                // with an "(overdue)" suffix. An unset date shows "Not set" and is never overdue,
                // because of the Year > 1 test.
                entry.AddComponentParameter(294, "Class", IsOverdue ? "" : "ix-muted");
                entry.AddComponentParameter(295, "Color", IsOverdue ? Color.Error : Color.Default);
                entry.AddAttribute(296, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(297, FormatDate(order.ExpectedDeliveryDate));
                    text.AddContent(298, IsOverdue ? " (overdue)" : "");
                }));
                entry.CloseComponent();
            }));
            t.CloseComponent();
        }
    }

    /// <summary>
    /// Loading happens only here and after actions. No parameter-change hook is overridden, so the
    /// order shown follows the Id present when the component was initialized.
    /// </summary>
    protected override async Task OnInitializedAsync() => await ReloadAsync();

    private async Task SendOrder()
    {
        if (_order is null) return;
        // The message box returns true for Send and false or null for cancel or dismissal. Only an
        // explicit true continues.
        bool? ok = await DialogSvc.ShowMessageBoxAsync(
            "Send purchase order",
            $"Send {_order.OrderNumber} to {_order.SupplierName}? This will notify the supplier.",
            yesText: "Send", cancelText: "Cancel");
        if (ok != true) return;

        // SendAsync reports success as a bool. On failure the page keeps its current order and
        // does not reload.
        if (await PurchaseOrderService.SendAsync(_order.Id))
        {
            Snackbar.Add("Order sent to supplier", Severity.Success);
            await ReloadAsync();
        }
        else
        {
            Snackbar.Add("Failed to send order", Severity.Error);
        }
    }

    private async Task RecordInvoice()
    {
        // This repeats the button's Disabled rule, so the handler does nothing for whitespace
        // input, and nothing before an order has loaded.
        if (_order is null || string.IsNullOrWhiteSpace(_invoiceNumber)) return;
        if (await PurchaseOrderService.RecordInvoiceAsync(_order.Id, new RecordSupplierInvoiceRequest(_invoiceNumber)))
        {
            Snackbar.Add("Invoice recorded", Severity.Success);
            // The field is cleared before the reload so the re-rendered form starts empty. On
            // failure the typed number is kept for a retry.
            _invoiceNumber = "";
            await ReloadAsync();
        }
        else
        {
            Snackbar.Add("Failed to record invoice", Severity.Error);
        }
    }

    // After receiving the supplier's goods, nudge the operator toward repricing the
    // products they just stocked — cost moved.
    private async Task ReceiveGoods()
    {
        if (_order is not null)
        {
            // The dialog receives the loaded order instance itself through its PurchaseOrder
            // parameter.
            var parameters = new DialogParameters<ReceiveGoodsDialog> { { x => x.PurchaseOrder, _order } };
            var dialog = await DialogSvc.ShowAsync<ReceiveGoodsDialog>("Receive goods", parameters,
                new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
            var result = await dialog.Result;
            // A null result, or one marked Canceled, leaves the page untouched: no reload and no
            // price review.
            if (result is not null && !result.Canceled)
            {
                // The pre-reload order is kept because ReloadAsync replaces _order, and a failed
                // fetch would leave it null. The shop and product IDs must come from this copy.
                var received = _order;
                await ReloadAsync();

                // Every line's ProductId is passed, including lines not received in this dialog,
                // and a product that appears on two lines is passed twice. The price review opens
                // only after the reload has finished.
                await Features.Products.Dialogs.PriceReviewDialog.ShowAsync(
                    DialogSvc, ProductApi, received.ShopId, received.Items.Select(i => i.ProductId));
            }
        }
    }

    private async Task CancelOrder()
    {
        if (_order is null) return;
        // The cancel dialog receives only the order number, and its result Data is expected to
        // carry the reason text.
        var dialog = await DialogSvc.ShowAsync<Features.PurchaseOrders.Dialogs.CancelPurchaseOrderDialog>(
            "Cancel purchase order",
            new DialogParameters<Features.PurchaseOrders.Dialogs.CancelPurchaseOrderDialog>
                { { x => x.OrderNumber, _order.OrderNumber } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var result = await dialog.Result;
        if (result is null || result.Canceled) return;
        // If Data is not a string, the handler returns silently, with no snackbar and no status
        // change.
        if (result.Data is not string reason) return;
        // Cancellation goes through the general status transition with the target status
        // "Cancelled" and the reason. A non-null response counts as success.
        if (await PurchaseOrderService.TransitionStatusAsync(
                _order.Id, new TransitionPurchaseOrderStatusRequest("Cancelled", reason)) is not null)
        {
            Snackbar.Add("Order cancelled", Severity.Info);
            await ReloadAsync();
        }
        else
        {
            Snackbar.Add("Failed to cancel order", Severity.Error);
        }
    }

    private async Task ReloadAsync()
    {
        // The flag is set before the await so that any render during the fetch shows the skeleton
        // instead of stale or error content.
        _loading = true;
        // A null result leaves _order null once _loading clears, and the next render then shows
        // the "Couldn't load" state with Try again.
        _order = await PurchaseOrderService.GetByIdAsync(Id);
        _loading = false;
    }
}
