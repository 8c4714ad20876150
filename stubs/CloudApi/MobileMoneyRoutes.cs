// Stand-in for MTN mobile money: a request stays unpaid (then expires) unless a test marks it paid.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

/// <summary>A mobile-money request and when it lapses.</summary>
public sealed class StoredMoMo
{
    public required MobileMoneySessionDto Session { get; init; }
    public DateTime ExpiresAt { get; set; }
}

public static class MobileMoneyRoutes
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    public static void Map(RouteGroupBuilder api)
    {
        // Unlike MTN's request-to-pay, which sends the customer a prompt to approve on their
        // phone, this stub contacts no phone and only stores the pending request.
        api.MapPost("/payments/momo/mtn", (MoMoPaymentRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (CustomerRoutes.Digits(req.Phone).Length < 9) return Api.Fail("Enter the customer's full phone number.");
            if (req.Amount <= 0) return Api.Fail("Enter an amount above zero.");
            var momo = new StoredMoMo
            {
                Session = new MobileMoneySessionDto { Id = Guid.NewGuid().ToString("N"), Amount = req.Amount, Phone = req.Phone.Trim(), Status = "Pending" },
                ExpiresAt = DateTime.UtcNow.Add(Lifetime),
            };
            s.MoMoSessions.Add(momo);
            return Api.Ok(momo.Session);
        }));
        api.MapGet("/payments/momo/{sessionId}", (string sessionId, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.MoMoSessions, m => m.Session.Id == sessionId, "Payment request", (_, m) =>
            {
                if (m.Session.Status == "Pending" && DateTime.UtcNow > m.ExpiresAt) m.Session.Status = "Expired";
                return Api.Ok(m.Session);
            }));
    }

    /// <summary>Test only: the customer approved a pending request on their phone.</summary>
    public static void MarkPaid(Store store, string sessionId)
    {
        lock (store.Gate)
            foreach (var m in store.Shops.Values.SelectMany(s => s.MoMoSessions).Where(m => m.Session.Id == sessionId && m.Session.Status == "Pending"))
                m.Session.Status = "Paid";
    }
}
