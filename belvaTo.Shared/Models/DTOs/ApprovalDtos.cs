namespace belvaTo.Shared.Models.DTOs;

/// <summary>A request for a manager's yes (maker-checker), and its answer.</summary>
public class ApprovalDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Detail { get; set; }
    /// <summary>"Pending", "Approved" or "Rejected".</summary>
    public string Status { get; set; } = "Pending";
    public string? RequestedByName { get; set; }
    public string? DecidedByName { get; set; }
    public DateTime CreatedAt { get; set; }
}
