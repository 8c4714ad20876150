// Stand-in for the cloud API's reports: each cashier's takings, worked out from the shop's stored sales.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class ReportRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/reports/staff-performance", (string shopId, DateTime from, DateTime to, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s => Api.Ok(StaffPerformance(s, from, to))));
    }

    /// <summary>
    /// Each cashier's sales between two times, net of refunds, most taken first; voided sales are only counted as voids.
    /// </summary>
    public static StaffLeaderboardDto StaffPerformance(ShopData s, DateTime from, DateTime to)
    {
        var rows = s.Transactions.Where(t => t.Type == "Sale" && t.TransactionDate >= from && t.TransactionDate <= to)
            .GroupBy(t => t.CashierId ?? "")
            .Select(g =>
            {
                var sales = g.Where(t => t.Status != "Voided").ToList();
                var revenue = sales.Sum(t => t.TotalAmount - t.RefundedAmount);
                return new StaffLeaderRowDto
                {
                    StaffId = g.Key, StaffName = g.Select(t => t.CashierName).LastOrDefault(n => !string.IsNullOrEmpty(n)) ?? "",
                    Revenue = revenue, TransactionCount = sales.Count,
                    AverageBasket = sales.Count == 0 ? 0 : Math.Round(revenue / sales.Count, 2),
                    RefundCount = sales.Count(t => t.RefundedAmount > 0), RefundAmount = sales.Sum(t => t.RefundedAmount),
                    VoidCount = g.Count(t => t.Status == "Voided"),
                    LastSaleAt = sales.Count == 0 ? null : sales.Max(t => t.TransactionDate),
                };
            })
            .OrderByDescending(r => r.Revenue).ToList();
        var total = rows.Sum(r => r.Revenue);
        for (var i = 0; i < rows.Count; i++)
        {
            rows[i].Rank = i + 1;
            rows[i].RevenueShare = total <= 0 ? 0 : Math.Round(rows[i].Revenue / total * 100, 1);
        }
        return new StaffLeaderboardDto { TotalRevenue = total, TotalTransactions = rows.Sum(r => r.TransactionCount), Staff = rows };
    }
}
