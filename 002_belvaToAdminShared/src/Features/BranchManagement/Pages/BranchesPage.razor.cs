/*
 * A Blazor page at "/branches" loads the current organisation's latest multi-location report once,
 * when it initialises, and shows each branch as a row with today's revenue, a sale count and a bar
 * scaled against the top-earning branch. OnInitializedAsync is the only writer of _branches,
 * _loading and _loadError, and BuildRenderTree reads those three to choose what to show: a
 * skeleton, an error, the rows, or an empty state. The "Add branch" button in the header is always
 * rendered disabled, with a tooltip. The row stylesheet is appended as raw markup after whichever
 * state is shown.
 */
using System.Linq;
using System.Text.Json;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.BranchManagement.Pages;

/// <summary>
/// Other stores under the signed-in organisation, compared side by side (owner-facing
/// "Branches"; served by the API's "multilocation" service): branch performance comparison.
/// Read-only — adding a branch from the portal is not available, so that action is disabled.
/// </summary>
[Route("/branches")]
public class BranchesPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private UserSession State { get; set; } = null!;
    [Inject] private IMultiLocationApi MultiApi { get; set; } = null!;

    /// <summary>
    /// Stays empty unless the report parses fully, so every early return in OnInitializedAsync ends
    /// in the empty state.
    /// </summary>
    private List<BranchSummary> _branches = [];
    /// <summary>
    /// Starts true so that the first render, made while the API call is still awaited, shows the
    /// skeleton. The finally block clears it on every path, including early returns and exceptions.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set only when something throws. A missing organisation, missing data or a missing "branches"
    /// array returns early and leaves this false, so those cases show the empty state rather than
    /// an error.
    /// </summary>
    private bool _loadError;

    /// <summary>
    /// Evaluated again on each access. Returns 1 for an empty list because Max throws on an empty
    /// sequence. It can still be 0 when every branch has zero revenue, which the bar calculation
    /// guards against.
    /// </summary>
    private decimal _maxRevenue => _branches.Count > 0 ? _branches.Max(b => b.RevenueToday) : 1m;

    /// <summary>
    /// Collapses a null organisation id to "", which the IsNullOrEmpty check in OnInitializedAsync
    /// treats as having nothing to load.
    /// </summary>
    private string _orgId => State.CurrentOrganisationId ?? "";

    protected override async Task OnInitializedAsync()
    {
        // The catch block takes any exception from the API call or the JSON parsing and turns it
        // into the error state.
        try
        {
            // No API call is made without an organisation. The finally block still clears
            // _loading.
            if (string.IsNullOrEmpty(_orgId)) return;

            var resp = await MultiApi.GetLatestReportAsync(_orgId);
            // Proceeds only when Data is a JsonElement. A null response, null data or any other
            // type returns quietly to the empty state.
            if (resp?.Data is not JsonElement d) return;

            // The report must hold "branches" as a JSON array. Any other shape counts as no
            // branches.
            if (!d.TryGetProperty("branches", out var bEl) || bEl.ValueKind != JsonValueKind.Array) return;
            // Each field falls back on its own: a missing or null shopName becomes "", and a
            // missing or non-numeric revenue or count becomes 0. GetInt32 throws on a fractional
            // or out-of-range count, which is caught as a load error. Because ToList finishes
            // before the assignment, a failure part-way through leaves _branches empty.
            _branches = bEl.EnumerateArray().Select(b => new BranchSummary(
                b.TryGetProperty("shopName", out var sEl) ? sEl.GetString() ?? "" : "",
                b.TryGetProperty("revenueToday", out var rEl) && rEl.ValueKind == JsonValueKind.Number ? rEl.GetDecimal() : 0m,
                b.TryGetProperty("transactionsToday", out var tEl) && tEl.ValueKind == JsonValueKind.Number ? tEl.GetInt32() : 0
            )).ToList();
        }
        catch { _loadError = true; }
        finally { _loading = false; }
    }

    /// <summary>
    /// SVG path markup, passed as the icon both in the page header and in the empty state.
    /// </summary>
    private const string StoreIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20.16 7.8c-.09-.46-.5-.8-.98-.8H4.82c-.48 0-.89.34-.98.8L3 12v1c0 .55.45 1 1 1v5c0 .55.45 1 1 1h8c.55 0 1-.45 1-1v-5h4v5c0 .55.45 1 1 1s1-.45 1-1v-5c.55 0 1-.45 1-1v-1l-.84-4.2zM12 18H6v-4h6v4zM5 6h14c.55 0 1-.45 1-1s-.45-1-1-1H5c-.55 0-1 .45-1 1s.45 1 1 1z\"/>";

    private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";

    /// <summary>
    /// The same tooltip text is used by both disabled "Add branch" buttons, in the header and in
    /// the empty state.
    /// </summary>
    private const string AddBranchTooltip = "Adding a branch from the portal is coming soon. Contact support to add a store.";

    /// <summary>
    /// Each row is a four-column grid: name, bar, revenue and sales. At 599px and below the grid
    /// drops to two columns, and order:3 moves the bar after the other cells so it spans the full
    /// width on its own line.
    /// </summary>
    private const string BranchRowStyles = """
        <style>
            .br-row { display:grid; grid-template-columns:minmax(120px, 200px) 1fr auto auto; align-items:center; gap:8px 16px;
                      padding:8px 0; border-bottom:1px solid var(--mud-palette-lines-default); }
            .br-row:last-child { border-bottom:none; }
            .br-name { font-weight:600; min-width:0; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }
            .br-rev { font-weight:600; text-align:right; white-space:nowrap; }
            .br-tx { white-space:nowrap; min-width:64px; text-align:right; }
            @media (max-width: 599px) {
                .br-row { grid-template-columns:1fr auto; }
                .br-bar { grid-column:1 / -1; order:3; }
            }
        </style>
        """;

    /// <summary>
    /// Every sequence number is a fixed literal tied to its place in the code, which Blazor's
    /// diffing relies on. Rows in the loop reuse 46–74 each time, which is expected. New elements
    /// need new unique literals, never computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through Blazor's PageTitle component.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Branch Management — belvaTo")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Branches");
        builder.AddComponentParameter(6, "Icon", StoreIcon);
        builder.AddComponentParameter(7, "Subtitle", "Compare today's sales across the stores in your organisation");
        builder.AddAttribute(8, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudTooltip>(9);
            actions.AddComponentParameter(10, "Text", AddBranchTooltip);
            actions.AddAttribute(11, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudButton>(12);
                tip.AddComponentParameter(13, "Variant", Variant.Filled);
                tip.AddComponentParameter(14, "Color", Color.Primary);
                // Hard-coded to disabled, because the portal does not support adding a branch and
                // the tooltip points users to support.
                tip.AddComponentParameter(15, "Disabled", true);
                tip.AddComponentParameter(16, "StartIcon", AddIcon);
                tip.AddAttribute(17, "ChildContent", (RenderFragment)(btn => btn.AddContent(18, "Add branch")));
                tip.CloseComponent();
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        // Checked in this order: loading first, then error, then data. The final else covers a
        // missing organisation, a missing or malformed report, and an empty branches array.
        if (_loading)
        {
            builder.OpenComponent<MudSkeleton>(19);
            builder.AddComponentParameter(20, "Height", "220px");
            builder.AddComponentParameter(21, "Class", "glass-card");
            builder.CloseComponent();
        }
        else if (_loadError)
        {
            builder.OpenComponent<EmptyState>(22);
            builder.AddComponentParameter(23, "IsError", true);
            builder.AddComponentParameter(24, "Title", "Couldn't load your branches");
            builder.AddComponentParameter(25, "Message", "Check your connection and refresh the page.");
            builder.CloseComponent();
        }
        else if (_branches.Count > 0)
        {
            builder.OpenComponent<MudPaper>(26);
            builder.AddComponentParameter(27, "Class", "glass-card pa-5");
            builder.AddComponentParameter(28, "Elevation", 0);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenElement(30, "div");
                paper.AddAttribute(31, "class", "d-flex align-center justify-space-between flex-wrap mb-3");
                paper.AddAttribute(32, "style", "gap:8px");
                paper.OpenComponent<MudText>(33);
                paper.AddComponentParameter(34, "Typo", Typo.subtitle1);
                paper.AddComponentParameter(35, "Class", "ix-section-title ma-0");
                paper.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, "Branch performance today")));
                paper.CloseComponent();
                paper.AddMarkupContent(38, "\n            ");
                paper.OpenComponent<MudText>(39);
                paper.AddComponentParameter(40, "Typo", Typo.caption);
                paper.AddComponentParameter(41, "Class", "ix-muted");
                paper.AddAttribute(42, "ChildContent", (RenderFragment)(text =>
                {
                    // Shows, for example, "1 branch" or "3 branches".
                    text.AddContent(43, _branches.Count);
                    text.AddContent(44, " ");
                    text.AddContent(45, _branches.Count == 1 ? "branch" : "branches");
                }));
                paper.CloseComponent();
                paper.CloseElement();

                foreach (var branch in _branches)
                {
                    // The bar is the branch's share of the highest revenue. For example, with a
                    // top revenue of 800, a branch at 200 gets 200 / 800 × 100 = 25. When the top
                    // revenue is 0, every bar is 0, which avoids dividing by zero.
                    double pct = _maxRevenue > 0m ? (double)(branch.RevenueToday / _maxRevenue * 100m) : 0d;

                    paper.OpenElement(46, "div");
                    paper.AddAttribute(47, "class", "br-row");

                    paper.OpenComponent<MudText>(48);
                    paper.AddComponentParameter(49, "Typo", Typo.body2);
                    paper.AddComponentParameter(50, "Class", "br-name");
                    // Each foreach iteration has its own branch variable, so every deferred
                    // fragment renders the name of its own row.
                    paper.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, branch.ShopName)));
                    paper.CloseComponent();
                    paper.AddMarkupContent(53, "\n                ");

                    paper.OpenComponent<MudProgressLinear>(54);
                    paper.AddComponentParameter(55, "Value", pct);
                    paper.AddComponentParameter(56, "Color", Color.Primary);
                    paper.AddComponentParameter(57, "Rounded", true);
                    paper.AddComponentParameter(58, "Class", "br-bar");
                    paper.AddComponentParameter(59, "Style", "height:8px");
                    // Gives screen readers a label for the bar, since it has no visible caption.
                    paper.AddComponentParameter(60, "aria-label", branch.ShopName + " share of top revenue");
                    paper.CloseComponent();
                    paper.AddMarkupContent(61, "\n                ");

                    paper.OpenComponent<MudText>(62);
                    paper.AddComponentParameter(63, "Typo", Typo.body2);
                    paper.AddComponentParameter(64, "Class", "br-rev ix-num");
                    // The revenue text is formatted by Money.F0.
                    paper.AddAttribute(65, "ChildContent", (RenderFragment)(text => text.AddContent(66, Money.F0(branch.RevenueToday))));
                    paper.CloseComponent();
                    paper.AddMarkupContent(67, "\n                ");

                    paper.OpenComponent<MudText>(68);
                    paper.AddComponentParameter(69, "Typo", Typo.caption);
                    paper.AddComponentParameter(70, "Class", "br-tx ix-muted ix-num");
                    paper.AddAttribute(71, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(72, branch.TransactionsToday);
                        text.AddContent(73, " ");
                        // Shows, for example, "1 sale" or "0 sales".
                        text.AddContent(74, branch.TransactionsToday == 1 ? "sale" : "sales");
                    }));
                    paper.CloseComponent();

                    paper.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(75);
            builder.AddComponentParameter(76, "Class", "glass-card");
            builder.AddComponentParameter(77, "Elevation", 0);
            builder.AddAttribute(78, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<EmptyState>(79);
                paper.AddComponentParameter(80, "Icon", StoreIcon);
                paper.AddComponentParameter(81, "Title", "No other branches yet");
                // Shown both when the organisation has no other linked stores and when the report
                // could not be read as a list of branches without an error.
                paper.AddComponentParameter(82, "Message", "Branches let you run several stores under one organisation and compare their sales side by side. Once a second store is linked to your organisation, its revenue and sales for today show here. To add a store, contact support.");
                paper.AddAttribute(83, "ActionContent", (RenderFragment)(action =>
                {
                    action.OpenComponent<MudTooltip>(84);
                    action.AddComponentParameter(85, "Text", AddBranchTooltip);
                    action.AddAttribute(86, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<MudButton>(87);
                        tip.AddComponentParameter(88, "Variant", Variant.Filled);
                        tip.AddComponentParameter(89, "Color", Color.Primary);
                        tip.AddComponentParameter(90, "Disabled", true);
                        tip.AddComponentParameter(91, "StartIcon", AddIcon);
                        tip.AddAttribute(92, "ChildContent", (RenderFragment)(btn => btn.AddContent(93, "Add branch")));
                        tip.CloseComponent();
                    }));
                    action.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Emitted after whichever state was chosen, so the .br-* classes are defined whenever rows
        // are present.
        builder.AddMarkupContent(94, BranchRowStyles);
    }

    /// <summary>
    /// A private, immutable row model built only from the report JSON, with defaults already
    /// applied to each field.
    /// </summary>
    private record BranchSummary(string ShopName, decimal RevenueToday, int TransactionsToday);
}
