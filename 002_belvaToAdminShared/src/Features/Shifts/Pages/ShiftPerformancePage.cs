/*
 * Shows an admin page of shift performance for the current session's shop. On initialization it
 * loads that shop's shifts through the shift service, sums their sales and transaction counts into
 * fields, and clears the loading flag. The render method reads those fields and picks one of three
 * layouts: a table skeleton while loading, an empty-state panel when no shifts came back, or four
 * summary cards above a paged table with one row per shift. The first render runs while the load
 * is still awaited, so the page must start in the loading state. Per-row values such as duration
 * and open incident count are worked out inside the row template on every render rather than
 * stored.
 */
using belvaTo.Admin.Shared.Shared.Components.Cards;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Shifts.Pages;

/// <summary>
/// The route makes this component a routable page at this path; the header button below links back
/// to the sibling list at "/admin/shifts".
/// </summary>
[Route("/admin/shifts/performance")]
public class ShiftPerformancePage : ComponentBase
{
    /// <summary>
    /// The null-forgiving initializers only quiet the nullable checks, because the framework sets
    /// injected properties after construction and before OnInitializedAsync runs. The session
    /// supplies the shop id that scopes the load.
    /// </summary>
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IShiftService ShiftService { get; set; } = null!;

    /// <summary>
    /// Starts as an empty list, not null, so any code that reads Count or enumerates it before the
    /// load finishes still works. It is replaced as a whole by the service result and is not
    /// changed afterwards.
    /// </summary>
    private List<ShiftDto> _shifts = [];
    /// <summary>
    /// Must start true: the framework renders once as soon as OnInitializedAsync yields at its
    /// await, and that first pass has to show the skeleton, not the "No shifts yet" panel that an
    /// empty list would otherwise select.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Both totals are filled once from the loaded list and kept, so the summary cards do not
    /// re-sum the list on every render. They stay at zero until the load completes.
    /// </summary>
    private decimal _totalSales;
    private int _totalTx;

    /// <summary>
    /// Builds the whole page on every render. Each integer passed to the builder is a sequence
    /// number tied to one position in this method, and the framework diffs renders by those
    /// numbers. They must stay fixed and rising through the method, so a new element needs its own
    /// number rather than a renumbering of the rest. The early returns below are allowed because a
    /// sequence number may simply be absent from a render.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sets the browser tab title. It sits ahead of the state branches, so the title and header
        // show in the loading, empty and loaded states alike.
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddMarkupContent(2, "Shift performance — iNdex Admin");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        // The header is also built before any branch, so the "All shifts" link stays available
        // while data is still loading or when there is nothing to show.
        __builder.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Common.PageHeader>(4);
        __builder.AddComponentParameter(5, "Title", "Shift performance");
        __builder.AddComponentParameter(6, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.46 10a1 1 0 0 0-.07 1 7.55 7.55 0 0 1 .52 1.81 8 8 0 0 1-.69 4.73 1 1 0 0 1-.89.53H5.68a1 1 0 0 1-.89-.54A8 8 0 0 1 13 6.06a7.69 7.69 0 0 1 2.11.56 1 1 0 0 0 1-.07 1 1 0 0 0-.17-1.76A10 10 0 0 0 3.35 19a2 2 0 0 0 1.72 1h13.85a2 2 0 0 0 1.74-1 10 10 0 0 0 .55-8.89 1 1 0 0 0-1.75-.11z\"/><path d=\"M10.59 12.59a2 2 0 0 0 2.83 2.83l5.66-8.49z\"/>"));
        __builder.AddComponentParameter(7, "Subtitle", "Staff productivity and shift totals");
        // Actions is a render fragment, so the header decides where the button appears. The button
        // uses Href, which makes it navigate to the shift list without any click handler on this
        // page.
        __builder.AddAttribute(8, "Actions", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<MudBlazor.MudButton>(9);
            __builder2.AddComponentParameter(10, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Outlined));
            __builder2.AddComponentParameter(11, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Default));
            __builder2.AddComponentParameter(12, "StartIcon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm-.22-13h-.06c-.4 0-.72.32-.72.72v4.72c0 .35.18.68.49.86l4.15 2.49c.34.2.78.1.98-.24.21-.34.1-.79-.25-.99l-3.87-2.3V7.72c0-.4-.32-.72-.72-.72z\"/>"));
            __builder2.AddComponentParameter(13, "Href", "/admin/shifts");
            __builder2.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddContent(15, "All shifts");
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();

        // First of three exclusive states. While loading, only the skeleton is added and the
        // method returns, so the cards and table are never built against the empty starting list.
        if (_loading)
        {
            __builder.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Common.DataTableSkeleton>(16);
            __builder.CloseComponent();
            return;
        }

        // Reached only after loading has finished. An empty result, for instance a shop with no
        // recorded shifts, shows this panel and stops, so everything after this point can assume
        // at least one shift.
        if (_shifts.Count == 0)
        {
            __builder.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Common.EmptyState>(17);
            __builder.AddComponentParameter(18, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.46 10a1 1 0 0 0-.07 1 7.55 7.55 0 0 1 .52 1.81 8 8 0 0 1-.69 4.73 1 1 0 0 1-.89.53H5.68a1 1 0 0 1-.89-.54A8 8 0 0 1 13 6.06a7.69 7.69 0 0 1 2.11.56 1 1 0 0 0 1-.07 1 1 0 0 0-.17-1.76A10 10 0 0 0 3.35 19a2 2 0 0 0 1.72 1h13.85a2 2 0 0 0 1.74-1 10 10 0 0 0 .55-8.89 1 1 0 0 0-1.75-.11z\"/><path d=\"M10.59 12.59a2 2 0 0 0 2.83 2.83l5.66-8.49z\"/>"));
            __builder.AddComponentParameter(19, "Title", "No shifts yet");
            __builder.AddComponentParameter(20, "Message", "Shift performance appears here once shifts are started and closed on the till.");
            __builder.CloseComponent();
            return;
        }

        // Summary strip of four cards. Each MudItem asks for 6 of the grid's 12 columns on
        // extra-small screens and 3 from medium up, so the cards sit two per row on phones and
        // four in one row on wider screens.
        __builder.OpenComponent<MudBlazor.MudGrid>(21);
        __builder.AddComponentParameter(22, "Spacing", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(3));
        __builder.AddComponentParameter(23, "Class", "mb-4");
        __builder.AddAttribute(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<MudBlazor.MudItem>(25);
            __builder2.AddComponentParameter(26, "xs", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(6));
            __builder2.AddComponentParameter(27, "md", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(3));
            __builder2.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Cards.StatCard>(29);
                __builder3.AddComponentParameter(30, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm-.22-13h-.06c-.4 0-.72.32-.72.72v4.72c0 .35.18.68.49.86l4.15 2.49c.34.2.78.1.98-.24.21-.34.1-.79-.25-.99l-3.87-2.3V7.72c0-.4-.32-.72-.72-.72z\"/>"));
                __builder3.AddComponentParameter(31, "Label", "Total shifts");
                // The shift count comes straight from the list, while the sales and transaction
                // figures in the next cards come from the fields summed in OnInitializedAsync.
                // Both describe the same loaded list.
                __builder3.AddComponentParameter(32, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_shifts.Count.ToString()));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(33, "\n        ");
            __builder2.OpenComponent<MudBlazor.MudItem>(34);
            __builder2.AddComponentParameter(35, "xs", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(6));
            __builder2.AddComponentParameter(36, "md", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(3));
            __builder2.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Cards.StatCard>(38);
                __builder3.AddComponentParameter(39, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.8 10.9c-2.27-.59-3-1.2-3-2.15 0-1.09 1.01-1.85 2.7-1.85 1.42 0 2.13.54 2.39 1.4.12.4.45.7.87.7h.3c.66 0 1.13-.65.9-1.27-.42-1.18-1.4-2.16-2.960-2.54V4.5c0-.83-.67-1.5-1.5-1.5S10 3.67 10 4.5v.66c-1.94.42-3.5 1.68-3.5 3.61 0 2.31 1.91 3.46 4.7 4.13 2.5.6 3 1.48 3 2.41 0 .69-.49 1.79-2.7 1.79-1.65 0-2.5-.59-2.83-1.43-.15-.39-.49-.67-.9-.67h-.28c-.67 0-1.14.68-.89 1.3.57 1.39 1.9 2.21 3.4 2.53v.67c0 .83.67 1.5 1.5 1.5s1.5-.67 1.5-1.5v-.65c1.95-.37 3.5-1.5 3.5-3.55 0-2.84-2.43-3.81-4.7-4.4z\"/>".Replace("2.960-2.54", "2.96-2.54")));
                __builder3.AddComponentParameter(40, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Success));
                __builder3.AddComponentParameter(41, "Label", "Total sales");
                __builder3.AddComponentParameter(42, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Money.F(_totalSales, 2)));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(43, "\n        ");
            __builder2.OpenComponent<MudBlazor.MudItem>(44);
            __builder2.AddComponentParameter(45, "xs", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(6));
            __builder2.AddComponentParameter(46, "md", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(3));
            __builder2.AddAttribute(47, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Cards.StatCard>(48);
                __builder3.AddComponentParameter(49, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 2.21c-.13 0-.26.05-.35.15l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.8-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.09-.09-.22-.14-.35-.14V21.8c.13 0 .26-.05.35-.15l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.1.1.23.15.35.15V2.21zM17 17H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>"));
                __builder3.AddComponentParameter(50, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Info));
                __builder3.AddComponentParameter(51, "Label", "Transactions");
                // Shows the sum of TransactionCount over all shifts, not the number of rows; for
                // example, three shifts with 40, 55 and 5 transactions show 100 here.
                __builder3.AddComponentParameter(52, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_totalTx.ToString()));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(53, "\n        ");
            __builder2.OpenComponent<MudBlazor.MudItem>(54);
            __builder2.AddComponentParameter(55, "xs", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(6));
            __builder2.AddComponentParameter(56, "md", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(3));
            __builder2.AddAttribute(57, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Cards.StatCard>(58);
                __builder3.AddComponentParameter(59, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.85 6.85l1.44 1.44-4.88 4.88-3.29-3.29c-.39-.39-1.02-.39-1.41 0l-6 6.01c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L9.41 12l3.29 3.29c.39.39 1.02.39 1.41 0l5.59-5.58 1.44 1.44c.31.31.85.09.85-.35V6.5c.01-.28-.21-.5-.49-.5h-4.29c-.45 0-.67.54-.36.85z\"/>"));
                __builder3.AddComponentParameter(60, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Warning));
                __builder3.AddComponentParameter(61, "Label", "Average per shift");
                // Average is total sales divided by the number of shifts, for example 1,500.00
                // over 4 shifts gives 375.00. The Count check returns 0m instead of dividing by
                // zero if this expression ever runs with an empty list. Decimal division keeps the
                // result exact to the value passed on.
                __builder3.AddComponentParameter(62, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Money.F(_shifts.Count > 0 ? _totalSales / _shifts.Count : 0m, 2)));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();

        // The table sits inside a paper with zero elevation; the glass-card class supplies its
        // look.
        __builder.OpenComponent<MudBlazor.MudPaper>(63);
        __builder.AddComponentParameter(64, "Class", "glass-card");
        __builder.AddComponentParameter(65, "Elevation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(0));
        __builder.AddAttribute(66, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<MudBlazor.MudTable<belvaTo.Shared.Models.DTOs.ShiftDto>>(67);
            // The table receives the whole loaded list at once, so its paging below works over
            // rows already in memory and makes no further service calls.
            __builder2.AddComponentParameter(68, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<belvaTo.Shared.Models.DTOs.ShiftDto>>(_shifts));
            __builder2.AddComponentParameter(69, "Hover", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentParameter(70, "Dense", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // Below the Sm breakpoint the table stacks each row as a card, and each cell's
            // DataLabel becomes the caption in that layout. A new column therefore needs a header
            // cell here and a matching DataLabel in the row template.
            __builder2.AddComponentParameter(71, "Breakpoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Breakpoint>(MudBlazor.Breakpoint.Sm));
            __builder2.AddComponentParameter(72, "FixedHeader", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // With FixedHeader on, the height caps the table at the viewport height less 380px so
            // the rows scroll under a header that stays in place. The 380px allows for the page
            // header and summary cards above it.
            __builder2.AddComponentParameter(73, "Height", "calc(100vh - 380px)");
            __builder2.AddComponentParameter(74, "Class", "transparent-table");
            __builder2.AddComponentParameter(75, "Elevation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(0));
            // Header cells must stay in the same order as the cells in RowTemplate, since columns
            // are matched by position. Sales and Transactions are right-aligned here to line up
            // with their right-aligned numeric cells.
            __builder2.AddAttribute(76, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<MudBlazor.MudTh>(77);
                __builder3.AddAttribute(78, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(79, "Opened by");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(80, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTh>(81);
                __builder3.AddAttribute(82, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(83, "Started");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(84, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTh>(85);
                __builder3.AddAttribute(86, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(87, "Duration");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(88, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTh>(89);
                __builder3.AddAttribute(90, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(91, "Status");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(92, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTh>(93);
                __builder3.AddComponentParameter(94, "Style", "text-align:right");
                __builder3.AddAttribute(95, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(96, "Sales");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(97, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTh>(98);
                __builder3.AddComponentParameter(99, "Style", "text-align:right");
                __builder3.AddAttribute(100, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(101, "Transactions");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(102, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTh>(103);
                __builder3.AddAttribute(104, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(105, "Staff");
                }));
                __builder3.CloseComponent();
            }));
            // Called once per shift on each render, with context being that shift. Nothing here is
            // cached, so values that depend on the current time are recomputed each time the page
            // re-renders.
            __builder2.AddAttribute(106, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<belvaTo.Shared.Models.DTOs.ShiftDto>)((context) => (__builder3) =>
            {
                // A shift with no EndTime is measured up to the current UTC time, so an open shift
                // shows its running length. Closed shifts use their stored end. Subtracting from
                // UtcNow matches the start time only when StartTime holds UTC, which the
                // ToLocalTime call below also takes for granted.
                var dur = (context.EndTime ?? DateTime.UtcNow) - context.StartTime;
                __builder3.OpenComponent<MudBlazor.MudTd>(107);
                __builder3.AddComponentParameter(108, "DataLabel", "Opened by");
                __builder3.AddAttribute(109, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.OpenComponent<MudBlazor.MudText>(110);
                    __builder4.AddComponentParameter(111, "Typo", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
                    __builder4.AddComponentParameter(112, "Style", "font-weight:600");
                    __builder4.AddAttribute(113, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                        __builder5.AddContent(114, context.ManagerName);
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(115, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTd>(116);
                __builder3.AddComponentParameter(117, "DataLabel", "Started");
                __builder3.AddComponentParameter(118, "Class", "ix-card-meta");
                __builder3.AddAttribute(119, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.OpenComponent<MudBlazor.MudText>(120);
                    __builder4.AddComponentParameter(121, "Typo", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
                    __builder4.AddAttribute(122, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                        // ToLocalTime converts from UTC to the viewer's local zone before
                        // formatting; a StartTime of unspecified kind is treated as UTC by this
                        // conversion. The format shows day, short month name and 24-hour time,
                        // with no year.
                        __builder5.AddContent(123, context.StartTime.ToLocalTime().ToString("dd MMM HH:mm"));
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(124, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTd>(125);
                __builder3.AddComponentParameter(126, "DataLabel", "Duration");
                __builder3.AddComponentParameter(127, "Class", "ix-num ix-card-meta");
                __builder3.AddAttribute(128, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    // Hours come from TotalHours cast to int, which drops the fraction and keeps
                    // whole days as hours, while Minutes is only the 0 to 59 minute part. For
                    // example, 26 hours 5 minutes gives TotalHours 26.08, so "26h 5m", and 9.75
                    // hours gives "9h 45m".
                    __builder4.AddContent(129, $"{(int)dur.TotalHours}h {dur.Minutes}m");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(130, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTd>(131);
                __builder3.AddComponentParameter(132, "DataLabel", "Status");
                __builder3.AddAttribute(133, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.OpenComponent<MudBlazor.MudChip<string>>(134);
                    __builder4.AddComponentParameter(135, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size?>(MudBlazor.Size.Small));
                    __builder4.AddComponentParameter(136, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant?>(MudBlazor.Variant.Text));
                    // Only the exact, case-sensitive text "Active" turns the chip green. Every
                    // other status, including a differently cased "active", gets the default
                    // colour, and the chip always shows the raw status text.
                    __builder4.AddComponentParameter(137, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color?>(context.Status == "Active" ? MudBlazor.Color.Success : MudBlazor.Color.Default));
                    __builder4.AddAttribute(138, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                        __builder5.AddContent(139, context.Status);
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(140, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTd>(141);
                __builder3.AddComponentParameter(142, "DataLabel", "Sales");
                __builder3.AddComponentParameter(143, "Class", "ix-num ix-card-amount");
                __builder3.AddComponentParameter(144, "Style", "text-align:right;font-weight:600");
                __builder3.AddAttribute(145, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(146, Money.F(context.TotalSales, 2));
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(147, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTd>(148);
                __builder3.AddComponentParameter(149, "DataLabel", "Transactions");
                __builder3.AddComponentParameter(150, "Class", "ix-num");
                __builder3.AddComponentParameter(151, "Style", "text-align:right");
                __builder3.AddAttribute(152, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(153, context.TransactionCount);
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(154, "\n                ");
                __builder3.OpenComponent<MudBlazor.MudTd>(155);
                __builder3.AddComponentParameter(156, "DataLabel", "Staff");
                __builder3.AddAttribute(157, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    // The Staff column shows how many entries the shift's Staff list holds; this
                    // reads Count directly, so the page needs Staff to be populated on every
                    // loaded shift.
                    __builder4.OpenElement(158, "span");
                    __builder4.AddAttribute(159, "class", "ix-num");
                    __builder4.AddContent(160, context.Staff.Count);
                    __builder4.CloseElement();
                    // The warning chip appears only when at least one incident is unresolved. Any
                    // stops at the first match, so shifts whose incidents are all resolved, or
                    // which have none, skip the chip without counting.
                    if (context.Incidents.Any(i => !i.IsResolved))
                    {
                        __builder4.OpenComponent<MudBlazor.MudChip<string>>(161);
                        __builder4.AddComponentParameter(162, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size?>(MudBlazor.Size.Small));
                        __builder4.AddComponentParameter(163, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant?>(MudBlazor.Variant.Text));
                        __builder4.AddComponentParameter(164, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color?>(MudBlazor.Color.Error));
                        __builder4.AddComponentParameter(165, "Class", "ml-1");
                        __builder4.AddAttribute(166, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                            // Counts only unresolved incidents. For example, three incidents with
                            // one resolved show "2 open incident(s)"; resolved incidents never
                            // affect the number.
                            __builder5.AddContent(167, context.Incidents.Count(i => !i.IsResolved));
                            __builder5.AddMarkupContent(168, " open incident(s)\n                        ");
                        }));
                        __builder4.CloseComponent();
                    }
                }));
                __builder3.CloseComponent();
            }));
            // The pager splits the in-memory rows into pages and lets the user move between them
            // and change the page size; the summary cards above still cover every loaded shift,
            // not just the visible page.
            __builder2.AddAttribute(169, "PagerContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<MudBlazor.MudTablePager>(170);
                __builder3.CloseComponent();
            }));
            // The table shows this compact panel whenever it has no rows to display. It uses the
            // same icon as the page-level empty state so the two states look alike.
            __builder2.AddAttribute(171, "NoRecordsContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Common.EmptyState>(172);
                __builder3.AddComponentParameter(173, "Compact", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder3.AddComponentParameter(174, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.46 10a1 1 0 0 0-.07 1 7.55 7.55 0 0 1 .52 1.81 8 8 0 0 1-.69 4.73 1 1 0 0 1-.89.53H5.68a1 1 0 0 1-.89-.54A8 8 0 0 1 13 6.06a7.69 7.69 0 0 1 2.11.56 1 1 0 0 0 1-.07 1 1 0 0 0-.17-1.76A10 10 0 0 0 3.35 19a2 2 0 0 0 1.72 1h13.85a2 2 0 0 0 1.74-1 10 10 0 0 0 .55-8.89 1 1 0 0 0-1.75-.11z\"/><path d=\"M10.59 12.59a2 2 0 0 0 2.83 2.83l5.66-8.49z\"/>"));
                __builder3.AddComponentParameter(175, "Title", "No shifts to show");
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Runs once when the component first initializes. The framework renders once when this method
    /// yields at its await and again after it completes, so the second render sees the list and
    /// both totals together.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A session without a shop id passes an empty string instead of null. The result replaces
        // the whole list, and the page does not reload it until the component is created again.
        _shifts = await ShiftService.GetByShopAsync(Session.ShopId ?? "");
        // Clearing the flag before the sums is harmless because no render can run between here and
        // the end of the method; the re-render is scheduled only after the returned task
        // completes.
        _loading = false;
        // Decimal addition over all loaded shifts; an empty list sums to zero, and LINQ's decimal
        // Sum throws on overflow instead of wrapping.
        _totalSales = _shifts.Sum(s => s.TotalSales);
        // LINQ's int Sum uses checked arithmetic, so a combined transaction count above
        // int.MaxValue throws OverflowException instead of wrapping to a negative total.
        _totalTx = _shifts.Sum(s => s.TransactionCount);
    }
}
