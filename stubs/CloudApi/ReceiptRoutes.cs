// Stand-in for the cloud API's receipts: made from the stored sale; sending by email is recorded, WhatsApp is never connected.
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
        api.MapPost("/receipts/generate", (GenerateReceiptRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Transactions, t => t.Id == req.TransactionId, "Sale", (s, t) => Api.Ok(Raw(s, t))));
        api.MapGet("/receipts/transaction/{transactionId}", (string transactionId, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Transactions, t => t.Id == transactionId, "Sale", (s, t) => Api.Ok(Raw(s, t))));
    }

    /// <summary>A sale's receipt in the server's stored form: its number, and the sale as printed under "data".</summary>
    private static object Raw(ShopData s, TransactionDto t) => new
    {
        id = $"rcp-{t.Id}", transactionId = t.Id, receiptNumber = $"RCP-{t.TransactionNumber}",
        data = new
        {
            businessName = s.Name, cashierName = t.CashierName ?? "", transactionDate = t.TransactionDate,
            items = t.Items.Select(i => new { productName = i.ProductName, quantity = i.Quantity, unitPrice = i.UnitPrice, lineTotal = i.LineTotal }),
            subtotal = t.SubTotal, taxAmount = t.TaxAmount, discountAmount = t.DiscountAmount, totalAmount = t.TotalAmount,
            payments = t.Payments.Select(p => new { method = p.Method, amount = p.Amount }), changeGiven = t.ChangeAmount,
        },
    };

    /// <summary>Records an email to the shop (when there is one) after checking the address.</summary>
    private static IResult Email(ShopData? s, string? transactionId, string? to)
    {
        to = to?.Trim() ?? "";
        if (!to.Contains('@')) return Api.Fail("That email address doesn't look right.");
        s?.Deliveries.Add(new Delivery(transactionId, "email", to, DateTime.UtcNow));
        return Api.Ok(new DeliveryResultDto(true, "email", false, false, $"Receipt sent to {to}."));
    }
}
