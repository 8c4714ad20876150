// Stand-in for the cloud API's receipts: made from the stored sale; sending by email is recorded, WhatsApp is never connected.
using System.Text;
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
        api.MapPost("/receipts/{receiptId}/email", (string receiptId, SendDocumentRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Transactions, t => $"rcp-{t.Id}" == receiptId, "Receipt", (s, t) => Email(s, t.Id, req.To)));
        api.MapPost("/receipts/slip/email", (SlipEmailRequest req, HttpContext ctx) =>
        {
            var user = ctx.User();
            if (user.ShopId is not null) return Api.WithShop(ctx, user.ShopId, s => Email(s, null, req.To));
            return Email(null, null, req.To);
        });
        api.MapPost("/receipts/slip/pdf", (SlipDocumentRequest req) =>
            Results.File(Pdf([req.Title, "", .. req.Text.Split('\n')]), "application/pdf", req.Title.Replace(' ', '-') + ".pdf"));
        api.MapPost("/receipts/slip/whatsapp", (SlipWhatsAppRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, _ => Api.Ok(NotConnected)));
        api.MapGet("/shops/{shopId}/whatsapp/status", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, _ => Api.Ok(new WhatsAppStatusDto { Connected = false })));
        api.MapPost("/receipts/generate", (GenerateReceiptRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Transactions, t => t.Id == req.TransactionId, "Sale", (s, t) => Api.Ok(Raw(s, t))));
        api.MapGet("/receipts/transaction/{transactionId}", (string transactionId, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Transactions, t => t.Id == transactionId, "Sale", (s, t) => Api.Ok(Raw(s, t))));
        api.MapGet("/receipts/{receiptId}/pdf", (string receiptId, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Transactions, t => $"rcp-{t.Id}" == receiptId, "Receipt", (s, t) => Results.File(Pdf(
            [
                s.Name, $"Receipt RCP-{t.TransactionNumber}", $"{t.TransactionDate:dd MMM yyyy HH:mm}  {t.CashierName}", "",
                .. t.Items.Select(i => $"{i.Quantity:0.##} x {i.ProductName}  {i.LineTotal:0.00}"), "",
                $"Total {t.TotalAmount:0.00}", .. t.Payments.Select(p => $"{p.Method} {p.Amount:0.00}"), $"Change {t.ChangeAmount:0.00}",
            ]), "application/pdf", $"Receipt-{t.TransactionNumber}.pdf")));
    }

    /// <summary>A one-page PDF of the lines in a built-in font: the document's objects, then the table of where each starts.</summary>
    public static byte[] Pdf(IEnumerable<string> lines)
    {
        var text = new StringBuilder("BT /F1 11 Tf 14 TL 40 800 Td");
        foreach (var line in lines) text.Append(" (").Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*");
        text.Append(" ET");
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(text.ToString())} >>\nstream\n{text}\nendstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:0000000000} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>A sale's receipt in the server's stored form: its number, and the sale as printed under "data".</summary>
    private static object Raw(ShopData s, TransactionDto t) => new
    {
        id = $"rcp-{t.Id}", transactionId = t.Id, receiptNumber = $"RCP-{t.TransactionNumber}",
        data = new
        {
            businessName = s.Name, cashierName = t.CashierName ?? "", transactionDate = t.TransactionDate,
            items = t.Items.Select(i => new { productName = i.ProductName, quantity = i.Quantity, unitPrice = i.UnitPrice, lineTotal = i.LineTotal }),
            subtotal = t.Subtotal, taxAmount = t.TaxAmount, discountAmount = t.DiscountAmount, totalAmount = t.TotalAmount,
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
