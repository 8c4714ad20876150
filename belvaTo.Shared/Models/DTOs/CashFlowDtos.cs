namespace belvaTo.Shared.Models.DTOs;

/// <summary>A 30-day cash forecast: today's cash, then each day's expected takings less the fixed costs.</summary>
public class CashFlowDetailDto
{
    public decimal OpeningBalance { get; set; }
    /// <summary>The balance at the end of the last forecast day.</summary>
    public decimal ProjectedClosingBalance { get; set; }
    public decimal MinProjectedBalance { get; set; }
    /// <summary>The forecast day (1 is the first) on which the balance is lowest.</summary>
    public int MinBalanceDayOffset { get; set; }
    /// <summary>The balance drops under the shop's minimum cash on some day.</summary>
    public bool HasCashAlert { get; set; }
    public string? AlertMessage { get; set; }
    /// <summary>Empty until a forecast has been generated.</summary>
    public List<CashFlowDayDto> Days { get; set; } = [];
}

public class CashFlowDayDto
{
    public DateTime Date { get; set; }
    public decimal ProjectedRevenue { get; set; }
    public decimal ProjectedCosts { get; set; }
    public decimal ClosingBalance { get; set; }
}

/// <summary>Asks for a fresh forecast from the cash the shop has now.</summary>
public record GenerateCashFlowRequest(decimal StartingCash);

/// <summary>The shop's fixed monthly costs and the least cash it wants to keep; <c>Other</c> holds named rows with a monthlyAmount.</summary>
public record UpdateFixedCostsRequest(decimal RentMonthly, decimal SalariesMonthly, decimal UtilitiesMonthly, decimal InsuranceMonthly,
    decimal SubscriptionMonthly, List<object> Other, decimal MinimumCashThreshold);
