// Stand-in for the cloud API's cash flow forecast: today's cash moved by the takings and expenses since the owner gave it,
// then 30 days of the usual takings for each weekday and what customers owe, less the fixed monthly costs.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class CashFlowRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/cashflow", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(Forecast(s))));
        api.MapPost("/shops/{shopId}/cashflow/generate", (string shopId, GenerateCashFlowRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            s.CashFlowStart = (req.StartingCash, DateTime.UtcNow);
            return Api.Ok(Forecast(s));
        }));
        api.MapGet("/shops/{shopId}/cashflow/costs", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.FixedCosts)));
        api.MapPut("/shops/{shopId}/cashflow/costs", (string shopId, UpdateFixedCostsRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (new[] { req.RentMonthly, req.SalariesMonthly, req.UtilitiesMonthly, req.InsuranceMonthly, req.SubscriptionMonthly, req.MinimumCashThreshold }.Any(v => v < 0))
                return Api.Fail("Costs can't be below zero.");
            s.FixedCosts = req;
            return Api.Ok(req);
        }));
    }

    private static decimal Takings(TransactionDto t) => t.Type == "Sale" && t.Status != "Voided" ? t.TotalAmount - t.RefundedAmount : 0m;

    /// <summary>
    /// The opening balance is the cash given at the last generation (none before one) plus the takings and less
    /// the expenses recorded since; the days come only once a forecast has been generated.
    /// </summary>
    public static CashFlowDetailDto Forecast(ShopData s)
    {
        var now = DateTime.UtcNow;
        var since = s.CashFlowStart?.At ?? DateTime.MinValue;
        var opening = (s.CashFlowStart?.Cash ?? 0m) + s.Transactions.Where(t => t.TransactionDate >= since).Sum(Takings)
            - s.Expenses.Where(e => e.CreatedAt >= since).Sum(e => e.Amount);
        var detail = new CashFlowDetailDto { OpeningBalance = opening, ProjectedClosingBalance = opening, MinProjectedBalance = opening };
        if (s.CashFlowStart is null) return detail;

        var costs = s.FixedCosts;
        var other = costs?.Other.Sum(o => o is System.Text.Json.JsonElement j && j.TryGetProperty("monthlyAmount", out var m) && m.TryGetDecimal(out var v) ? v : 0m) ?? 0m;
        var dailyCosts = costs is null ? 0m
            : Math.Round((costs.RentMonthly + costs.SalariesMonthly + costs.UtilitiesMonthly + costs.InsuranceMonthly + costs.SubscriptionMonthly + other) / 30m, 2);
        var threshold = costs is { MinimumCashThreshold: > 0 } ? costs.MinimumCashThreshold : 2000m;
        // The last four weeks' takings by weekday, each weekday averaged over its four days.
        var recent = s.Transactions.Where(t => t.TransactionDate > now.AddDays(-28)).ToList();
        var owedDaily = Math.Round(s.CreditEntries.GroupBy(e => e.CustomerId).Sum(g => Math.Max(0, g.Sum(e => e.Debit - e.Credit))) / 30m, 2);
        var balance = opening;
        for (var i = 1; i <= 30; i++)
        {
            var date = now.Date.AddDays(i);
            var revenue = Math.Round(recent.Where(t => t.TransactionDate.DayOfWeek == date.DayOfWeek).Sum(Takings) / 4m, 2) + owedDaily;
            balance += revenue - dailyCosts;
            detail.Days.Add(new CashFlowDayDto { Date = date, ProjectedRevenue = revenue, ProjectedCosts = dailyCosts, ClosingBalance = balance });
        }
        detail.ProjectedClosingBalance = balance;
        (detail.MinProjectedBalance, detail.MinBalanceDayOffset) = detail.Days.Select((d, i) => (d.ClosingBalance, i + 1)).MinBy(x => x.ClosingBalance);
        if (detail.MinProjectedBalance < threshold)
        {
            detail.HasCashAlert = true;
            string Money(decimal v) => (v < 0 ? "-" : "") + s.Locale.CurrencySymbol + Math.Abs(v).ToString("N0");
            detail.AlertMessage = $"Cash is forecast to fall to {Money(detail.MinProjectedBalance)} on day {detail.MinBalanceDayOffset}, under the {Money(threshold)} you want to keep.";
        }
        return detail;
    }
}
