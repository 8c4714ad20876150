// Stand-in for the cloud API's Smart Dine: the guest's menu from the shop's products, orders placed and moved on, each change
// told to the shop's screens through SmartDineHub (SmartDineHubNotifier) and to its tills through /hubs/pos.
using System.Text.Json;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Stubs.CloudApi;

public static class SmartDineRoutes
{
    /// <summary>A product's making time when the shop hasn't set one, in minutes.</summary>
    private const int DefaultPrepMinutes = 10;

    /// <summary>Guests order without signing in, and the kitchen, bar and status screens read without it.</summary>
    public static void MapPublic(IEndpointRouteBuilder app)
    {
        var dine = app.MapGroup("/api/smartdine");
        dine.MapGet("/{shopId}/menu", (string shopId, Store store) => WithShop(store, shopId, s => Api.Ok(new SmartDineMenuDto
        {
            ShopName = s.Name, CountryIsoCode = s.Locale.CountryIsoCode,
            Categories = s.Categories.Select(c => new SmartDineMenuCategoryDto
            {
                Id = c.Id, Name = c.Name,
                Items = s.Products.Where(p => p.IsActive && p.CategoryId == c.Id).OrderBy(p => p.Name).Select(p => new SmartDineMenuItemDto
                {
                    Id = p.Id, Name = p.Name, Description = p.Description, Price = p.Price, ImageUrl = p.ImageUrl, IsAvailable = p.StockQuantity > 0,
                }).ToList(),
            }).Where(c => c.Items.Count > 0).ToList(),
        })));
        dine.MapPost("/{shopId}/wait-prediction", (string shopId, SmartDineCartRequest req, Store store) =>
            WithShop(store, shopId, s => Api.Ok(Predict(s, req.Items))));
        dine.MapPost("/{shopId}/upsell", (string shopId, List<string> productIds, Store store) => WithShop(store, shopId, s =>
        {
            var together = s.DineOrders.Where(o => o.Items.Any(i => productIds.Contains(i.ProductId)))
                .SelectMany(o => o.Items).Where(i => !productIds.Contains(i.ProductId))
                .GroupBy(i => i.ProductId).OrderByDescending(g => g.Sum(i => i.Quantity)).Select(g => g.Key);
            return Api.Ok(together.Select(id => s.Products.FirstOrDefault(p => p.Id == id && p.IsActive && p.StockQuantity > 0)).OfType<ProductDto>().Take(3)
                .Select(p => new SmartDineMenuItemDto { Id = p.Id, Name = p.Name, Description = p.Description, Price = p.Price, ImageUrl = p.ImageUrl, IsAvailable = true })
                .ToList());
        }));
        dine.MapPost("/orders", async (PlaceSmartDineOrderRequest req, Store store, ISmartDineHubNotifier screens, ShopEvents tills) =>
        {
            SmartDineOrderDto order;
            lock (store.Gate)
            {
                if (!store.Shops.TryGetValue(req.ShopId, out var s)) return Api.NotFound("Shop");
                if (req.Items.Count == 0 || req.Items.Any(i => i.Quantity <= 0)) return Api.Fail("Add something to your order first.");
                if (string.IsNullOrWhiteSpace(req.CustomerName)) return Api.Fail("Please enter your name.");
                var products = req.Items.Select(i => s.Products.FirstOrDefault(p => p.Id == i.ProductId && p.IsActive)).ToList();
                if (products.Any(p => p is null)) return Api.Fail("Something on the order is no longer on the menu.");
                var wait = Predict(s, req.Items);
                order = new SmartDineOrderDto
                {
                    Id = Guid.NewGuid().ToString("N"), OrderNumber = $"{s.DineOrders.Count + 1:000}", OrderSource = req.OrderSource, CustomerName = req.CustomerName.Trim(),
                    CustomerPhone = req.Phone, TableNumber = req.TableNumber, SpecialInstructions = req.SpecialInstructions, PlacedAt = DateTime.UtcNow,
                    PrepStation = products.Any(p => p!.PrepStation == "Bar") ? "Bar" : "Kitchen",
                    PredictedWaitMinutes = wait.EstimatedMinutes, PromisedReadyAt = DateTime.UtcNow.AddMinutes(wait.EstimatedMinutes),
                    Items = req.Items.Zip(products, (i, p) => new SmartDineItemDto
                    {
                        ProductId = p!.Id, ProductName = p.Name, ImageUrl = p.ImageUrl, CategoryName = i.CategoryName, Quantity = i.Quantity, UnitPrice = p.Price,
                        LineTotal = p.Price * i.Quantity, Size = i.Size, Customisation = i.Customisation, Notes = i.Notes,
                    }).ToList(),
                };
                order.TotalAmount = order.Items.Sum(i => i.LineTotal);
                s.DineOrders.Add(order);
            }
            await Tell(screens, tills, req.ShopId, "order.created", order);
            return Api.Ok(order);
        });
        dine.MapGet("/orders/{orderId}", (string orderId, Store store) => WithOrder(store, orderId, (_, o) => Api.Ok(o)));
        dine.MapGet("/{shopId}/orders/active", (string shopId, Store store) => WithShop(store, shopId, s =>
            Api.Ok(s.DineOrders.Where(o => o.Status is not ("Completed" or "Collected" or "Cancelled")).OrderBy(o => o.PlacedAt).ToList())));
        dine.MapPut("/orders/{orderId}/status", async (string orderId, UpdateSmartDineStatusRequest req, Store store, ISmartDineHubNotifier screens, ShopEvents tills) =>
        {
            string? shopId = null;
            var answer = WithOrder(store, orderId, (s, o) =>
            {
                if (o.Status is "Completed" or "Collected" or "Cancelled") return Api.Fail($"Order {o.OrderNumber} is already {o.Status.ToLowerInvariant()}.");
                o.Status = req.Status;
                if (req.Status == "Cancelled") o.CancelReason = req.Reason;
                shopId = s.Id;
                return Api.Ok(o);
            });
            if (shopId is not null)
                await Tell(screens, tills, shopId, "order.updated", store.Shops[shopId].DineOrders.First(o => o.Id == orderId));
            return answer;
        });
    }

    /// <summary>The authenticated reads: every order, whichever way it came in.</summary>
    public static void Map(RouteGroupBuilder api) =>
        api.MapGet("/smartdine/{shopId}/orders", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.DineOrders.ToList())));

    /// <summary>The longest making time on the cart, plus two minutes for each order still being made ahead of it.</summary>
    private static SmartDineWaitPrediction Predict(ShopData s, List<SmartDineItemDto> items)
    {
        var longest = items.Select(i => s.Products.FirstOrDefault(p => p.Id == i.ProductId)?.PrepTimeMinutes ?? 0)
            .Select(m => m > 0 ? m : DefaultPrepMinutes).DefaultIfEmpty(DefaultPrepMinutes).Max();
        var ahead = s.DineOrders.Count(o => o.Status is "Pending" or "Accepted" or "Preparing" or "InOven");
        return new SmartDineWaitPrediction { EstimatedMinutes = longest + 2 * ahead, Confidence = ahead < 3 ? "High" : ahead < 6 ? "Medium" : "Low" };
    }

    /// <summary>Tells the shop's screens (the order as JSON) and its tills of a new or changed order.</summary>
    public static async Task Tell(ISmartDineHubNotifier screens, ShopEvents tills, string shopId, string eventType, SmartDineOrderDto order)
    {
        await screens.NotifyAsync(shopId, eventType, JsonSerializer.Serialize(order));
        await tills.PublishAsync(shopId, eventType, new { orderId = order.Id, source = order.OrderSource });
    }

    private static IResult WithShop(Store store, string shopId, Func<ShopData, IResult> act)
    {
        lock (store.Gate) return store.Shops.TryGetValue(shopId, out var s) ? act(s) : Api.NotFound("Shop");
    }

    private static IResult WithOrder(Store store, string orderId, Func<ShopData, SmartDineOrderDto, IResult> act)
    {
        lock (store.Gate)
            foreach (var s in store.Shops.Values)
                if (s.DineOrders.FirstOrDefault(o => o.Id == orderId) is { } o) return act(s, o);
        return Api.NotFound("Order");
    }
}
