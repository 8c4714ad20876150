// Stand-in for the cloud API's inventory: stock movements (each changes the product's stock), suppliers, supplier returns and stocktakes.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class InventoryRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/inventory/movements", (string shopId, string? type, int? take, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Movements.Where(m => string.IsNullOrEmpty(type) || m.MovementType == type).OrderByDescending(m => m.CreatedAt).Take(take ?? 100).ToList())));
        api.MapGet("/inventory/products/{productId}/movements", (string productId, HttpContext ctx) => WithProduct(ctx, productId, (s, p) =>
            Api.Ok(s.Movements.Where(m => m.ProductId == p.Id).OrderByDescending(m => m.CreatedAt).ToList())));
        api.MapGet("/inventory/products/{productId}/stock", (string productId, HttpContext ctx) => WithProduct(ctx, productId, (_, p) => Api.Ok(p.CurrentStock)));
        api.MapPost("/inventory/movements", (RecordMovementRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (req.OperationId is not null && s.Movements.FirstOrDefault(m => m.Id == req.OperationId) is { } done) return Api.Ok(done);
            if (req.Quantity <= 0) return Api.Fail("Quantity must be above zero.");
            if (s.Products.FirstOrDefault(p => p.Id == req.ProductId) is not { } product) return Api.NotFound("Product");
            var isIn = req.MovementType switch { "StockIn" or "Return" => true, "Damage" or "Shrinkage" => false, "Adjustment" => req.Inbound ?? true, _ => (bool?)null };
            if (isIn is null) return Api.Fail($"{req.MovementType} isn't a movement the shop records by hand.");
            if (!isIn.Value && product.StockQuantity < req.Quantity) return Api.Fail($"Only {product.CurrentStock} of {product.Name} in stock.");
            return Api.Ok(Move(s, product, req.MovementType, req.Quantity, isIn.Value, req.Reference, req.Notes, ctx.User(), req.OperationId));
        }));
        api.MapPost("/inventory/bulk-adjust", (BulkAdjustRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("Give a reason.");
            if (req.Items.FirstOrDefault(i => s.Products.All(p => p.Id != i.ProductId.Trim())) is { } unknown) return Api.NotFound($"Product {unknown.ProductId}");
            if (req.Items.Any(i => i.NewQuantity < 0)) return Api.Fail("Stock can't go below zero.");
            var moved = new List<InventoryDto>();
            foreach (var item in req.Items)
            {
                var product = s.Products.First(p => p.Id == item.ProductId.Trim());
                var delta = item.NewQuantity - product.CurrentStock;
                if (delta != 0) moved.Add(Move(s, product, "Adjustment", Math.Abs(delta), delta > 0, null, req.Reason.Trim(), ctx.User(), null));
            }
            return Api.Ok(moved);
        }));

        api.MapGet("/shops/{shopId}/suppliers", (string shopId, string? status, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Suppliers.Where(x => status is null || x.Status == status).OrderBy(x => x.Name).ToList())));
        api.MapGet("/shops/{shopId}/suppliers/list", (string shopId, string? search, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(new SupplierListDto { Suppliers = [.. s.Suppliers.Where(x => search is null || x.Name.Contains(search, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Name)] })));
        api.MapGet("/shops/{shopId}/supplier-returns", (string shopId, string? status, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.SupplierReturns.Where(r => status is null || r.Status == status).OrderByDescending(r => r.CreatedAt).ToList())));
        api.MapPost("/shops/{shopId}/supplier-returns", (string shopId, CreateSupplierReturnRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (req.OperationId is not null && s.SupplierReturns.FirstOrDefault(r => r.Id == req.OperationId) is { } done) return Api.Ok(done);
            if (s.Suppliers.FirstOrDefault(x => x.Id == req.SupplierId) is not { } supplier) return Api.NotFound("Supplier");
            if (req.Lines.Count == 0 || req.Lines.Any(l => l.Quantity <= 0)) return Api.Fail("Each line needs a quantity above zero.");
            var lines = new List<(ProductDto Product, SupplierReturnLineRequest Line)>();
            foreach (var line in req.Lines)
            {
                if (s.Products.FirstOrDefault(p => p.Id == line.ProductId) is not { } product) return Api.NotFound("Product");
                var taken = req.Lines.Where(l => l.ProductId == line.ProductId && !l.AlreadyWrittenOff).Sum(l => l.Quantity);
                if (!line.AlreadyWrittenOff && product.StockQuantity < taken) return Api.Fail($"Only {product.CurrentStock} of {product.Name} in stock.");
                lines.Add((product, line));
            }
            var ret = new SupplierReturnDto
            {
                Id = req.OperationId ?? Guid.NewGuid().ToString("N"), Number = $"SR-{s.SupplierReturns.Count + 1:0000}", SupplierId = supplier.Id,
                SupplierName = supplier.Name, GrnNumber = req.GrnNumber, Notes = req.Notes, CreatedAt = DateTime.UtcNow,
                Lines = lines.Select(x => new SupplierReturnLineDto
                {
                    ProductId = x.Product.Id, ProductName = x.Product.Name, Quantity = x.Line.Quantity, UnitCost = x.Line.UnitCost,
                    Reason = x.Line.Reason, AlreadyWrittenOff = x.Line.AlreadyWrittenOff,
                }).ToList(),
                Total = lines.Sum(x => Math.Round(x.Line.Quantity * x.Line.UnitCost, 2)),
            };
            s.SupplierReturns.Add(ret);
            foreach (var (product, line) in lines.Where(x => !x.Line.AlreadyWrittenOff))
                Move(s, product, "SupplierReturn", line.Quantity, false, ret.Number, $"{line.Reason} — to {supplier.Name}", ctx.User(), null);
            AuditRoutes.Log(s, ctx.User(), "SupplierReturnCreated", "SupplierReturn", ret.Id);
            return Api.Ok(ret);
        }));
        api.MapPost("/shops/{shopId}/supplier-returns/{returnId}/credited", (string shopId, string returnId, SupplierCreditedRequest req, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s =>
            {
                if (s.SupplierReturns.FirstOrDefault(r => r.Id == returnId) is not { } ret) return Api.NotFound("Supplier return");
                if (ret.Status == "Credited") return Api.Fail($"{ret.Number} is already credited.", StatusCodes.Status409Conflict);
                if (req.Amount <= 0) return Api.Fail("Enter the amount credited.");
                ret.Status = "Credited";
                ret.SupplierCreditNoteNumber = string.IsNullOrWhiteSpace(req.CreditNoteNumber) ? null : req.CreditNoteNumber.Trim();
                ret.CreditedAmount = req.Amount;
                AuditRoutes.Log(s, ctx.User(), "SupplierReturnCredited", "SupplierReturn", ret.Id);
                return Api.Ok(ret);
            }));

        api.MapGet("/shops/{shopId}/stocktakes/open", (string shopId, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s => Api.Ok(s.Stocktakes.FirstOrDefault(t => t.Status == "Open"))));
        api.MapPost("/stocktakes", (OpenStocktakeRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (s.Stocktakes.Any(t => t.Status == "Open")) return Api.Fail("A stocktake is already open.", StatusCodes.Status409Conflict);
            var session = new StocktakeSessionDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, CountDate = req.CountDate ?? DateTime.UtcNow, CategoryId = req.CategoryId, Notes = req.Notes,
                Items = s.Products.Where(p => p.IsActive && p.TrackInventory && (req.CategoryId is null || p.CategoryId == req.CategoryId))
                    .Select(p => new StocktakeItemDto { ProductId = p.Id, ProductName = p.Name, SKU = p.SKU, SystemQty = p.CurrentStock }).ToList(),
            };
            s.Stocktakes.Add(session);
            return Api.Ok(session);
        }));
        api.MapPost("/stocktakes/{sessionId}/items", (string sessionId, RecordCountRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Stocktakes, t => t.Id == sessionId, "Stocktake", (_, t) =>
            {
                if (t.Status != "Open") return Api.Fail("This stocktake is closed.", StatusCodes.Status409Conflict);
                if (req.CountedQty < 0) return Api.Fail("A count can't be below zero.");
                if (t.Items.FirstOrDefault(i => i.ProductId == req.ProductId) is not { } item) return Api.NotFound("Product in this stocktake");
                item.CountedQty = req.CountedQty;
                item.VarianceReason = req.VarianceReason;
                return Api.Ok(item);
            }));
    }

    /// <summary>Records a movement and changes the product's stock by it (a part of a unit, as sold by weight, moves exactly).</summary>
    public static InventoryDto Move(ShopData s, ProductDto product, string type, decimal quantity, bool isIn, string? reference, string? notes, StoredUser? user, string? id)
    {
        product.StockQuantity += isIn ? quantity : -quantity;
        product.UpdatedAt = DateTime.UtcNow;
        var movement = new InventoryDto
        {
            Id = id ?? Guid.NewGuid().ToString("N"), ProductId = product.Id, ProductName = product.Name, MovementType = type, Quantity = (int)Math.Ceiling(quantity),
            IsIn = isIn, Reference = reference, Notes = notes, CreatedByName = user?.FullName, CreatedAt = DateTime.UtcNow, CurrentStock = product.CurrentStock,
        };
        s.Movements.Add(movement);
        return movement;
    }

    /// <summary>A product by its id or, as people type it, its SKU.</summary>
    private static IResult WithProduct(HttpContext ctx, string productId, Func<ShopData, ProductDto, IResult> act) =>
        Api.WithItem(ctx, s => s.Products, p => p.Id == productId || string.Equals(p.SKU, productId, StringComparison.OrdinalIgnoreCase), "Product", act);
}
