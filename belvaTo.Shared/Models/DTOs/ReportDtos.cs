namespace belvaTo.Shared.Models.DTOs;

/// <summary>Each cashier's sales over a period, best first, with the shop's totals.</summary>
public class StaffLeaderboardDto
{
    /// <summary>Net of refunds.</summary>
    public decimal TotalRevenue { get; set; }
    public int TotalTransactions { get; set; }
    public List<StaffLeaderRowDto> Staff { get; set; } = [];
}

/// <summary>One cashier's sales over the period.</summary>
public class StaffLeaderRowDto
{
    /// <summary>1 for the cashier who took the most.</summary>
    public int Rank { get; set; }
    public string StaffId { get; set; } = "";
    public string StaffName { get; set; } = "";
    /// <summary>Net of refunds.</summary>
    public decimal Revenue { get; set; }
    /// <summary>The cashier's share of the shop's revenue, 0–100.</summary>
    public decimal RevenueShare { get; set; }
    public int TransactionCount { get; set; }
    public decimal AverageBasket { get; set; }
    public int RefundCount { get; set; }
    public decimal RefundAmount { get; set; }
    public int VoidCount { get; set; }
    public DateTime? LastSaleAt { get; set; }
}
