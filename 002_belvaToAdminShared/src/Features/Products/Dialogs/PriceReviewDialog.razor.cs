/*
 * Shows a dialog for products whose cost went up so that their price is now below a target margin,
 * lets the user tick which ones to reprice, and sends the chosen suggested prices to the product
 * API. The static ShowAsync is the entry point: it cleans the id list, asks the API for
 * suggestions, and opens the dialog only when some come back. Inside the dialog, the set of picked
 * product ids is shared state: it starts with every row, checkbox callbacks change it, rendering
 * reads it for checkbox values and button text, and Apply filters the suggestions by it. A saving
 * flag disables both buttons while the update request runs.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Products.Dialogs;

public class PriceReviewDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IProductApi ProductApi { get; set; } = default!;

    [Parameter] public string ShopId { get; set; } = "";
    [Parameter] public List<PriceSuggestionDto> Suggestions { get; set; } = [];

    /// <summary>
    /// Product ids the user has ticked. Because it is a set, a row is either in or out, and
    /// repeated toggles never count twice.
    /// </summary>
    private HashSet<string> _picked = [];
    private bool _saving;

    /// <summary>
    /// The markup is built by hand. Each sequence number is a constant tied to one call site so the
    /// renderer can diff renders, and every row in the loop below reuses the numbers 20 to 58.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Update selling prices?")));
            title.CloseComponent();
            title.OpenComponent<MudText>(7);
            title.AddComponentParameter(8, "Typo", Typo.caption);
            title.AddComponentParameter(9, "Class", "ix-muted");
            title.AddAttribute(10, "ChildContent", (RenderFragment)(text =>
            {
                // Picks the wording by row count. With 1 row it reads "This product's cost went up
                // and it now sells below the target margin."; with 3 rows it reads "These 3
                // products' costs went up and they now sell below the target margin."
                text.AddContent(11, Suggestions.Count == 1
                    ? "This product's cost went up and it now sells"
                    : $"These {Suggestions.Count} products' costs went up and they now sell");
                text.AddMarkupContent(12, " below the target margin.");
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(13, "DialogContent", (RenderFragment)(content =>
        {
            // Select all is shown only when there are two or more rows.
            if (Suggestions.Count > 1)
            {
                content.OpenComponent<MudCheckBox<bool>>(14);
                // Shows as ticked only when every row is picked. With 3 rows and 2 picked it shows
                // unticked.
                content.AddComponentParameter(15, "Value", _picked.Count == Suggestions.Count);
                content.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<bool>(this, PickAll));
                content.AddComponentParameter(17, "Size", Size.Small);
                content.AddComponentParameter(18, "Label", "Select all");
                content.AddComponentParameter(19, "Dense", true);
                content.CloseComponent();
            }
            foreach (var row in Suggestions)
            {
                content.OpenElement(20, "div");
                content.AddAttribute(21, "class", "d-flex align-start gap-1 py-2");
                content.AddAttribute(22, "style", "border-top:1px solid var(--mud-palette-lines-default)");
                content.OpenComponent<MudCheckBox<bool>>(23);
                content.AddComponentParameter(24, "Value", _picked.Contains(row.ProductId));
                // The lambda captures this row, so each checkbox toggles only its own product id.
                content.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Pick(row.ProductId, v)));
                content.AddComponentParameter(26, "Size", Size.Small);
                content.AddComponentParameter(27, "Dense", true);
                content.AddComponentParameter(28, "aria-label", "Update " + row.Name);
                content.CloseComponent();
                content.OpenElement(30, "div");
                content.AddAttribute(31, "style", "min-width:0;flex:1");
                content.OpenComponent<MudText>(32);
                content.AddComponentParameter(33, "Typo", Typo.body1);
                content.AddAttribute(34, "ChildContent", (RenderFragment)(text => text.AddContent(35, row.Name)));
                content.CloseComponent();
                content.OpenComponent<MudText>(37);
                content.AddComponentParameter(38, "Typo", Typo.caption);
                content.AddComponentParameter(39, "Class", "d-block ix-muted");
                content.AddAttribute(40, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(41, "Cost ");
                    text.AddContent(42, Money.F(row.CostPrice, 2));
                    text.AddMarkupContent(43, " · ");
                    // A null margin shows "no margin". The 0.# format keeps at most one decimal,
                    // so 12.34 shows "12.3% margin" and 20 shows "20% margin".
                    text.AddContent(44, row.MarginPercent is { } margin ? $"{margin:0.#}% margin" : "no margin");
                    text.AddMarkupContent(45, " · target ");
                    text.AddContent(46, row.TargetMarginPercent.ToString("0.#"));
                    text.AddContent(47, "% (");
                    text.AddContent(48, SourceLabel(row.TargetSource));
                    text.AddMarkupContent(49, ")");
                }));
                content.CloseComponent();
                content.OpenComponent<MudText>(51);
                content.AddComponentParameter(52, "Typo", Typo.body2);
                content.AddComponentParameter(53, "Class", "mt-1");
                content.AddAttribute(54, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(55, Money.F(row.Price, 2));
                    text.AddMarkupContent(56, " → ");
                    text.OpenElement(57, "b");
                    text.AddContent(58, Money.F(row.SuggestedPrice, 2));
                    text.CloseElement();
                }));
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();
            }
        }));
        builder.AddAttribute(59, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(60);
            // Closes the dialog as cancelled, so a caller awaiting the result gets no updated
            // count.
            actions.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Cancel()));
            actions.AddComponentParameter(62, "Disabled", _saving);
            actions.AddAttribute(63, "ChildContent", (RenderFragment)(text => text.AddContent(64, "Keep current prices")));
            actions.CloseComponent();
            actions.OpenComponent<MudButton>(66);
            actions.AddComponentParameter(67, "Color", Color.Primary);
            actions.AddComponentParameter(68, "Variant", Variant.Filled);
            actions.AddComponentParameter(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
            // Disabled while saving and when nothing is picked, so an empty update is never sent.
            actions.AddComponentParameter(70, "Disabled", _saving || _picked.Count == 0);
            // For example, 1 picked shows "Update 1 price" and 3 picked shows "Update 3 prices".
            actions.AddAttribute(71, "ChildContent", (RenderFragment)(text => text.AddContent(72, _saving
                ? "Updating…"
                : $"Update {_picked.Count} price{(_picked.Count == 1 ? "" : "s")}")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Every suggestion starts picked, so by default the user accepts all suggested prices.
    /// </summary>
    protected override void OnInitialized() => _picked = Suggestions.Select(s => s.ProductId).ToHashSet();
    private void Pick(string id, bool on) { if (on) _picked.Add(id); else _picked.Remove(id); }
    /// <summary>
    /// Replaces the whole set: either every suggested id, or none.
    /// </summary>
    private void PickAll(bool on)
        => _picked = on ? Suggestions.Select(s => s.ProductId).ToHashSet() : [];

    /// <summary>
    /// Any source other than "product" or "category" is labelled "shop default".
    /// </summary>
    private static string SourceLabel(string source) => source switch
    {
        "product" => "this product",
        "category" => "category",
        _ => "shop default",
    };

    private async Task Apply()
    {
        // Set before the first await, so the render that follows the click disables both buttons
        // while the request runs.
        _saving = true;
        try
        {
            // Sends only the picked rows, in the order of Suggestions, each with its suggested
            // price.
            var updates = Suggestions.Where(s => _picked.Contains(s.ProductId))
                .Select(s => new PriceReviewUpdate(s.ProductId, s.SuggestedPrice)).ToList();
            var response = await ProductApi.ApplyPriceReviewAsync(new ApplyPriceReviewRequest(ShopId, updates));
            // Success needs both the flag and a non-null Data. On success the dialog closes with
            // the number of prices updated as its result.
            if (response.Success && response.Data is { } result)
            {
                Snackbar.Add($"{result.Updated} price{(result.Updated == 1 ? "" : "s")} updated", Severity.Success);
                MudDialog!.Close(DialogResult.Ok(result.Updated));
            }
            else
            {
                // On failure the dialog stays open, so the user can try again or keep the current
                // prices.
                Snackbar.Add(response.Message ?? "Prices not updated", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // Exceptions become a user-facing message, and the dialog stays open in this case too.
            Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error);
        }
        finally
        {
            // Cleared in every case, so the buttons come back after a failure.
            _saving = false;
        }
    }

    // Review + toast. Swallows errors — a failed check must never surface as an
    // exception the caller can't do anything with.
    public static async Task ShowAsync(IDialogService dialogs, IProductApi api,
        string shopId, IEnumerable<string> productIds)
    {
        try
        {
            // Null, empty and repeated ids are dropped. If no ids remain, the method returns
            // without calling the API.
            var ids = productIds.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            if (ids.Count == 0)
            {
                return;
            }

            var response = await api.GetPriceReviewAsync(new PriceReviewRequest(shopId, ids));
            var suggestions = response.Data;
            // Only the data is checked here: a null or empty list means nothing needs review, and
            // no dialog opens.
            if (suggestions is not { Count: > 0 })
            {
                return;
            }

            var parameters = new DialogParameters<PriceReviewDialog>
            {
                { x => x.ShopId, shopId },
                { x => x.Suggestions, suggestions },
            };
            // The full-width, extra-large dialog gives room for long product names and the price
            // lines.
            var dialog = await dialogs.ShowAsync<PriceReviewDialog>(
                "Update selling prices?", parameters,
                new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });
            // Waits until the dialog closes, whether applied or cancelled. The result value is not
            // used.
            await dialog.Result;
        }
        catch
        {
            // Best-effort nudge; never block the flow that triggered it.
        }
    }
}
