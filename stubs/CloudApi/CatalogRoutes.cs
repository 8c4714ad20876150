// Stand-in for the cloud API's catalogue (products, stock levels, price review, categories) and offline-sync routes.
using System.Text.Json;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class CatalogRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/products", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            foreach (var p in s.Products) p.CategoryName = s.Categories.FirstOrDefault(c => c.Id == p.CategoryId)?.Name;
            return Api.Ok(s.Products.ToList());
        }));
        api.MapGet("/shops/{shopId}/products/low-stock", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Products.Where(p => p.IsActive && p.StockQuantity <= p.LowStockThreshold).OrderBy(p => p.StockQuantity - p.LowStockThreshold).ToList())));
        api.MapPost("/products", (CreateProductRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (Refusal(s, req.Name, req.Price, req.CategoryId, req.Barcode, null) is { } refused) return refused;
            var product = AddProduct(s, req);
            AuditRoutes.Log(s, ctx.User(), "ProductCreated", "Product", product.Id);
            return Api.Ok(product);
        }));
        api.MapPut("/products/{productId}", (string productId, UpdateProductRequest req, HttpContext ctx) => WithProduct(ctx, productId, (s, p) =>
        {
            if (Refusal(s, req.Name, req.Price, req.CategoryId, req.Barcode, p.Id) is { } refused) return refused;
            p.Name = req.Name.Trim(); p.Price = req.Price; p.CostPrice = req.CostPrice; p.CategoryId = NullIfEmpty(req.CategoryId);
            p.Barcode = req.Barcode; p.Description = req.Description; p.IsActive = req.IsActive; p.PrepStation = req.PrepStation;
            p.PrepTimeMinutes = req.PrepTimeMinutes; p.TaxCategory = req.Tax.TaxType; p.CostLocked = req.CostLocked;
            p.ImageUrl = req.ImageUrl ?? p.ImageUrl; p.TargetMarginPercent = req.TargetMarginPercent is > 0 ? req.TargetMarginPercent : null;
            p.Brand = req.Brand; p.PartNumber = req.PartNumber; p.AlternativePartNumbers = req.AlternativePartNumbers; p.OemNumbers = req.OemNumbers;
            p.ExtraBarcodes = req.ExtraBarcodes; p.Fitments = req.Fitments; p.IsDiscontinued = req.IsDiscontinued; p.Location = req.Location;
            p.ReorderLevel = req.ReorderLevel; p.ReorderQuantity = req.ReorderQuantity; p.UpdatedAt = DateTime.UtcNow;
            AuditRoutes.Log(s, ctx.User(), "ProductUpdated", "Product", p.Id);
            return Api.Ok(p);
        }));
        api.MapPost("/products/price-review", (PriceReviewRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            var tax = s.Locale;
            var rows = new List<PriceSuggestionDto>();
            foreach (var p in s.Products.Where(p => req.ProductIds.Contains(p.Id)))
            {
                var (target, source, _) = Pricing.TargetFor(p.TargetMarginPercent, p.CategoryId, s.Categories, s.TargetMarginPercent);
                if (Pricing.Suggest(p.CostPrice, target, tax.TaxRate, true, tax.TaxRegistered) is not { } suggested || suggested == p.Price) continue;
                rows.Add(new PriceSuggestionDto
                {
                    ProductId = p.Id, Name = p.Name, CostPrice = p.CostPrice, Price = p.Price, SuggestedPrice = suggested,
                    MarginPercent = Pricing.MarginOf(p.Price, p.CostPrice, tax.TaxRate, true, tax.TaxRegistered),
                    TargetMarginPercent = target, TargetSource = source,
                });
            }
            return Api.Ok(rows);
        }));
        api.MapPost("/products/price-review/apply", (ApplyPriceReviewRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            var updated = 0;
            foreach (var u in req.Updates.Where(u => u.NewPrice > 0))
                if (s.Products.FirstOrDefault(p => p.Id == u.ProductId) is { } p)
                {
                    p.Price = u.NewPrice; p.UpdatedAt = DateTime.UtcNow; updated++;
                    AuditRoutes.Log(s, ctx.User(), "PriceChanged", "Product", p.Id);
                }
            return Api.Ok(new PriceReviewResultDto { Updated = updated });
        }));
        api.MapPut("/products/{productId}/stock", (string productId, UpdateStockRequest req, HttpContext ctx) => WithProduct(ctx, productId, (s, p) =>
        {
            if (req.Quantity < 0) return Api.Fail("Stock can't go below zero.");
            if (req.Approval is { } approval && !CreditRoutes.IsManager(ctx, s.Id, approval.ManagerPin))
                return Api.Fail("A manager's PIN is needed to correct stock.", StatusCodes.Status403Forbidden);
            if (req.Quantity != p.StockQuantity)
                InventoryRoutes.Move(s, p, "Adjustment", Math.Abs(req.Quantity - p.StockQuantity), req.Quantity > p.StockQuantity, null, req.Reason, ctx.User(), null);
            p.StockQuantity = req.Quantity;
            AuditRoutes.Log(s, ctx.User(), "StockAdjusted", "Product", p.Id);
            return Api.Ok(p);
        }));
        api.MapGet("/shops/{shopId}/categories", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            foreach (var c in s.Categories) c.ProductCount = s.Products.Count(p => p.CategoryId == c.Id);
            return Api.Ok(s.Categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList());
        }));
        api.MapPost("/categories", (CreateCategoryRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (string.IsNullOrWhiteSpace(req.Name)) return Api.Fail("Name is required");
            if (req.ParentId is not null && s.Categories.All(c => c.Id != req.ParentId)) return Api.NotFound("Parent category");
            var category = new CategoryDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, Name = req.Name.Trim(), ParentId = req.ParentId, SortOrder = req.SortOrder,
                TargetMarginPercent = req.TargetMarginPercent, Description = req.Description, UpdatedAt = DateTime.UtcNow,
            };
            s.Categories.Add(category);
            AuditRoutes.Log(s, ctx.User(), "CategoryCreated", "Category", category.Id);
            return Api.Ok(category);
        }));
        api.MapPut("/categories/{categoryId}", (string categoryId, UpdateCategoryRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Categories, c => c.Id == categoryId, "Category", (_, c) =>
            {
                if (string.IsNullOrWhiteSpace(req.Name)) return Api.Fail("Name is required");
                c.Name = req.Name.Trim(); c.SortOrder = req.SortOrder; c.IsActive = req.IsActive;
                c.TargetMarginPercent = req.TargetMarginPercent > 0 ? req.TargetMarginPercent : null;
                c.Description = req.Description;
                c.UpdatedAt = DateTime.UtcNow;
                return Api.Ok(c);
            }));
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
                case "Transaction":
                    return SalesRoutes.Record(shop, JsonSerializer.Deserialize<ProcessTransactionRequest>(change.PayloadJson, RefitDefaults.Json)!);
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

    /// <summary>Adds the product a request describes to the shop; the request was checked first.</summary>
    internal static ProductDto AddProduct(ShopData s, CreateProductRequest req)
    {
        var product = new ProductDto
        {
            Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, Name = req.Name.Trim(), Description = req.Description,
            SKU = string.IsNullOrWhiteSpace(req.SKU) ? $"SKU-{s.Products.Count + 1:0000}" : req.SKU.Trim(), Barcode = req.Barcode,
            CategoryId = NullIfEmpty(req.CategoryId), Price = req.Price, CostPrice = req.CostPrice, StockQuantity = req.InitialStock,
            LowStockThreshold = req.ReorderThreshold, PrepStation = req.PrepStation, PrepTimeMinutes = req.PrepTimeMinutes,
            TaxCategory = req.TaxCategory ?? "Standard", ImageUrl = req.ImageUrl, TargetMarginPercent = req.TargetMarginPercent,
            Brand = req.Brand, PartNumber = req.PartNumber, AlternativePartNumbers = req.AlternativePartNumbers ?? [], OemNumbers = req.OemNumbers ?? [],
            ExtraBarcodes = req.ExtraBarcodes ?? [], Fitments = req.Fitments ?? [], IsDiscontinued = req.IsDiscontinued, Location = req.Location,
            ReorderLevel = req.ReorderLevel, ReorderQuantity = req.ReorderQuantity, UpdatedAt = DateTime.UtcNow,
        };
        s.Products.Add(product);
        return product;
    }

    /// <summary>Why a product can't be saved as given, or null.</summary>
    internal static IResult? Refusal(ShopData s, string name, decimal price, string? categoryId, string? barcode, string? productId)
    {
        if (string.IsNullOrWhiteSpace(name)) return Api.Fail("Product name is required");
        if (price <= 0) return Api.Fail("Selling price is required");
        if (!string.IsNullOrEmpty(categoryId) && s.Categories.All(c => c.Id != categoryId)) return Api.NotFound("Category");
        if (!string.IsNullOrEmpty(barcode) && s.Products.FirstOrDefault(p => p.Barcode == barcode && p.Id != productId) is { } other)
            return Api.Fail($"Barcode {barcode} is already on {other.Name}.", StatusCodes.Status409Conflict);
        return null;
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    private static IResult WithProduct(HttpContext ctx, string productId, Func<ShopData, ProductDto, IResult> act) =>
        Api.WithItem(ctx, s => s.Products, p => p.Id == productId, "Product", act);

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
