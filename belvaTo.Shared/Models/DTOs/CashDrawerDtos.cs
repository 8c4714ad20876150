namespace belvaTo.Shared.Models.DTOs;

/// <summary>A cash drawer session: opened with a float, counted at the close.</summary>
public class CashDrawerDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string CashierId { get; set; } = "";
    public string? CashierName { get; set; }
    public string RegisterNumber { get; set; } = "";
    public string? ShiftId { get; set; }
    /// <summary>"Open" or "Closed".</summary>
    public string Status { get; set; } = "Open";
    public decimal OpeningBalance { get; set; }
    /// <summary>What should be in the drawer now: float, cash sales, cash in, less cash out.</summary>
    public decimal ExpectedBalance { get; set; }
    public decimal? ClosingBalance { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string? Notes { get; set; }
    /// <summary>Sales rung up on this drawer, and how many.</summary>
    public decimal TotalSales { get; set; }
    public int TotalTransactions { get; set; }
}

/// <summary>Opens a drawer on a till with a counted float (notes and coins by face value).</summary>
public record OpenDrawerRequest(string ShopId, string CashierId, string CashierName, string RegisterNumber, string? ShiftId,
    decimal OpeningBalance, string? Notes, Dictionary<string, int> Denominations, decimal CountedTotal);

/// <summary>Closes a drawer with the cash counted at the end.</summary>
public record CloseDrawerRequest(string DrawerId, decimal ClosingBalance, string? Notes, Dictionary<string, int>? Denominations = null);

/// <summary>Cash paid into or out of a drawer ("CashIn", "CashOut", "CashDrop", "PettyCash"; "PaidIn", "PaidOut"), with the manager's say where needed.</summary>
public record CashMovementRequest(string DrawerId, string MovementType, decimal Amount, string? Reason,
    string? ManagerPin = null, string? ManagerApprovalToken = null, string? ClientRef = null, string? PettyKind = null, string? PaidTo = null)
{
    /// <summary>Money leaving the drawer.</summary>
    public bool IsOutflow => MovementType is "PaidOut" or "CashOut" or "CashDrop" or "PettyCash";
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
