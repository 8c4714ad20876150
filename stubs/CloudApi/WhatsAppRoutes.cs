// Stand-in for the shop's WhatsApp line: the messaging provider posts a customer's order here, and it joins the shop's orders
// (told to its screens and tills as any new order is).
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Stubs.CloudApi;

/// <summary>An order as a customer sends it on WhatsApp: who, and how many of which product.</summary>
public sealed record IncomingWhatsAppOrder(string From, string? Name, List<IncomingWhatsAppLine> Lines);

public sealed record IncomingWhatsAppLine(string ProductId, int Quantity);

public static class WhatsAppRoutes
{
    /// <summary>The provider's call for one incoming order, priced at the shop's prices; 400 for an order with nothing in it.</summary>
    public static void Map(IEndpointRouteBuilder app) =>
        app.MapPost("/webhooks/whatsapp/{shopId}/orders", async (string shopId, IncomingWhatsAppOrder msg, Store store, ISmartDineHubNotifier screens, ShopEvents tills) =>
        {
            SmartDineOrderDto order;
            lock (store.Gate)
            {
                if (!store.Shops.TryGetValue(shopId, out var s)) return Api.NotFound("Shop");
                var lines = msg.Lines.Where(l => l.Quantity > 0).Select(l => (Line: l, Product: s.Products.FirstOrDefault(p => p.Id == l.ProductId))).ToList();
                if (lines.Count == 0 || lines.Any(l => l.Product is null)) return Api.Fail("The order has no products the shop sells.");
                order = new SmartDineOrderDto
                {
                    Id = Guid.NewGuid().ToString("N"), OrderNumber = $"W{s.DineOrders.Count(o => o.OrderSource == "WhatsApp") + 1:0000}", OrderSource = "WhatsApp",
                    CustomerName = msg.Name, CustomerPhone = msg.From, PlacedAt = DateTime.UtcNow,
                    Items = lines.Select(l => new SmartDineItemDto
                    {
                        ProductId = l.Product!.Id, ProductName = l.Product.Name, Quantity = l.Line.Quantity, UnitPrice = l.Product.Price,
                        LineTotal = l.Product.Price * l.Line.Quantity,
                    }).ToList(),
                };
                order.TotalAmount = order.Items.Sum(i => i.LineTotal);
                s.DineOrders.Add(order);
            }
            await SmartDineRoutes.Tell(screens, tills, shopId, "order.created", order);
            return Api.Ok(order);
        });
}
