namespace belvaTo.Shared.Models.DTOs;

/// <summary>A request for a manager's yes (maker-checker), and its answer.</summary>
public class ApprovalDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Detail { get; set; }
    /// <summary>"Pending", "Approved", "Declined", "Expired" or "Cancelled".</summary>
    public string Status { get; set; } = "Pending";
    public string? RequestedByName { get; set; }
    public string? Device { get; set; }
    /// <summary>The managers whose phones were rung.</summary>
    public List<string> NotifiedNames { get; set; } = [];
    public string? DecidedById { get; set; }
    public string? DecidedByName { get; set; }
    public string? DeclineReason { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    /// <summary>Still waiting for an answer, and not yet expired.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPending => Status == "Pending" && ExpiresAt > DateTime.UtcNow;
}

/// <summary>A manager's answer; a decline carries the reason the cashier sees.</summary>
public record DecideApprovalRequest(bool Approve, string? Reason);

/// <summary>A till asking the managers' phones to approve something.</summary>
public record CreateApprovalRequest(string Title, string? Detail, string? DeviceName);
