namespace belvaTo.Shared.Models.DTOs;

/// <summary>A cash drawer session: opened with a float, counted at the close.</summary>
public class CashDrawerDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string? UserName { get; set; }
    public string RegisterNumber { get; set; } = "";
    /// <summary>"Open" or "Closed".</summary>
    public string Status { get; set; } = "Open";
    public decimal OpeningBalance { get; set; }
    /// <summary>What should be in the drawer now: float, cash sales, cash in, less cash out.</summary>
    public decimal ExpectedBalance { get; set; }
    public decimal? ClosingBalance { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
}

/// <summary>Cash paid into or out of a drawer ("PaidIn", "PaidOut", "CashDrop", "PettyCash"), with the manager's say where needed.</summary>
public record CashMovementRequest(string DrawerId, string MovementType, decimal Amount, string? Reason,
    string? ManagerPin = null, string? ManagerApprovalToken = null, string? ClientRef = null, string? PettyKind = null, string? PaidTo = null)
{
    /// <summary>Money leaving the drawer.</summary>
    public bool IsOutflow => MovementType is "PaidOut" or "CashDrop" or "PettyCash";
}

public class CashMovementDto
{
    public string Id { get; set; } = "";
    public string DrawerId { get; set; } = "";
    public string MovementType { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Reason { get; set; }
    public string? ByName { get; set; }
    public DateTime CreatedAt { get; set; }
}
