// Stand-in for the cloud API's refunds: lines of a stored sale come back at what was paid for them, stock and money follow.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class RefundRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/transactions/{id}/void", (string id, VoidRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Transactions, t => t.Id == id, "Sale", (s, tx) =>
            {
                if (!CreditRoutes.IsManager(ctx, s.Id, req.ManagerPin)) return Api.Fail("A manager's PIN is needed to void.", StatusCodes.Status403Forbidden);
                if (tx.Status == "Voided" || tx.Refunds.Count > 0) return Api.Fail($"{tx.TransactionNumber} is already {(tx.Status == "Voided" ? "voided" : "refunded")}.");
                if (string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("A reason is needed to void a sale.");
                foreach (var item in tx.Items)
                    if (s.Products.FirstOrDefault(p => p.Id == item.ProductId) is { } product)
                        InventoryRoutes.Move(s, product, "Return", item.Quantity, true, tx.TransactionNumber, "Voided: " + req.Reason.Trim(), ctx.User(), null);
                tx.Status = "Voided";
                if (ShiftRoutes.Drawer(s, tx.DrawerSessionId) is { } drawer) ShiftRoutes.CountSale(drawer, tx, -1);
                tx.Notes = req.Reason.Trim();
                AuditRoutes.Log(s, ctx.User(), "SaleVoided", "Transaction", tx.Id);
                return Api.Ok(tx);
            }));
        api.MapPost("/transactions/{id}/refund", (string id, RefundRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Transactions, t => t.Id == id, "Sale", (s, tx) =>
            {
                if (tx.Refunds.FirstOrDefault(r => r.Id == req.OperationId) is { } done) return Api.Ok(Result(tx, done));
                if (!CreditRoutes.IsManager(ctx, s.Id, req.ManagerPin)) return Api.Fail("A manager's PIN is needed to refund.", StatusCodes.Status403Forbidden);
                if (Refuse(tx, req) is { } refused) return Api.Fail(refused);
                var take = new int[tx.Items.Count];
                foreach (var l in req.Lines) take[l.LineIndex] += l.Quantity;
                var refund = new TransactionRefundDto
                {
                    Id = req.OperationId, Number = $"RF-{s.Transactions.Sum(t => t.Refunds.Count) + 1:0000}", Amount = RefundMath.Estimate(tx, take),
                    At = DateTime.UtcNow, Reason = req.Reason.Trim(), Reference = req.Reference, ByName = ctx.User().FullName,
                    Method = req.Method == "Original" ? string.Join(" + ", tx.Payments.Select(p => p.Method).Distinct()) : req.Method,
                    Lines = req.Lines.Select(l =>
                    {
                        var item = tx.Items[l.LineIndex];
                        return new TransactionRefundLineDto
                        {
                            LineIndex = l.LineIndex, ProductId = item.ProductId, ProductName = item.ProductName, Quantity = l.Quantity,
                            Amount = Math.Round(RefundMath.LineTotal(item) / item.Quantity * l.Quantity, 2), Restocked = l.Restock != false,
                        };
                    }).ToList(),
                };
                foreach (var line in refund.Lines)
                    if (s.Products.FirstOrDefault(p => p.Id == line.ProductId) is { } product)
                    {
                        InventoryRoutes.Move(s, product, "Return", line.Quantity, true, refund.Number, refund.Reason, ctx.User(), null);
                        if (!line.Restocked) InventoryRoutes.Move(s, product, "Damage", line.Quantity, false, refund.Number, "Refunded as faulty", ctx.User(), null);
                    }
                tx.Refunds.Add(refund);
                tx.RefundedAmount += refund.Amount;
                tx.Status = RefundMath.Remaining(tx).Sum() == 0 ? "Refunded" : "PartialRefund";
                if (req.Method == "Account") CreditRoutes.Pay(s, tx.CustomerId!, refund.Amount, "Refund", refund.Number, null, null, null);
                if (req.Method is "Cash" or "Original" && ShiftRoutes.Drawer(s, req.DrawerSessionId) is { } drawer)
                    drawer.ExpectedBalance -= req.Method == "Cash" ? refund.Amount : Math.Min(refund.Amount, tx.Payments.Where(p => p.Method == "Cash").Sum(p => p.Amount));
                AuditRoutes.Log(s, ctx.User(), "TransactionRefunded", "Transaction", tx.Id);
                return Api.Ok(Result(tx, refund));
            }));
    }

    private static RefundResultDto Result(TransactionDto tx, TransactionRefundDto refund) =>
        new() { Refund = refund, TransactionNumber = tx.TransactionNumber, FullyRefunded = tx.Status == "Refunded" };

    /// <summary>Why the refund can't be made: a sale that can't be refunded, no lines, no reason, or more than is left on a line.</summary>
    private static string? Refuse(TransactionDto tx, RefundRequest req)
    {
        if (!RefundMath.CanRefund(tx)) return $"{tx.TransactionNumber} has nothing left to refund.";
        if (string.IsNullOrWhiteSpace(req.Reason)) return "Say why the refund is given.";
        if (req.Lines.Count == 0 || req.Lines.Any(l => l.Quantity <= 0)) return "Choose what is coming back.";
        if (req.Method == "Account" && !tx.Payments.Any(p => p.OnAccount)) return "Only a sale on account can be refunded to the account.";
        var remaining = RefundMath.Remaining(tx);
        foreach (var g in req.Lines.GroupBy(l => l.LineIndex))
        {
            if (g.Key < 0 || g.Key >= remaining.Length) return "That line isn't on the sale.";
            if (g.Sum(l => l.Quantity) > remaining[g.Key])
                return $"Only {remaining[g.Key]} of {tx.Items[g.Key].ProductName} can still be refunded.";
        }
        return null;
    }
}
