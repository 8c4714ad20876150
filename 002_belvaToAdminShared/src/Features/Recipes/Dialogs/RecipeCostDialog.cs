/*
 * Shows a read-only dialog with the cost breakdown of one recipe. On initialisation it fetches the
 * cost figures for the recipe's id through the injected recipe API, then renders them with
 * hand-written render-tree code instead of Razor markup. The dialog shows a progress bar until
 * `_cost` is set. It then shows an optional warning, a table with one row per ingredient line,
 * four summary tiles and, for recipes that are not base recipes, a suggested selling price. Failed
 * loads are not thrown; they are turned into a cost object flagged with an issue, so the same
 * rendering path always runs.
 */
using System;
using System.Threading.Tasks;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Recipes.Dialogs;

public class RecipeCostDialog : ComponentBase
{
    /// <summary>
    /// Scoped CSS for the summary tiles built by AddSummaryItem; `cs--hi` only marks the
    /// cost-per-yield-unit tile.
    /// </summary>
    private const string Styles =
        "<style>\r\n" +
        "    .cs { padding: 10px 12px; border-radius: 12px; background: var(--ix-neutral-soft); border: 1px solid var(--mud-palette-lines-default); }\r\n" +
        "    .cs--hi { border-color: var(--mud-palette-primary); }\r\n" +
        "    .cs__l { font-size: .68rem; text-transform: uppercase; letter-spacing: .06em; color: var(--mud-palette-text-secondary); }\r\n" +
        "    .cs__v { font-weight: 700; font-variant-numeric: tabular-nums; }\r\n" +
        "</style>";

    /// <summary>
    /// Supplied by MudBlazor when this component is shown as a dialog; RenderActions needs it to
    /// close itself.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter, EditorRequired] public RecipeDto Recipe { get; set; } = default!;

    [Inject] private IRecipeApi Api { get; set; } = default!;

    /// <summary>
    /// Null means loading. Every path through OnInitializedAsync sets it, so the loading bar
    /// disappears after a success, an empty response or an exception.
    /// </summary>
    private RecipeCostDto? _cost;

    /// <summary>
    /// Blazor renders once while the awaited call is pending, which shows the progress bar. It
    /// renders again when the method completes and `_cost` is set.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var api = await Api.GetCostAsync(Recipe.Id);
            // When the response carries no data, a placeholder marked HasIssue with the API's
            // message takes its place. RenderContent then shows that message as a warning instead
            // of staying on the loading bar.
            _cost = api.Data ?? new RecipeCostDto { HasIssue = true, IssueMessage = api.Message };
        }
        catch (Exception ex)
        {
            // Any exception, network or otherwise, becomes a user-facing warning inside the dialog
            // rather than an unhandled error.
            _cost = new RecipeCostDto { HasIssue = true, IssueMessage = ex.ToUserMessage() };
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each slot of MudDialog gets its own RenderFragment method. Each method builds its own
        // child tree, so its sequence numbers start again at 0.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddComponentParameter(2, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(3, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
        builder.AddMarkupContent(4, Styles);
    }

    private void RenderTitle(RenderTreeBuilder title)
    {
        title.OpenComponent<MudText>(0);
        title.AddComponentParameter(1, "Typo", Typo.h6);
        title.AddComponentParameter(2, "Style", "font-weight:700");
        title.AddComponentParameter(3, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(0, Recipe.Name);
            text.AddContent(1, " — cost breakdown");
        }));
        title.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        // Loading state: only the indeterminate bar is emitted, and the return skips everything
        // that reads `_cost`.
        if (_cost is null)
        {
            content.OpenComponent<MudProgressLinear>(0);
            content.AddComponentParameter(1, "Indeterminate", true);
            content.AddComponentParameter(2, "Color", Color.Primary);
            content.CloseComponent();
            return;
        }

        // The warning is shown above the table rather than in its place, so any lines that came
        // back are still listed.
        if (_cost.HasIssue)
        {
            content.OpenComponent<MudAlert>(3);
            content.AddComponentParameter(4, "Severity", Severity.Warning);
            content.AddComponentParameter(5, "Dense", true);
            content.AddComponentParameter(6, "Class", "mb-3");
            content.AddComponentParameter(7, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _cost.IssueMessage)));
            content.CloseComponent();
        }

        content.OpenComponent<MudTable<RecipeCostLineDto>>(8);
        content.AddComponentParameter(9, "Items", _cost.Lines);
        content.AddComponentParameter(10, "Hover", true);
        content.AddComponentParameter(11, "Elevation", 0);
        content.AddComponentParameter(12, "Class", "transparent-table mb-3");
        content.AddComponentParameter(13, "HeaderContent", (RenderFragment)RenderHeader);
        content.AddComponentParameter(14, "RowTemplate", (RenderFragment<RecipeCostLineDto>)RenderRow);
        content.CloseComponent();

        content.OpenComponent<MudGrid>(15);
        content.AddComponentParameter(16, "Spacing", 2);
        content.AddComponentParameter(17, "ChildContent", (RenderFragment)(grid =>
        {
            AddSummaryItem(grid, 0, "cs", "Ingredients", Money.F(_cost.TotalIngredientCost));
            AddSummaryItem(grid, 1, "cs", "Surcharges", Money.F(_cost.TotalSurchargeCost));
            // The "0.##" format keeps at most two decimals and drops trailing zeros, so 12.5
            // prints "12.5", 3 prints "3" and 2.456 prints "2.46". The recipe's yield unit is
            // appended.
            AddSummaryItem(grid, 2, "cs", "Yield", _cost.EffectiveYield.ToString("0.##") + " " + Recipe.YieldUnit);
            AddSummaryItem(grid, 3, "cs cs--hi", "Cost / " + Recipe.YieldUnit, Money.F(_cost.CostPerPortion));
        }));
        content.CloseComponent();

        // Base recipes are used as ingredients of other recipes, so no selling-price advice is
        // shown for them.
        if (!Recipe.IsBaseRecipe)
        {
            content.OpenComponent<MudAlert>(18);
            content.AddComponentParameter(19, "Severity", Severity.Info);
            content.AddComponentParameter(20, "Dense", true);
            content.AddComponentParameter(21, "Class", "mt-3");
            content.AddComponentParameter(22, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(0, "For a ");
                // The target margin is printed as a whole number, so 30 prints "30".
                alert.AddContent(1, Recipe.TargetMarginPercent.ToString("0"));
                alert.AddContent(2, "% margin sell at ");
                alert.OpenElement(3, "b");
                alert.AddContent(4, Money.F(_cost.SuggestedPriceInclVat));
                alert.CloseElement();
                alert.AddContent(5, " incl. VAT (");
                alert.AddContent(6, Money.F(_cost.SuggestedPriceExclVat));
                alert.AddContent(7, " excl.)");
                // The `{ } p` pattern matches only when the recipe has a product price. For
                // example, with a price set the sentence continues " — currently " followed by the
                // price and ActualMarginPercent. Without a price the sentence ends right after
                // "excl.)".
                alert.AddContent(8, Recipe.ProductPrice is { } p ? $" — currently {Money.F(p)} = {_cost.ActualMarginPercent:0}% margin" : "");
                alert.AddContent(9, ".");
            }));
            content.CloseComponent();
        }
    }

    /// <summary>
    /// Column order and right alignment here must match the four cells RenderRow emits for each
    /// line.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder header)
    {
        AddHeaderCell(header, 0, "Ingredient", null);
        AddHeaderCell(header, 1, "Qty", "text-align:right");
        AddHeaderCell(header, 2, "Cost / unit", "text-align:right");
        AddHeaderCell(header, 3, "Line", "text-align:right");
    }

    /// <summary>
    /// Each call is wrapped in a region keyed by column index. The inner sequence numbers 0 to 2
    /// can then repeat across calls without clashing in Blazor's diffing. A null style leaves
    /// MudTh's own alignment in place.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder header, int key, string text, string? style)
    {
        header.OpenRegion(key);
        header.OpenComponent<MudTh>(0);
        if (style is not null)
        {
            header.AddComponentParameter(1, "Style", style);
        }
        header.AddComponentParameter(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, text)));
        header.CloseComponent();
        header.CloseRegion();
    }

    /// <summary>
    /// Returns the RowTemplate fragment that MudTable invokes once per RecipeCostLineDto. DataLabel
    /// gives each cell its caption when the table switches to its stacked small-screen layout.
    /// </summary>
    private static RenderFragment RenderRow(RecipeCostLineDto context) => row =>
    {
        row.OpenComponent<MudTd>(0);
        row.AddComponentParameter(1, "DataLabel", "Ingredient");
        row.AddComponentParameter(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.AddContent(0, context.Name);
            // The three chips are independent, so a line can show any combination of "Base", "No
            // cost" and a unit-mismatch chip.
            if (context.IsBaseRecipe)
            {
                cell.OpenComponent<MudChip<string>>(1);
                cell.AddComponentParameter(2, "Size", (Size?)Size.Small);
                cell.AddComponentParameter(3, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, "Base")));
                cell.CloseComponent();
            }
            if (context.HasMissingPrice)
            {
                cell.OpenComponent<MudChip<string>>(4);
                cell.AddComponentParameter(5, "Size", (Size?)Size.Small);
                cell.AddComponentParameter(6, "Variant", (Variant?)Variant.Text);
                cell.AddComponentParameter(7, "Color", (Color?)Color.Error);
                cell.AddComponentParameter(8, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, "No cost")));
                cell.CloseComponent();
            }
            if (context.HasUnitMismatch)
            {
                cell.OpenComponent<MudChip<string>>(9);
                cell.AddComponentParameter(10, "Size", (Size?)Size.Small);
                cell.AddComponentParameter(11, "Variant", (Variant?)Variant.Text);
                cell.AddComponentParameter(12, "Color", (Color?)Color.Warning);
                cell.AddComponentParameter(13, "ChildContent", (RenderFragment)(chip =>
                {
                    // Shows the recipe's unit against the unit its cost is priced in, for example
                    // "g vs kg", so the mismatch can be traced.
                    chip.AddContent(0, context.Unit);
                    chip.AddContent(1, " vs ");
                    chip.AddContent(2, context.CostUnit);
                }));
                cell.CloseComponent();
            }
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(3);
        row.AddComponentParameter(4, "DataLabel", "Qty");
        row.AddComponentParameter(5, "Style", "text-align:right");
        row.AddComponentParameter(6, "ChildContent", (RenderFragment)(cell =>
        {
            cell.AddContent(0, context.Quantity.ToString("0.##"));
            cell.AddContent(1, " ");
            cell.AddContent(2, context.Unit);
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(7);
        row.AddComponentParameter(8, "DataLabel", "Cost / unit");
        row.AddComponentParameter(9, "Style", "text-align:right");
        row.AddComponentParameter(10, "ChildContent", (RenderFragment)(cell =>
        {
            // Four fixed decimals keep small per-unit prices visible. A cost of 0.0125 per "g"
            // renders as the currency symbol, then "0.0125/g".
            cell.AddContent(0, Money.Symbol + context.CostPerUnit.ToString("0.0000"));
            cell.AddContent(1, "/");
            cell.AddContent(2, context.CostUnit);
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(11);
        row.AddComponentParameter(12, "DataLabel", "Line");
        row.AddComponentParameter(13, "Style", "text-align:right");
        row.AddComponentParameter(14, "Class", "ix-card-amount");
        row.AddComponentParameter(15, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, Money.F(context.LineCost))));
        row.CloseComponent();
    };

    /// <summary>
    /// Region-wrapped like AddHeaderCell so the four tiles can reuse inner sequence numbers. With
    /// xs 6 and sm 3 on MudGrid's 12-column grid, the tiles sit two per row on extra-small screens
    /// and four per row from small upward.
    /// </summary>
    private static void AddSummaryItem(RenderTreeBuilder grid, int key, string cssClass, string label, string value)
    {
        grid.OpenRegion(key);
        grid.OpenComponent<MudItem>(0);
        grid.AddComponentParameter(1, "xs", 6);
        grid.AddComponentParameter(2, "sm", 3);
        grid.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenElement(0, "div");
            item.AddAttribute(1, "class", cssClass);
            item.OpenElement(2, "div");
            item.AddAttribute(3, "class", "cs__l");
            item.AddContent(4, label);
            item.CloseElement();
            item.OpenElement(5, "div");
            item.AddAttribute(6, "class", "cs__v");
            item.AddContent(7, value);
            item.CloseElement();
            item.CloseElement();
        }));
        grid.CloseComponent();
        grid.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(0);
        // The callback is created with this component as receiver, and closing goes through the
        // cascaded dialog instance. The dialog returns no data to its caller.
        actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
        actions.AddComponentParameter(2, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Close")));
        actions.CloseComponent();
    }
}
