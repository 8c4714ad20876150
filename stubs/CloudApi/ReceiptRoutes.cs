// Stand-in for the cloud API's receipt sending: email is recorded, WhatsApp is never connected.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

/// <summary>A document sent by email; TransactionId is null for a slip that isn't a sale.</summary>
public sealed record Delivery(string? TransactionId, string Channel, string To, DateTime SentAt);

public static class ReceiptRoutes
{
    private static readonly DeliveryResultDto NotConnected = new(false, "whatsapp", true, false, "The shop's WhatsApp isn't connected.");

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/transactions/{transactionId}/receipt/send", (string transactionId, SendDocumentRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Transactions, t => t.Id == transactionId, "Sale", (s, t) => req.Channel?.ToLowerInvariant() switch
            {
                "whatsapp" => Api.Ok(NotConnected),
                "email" => Email(s, t.Id, req.To),
                _ => Api.Fail("Send by email or whatsapp."),
            }));
        api.MapPost("/receipts/slip/email", (SlipEmailRequest req, HttpContext ctx) =>
        {
            var user = ctx.User();
            if (user.ShopId is not null) return Api.WithShop(ctx, user.ShopId, s => Email(s, null, req.To));
            return Email(null, null, req.To);
        });
        api.MapPost("/receipts/slip/whatsapp", (SlipWhatsAppRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, _ => Api.Ok(NotConnected)));
        api.MapGet("/shops/{shopId}/whatsapp/status", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, _ => Api.Ok(new WhatsAppStatusDto { Connected = false })));
    }

    /// <summary>Records an email to the shop (when there is one) after checking the address.</summary>
    private static IResult Email(ShopData? s, string? transactionId, string? to)
    {
        to = to?.Trim() ?? "";
        if (!to.Contains('@')) return Api.Fail("That email address doesn't look right.");
        s?.Deliveries.Add(new Delivery(transactionId, "email", to, DateTime.UtcNow));
        return Api.Ok(new DeliveryResultDto(true, "email", false, false, $"Receipt sent to {to}."));
    }
}
