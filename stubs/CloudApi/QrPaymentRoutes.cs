// Stand-in for the QR payment providers (SnapScan, Zapper): a session stays unpaid unless a test marks it paid.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class QrPaymentRoutes
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private static readonly string[] Providers = ["snapscan", "zapper"];

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/payments/qr/{provider}", (string provider, QrSessionRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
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
        api.MapGet("/payments/qr/sessions/{sessionId}", (string sessionId, HttpContext ctx) => WithSession(ctx, sessionId, (_, q) => Api.Ok(q)));
        api.MapPost("/payments/qr/sessions/{sessionId}/cancel", (string sessionId, HttpContext ctx) => WithSession(ctx, sessionId, (_, q) =>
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

    private static IResult WithSession(HttpContext ctx, string sessionId, Func<ShopData, QrPaymentSessionDto, IResult> act) =>
        Api.WithItem(ctx, s => s.QrSessions, q => q.Id == sessionId, "Payment session", (s, q) =>
        {
            if (q.Status == "Pending" && DateTime.UtcNow > q.ExpiresAt) q.Status = "Expired";
            return act(s, q);
        });
}
