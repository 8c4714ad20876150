namespace belvaTo.Shared.Models.DTOs;

/// <summary>A recipe: what it makes, in what unit, and the margin it should sell at.</summary>
public class RecipeDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>What one portion of the yield is called, e.g. "portion", "kg".</summary>
    public string YieldUnit { get; set; } = "";
    /// <summary>An ingredient of other recipes rather than something sold.</summary>
    public bool IsBaseRecipe { get; set; }
    public decimal TargetMarginPercent { get; set; }
    /// <summary>The selling price (incl. VAT) of the product it makes, if there is one.</summary>
    public decimal? ProductPrice { get; set; }
}

/// <summary>A recipe's costing: its lines from the ingredients' cost prices, per portion, and the price that gives its margin.</summary>
public class RecipeCostDto
{
    public List<RecipeCostLineDto> Lines { get; set; } = [];
    public decimal TotalIngredientCost { get; set; }
    public decimal TotalSurchargeCost { get; set; }
    public decimal EffectiveYield { get; set; }
    public decimal CostPerPortion { get; set; }
    public decimal SuggestedPriceExclVat { get; set; }
    public decimal SuggestedPriceInclVat { get; set; }
    public decimal ActualMarginPercent { get; set; }
    /// <summary>Set when the costing is incomplete (an ingredient without a cost, no lines).</summary>
    public bool HasIssue { get; set; }
    public string? IssueMessage { get; set; }
}

/// <summary>One ingredient of a recipe and what it costs.</summary>
public class RecipeCostLineDto
{
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = "";
    public decimal CostPerUnit { get; set; }
    /// <summary>The unit the cost is priced in.</summary>
    public string CostUnit { get; set; } = "";
    public decimal LineCost { get; set; }
    public bool IsBaseRecipe { get; set; }
    public bool HasMissingPrice { get; set; }
    public bool HasUnitMismatch { get; set; }
}
