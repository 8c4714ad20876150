// Stand-in for the cloud API's catalogue and offline-sync routes.
using System.Text.Json;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class CatalogRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/products", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.Products.ToList())));
        api.MapGet("/shops/{shopId}/categories", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.Categories.ToList())));
        api.MapPost("/sync/{shopId}/push", (string shopId, SyncPushRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var result = new SyncPushResult();
            foreach (var change in req.Changes)
            {
                var error = Apply(s, change);
                if (error is null) result.Accepted.Add(change.QueueId);
                else result.Rejected[change.QueueId] = error;
            }
            return Api.Ok(result);
        }));
    }

    /// <summary>Applies one offline change; the answer is why it was refused, or null.</summary>
    private static string? Apply(ShopData shop, SyncChangeDto change)
    {
        try
        {
            switch (change.EntityType)
            {
                case "Product": return Upsert(shop.Products, change, p => p.Id, p => p.ShopId = shop.Id);
                case "Category": return Upsert(shop.Categories, change, c => c.Id, c => c.ShopId = shop.Id);
                case "Recipe": return Upsert(shop.Recipes, change, r => r.Id, r => r.ShopId = shop.Id);
                case "Shift": return Upsert(shop.Shifts, change, x => x.Id, x => x.ShopId = shop.Id);
                case "CashDrawer": return Upsert(shop.Drawers, change, d => d.Id, d => d.ShopId = shop.Id);
                case "CashMovement":
                    var movement = JsonSerializer.Deserialize<CashMovementRequest>(change.PayloadJson, RefitDefaults.Json)!;
                    if (shop.Drawers.FirstOrDefault(d => d.Id == movement.DrawerId) is not { } drawer) return "That drawer is not known here.";
                    ShiftRoutes.AddMovement(shop, drawer, movement, null);
                    return null;
                default:
                    shop.ChangeLog.Add(change);
                    return null;
            }
        }
        catch (JsonException ex) { return "Unreadable change: " + ex.Message; }
    }

    private static string? Upsert<T>(List<T> list, SyncChangeDto change, Func<T, string> id, Action<T> own) where T : class
    {
        list.RemoveAll(x => id(x) == change.EntityId);
        if (change.Operation == "Delete") return null;
        var item = JsonSerializer.Deserialize<T>(change.PayloadJson, RefitDefaults.Json);
        if (item is null || id(item) != change.EntityId) return "The change doesn't match its record.";
        own(item);
        list.Add(item);
        return null;
    }
}
