// Stand-in for the card machine: a payment is declined unless a test approves it.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

/// <summary>A card payment, whether a test approved it, and whether the till has asked after it yet.</summary>
public sealed class StoredCardPayment
{
    public required CardPaymentDto Payment { get; init; }
    public bool Approved { get; set; }
    public bool Asked { get; set; }
}

public static class CardMachineRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/shops/{shopId}/card-payments", (string shopId, CardPaymentRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (req.Amount <= 0) return Api.Fail("Enter an amount above zero.");
            var card = new StoredCardPayment { Payment = new CardPaymentDto { Id = Guid.NewGuid().ToString("N"), Amount = req.Amount, Status = "Pending" } };
            s.CardPayments.Add(card);
            return Api.Ok(card.Payment);
        }));
        api.MapGet("/shops/{shopId}/card-payments/{paymentId}", (string shopId, string paymentId, HttpContext ctx) => WithPayment(ctx, shopId, paymentId, card =>
        {
            var p = card.Payment;
            if (p.Status == "Pending" && card.Approved) p.Status = "Paid";
            else if (p.Status == "Pending" && card.Asked) { p.Status = "Declined"; p.FailureReason = "Declined by the card machine."; }
            card.Asked = true;
            return Api.Ok(p);
        }));
        api.MapPost("/shops/{shopId}/card-payments/{paymentId}/cancel", (string shopId, string paymentId, HttpContext ctx) => WithPayment(ctx, shopId, paymentId, card =>
        {
            if (card.Payment.Status == "Pending") card.Payment.Status = "Cancelled";
            return Api.Ok(card.Payment);
        }));
    }

    /// <summary>Test only: the card was tapped and approved.</summary>
    public static void Approve(Store store, string paymentId)
    {
        lock (store.Gate)
            foreach (var card in store.Shops.Values.SelectMany(s => s.CardPayments).Where(c => c.Payment.Id == paymentId))
                card.Approved = true;
    }

    private static IResult WithPayment(HttpContext ctx, string shopId, string paymentId, Func<StoredCardPayment, IResult> act) =>
        Api.WithShop(ctx, shopId, s => s.CardPayments.FirstOrDefault(c => c.Payment.Id == paymentId) is { } card ? act(card) : Api.NotFound("Card payment"));
}
