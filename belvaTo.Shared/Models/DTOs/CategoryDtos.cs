namespace belvaTo.Shared.Models.DTOs;

public class CategoryDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ParentId { get; set; }
    public int SortOrder { get; set; }
    public DateTime UpdatedAt { get; set; }
}
