using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Recipes and what they cost to make.</summary>
public interface IRecipeApi
{
    /// <summary>The recipe's lines costed from its ingredients' cost prices.</summary>
    [Refit.Get("/api/recipes/{recipeId}/cost")]
    Task<ApiResponse<RecipeCostDto>> GetCostAsync(string recipeId);
}
