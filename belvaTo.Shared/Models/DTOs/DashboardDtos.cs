/*
 * Carries dashboard figures from the API to the screens: a period summary with its day-by-day
 * revenue, the best-selling products, labelled sales amounts and recent transactions. These are
 * plain property bags with no logic. String members default to empty and lists to empty, so a
 * field left unset still reads as a usable value rather than null.
 */
namespace belvaTo.Shared.Models.DTOs;

/// <summary>Sales figures for a period, with growth against the period before.</summary>
public class DashboardSummaryDto
{
    public decimal TotalRevenue { get; set; }
    public decimal GrossSales { get; set; }
    public decimal Refunds { get; set; }
    public int TotalTransactions { get; set; }
    public decimal AverageBasketValue { get; set; }
    public decimal RevenueGrowth { get; set; }
    public decimal TransactionGrowth { get; set; }
    public decimal AvgBasketGrowth { get; set; }
    public int AnomalyCount { get; set; }
    /// <summary>
    /// Starts empty, so a summary with no days can still be enumerated without a null check.
    /// </summary>
    public List<DailyRevenueDto> DailyRevenue { get; set; } = [];
}

public class DailyRevenueDto
{
    public DateTime Date { get; set; }
    public decimal Revenue { get; set; }
}

public class TopProductDto
{
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Category { get; set; }
    public string? ImageUrl { get; set; }
    /// <summary>
    /// Decimal rather than int, so fractional quantities can be summed.
    /// </summary>
    public decimal QuantitySold { get; set; }
    public decimal Revenue { get; set; }
}

public class SalesDataPoint
{
    public string Label { get; set; } = "";
    public decimal Amount { get; set; }
}

public class RecentTransactionDto
{
    public string Id { get; set; } = "";
    public string TransactionNumber { get; set; } = "";
    public string? CustomerName { get; set; }
    public decimal Total { get; set; }
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}
