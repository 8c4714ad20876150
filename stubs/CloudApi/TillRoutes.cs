// Stand-in for the cloud API's till routes: manager PINs, approvals, notices, online orders, stock counts.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class TillRoutes
{
    /// <summary>How long a till's request for approval waits for a manager.</summary>
    public static readonly TimeSpan ApprovalWait = TimeSpan.FromMinutes(5);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/auth/verify-manager-pin", (VerifyManagerPinRequest req, HttpContext ctx, Store store) => Api.WithShop(ctx, req.ShopId, s =>
        {
            var hash = Store.Hash(s.Id + "|" + req.Pin);
            var manager = store.Users.FirstOrDefault(u => u.ShopId == s.Id && u.IsActive && u.PinHash == hash);
            if (manager is null) return Api.Fail("PIN not recognised.", StatusCodes.Status401Unauthorized);
            if (manager.Role is not ("Owner" or "Manager")) return Api.Fail($"{manager.FullName} is not a manager.", StatusCodes.Status403Forbidden);
            return Api.Ok(new ManagerAuthResult(manager.Id, manager.FullName, manager.Role, Store.NewToken()));
        }));

        api.MapPost("/approvals", async (CreateApprovalRequest req, HttpContext ctx, Store store, ShopEvents events) =>
        {
            var user = ctx.User();
            if (user.ShopId is null) return Api.Fail("Only a shop's staff ask for approval.", StatusCodes.Status403Forbidden);
            ApprovalDto approval;
            lock (store.Gate)
            {
                approval = new ApprovalDto
                {
                    Id = Guid.NewGuid().ToString("N"), ShopId = user.ShopId, Title = req.Title, Detail = req.Detail,
                    DeviceName = req.DeviceName, RequestedByName = user.FullName, CreatedAt = DateTime.UtcNow,
                    ExpiresAt = DateTime.UtcNow.Add(ApprovalWait),
                    NotifiedNames = [.. store.Users.Where(u => u.ShopId == user.ShopId && u.IsActive && u.Role is "Owner" or "Manager" && u.Id != user.Id).Select(u => u.FullName)],
                };
                store.Shops[user.ShopId].Approvals.Add(approval);
            }
            await events.PublishAsync(approval.ShopId, "approval.requested", approval);
            return Api.Ok(approval);
        });
        api.MapGet("/approvals/{id}", (string id, HttpContext ctx, Store store) => WithApproval(ctx, store, id, a => Api.Ok(a)));
        api.MapPost("/approvals/{id}/cancel", (string id, HttpContext ctx, Store store) => WithApproval(ctx, store, id, a =>
        {
            if (a.Status == "Pending") a.Status = "Cancelled";
            return Api.Ok(a);
        }));

        api.MapGet("/shops/{shopId}/notices", (string shopId, int? take, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Notices.OrderByDescending(n => n.CreatedAt).Take(take ?? 30).ToList())));
        api.MapGet("/shops/{shopId}/whatsapp-orders/pending", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.WhatsAppOrders.Where(o => o.Status is not ("Collected" or "Cancelled")).ToList())));
        api.MapGet("/smartdine/{shopId}/orders/active", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.DineOrders.Where(o => o.Status is not ("Paid" or "Cancelled")).ToList())));
        api.MapPost("/stocktakes/{sessionId}/counts", (string sessionId, StockCountRequest req, HttpContext ctx, Store store) =>
        {
            var shopId = ctx.User().ShopId;
            if (shopId is null) return Api.Fail("Only a shop's staff count stock.", StatusCodes.Status403Forbidden);
            lock (store.Gate) store.Shops[shopId].StockCounts.Add((sessionId, req));
            return Api.Ok(true);
        });
    }

    /// <summary>An approval of the caller's shop, with a pending one past its wait marked expired.</summary>
    private static IResult WithApproval(HttpContext ctx, Store store, string id, Func<ApprovalDto, IResult> act)
    {
        lock (store.Gate)
        {
            var a = store.Shops.Values.SelectMany(s => s.Approvals).FirstOrDefault(x => x.Id == id);
            if (a is null || ctx.Shop(a.ShopId) is null) return Api.NotFound("Approval");
            if (a.Status == "Pending" && a.ExpiresAt <= DateTime.UtcNow) a.Status = "Expired";
            return act(a);
        }
    }
}
