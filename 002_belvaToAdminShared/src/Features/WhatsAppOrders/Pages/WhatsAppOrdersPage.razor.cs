/*
 * Shows the current shop's WhatsApp orders as an admin page, built in code with RenderTreeBuilder
 * instead of Razor markup. OnInitializedAsync fetches every order for the session's shop, keeps
 * only those whose source is WhatsApp, sorts them newest first, and records whether the fetch
 * failed. BuildRenderTree reads the two flags and the list to pick one of three views: a loading
 * skeleton, an error notice, or a card. The card holds either an empty-state message or a MudTable
 * whose header and rows come from the static helpers further down.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.WhatsAppOrders.Pages;

[Route("/orders/whatsapp")]
public class WhatsAppOrdersPage : ComponentBase
{
    /// <summary>
    /// SVG path markup passed as the Icon parameter to both PageHeader and the empty-state message,
    /// so the two icons match.
    /// </summary>
    private const string ChatIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-1.99.9-1.99 2L2 22l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM7 9h10c.55 0 1 .45 1 1s-.45 1-1 1H7c-.55 0-1-.45-1-1s.45-1 1-1zm6 5H7c-.55 0-1-.45-1-1s.45-1 1-1h6c.55 0 1 .45 1 1s-.45 1-1 1zm4-6H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private ISmartDineService SmartDine { get; set; } = null!;

    /// <summary>
    /// _loading starts true, so the first render, which happens before the awaited fetch completes,
    /// shows the skeleton instead of an empty table.
    /// </summary>
    private bool _loading = true, _loadError;
    private List<SmartDineOrderDto> _orders = new();

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // A null ShopId becomes an empty string, so the service is still called and the
            // filtering below still runs.
            var all = await SmartDine.GetAllOrdersAsync(Session.ShopId ?? "");
            // The source match is exact and case-sensitive, so any other spelling of the source is
            // left out; sorting by PlacedAt descending puts the newest order in the first row.
            _orders = all.Where(o => o.OrderSource == "WhatsApp")
                         .OrderByDescending(o => o.PlacedAt)
                         .ToList();
        }
        catch { _orders = new(); _loadError = true; }
        finally { _loading = false; }
    }

    /// <summary>
    /// The sequence numbers are fixed literals so Blazor's diff can match frames between renders;
    /// each branch below uses its own numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title fragment is a separate lambda, so its content sequence number 2 belongs to
        // that inner builder.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "WhatsApp Orders — iNdex Admin")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "WhatsApp orders");
        builder.AddComponentParameter(5, "Icon", ChatIcon);
        builder.AddComponentParameter(6, "Subtitle", "Customer orders received through your WhatsApp ordering bot");
        builder.CloseComponent();

        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(7);
            builder.AddComponentParameter(8, "Rows", 5);
            builder.CloseComponent();
        }
        else if (_loadError)
        {
            builder.OpenComponent<EmptyState>(9);
            builder.AddComponentParameter(10, "IsError", true);
            builder.AddComponentParameter(11, "Title", "Couldn't load WhatsApp orders");
            builder.AddComponentParameter(12, "Message", "Check your connection and refresh the page.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(13);
            builder.AddComponentParameter(14, "Class", "glass-card");
            builder.AddComponentParameter(15, "Elevation", 0);
            // RenderOrders is passed as a method-group RenderFragment, so its sequence numbers
            // start again at 0 in its own scope.
            builder.AddAttribute(16, "ChildContent", (RenderFragment)RenderOrders);
            builder.CloseComponent();
        }

        // Defines the wa-mono class that RenderRow puts on the phone number, making it monospaced
        // and keeping it on one line.
        builder.AddMarkupContent(17, "<style>\r\n    .wa-mono { font-family:ui-monospace,SFMono-Regular,Consolas,monospace; font-size:.8125rem; white-space:nowrap; }\r\n</style>");
    }

    private void RenderOrders(RenderTreeBuilder builder)
    {
        // An empty list, whether there are no orders at all or none from WhatsApp, shows this
        // message, and the early return skips the table.
        if (_orders.Count == 0)
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, "Icon", ChatIcon);
            builder.AddComponentParameter(2, "Title", "No WhatsApp orders yet");
            builder.AddComponentParameter(3, "Message", "Orders customers place through your WhatsApp bot appear here as they come in.");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<SmartDineOrderDto>>(4);
        builder.AddComponentParameter(5, "Items", _orders);
        builder.AddComponentParameter(6, "Hover", true);
        builder.AddComponentParameter(7, "Dense", true);
        builder.AddComponentParameter(8, "Class", "transparent-table");
        builder.AddComponentParameter(9, "Elevation", 0);
        builder.AddComponentParameter(10, "HeaderContent", (RenderFragment)RenderHeader);
        // Each row item is wrapped in a RenderFragment<SmartDineOrderDto> that passes the order to
        // RenderRow, so RenderRow can stay static and depend only on its arguments.
        builder.AddComponentParameter(11, "RowTemplate", (RenderFragment<SmartDineOrderDto>)(order => b => RenderRow(b, order)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Start values are spaced ten apart because HeaderCell uses seq through seq+3, so each cell
    /// needs four numbers that no other cell uses.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder builder)
    {
        HeaderCell(builder, 0, "Customer");
        HeaderCell(builder, 10, "Phone");
        HeaderCell(builder, 20, "Items", "text-align:right");
        HeaderCell(builder, 30, "Total", "text-align:right");
        HeaderCell(builder, 40, "Status");
        HeaderCell(builder, 50, "Time");
    }

    /// <summary>
    /// For a null style the seq+1 frame is skipped, which keeps the remaining numbers stable.
    /// Example: "Items" at seq 20 uses 20 for MudTh, 21 for Style, 22 for ChildContent and 23 for
    /// the text.
    /// </summary>
    private static void HeaderCell(RenderTreeBuilder builder, int seq, string text, string? style = null)
    {
        builder.OpenComponent<MudTh>(seq);
        if (style is not null)
            builder.AddComponentParameter(seq + 1, "Style", style);
        builder.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(b => b.AddContent(seq + 3, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits six MudTd cells in the same order as RenderHeader's columns; each cell's ChildContent
    /// is a closure over the order passed in.
    /// </summary>
    private static void RenderRow(RenderTreeBuilder builder, SmartDineOrderDto order)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", "Customer");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(3, "b");
            // A null, empty or whitespace-only name shows the placeholder text instead of a blank
            // bold cell.
            b.AddContent(4, string.IsNullOrWhiteSpace(order.CustomerName) ? "Unknown customer" : order.CustomerName);
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(5);
        builder.AddComponentParameter(6, "DataLabel", "Phone");
        builder.AddComponentParameter(7, "Class", "ix-card-meta");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(9, "span");
            b.AddAttribute(10, "class", "wa-mono");
            b.AddContent(11, order.CustomerPhone);
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(12);
        builder.AddComponentParameter(13, "DataLabel", "Items");
        builder.AddComponentParameter(14, "Style", "text-align:right");
        builder.AddComponentParameter(15, "Class", "ix-num");
        // A null Items collection is shown as 0 instead of throwing.
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(b => b.AddContent(17, order.Items?.Count ?? 0)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(18);
        builder.AddComponentParameter(19, "DataLabel", "Total");
        builder.AddComponentParameter(20, "Style", "text-align:right");
        builder.AddComponentParameter(21, "Class", "ix-card-amount");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(23, "span");
            b.AddAttribute(24, "class", "ix-num");
            b.AddAttribute(25, "style", "font-weight:600;white-space:nowrap");
            b.AddContent(26, Money.F(order.TotalAmount, 2));
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(27);
        builder.AddComponentParameter(28, "DataLabel", "");
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudChip<string>>(30);
            b.AddComponentParameter(31, "Size", Size.Small);
            // Variant and colour both come from the status string, so the two helpers at the end
            // of the file must stay in agreement.
            b.AddComponentParameter(32, "Variant", StatusVariant(order.Status));
            b.AddComponentParameter(33, "Color", StatusColor(order.Status));
            b.AddAttribute(34, "ChildContent", (RenderFragment)(c => c.AddContent(35, order.Status)));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(36);
        builder.AddComponentParameter(37, "DataLabel", "Time");
        builder.AddComponentParameter(38, "Class", "ix-card-meta");
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(40, "span");
            b.AddAttribute(41, "class", "ix-muted");
            b.AddAttribute(42, "style", "white-space:nowrap");
            // PlacedAt is converted to the local time of the machine running this code, then shown
            // as a two-digit day, abbreviated month and 24-hour time.
            b.AddContent(43, order.PlacedAt.ToLocalTime().ToString("dd MMM HH:mm"));
            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The three known statuses get the Text variant; any other value, including null, gets Filled.
    /// </summary>
    private static Variant StatusVariant(string? status) =>
        status is "Completed" or "Pending" or "Cancelled" ? Variant.Text : Variant.Filled;

    /// <summary>
    /// The known statuses map to success, warning and error colours; unknown or null statuses get
    /// Default, which together with the Filled variant above marks them as unrecognised.
    /// </summary>
    private static Color StatusColor(string? status) => status switch
    {
        "Completed" => Color.Success,
        "Pending" => Color.Warning,
        "Cancelled" => Color.Error,
        _ => Color.Default
    };
}
