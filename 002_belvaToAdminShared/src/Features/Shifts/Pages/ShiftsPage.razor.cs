/*
 * Admin page that loads the current shop's shifts once and shows them as a clickable MudBlazor
 * table, building its render tree by hand with RenderTreeBuilder calls. OnInitializedAsync fills
 * _shifts and then clears _loading. Until that happens, BuildRenderTree shows a skeleton instead
 * of the table. RenderTable plugs RenderHeader and RenderRow into the table's header and row
 * templates, so the column order in those two methods must stay in step. Clicking a row hands the
 * shift to OnRowClick, which navigates to that shift's own route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Admin.Shared;
using belvaTo.Admin.Shared.Shared.Components.Common;

namespace belvaTo.Admin.Shared.Features.Shifts.Pages
{
    [Route("/admin/shifts")]
    public class ShiftsPage : ComponentBase
    {
        /// <summary>
        /// SVG path markup used by both the page header and the empty-state placeholder, so the two
        /// show the same icon.
        /// </summary>
        private const string ShiftIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm-.22-13h-.06c-.4 0-.72.32-.72.72v4.72c0 .35.18.68.49.86l4.15 2.49c.34.2.78.1.98-.24.21-.34.1-.79-.25-.99l-3.87-2.3V7.72c0-.4-.32-.72-.72-.72z\"/>";

        [Inject] private UserSession Session { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private IShiftService ShiftService { get; set; } = default!;

        /// <summary>
        /// Replaced as a whole by the service result and never changed in place. The table reads
        /// whatever list this field holds at render time.
        /// </summary>
        private List<ShiftDto> _shifts = [];
        /// <summary>
        /// Starts true because Blazor can render once before the awaited service call finishes, and
        /// that first render must show the skeleton.
        /// </summary>
        private bool _loading = true;

        protected override async Task OnInitializedAsync()
        {
            // A null ShopId is passed on as an empty string rather than null. The service decides
            // what that returns.
            _shifts = await ShiftService.GetByShopAsync(Session.ShopId ?? "");
            // Cleared only after _shifts is assigned, so the render that follows
            // OnInitializedAsync shows the loaded rows, never an empty table.
            _loading = false;
        }

        /// <summary>
        /// Each sequence number must stay fixed for its call site and rise in source order, so
        /// render diffing can match frames between renders. A new frame needs its own unused
        /// number.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Shifts — iNdex Admin")));
            builder.CloseComponent();

            builder.OpenComponent<PageHeader>(3);
            builder.AddComponentParameter(4, "Title", "Shifts");
            builder.AddComponentParameter(5, "Icon", ShiftIcon);
            builder.AddComponentParameter(6, "Subtitle", "Every trading shift: who ran it, how long, and what it sold");
            builder.CloseComponent();

            // The early return leaves only the title and header on screen while loading.
            if (_loading)
            {
                builder.OpenComponent<DataTableSkeleton>(7);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<MudPaper>(8);
            builder.AddComponentParameter(9, "Class", "glass-card");
            builder.AddComponentParameter(10, "Elevation", 0);
            // The method group becomes a RenderFragment, so RenderTable runs each time the paper
            // renders its content and reads the current _shifts.
            builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderTable);
            builder.CloseComponent();
        }

        private void RenderTable(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTable<ShiftDto>>(0);
            // MudTable pages this sequence itself, and the pager added below lets the user move
            // between pages.
            builder.AddComponentParameter(1, "Items", (IEnumerable<ShiftDto>)_shifts);
            builder.AddComponentParameter(2, "Hover", true);
            builder.AddComponentParameter(3, "Dense", true);
            // The callback is created with this page as receiver, so the page re-renders after
            // OnRowClick runs.
            builder.AddComponentParameter(4, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<ShiftDto>>(this, OnRowClick));
            builder.AddComponentParameter(5, "Style", "cursor:pointer");
            builder.AddComponentParameter(6, "Breakpoint", Breakpoint.Sm);
            builder.AddComponentParameter(7, "FixedHeader", true);
            // A fixed height together with FixedHeader keeps the column headers pinned while the
            // rows scroll.
            builder.AddComponentParameter(8, "Height", "calc(100vh - 260px)");
            builder.AddComponentParameter(9, "Class", "transparent-table");
            builder.AddComponentParameter(10, "Elevation", 0);
            builder.AddAttribute(11, "HeaderContent", (RenderFragment)RenderHeader);
            builder.AddAttribute(12, "RowTemplate", (RenderFragment<ShiftDto>)RenderRow);
            builder.AddAttribute(13, "PagerContent", (RenderFragment)(pager =>
            {
                pager.OpenComponent<MudTablePager>(14);
                pager.CloseComponent();
            }));
            // Shown whenever Items is empty, including when the service returns no shifts for the
            // shop.
            builder.AddAttribute(15, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<EmptyState>(16);
                empty.AddComponentParameter(17, "Icon", ShiftIcon);
                empty.AddComponentParameter(18, "Title", "No shifts yet");
                empty.AddComponentParameter(19, "Message", "A shift starts when a manager opens the till. Closed shifts stay here for review.");
                empty.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Seven columns, in the same order as the cells RenderRow emits. Each cell's DataLabel
        /// repeats this text for the stacked layout used below Breakpoint.Sm.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTh>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(th => th.AddContent(2, "Opened by")));
            builder.CloseComponent();

            builder.OpenComponent<MudTh>(3);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(th => th.AddContent(5, "Started")));
            builder.CloseComponent();

            builder.OpenComponent<MudTh>(6);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(th => th.AddContent(8, "Duration")));
            builder.CloseComponent();

            builder.OpenComponent<MudTh>(9);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(th => th.AddContent(11, "Status")));
            builder.CloseComponent();

            builder.OpenComponent<MudTh>(12);
            // Right-aligned to line up with the numeric Sales and Transactions cells.
            builder.AddComponentParameter(13, "Style", "text-align:right");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(th => th.AddContent(15, "Sales")));
            builder.CloseComponent();

            builder.OpenComponent<MudTh>(16);
            builder.AddComponentParameter(17, "Style", "text-align:right");
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(th => th.AddContent(19, "Transactions")));
            builder.CloseComponent();

            builder.OpenComponent<MudTh>(20);
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(th => th.AddContent(22, "Staff")));
            builder.CloseComponent();
        }

        /// <summary>
        /// MudTable calls this once per item. The returned fragment captures shift, so every cell
        /// lambda reads that row's data.
        /// </summary>
        private RenderFragment RenderRow(ShiftDto shift) => builder =>
        {
            builder.OpenComponent<MudTd>(0);
            builder.AddComponentParameter(1, "DataLabel", "Opened by");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(td =>
            {
                td.OpenComponent<MudText>(3);
                td.AddComponentParameter(4, "Typo", Typo.body2);
                td.AddComponentParameter(5, "Style", "font-weight:600");
                td.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(7, shift.ManagerName)));
                td.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTd>(8);
            builder.AddComponentParameter(9, "DataLabel", "Started");
            builder.AddComponentParameter(10, "Class", "ix-card-meta");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(td =>
            {
                td.OpenComponent<MudText>(12);
                td.AddComponentParameter(13, "Typo", Typo.body2);
                // ToLocalTime converts using the time zone of the process doing the render, and a
                // DateTime of Unspecified kind is treated as UTC. The format gives a two-digit
                // day, abbreviated month and 24-hour time.
                td.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(15, shift.StartTime.ToLocalTime().ToString("dd MMM HH:mm"))));
                td.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTd>(16);
            builder.AddComponentParameter(17, "DataLabel", "Duration");
            builder.AddComponentParameter(18, "Class", "ix-card-meta");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(td =>
            {
                // A shift with no EndTime is measured up to the current UTC time, so its duration
                // is only as fresh as the last render. Subtracting from UtcNow treats StartTime as
                // UTC.
                var duration = (shift.EndTime ?? DateTime.UtcNow) - shift.StartTime;
                td.OpenComponent<MudText>(20);
                td.AddComponentParameter(21, "Typo", Typo.body2);
                td.AddComponentParameter(22, "Class", "ix-num");
                // TotalHours is truncated so shifts longer than a day don't wrap as Hours would.
                // For example, 1 day 3 hours 5 minutes gives TotalHours about 27.08 and Minutes 5,
                // which renders as "27h 5m".
                td.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, $"{(int)duration.TotalHours}h {duration.Minutes}m")));
                td.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTd>(25);
            builder.AddComponentParameter(26, "DataLabel", "Status");
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(td =>
            {
                // "Open" and "Active" both count as running and get the success colour. The
                // comparisons are case-sensitive, and any other status keeps the default colour.
                var isOpen = shift.Status == "Open" || shift.Status == "Active";
                td.OpenComponent<MudChip<string>>(28);
                td.AddComponentParameter(29, "Size", (Size?)Size.Small);
                td.AddComponentParameter(30, "Variant", (Variant?)Variant.Text);
                td.AddComponentParameter(31, "Color", (Color?)(isOpen ? Color.Success : Color.Default));
                // "Active" is shown as "Open" so both running states carry the same label. Every
                // other status is shown as stored.
                td.AddAttribute(32, "ChildContent", (RenderFragment)(chip => chip.AddContent(33, shift.Status == "Active" ? "Open" : shift.Status)));
                td.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTd>(34);
            builder.AddComponentParameter(35, "DataLabel", "Sales");
            builder.AddComponentParameter(36, "Class", "ix-card-amount ix-num");
            builder.AddComponentParameter(37, "Style", "text-align:right;font-weight:600");
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(td => td.AddContent(39, Money.F(shift.TotalSales, 2))));
            builder.CloseComponent();

            builder.OpenComponent<MudTd>(40);
            builder.AddComponentParameter(41, "DataLabel", "Transactions");
            builder.AddComponentParameter(42, "Class", "ix-num");
            builder.AddComponentParameter(43, "Style", "text-align:right");
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(td => td.AddContent(45, shift.TransactionCount)));
            builder.CloseComponent();

            builder.OpenComponent<MudTd>(46);
            builder.AddComponentParameter(47, "DataLabel", "Staff");
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(td =>
            {
                td.OpenElement(49, "span");
                td.AddAttribute(50, "class", "ix-num");
                // Shows only how many staff entries the shift has; names are left to the detail
                // page.
                td.AddContent(51, shift.Staff.Count);
                td.CloseElement();

                // The chip appears only when at least one incident is unresolved. The list is
                // scanned again inside to count them, so 3 incidents with 1 resolved renders "2
                // open incident(s)".
                if (shift.Incidents.Any(i => !i.IsResolved))
                {
                    td.OpenComponent<MudChip<string>>(52);
                    td.AddComponentParameter(53, "Size", (Size?)Size.Small);
                    td.AddComponentParameter(54, "Variant", (Variant?)Variant.Text);
                    td.AddComponentParameter(55, "Color", (Color?)Color.Error);
                    td.AddComponentParameter(56, "Class", "ml-1");
                    td.AddAttribute(57, "ChildContent", (RenderFragment)(chip =>
                    {
                        chip.AddContent(58, shift.Incidents.Count(i => !i.IsResolved));
                        // The leading space separates the count from the label text.
                        chip.AddMarkupContent(59, " open incident(s)\n                        ");
                    }));
                    td.CloseComponent();
                }
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// Ignores clicks that carry no item, so the navigation below never reads a null Id.
        /// </summary>
        private void OnRowClick(TableRowClickEventArgs<ShiftDto> args)
        {
            if (args.Item != null)
            {
                // The Id is appended unescaped, so "abc" leads to "/admin/shifts/abc". Passing
                // false for forceLoad and replace keeps routing client-side and adds a new history
                // entry.
                Nav.NavigateTo("/admin/shifts/" + args.Item.Id, false, false);
            }
        }
    }
}
