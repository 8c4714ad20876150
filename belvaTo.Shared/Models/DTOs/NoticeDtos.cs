namespace belvaTo.Shared.Models.DTOs;

/// <summary>A notice a manager sent to the shop's staff.</summary>
public class NoticeDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>"normal" or "urgent".</summary>
    public string Priority { get; set; } = "normal";
    public string? CreatedByName { get; set; }
    public DateTime CreatedAt { get; set; }
}
