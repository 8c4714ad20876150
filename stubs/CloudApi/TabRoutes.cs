// Stand-in for the cloud API's tabs: a bill opened from an accepted order, discounted with a manager's PIN, closed as a sale.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class TabRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/tabs/{tabId}", (string tabId, HttpContext ctx) => Api.WithItem(ctx, s => s.Tabs, t => t.Id == tabId, "Tab", (_, t) => Api.Ok(t)));
        api.MapPost("/tabs/{tabId}/items", (string tabId, AddTabItemRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Tabs, t => t.Id == tabId, "Tab", (s, t) =>
            {
                if (t.Status != "Open") return Api.Fail($"{t.TabNumber} is {t.Status.ToLowerInvariant()}.");
                if (s.Products.FirstOrDefault(p => p.Id == req.ProductId && p.IsActive) is not { } product) return Api.NotFound("Product");
                if (t.Items.FirstOrDefault(i => i.ProductId == product.Id && !i.IsRemoved) is { } line) line.Quantity++;
                else t.Items.Add(new TabItemDto { ProductId = product.Id, ProductName = product.Name, Quantity = 1, UnitPrice = product.Price });
                Total(s, t);
                return Api.Ok(t);
            }));
        api.MapPost("/tabs/{tabId}/discount", (string tabId, TabDiscountRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Tabs, t => t.Id == tabId, "Tab", (s, t) =>
            {
                if (t.Status != "Open") return Api.Fail($"{t.TabNumber} is {t.Status.ToLowerInvariant()}.");
                if (!CreditRoutes.IsManager(ctx, s.Id, req.ManagerPin)) return Api.Fail("A manager's PIN is needed for a discount.", StatusCodes.Status403Forbidden);
                var gross = Gross(t);
                var amount = req.IsPercentage ? Math.Round(gross * req.Amount / 100, 2) : req.Amount;
                if (amount <= 0 || amount > gross) return Api.Fail($"A discount must be above zero and at most {gross:0.00}.");
                t.DiscountAmount = amount;
                Total(s, t);
                return Api.Ok(t);
            }));
        api.MapPost("/tabs/{tabId}/close", (string tabId, CloseTabRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Tabs, t => t.Id == tabId, "Tab", (s, t) =>
            {
                if (t.Status != "Open") return Api.Fail($"{t.TabNumber} is {t.Status.ToLowerInvariant()}.");
                var lines = t.Items.Where(i => !i.IsRemoved).ToList();
                var share = Gross(t) == 0 ? 0 : t.DiscountAmount / Gross(t);
                var left = t.DiscountAmount; // each line takes its share of the discount, the last what rounding left, so they add up to the tab's
                var drawer = ShiftRoutes.OpenDrawer(s, ctx.User().Id);
                var sale = new ProcessTransactionRequest(s.Id, ctx.User().Id, drawer?.ShiftId, drawer?.Id,
                    lines.Select((i, n) =>
                    {
                        var off = n == lines.Count - 1 ? left : Math.Round(i.UnitPrice * i.Quantity * share, 2);
                        left -= off;
                        return new TransactionItemRequest(i.ProductId, i.Quantity, i.UnitPrice, off / i.Quantity, i.ProductName,
                            null, null, null, null, t.DiscountAmount > 0 ? "Tab discount" : null, null);
                    }).ToList(),
                    [new PaymentRequest(req.PaymentMethod, Math.Max(req.AmountTendered, t.TotalAmount), t.TabNumber, null)], null, t.DiscountAmount, ctx.User().FullName, null, null, null, null);
                if (SalesRoutes.Record(s, sale) is { } refused) return Api.Fail(refused);
                t.Status = "Paid";
                t.TransactionId = sale.Id;
                return Api.Ok(t);
            }));
        api.MapPost("/shops/{shopId}/whatsapp-orders/{orderId}/confirm", (string shopId, string orderId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (WhatsAppOrder(s, orderId) is not { } o) return Api.NotFound("Order");
            if (o.Status != "Pending") return Api.Fail($"Order {o.OrderNumber} is already {o.Status.ToLowerInvariant()}.");
            o.Status = "Accepted";
            var tab = new TabDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, TabNumber = $"TAB-{s.Tabs.Count + 1:000}", TableNumber = o.TableNumber,
                CustomerName = o.CustomerName ?? o.CustomerPhone, CashierName = ctx.User().FullName, OpenedAt = DateTime.UtcNow, OrderId = o.Id,
                Items = o.Items.Select(i => new TabItemDto { ProductId = i.ProductId, ProductName = i.ProductName, Quantity = i.Quantity, UnitPrice = i.UnitPrice }).ToList(),
            };
            Total(s, tab);
            s.Tabs.Add(tab);
            return Api.Ok(tab);
        }));
        api.MapPost("/shops/{shopId}/whatsapp-orders/{orderId}/reject", (string shopId, string orderId, RejectOrderRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (WhatsAppOrder(s, orderId) is not { } o) return Api.NotFound("Order");
            if (o.Status is "Completed" or "Collected" or "Cancelled") return Api.Fail($"Order {o.OrderNumber} is already {o.Status.ToLowerInvariant()}.");
            o.Status = "Cancelled";
            o.CancelReason = req.Reason;
            return Api.Ok(AsWhatsApp(o));
        }));
    }

    /// <summary>A WhatsApp order as the till's WhatsApp list shows it: the stored order, with "Pending" read as "New".</summary>
    public static WhatsAppOrderDto AsWhatsApp(SmartDineOrderDto o) => new()
    {
        Id = o.Id, OrderNumber = o.OrderNumber, CustomerName = o.CustomerName, Phone = o.CustomerPhone, Status = o.Status == "Pending" ? "New" : o.Status,
        Items = o.Items.Select(i => new OrderLineDto { Name = i.ProductName, Quantity = i.Quantity }).ToList(), Total = o.TotalAmount, CreatedAt = o.PlacedAt,
    };

    private static SmartDineOrderDto? WhatsAppOrder(ShopData s, string orderId) => s.DineOrders.FirstOrDefault(o => o.Id == orderId && o.OrderSource == "WhatsApp");

    private static decimal Gross(TabDto t) => t.Items.Where(i => !i.IsRemoved).Sum(i => i.UnitPrice * i.Quantity);

    private static void Total(ShopData s, TabDto t)
    {
        t.TotalAmount = Gross(t) - t.DiscountAmount;
        var rate = s.Locale.TaxRegistered ? s.Locale.TaxRate : 0;
        t.TaxAmount = rate <= 0 ? 0 : Math.Round(t.TotalAmount * rate / (100 + rate), 2);
    }
}
