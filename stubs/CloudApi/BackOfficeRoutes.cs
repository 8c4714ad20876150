// Stand-in for the cloud API's back-office lists: tabs, purchasing, accounting events, credit, workforce, payroll.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class BackOfficeRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/tabs", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.Tabs.ToList())));
        api.MapGet("/shops/{shopId}/kitchen/orders", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.KitchenOrders.ToList())));
        api.MapGet("/shops/{shopId}/purchase-orders", (string shopId, string? status, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.PurchaseOrders.Where(o => status is null || o.Status == status)
                .Select(o => { o.IsOverdue = o.Status is not ("Received" or "Cancelled") && o.ExpectedDate < DateTime.UtcNow.Date; return o; }).ToList())));
        api.MapGet("/shops/{shopId}/grns", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.Grns.ToList())));
        api.MapGet("/financial-events/{shopId}/failed", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.FinancialEvents.Where(e => e.Status == "Failed").ToList())));
        api.MapGet("/credit/{shopId}/summaries", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.Credit.ToList())));
        api.MapGet("/workforce/{shopId}/board", (string shopId, HttpContext ctx, Store store) => Api.WithShop(ctx, shopId, s => Api.Ok(new BoardDto
        {
            Rows = store.Users.Where(u => u.ShopId == s.Id && u.IsActive)
                .Select(u => new BoardRowDto { Employee = new NamedItemDto { Id = u.Id, FullName = u.FullName }, State = ClockState.Out }).ToList(),
        })));
        api.MapGet("/workforce/{shopId}/leave", (string shopId, LeaveRequestStatus? status, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Leave.Where(l => status is null || l.Status == status).ToList())));
        api.MapGet("/workforce/{shopId}/loans", (string shopId, bool? activeOnly, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Loans.Where(l => activeOnly != true || l.Status == LoanStatus.Active).ToList())));
        api.MapGet("/payroll/{shopId}/runs", (string shopId, int? take, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.PayRuns.OrderByDescending(r => r.CreatedAt).Take(take ?? 20).ToList())));
    }
}
