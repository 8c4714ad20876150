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
                    Device = req.DeviceName, RequestedByName = user.FullName, CreatedAt = DateTime.UtcNow,
                    ExpiresAt = DateTime.UtcNow.Add(ApprovalWait),
                    NotifiedNames = [.. store.Users.Where(u => u.ShopId == user.ShopId && u.IsActive && u.Role is "Owner" or "Manager" && u.Id != user.Id).Select(u => u.FullName)],
                };
                store.Shops[user.ShopId].Approvals.Add(approval);
            }
            await events.PublishAsync(approval.ShopId, "approval.requested", approval);
            return Api.Ok(approval);
        });
        api.MapGet("/approvals/{id}", (string id, HttpContext ctx, Store store) => WithApproval(ctx, store, id, a => Api.Ok(a)));
        api.MapGet("/shops/{shopId}/approvals", (string shopId, bool? pendingOnly, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            foreach (var a in s.Approvals.Where(a => a.Status == "Pending" && a.ExpiresAt <= DateTime.UtcNow)) a.Status = "Expired";
            return Api.Ok(s.Approvals.Where(a => pendingOnly != true || a.Status == "Pending").OrderByDescending(a => a.CreatedAt).ToList());
        }));
        api.MapPost("/approvals/{id}/decide", async (string id, DecideApprovalRequest req, HttpContext ctx, Store store, ShopEvents events) =>
        {
            var user = ctx.User();
            ApprovalDto? decided = null;
            var answer = WithApproval(ctx, store, id, a =>
            {
                if (user.Role is not ("Owner" or "Manager")) return Api.Fail("Only a manager answers approvals.", StatusCodes.Status403Forbidden);
                if (a.Status != "Pending") return Api.Fail($"This request is already {a.Status.ToLowerInvariant()}.", StatusCodes.Status409Conflict);
                if (!req.Approve && string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("Say why it is declined.");
                a.Status = req.Approve ? "Approved" : "Declined";
                a.DecidedById = user.Id;
                a.DecidedByName = user.FullName;
                a.DeclineReason = req.Approve ? null : req.Reason!.Trim();
                AuditRoutes.Log(store.Shops[a.ShopId], user, req.Approve ? "ApprovalApproved" : "ApprovalDeclined", "Approval", a.Id);
                decided = a;
                return Api.Ok(a);
            });
            if (decided is not null) await events.PublishAsync(decided.ShopId, "approval.decided", decided);
            return answer;
        });
        api.MapPost("/approvals/{id}/cancel", (string id, HttpContext ctx, Store store) => WithApproval(ctx, store, id, a =>
        {
            if (a.Status == "Pending") a.Status = "Cancelled";
            return Api.Ok(a);
        }));

        api.MapGet("/shops/{shopId}/notices", (string shopId, int? take, bool? includeExpired, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Notices.Where(n => includeExpired == true || n.ExpiresAt is null || n.ExpiresAt > DateTime.UtcNow)
                .OrderByDescending(n => n.CreatedAt).Take(take ?? 30).ToList())));
        api.MapPost("/notices", async (CreateNoticeRequest req, HttpContext ctx, Store store, ShopEvents events) =>
        {
            NoticeDto? notice = null;
            var answer = Api.WithShop(ctx, req.ShopId, s =>
            {
                var user = ctx.User();
                if (user.Role is not ("Owner" or "Manager" or "Operator")) return Api.Fail("Only a manager sends notices.", StatusCodes.Status403Forbidden);
                if (string.IsNullOrWhiteSpace(req.Body)) return Api.Fail("Write a message");
                notice = new NoticeDto
                {
                    Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, Title = req.Title.Trim(), Body = req.Body.Trim(),
                    Priority = req.Priority is "urgent" or "important" ? req.Priority : "info", AuthorName = user.FullName, CreatedAt = DateTime.UtcNow, ExpiresAt = req.ExpiresAt,
                };
                s.Notices.Add(notice);
                AuditRoutes.Log(s, user, "NoticeCreated", "Notice", notice.Id);
                return Api.Ok(notice);
            });
            if (notice is not null) await events.PublishAsync(notice.ShopId, "notice.created", notice);
            return answer;
        });
        api.MapDelete("/notices/{noticeId}", (string noticeId, HttpContext ctx) => Api.WithItem(ctx, s => s.Notices, n => n.Id == noticeId, "Notice", (s, n) =>
        {
            s.Notices.Remove(n);
            AuditRoutes.Log(s, ctx.User(), "NoticeDeleted", "Notice", n.Id);
            return Api.Ok(true);
        }));
        api.MapGet("/shops/{shopId}/whatsapp-orders/pending", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.DineOrders.Where(o => o.OrderSource == "WhatsApp" && o.Status is not ("Completed" or "Collected" or "Cancelled")).Select(TabRoutes.AsWhatsApp).ToList())));
        api.MapPost("/stocktakes/{sessionId}/counts", (string sessionId, StockCountRequest req, HttpContext ctx, Store store) =>
        {
            var shopId = ctx.User().ShopId;
            if (shopId is null) return Api.Fail("Only a shop's staff count stock.", StatusCodes.Status403Forbidden);
            lock (store.Gate)
            {
                var shop = store.Shops[shopId];
                shop.StockCounts.Add((sessionId, req));
                if (shop.Stocktakes.FirstOrDefault(t => t.Id == sessionId && t.Status == "Open") is { } session)
                    foreach (var line in req.Lines)
                        if (session.Items.FirstOrDefault(i => i.ProductId == line.ProductId) is { } item) item.CountedQty = (int)line.CountedQuantity;
            }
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
