// Stand-in for the cloud API's sales figures: every number is worked out from the shop's stored sales and stock.
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class SalesRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/transactions", async (ProcessTransactionRequest req, HttpContext ctx, ShopEvents events) =>
        {
            var recorded = false;
            var answer = Api.WithShop(ctx, req.ShopId, s =>
            {
                if (Record(s, req) is { } refused) return Api.Fail(refused);
                AuditRoutes.Log(s, ctx.User(), "TransactionCreated", "Transaction", req.Id);
                recorded = true;
                return Api.Ok(s.Transactions.First(t => t.Id == req.Id));
            });
            if (recorded) await events.PublishAsync(req.ShopId, "transaction.completed", new { transactionId = req.Id });
            return answer;
        });
        api.MapGet("/transactions/by-client/{clientId}", (string clientId, string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            s.Transactions.FirstOrDefault(t => t.Id == clientId) is { } tx ? Api.Ok(tx) : Api.NotFound("Sale")));
        api.MapGet("/transactions/{id}", (string id, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Transactions, t => t.Id == id, "Sale", (_, t) => Api.Ok(t)));
        api.MapGet("/shops/{shopId}/transactions", (string shopId, DateTime? from, DateTime? to, string? status, string? paymentMethod,
            int? page, int? pageSize, string? number, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var rows = s.Transactions.Where(t => (from is null || t.TransactionDate >= from) && (to is null || t.TransactionDate <= to)
                    && (status is null || t.Status == status) && (paymentMethod is null || t.PaymentMethod == paymentMethod)
                    && (number is null || t.TransactionNumber.Contains(number, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(t => t.TransactionDate).ToList();
            int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 50, 1, 1000);
            return Api.Ok(new PagedResult<TransactionDto> { Items = rows.Skip((p - 1) * size).Take(size).ToList(), TotalCount = rows.Count, Page = p, PageSize = size });
        }));
        api.MapGet("/shops/{shopId}/dashboard/summary", (string shopId, DateTime from, DateTime to, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s => Api.Ok(Summary(s, from, to))));
        api.MapGet("/shops/{shopId}/dashboard/top-products", (string shopId, DateTime from, DateTime to, int take, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s => Api.Ok(Sales(s, from, to).SelectMany(t => t.Items).GroupBy(i => i.ProductId)
                .Select(g =>
                {
                    var product = s.Products.FirstOrDefault(p => p.Id == g.Key);
                    return new TopProductDto
                    {
                        ProductId = g.Key, Name = product?.Name ?? g.First().ProductName, ImageUrl = product?.ImageUrl,
                        Category = s.Categories.FirstOrDefault(c => c.Id == product?.CategoryId)?.Name,
                        QuantitySold = g.Sum(i => i.Quantity), Revenue = g.Sum(i => i.LineTotal),
                    };
                }).OrderByDescending(p => p.Revenue).Take(take).ToList())));
        api.MapGet("/analytics/{shopId}/dashboard", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(new AnalyticsDashboardDto
        {
            Anomalies = new AnomalyFeedDto(),
            Inventory = new InventoryHealthDto
            {
                LowStockCount = s.Products.Count(p => p.IsActive && p.StockQuantity > 0 && p.StockQuantity <= p.ReorderLevel),
                OutOfStockCount = s.Products.Count(p => p.IsActive && p.StockQuantity <= 0),
            },
        })));
        api.MapGet("/analytics/{shopId}/anomalies", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, _ => Api.Ok(new AnomalyFeedDto())));
        api.MapGet("/analytics/{shopId}/insights", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, _ => Api.Ok(new InsightFeedDto())));
    }

    private static IEnumerable<TransactionDto> Sales(ShopData s, DateTime from, DateTime to) =>
        s.Transactions.Where(t => t.Status != "Voided" && t.TransactionDate >= from && t.TransactionDate <= to);

    /// <summary>Revenue net of refunds, with growth against the same length of time just before.</summary>
    public static DashboardSummaryDto Summary(ShopData s, DateTime from, DateTime to)
    {
        var now = Sales(s, from, to).ToList();
        var before = Sales(s, from - (to - from), from).ToList();
        decimal Revenue(List<TransactionDto> l) => l.Sum(t => t.TotalAmount - t.RefundedAmount);
        decimal Basket(List<TransactionDto> l) => l.Count == 0 ? 0 : l.Sum(t => t.TotalAmount) / l.Count;
        static decimal Growth(decimal a, decimal b) => b == 0 ? 0 : Math.Round((a - b) / b * 100, 1);
        return new DashboardSummaryDto
        {
            TotalRevenue = Revenue(now),
            GrossSales = now.Sum(t => t.TotalAmount),
            Refunds = now.Sum(t => t.RefundedAmount),
            TotalTransactions = now.Count,
            AverageBasketValue = Math.Round(Basket(now), 2),
            RevenueGrowth = Growth(Revenue(now), Revenue(before)),
            TransactionGrowth = Growth(now.Count, before.Count),
            AvgBasketGrowth = Growth(Basket(now), Basket(before)),
            DailyRevenue = now.GroupBy(t => t.TransactionDate.ToLocalTime().Date)
                .Select(g => new DailyRevenueDto { Date = g.Key, Revenue = g.Sum(t => t.TotalAmount - t.RefundedAmount) }).OrderBy(d => d.Date).ToList(),
        };
    }

    /// <summary>
    /// Records a sale at the shop's own prices (specials and manager-approved prices aside): takes its stock, and its cash
    /// into the drawer. The answer is why it was refused, or null; a sale already recorded (sent twice) is left as it is.
    /// </summary>
    public static string? Record(ShopData s, ProcessTransactionRequest req)
    {
        if (s.Transactions.Any(t => t.Id == req.Id)) return null;
        if (req.Items.Count == 0) return "A sale needs at least one item.";
        var items = new List<TransactionItemDto>();
        foreach (var i in req.Items)
        {
            if (s.Products.FirstOrDefault(p => p.Id == i.ProductId) is not { } product) return $"{i.ProductName} is not one of the shop's products.";
            if (i.Quantity <= 0) return $"Price mismatch: {product.Name} needs a quantity above zero.";
            if (i.UnitPrice != product.Price && i.OriginalPrice is null && i.SpecialName is null)
                return $"Price mismatch: {product.Name} is {product.Price:0.00}, not {i.UnitPrice:0.00}.";
            items.Add(new TransactionItemDto
            {
                Id = Guid.NewGuid().ToString("N"), ProductId = product.Id, ProductName = product.Name, Quantity = (int)Math.Ceiling(i.Quantity),
                UnitPrice = i.UnitPrice, LineTotal = (i.UnitPrice - i.DiscountAmount) * i.Quantity, DiscountAmount = i.DiscountAmount * i.Quantity,
                SKU = i.SKU ?? product.SKU, OriginalPrice = i.OriginalPrice, PriceOverriddenByName = i.PriceApproval, NormalPrice = i.NormalPrice, PromotionName = i.SpecialName,
            });
        }
        var total = items.Sum(i => i.LineTotal);
        var paid = req.Payments.Sum(p => p.Amount);
        if (req.Payments.Any(p => p.Amount < 0) || paid < total) return $"The payments ({paid:0.00}) do not cover the total ({total:0.00}).";
        var cashChange = Math.Min(paid - total, req.Payments.Where(p => p.PaymentMethod == "Cash").Sum(p => p.Amount));
        var onAccount = req.Payments.Where(p => s.Locale.PaymentMethodsOrDefault.Any(m => m.Name == p.PaymentMethod && m.Category == "OnAccount")).Sum(p => p.Amount);
        var customer = s.Customers.FirstOrDefault(c => c.Id == req.CustomerId);
        if ((onAccount > 0 || req.Payments.Any(p => p.PaymentMethod is "Points" or "Wallet")) && customer is null)
            return "A sale on account, points or wallet needs the customer.";
        var credit = customer is null ? null : CreditRoutes.Summary(s, customer.Id);
        if (onAccount > 0 && credit is not { CanBuyOnCredit: true })
            return $"{customer!.FirstName} can't buy on account.";
        if (onAccount > 0 && credit!.Balance + onAccount > credit.CreditLimit && credit.OverLimitPolicy == "Block")
            return $"That takes {customer!.FirstName} over the credit limit.";
        var paidByPoints = req.Payments.Where(p => p.PaymentMethod == "Points").Sum(p => p.Amount);
        var points = paidByPoints * (s.Locale.Loyalty?.PointsPerRandRedemption ?? 0);
        if (customer is not null && points > customer.LoyaltyPoints) return "Not enough points.";
        var wallet = req.Payments.Where(p => p.PaymentMethod == "Wallet").Sum(p => p.Amount);
        if (wallet > 0 && CreditRoutes.WalletBalance(s, customer!.Id) < wallet) return "Not enough in the wallet.";
        foreach (var i in req.Items)
            InventoryRoutes.Move(s, s.Products.First(p => p.Id == i.ProductId), "StockOut", i.Quantity, false, req.TransactionNumber, null, null, null);
        var rate = s.Locale.TaxRegistered ? s.Locale.TaxRate : 0;
        var tx = new TransactionDto
        {
            Id = req.Id, ShopId = s.Id, TransactionNumber = req.TransactionNumber ?? $"T{s.Transactions.Count + 1:00000}",
            TransactionDate = req.PaperSaleDate ?? req.TransactionDate, CustomerId = req.CustomerId, CashierId = req.UserId, CashierName = req.CashierName, DrawerSessionId = req.DrawerSessionId,
            CustomerName = customer is null ? null : $"{customer.FirstName} {customer.LastName}".Trim(),
            PaymentMethod = req.Payments.Count == 1 ? req.Payments[0].PaymentMethod : "Split", Status = "Completed", IsSynced = true,
            Payments = req.Payments.Select(p => new PaymentDto
            {
                Method = p.PaymentMethod, Amount = p.Amount, Reference = p.Reference,
                OnAccount = s.Locale.PaymentMethodsOrDefault.Any(m => m.Name == p.PaymentMethod && m.Category == "OnAccount"),
            }).ToList(),
            DiscountAuthorisedByName = req.DiscountApproval?.ManagerName, DiscountAuthorisedVia = req.DiscountApproval is null ? null : req.DiscountApproval.Pin is null ? "remote approval" : "PIN",
            IsPaperSale = req.PaperSaleDate is not null, PaperCapturedAt = req.PaperSaleDate is null ? null : req.TransactionDate,
            PaperCapturedBy = req.PaperSaleDate is null ? null : req.CashierName, PaperAllowedBy = req.PaperSaleApproval,
            ChangeAmount = Math.Max(0, cashChange), Subtotal = items.Sum(i => i.UnitPrice * i.Quantity), DiscountAmount = req.Items.Sum(i => i.DiscountAmount * i.Quantity),
            TotalAmount = total, TaxAmount = rate <= 0 ? 0 : Math.Round(total * rate / (100 + rate), 2), Items = items,
        };
        s.Transactions.Add(tx);
        QuoteRoutes.Sold(s, req.QuoteId, tx.TransactionNumber);
        if (onAccount > 0) CreditRoutes.Charge(s, customer!.Id, tx.TransactionNumber, onAccount);
        if (wallet > 0) CreditRoutes.AddWallet(s, customer!.Id, "Spend", -wallet, null, tx.TransactionNumber, null, null);
        if (customer is not null && s.Locale.Loyalty is not null) CustomerRoutes.PointsForSale(s, customer, tx.TransactionNumber, total - paidByPoints, (int)Math.Ceiling(points));
        if (ShiftRoutes.Drawer(s, tx.DrawerSessionId) is { } drawer) ShiftRoutes.CountSale(drawer, tx);
        return null;
    }
}
