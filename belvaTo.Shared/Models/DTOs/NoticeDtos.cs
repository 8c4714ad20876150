namespace belvaTo.Shared.Models.DTOs;

/// <summary>A notice a manager sent to the shop's staff.</summary>
public class NoticeDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>"info", "important" or "urgent".</summary>
    public string Priority { get; set; } = "info";
    public string? AuthorName { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>When the tills stop showing it; null for never.</summary>
    public DateTime? ExpiresAt { get; set; }
}

public record CreateNoticeRequest(string ShopId, string Title, string Body, string Priority, DateTime? ExpiresAt = null);
