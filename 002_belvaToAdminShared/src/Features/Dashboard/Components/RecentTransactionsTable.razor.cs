/*
 * Shows recent transactions in a dense MudBlazor table with columns for number, customer, amount,
 * a coloured status chip and local time. The Transactions parameter drives three states. Null
 * turns on the table's loading bar, an empty list shows the compact EmptyState, and any other list
 * renders one row per item through the row template. Each row's chip colour comes from
 * GetStatusColor.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Admin.Shared.Features.Dashboard.Components;

public class RecentTransactionsTable : ComponentBase
{
    /// <summary>
    /// Null carries its own meaning here: not yet loaded, as distinct from an empty list.
    /// </summary>
    [Parameter]
    public List<global::belvaTo.Shared.Models.DTOs.RecentTransactionDto>? Transactions { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<RecentTransactionDto>>(0);
        builder.AddComponentParameter(1, "Items", Transactions);
        builder.AddComponentParameter(2, "Hover", true);
        builder.AddComponentParameter(3, "Dense", true);
        // At the Sm breakpoint and below, MudTable lays rows out as stacked cards, and that is
        // when each cell's DataLabel appears as its caption.
        builder.AddComponentParameter(4, "Breakpoint", Breakpoint.Sm);
        // Loading depends only on null. To show the loading bar again, a caller must set
        // Transactions back to null; clearing the list is not enough.
        builder.AddComponentParameter(5, "Loading", Transactions == null);
        builder.AddComponentParameter(6, "LoadingProgressColor", Color.Primary);
        builder.AddComponentParameter(7, "Class", "transparent-table");
        builder.AddComponentParameter(8, "Elevation", 0);
        // Header cells follow the same order as the MudTd cells in RowTemplate, so reordering one
        // without the other puts headings over the wrong values. Amount is right-aligned here to
        // match its cells.
        builder.AddComponentParameter(9, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(10);
            header.AddComponentParameter(11, "ChildContent", (RenderFragment)(th => th.AddContent(12, "Transaction")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(14);
            header.AddComponentParameter(15, "ChildContent", (RenderFragment)(th => th.AddContent(16, "Customer")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(18);
            header.AddComponentParameter(19, "Style", "text-align:right");
            header.AddComponentParameter(20, "ChildContent", (RenderFragment)(th => th.AddContent(21, "Amount")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(23);
            header.AddComponentParameter(24, "ChildContent", (RenderFragment)(th => th.AddContent(25, "Status")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(27);
            header.AddComponentParameter(28, "ChildContent", (RenderFragment)(th => th.AddContent(29, "Time")));
            header.CloseComponent();
        }));
        // MudTable calls RowTemplate once per item with that item as context. The nested cell
        // lambdas capture context, so each cell reads its own row's DTO when it renders.
        builder.AddComponentParameter(30, "RowTemplate", (RenderFragment<RecentTransactionDto>)(context => row =>
        {
            row.OpenComponent<MudTd>(31);
            row.AddComponentParameter(32, "DataLabel", "Transaction");
            row.AddComponentParameter(33, "ChildContent", (RenderFragment)(td =>
            {
                td.OpenComponent<MudText>(34);
                td.AddComponentParameter(35, "Typo", Typo.body2);
                td.AddComponentParameter(36, "Style", "font-weight:600;font-family:monospace");
                td.AddComponentParameter(37, "ChildContent", (RenderFragment)(text => text.AddContent(38, context.TransactionNumber)));
                td.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(40);
            row.AddComponentParameter(41, "DataLabel", "Customer");
            row.AddComponentParameter(42, "Class", "ix-card-meta");
            row.AddComponentParameter(43, "ChildContent", (RenderFragment)(td =>
            {
                td.OpenComponent<MudText>(44);
                td.AddComponentParameter(45, "Typo", Typo.body2);
                // A null CustomerName falls back to Walk-in. An empty string is not caught by ??
                // and leaves the cell blank.
                td.AddComponentParameter(46, "ChildContent", (RenderFragment)(text => text.AddContent(47, context.CustomerName ?? "Walk-in")));
                td.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(49);
            row.AddComponentParameter(50, "DataLabel", "Amount");
            row.AddComponentParameter(51, "Style", "text-align:right");
            row.AddComponentParameter(52, "Class", "ix-card-amount");
            row.AddComponentParameter(53, "ChildContent", (RenderFragment)(td =>
            {
                td.OpenComponent<MudText>(54);
                td.AddComponentParameter(55, "Typo", Typo.body2);
                td.AddComponentParameter(56, "Class", "ix-num");
                td.AddComponentParameter(57, "Style", "font-weight:700");
                // Total goes through Money.F with 2 as its second argument, and the returned text
                // is shown bold and right-aligned.
                td.AddComponentParameter(58, "ChildContent", (RenderFragment)(text => text.AddContent(59, Money.F(context.Total, 2))));
                td.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(61);
            // The empty DataLabel leaves the status chip without a caption in the stacked card
            // layout, unlike the other four cells.
            row.AddComponentParameter(62, "DataLabel", "");
            row.AddComponentParameter(63, "ChildContent", (RenderFragment)(td =>
            {
                td.OpenComponent<MudChip<string>>(64);
                td.AddComponentParameter(65, "Size", (Size?)Size.Small);
                // The colour is chosen from the status text, while the chip label shows that same
                // text unchanged.
                td.AddComponentParameter(66, "Color", (Color?)GetStatusColor(context.Status));
                td.AddComponentParameter(67, "Variant", (Variant?)Variant.Text);
                td.AddComponentParameter(68, "ChildContent", (RenderFragment)(chip => chip.AddContent(69, context.Status)));
                td.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(71);
            row.AddComponentParameter(72, "DataLabel", "Time");
            row.AddComponentParameter(73, "Class", "ix-card-meta");
            row.AddComponentParameter(74, "ChildContent", (RenderFragment)(td =>
            {
                td.OpenComponent<MudText>(75);
                td.AddComponentParameter(76, "Typo", Typo.caption);
                td.AddComponentParameter(77, "Class", "ix-muted");
                // CreatedAt is converted to local time and formatted as 24-hour HH:mm with no
                // date. Transactions from different days can therefore show the same time.
                td.AddComponentParameter(78, "ChildContent", (RenderFragment)(text => text.AddContent(79, context.CreatedAt.ToLocalTime().ToString("HH:mm"))));
                td.CloseComponent();
            }));
            row.CloseComponent();
        }));
        // Rendered by MudTable when there are no rows to show. The Icon parameter is raw SVG path
        // markup passed as a string.
        builder.AddComponentParameter(80, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<EmptyState>(81);
            empty.AddComponentParameter(82, "Compact", true);
            empty.AddComponentParameter(83, "Icon", """<path d="M0,0h24v24H0V0z" fill="none"/><g><path d="M14,9h-4C9.45,9,9,8.55,9,8v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,8.55,14.55,9,14,9z"/><path d="M14,12h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,11.55,14.55,12,14,12z"/><path d="M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H4c-0.55,0-1,0.45-1,1v2c0,1.66,1.34,3,3,3h12 c1.66,0,3-1.34,3-3V2L19.5,3.5z M15,20H6c-0.55,0-1-0.45-1-1v-1h3h4h3V20z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-2 c0-0.55-0.45-1-1-1h-2h-2H8V5h11V19z"/><circle cx="17" cy="8" r="1"/><circle cx="17" cy="11" r="1"/></g>""");
            empty.AddComponentParameter(84, "Title", "No transactions yet");
            empty.AddComponentParameter(85, "Message", "Sales rung up on the till appear here.");
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The match is case-insensitive through ToLower, so "Completed" becomes "completed" and gives
    /// Success. A null status becomes null through ?. and, like any unlisted text, falls to
    /// Color.Default. ToLower uses the current culture.
    /// </summary>
    private Color GetStatusColor(string status) => status?.ToLower() switch
    {
        "completed" => Color.Success,
        "pending" => Color.Warning,
        "refunded" => Color.Error,
        _ => Color.Default
    };
}
