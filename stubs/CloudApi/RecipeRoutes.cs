// Stand-in for the cloud API's recipe costing: recipes come in through the sync push ("Recipe") and are costed from the shop's stored products.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

/// <summary>A recipe as the stand-in keeps it: what it makes, its yield and its ingredient lines.</summary>
public sealed class StoredRecipe
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The product it makes, whose price the margin is read against; null for a base recipe.</summary>
    public string? ProductId { get; set; }
    public decimal Yield { get; set; } = 1;
    public decimal TargetMarginPercent { get; set; }
    public List<StoredRecipeLine> Lines { get; set; } = [];
}

/// <summary>So much of one ingredient product.</summary>
public sealed class StoredRecipeLine
{
    public string ProductId { get; set; } = "";
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = "";
}

public static class RecipeRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/recipes/{recipeId}/cost", (string recipeId, HttpContext ctx, Store store) =>
        {
            var user = ctx.User();
            var shop = store.Shops.Values.FirstOrDefault(s => (user.IsPlatformAdmin || user.ShopId == s.Id) && s.Recipes.Any(r => r.Id == recipeId));
            if (shop is null) return Api.NotFound("Recipe");
            return Api.WithShop(ctx, shop.Id, s => Api.Ok(Cost(s, s.Recipes.First(r => r.Id == recipeId))));
        });
    }

    /// <summary>
    /// Each line costs its quantity times the ingredient product's cost price; the portion cost is the
    /// total over the yield; the suggested price is the one that leaves the target margin, with the
    /// shop's VAT on top where it is registered.
    /// </summary>
    private static RecipeCostDto Cost(ShopData shop, StoredRecipe recipe)
    {
        var lines = recipe.Lines.Select(l =>
        {
            var product = shop.Products.FirstOrDefault(p => p.Id == l.ProductId);
            var perUnit = product?.CostPrice ?? 0;
            return new RecipeCostLineDto
            {
                Name = product?.Name ?? "(product no longer in the shop)",
                Quantity = l.Quantity, Unit = l.Unit, CostPerUnit = perUnit, CostUnit = l.Unit,
                LineCost = Math.Round(l.Quantity * perUnit, 2),
                HasMissingPrice = perUnit <= 0,
            };
        }).ToList();

        var ingredients = lines.Sum(l => l.LineCost);
        var yield = recipe.Yield > 0 ? recipe.Yield : 1;
        var perPortion = Math.Round(ingredients / yield, 2);
        var vat = shop.Locale.TaxRegistered ? shop.Locale.TaxRate : 0;
        var margin = Math.Clamp(recipe.TargetMarginPercent, 0, 99);
        var exclVat = Math.Round(perPortion / (1 - margin / 100), 2);
        var sold = shop.Products.FirstOrDefault(p => p.Id == recipe.ProductId);
        var soldExclVat = sold is null ? 0 : sold.Price / (1 + vat / 100);
        var missing = lines.Count(l => l.HasMissingPrice);

        return new RecipeCostDto
        {
            Lines = lines,
            TotalIngredientCost = ingredients,
            TotalSurchargeCost = 0,
            EffectiveYield = yield,
            CostPerPortion = perPortion,
            SuggestedPriceExclVat = exclVat,
            SuggestedPriceInclVat = Math.Round(exclVat * (1 + vat / 100), 2),
            ActualMarginPercent = soldExclVat > 0 ? Math.Round((soldExclVat - perPortion) / soldExclVat * 100, 1) : 0,
            HasIssue = lines.Count == 0 || missing > 0,
            IssueMessage = lines.Count == 0 ? "This recipe has no ingredients yet."
                : missing > 0 ? $"{missing} ingredient{(missing == 1 ? " has" : "s have")} no cost price, so the cost is too low." : null,
        };
    }
}
