namespace belvaTo.Shared.Models.DTOs;

public class CategoryDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? ParentId { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>The margin its products' prices aim for; empty takes the parent's or the shop's.</summary>
    public decimal? TargetMarginPercent { get; set; }
    public int ProductCount { get; set; }
    /// <summary>The categories under this one, when read as a tree.</summary>
    public List<CategoryDto> Children { get; set; } = [];
    public DateTime UpdatedAt { get; set; }
}

public record CreateCategoryRequest(string ShopId, string Name, string? ParentId, int SortOrder, decimal? TargetMarginPercent, string? Description = null);

/// <summary>A category's edit; a target margin of 0 clears it.</summary>
public record UpdateCategoryRequest(string Name, int SortOrder, bool IsActive, decimal TargetMarginPercent, string? Description = null);
