// Stand-in for the QR payment providers (SnapScan, Zapper): a session stays unpaid unless a test marks it paid. A guest, with
// nobody signed in, may pay one of a shop's Smart Dine orders this way, as the guest's other routes need no sign-in.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class QrPaymentRoutes
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private static readonly string[] Providers = ["snapscan", "zapper"];

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/payments/qr/{provider}", (string provider, QrSessionRequest req, HttpContext ctx, Store store) => ForCaller(ctx, store, req, s =>
        {
            provider = provider.ToLowerInvariant();
            if (!Providers.Contains(provider)) return Api.NotFound("QR provider");
            if (req.Amount <= 0) return Api.Fail("Enter an amount above zero.");
            var id = Guid.NewGuid().ToString("N");
            var session = new QrPaymentSessionDto
            {
                Id = id, Provider = provider, Amount = req.Amount, Status = "Pending",
                QrContent = $"https://pay.example/{provider}/{s.Id}/{id}", ExpiresAt = DateTime.UtcNow.Add(Lifetime),
            };
            s.QrSessions.Add(session);
            return Api.Ok(session);
        }));
        api.MapGet("/payments/qr/sessions/{sessionId}", (string sessionId, HttpContext ctx, Store store) => WithSession(ctx, store, sessionId, (_, q) => Api.Ok(q)));
        api.MapPost("/payments/qr/sessions/{sessionId}/cancel", (string sessionId, HttpContext ctx, Store store) => WithSession(ctx, store, sessionId, (_, q) =>
        {
            if (q.Status == "Pending") q.Status = "Cancelled";
            return Api.Ok(q);
        }));
    }

    /// <summary>Test only: the customer paid a pending session.</summary>
    public static void MarkPaid(Store store, string sessionId)
    {
        lock (store.Gate)
            foreach (var q in store.Shops.Values.SelectMany(s => s.QrSessions).Where(q => q.Id == sessionId && q.Status == "Pending"))
                q.Status = "Paid";
    }

    /// <summary>A signed-in caller's own shop; a guest's only for one of the shop's Smart Dine orders.</summary>
    private static IResult ForCaller(HttpContext ctx, Store store, QrSessionRequest req, Func<ShopData, IResult> act)
    {
        if (ctx.Items.ContainsKey("user")) return Api.WithShop(ctx, req.ShopId, act);
        lock (store.Gate)
            return store.Shops.TryGetValue(req.ShopId, out var s) && s.DineOrders.Any(o => o.Id == req.Reference)
                ? act(s) : Api.NotFound("Order");
    }

    /// <summary>A signed-in caller finds its shop's sessions; a guest holds its session's id as it holds its order's, and the id finds it.</summary>
    private static IResult WithSession(HttpContext ctx, Store store, string sessionId, Func<ShopData, QrPaymentSessionDto, IResult> act)
    {
        IResult Expire(ShopData s, QrPaymentSessionDto q)
        {
            if (q.Status == "Pending" && DateTime.UtcNow > q.ExpiresAt) q.Status = "Expired";
            return act(s, q);
        }
        if (ctx.Items.ContainsKey("user")) return Api.WithItem(ctx, s => s.QrSessions, q => q.Id == sessionId, "Payment session", Expire);
        lock (store.Gate)
            foreach (var s in store.Shops.Values)
                if (s.QrSessions.FirstOrDefault(q => q.Id == sessionId) is { } q) return Expire(s, q);
        return Api.NotFound("Payment session");
    }
}
