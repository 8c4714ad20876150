// Stand-in for the cloud API's bulk catalogue routes: barcode lookups, products made from scans, and CSV/Excel imports.
using System.Globalization;
using ClosedXML.Excel;
using belvaTo.Shared.Models.DTOs;
using Microsoft.VisualBasic.FileIO;

namespace belvaTo.Stubs.CloudApi;

public static class CatalogImportRoutes
{
    private const string Columns = "Name,Price,SKU,CostPrice,Category,Stock,ReorderLevel,Unit,Barcode,Description,Tags,TaxRate,IsActive,ImageUrl";

    public static void Map(RouteGroupBuilder api)
    {
        // The shop's own product with the code, else what the other shops on the platform that sell it call it and charge.
        api.MapGet("/products/lookup/{code}", (string code, string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (FindByCode(s, code) is { } own)
                return Api.Ok(new BarcodeLookupDto { Code = code, Found = true, Name = own.Name, ExistingProductId = own.Id, ExistingName = own.Name, ExistingPrice = own.Price });
            var sold = ctx.RequestServices.GetRequiredService<Store>().Shops.Values.Where(o => o.Id != s.Id)
                .SelectMany(o => FindByCode(o, code) is { } p ? new[] { (Shop: o, Product: p) } : []).ToList();
            if (sold.Count == 0) return Api.Ok(new BarcodeLookupDto { Code = code });
            var prices = sold.Select(x => x.Product.Price).Order().ToList();
            var first = sold[0];
            return Api.Ok(new BarcodeLookupDto
            {
                Code = code, Found = true,
                Name = sold.GroupBy(x => x.Product.Name).OrderByDescending(g => g.Count()).First().Key,
                Emoji = first.Product.ImageUrl is { } image && image.StartsWith("emoji:") ? image[6..] : null,
                CategoryName = first.Shop.Categories.FirstOrDefault(c => c.Id == first.Product.CategoryId)?.Name,
                SuggestedPrice = prices[prices.Count / 2], PriceLow = prices[0], PriceHigh = prices[^1],
                PriceBasis = sold.Count == 1 ? "From 1 other shop" : $"From {sold.Count} other shops",
            });
        }));
        api.MapPost("/products/bulk-from-scan", (BulkFromScanRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            var result = new BulkFromScanResultDto();
            foreach (var item in req.Items)
            {
                var row = new ScanBulkItemResultDto { Code = item.Code, Name = item.Name };
                result.Items.Add(row);
                if (FindByCode(s, item.Code) is { } own) { row.Status = "Skipped"; row.ProductId = own.Id; row.Name = own.Name; result.Skipped++; continue; }
                var categoryId = string.IsNullOrWhiteSpace(item.NewCategoryName) ? item.CategoryId ?? "" : CategoryNamed(s, item.NewCategoryName);
                if (CatalogRoutes.Refusal(s, item.Name, item.Price, categoryId, item.Code, null) is { } refused)
                {
                    row.Status = "Failed"; row.Error = categoryId.Length > 0 && s.Categories.All(c => c.Id != categoryId) ? "That category is gone." : "A name and a price above zero are needed."; result.Failed++;
                    continue;
                }
                var product = CatalogRoutes.AddProduct(s, new CreateProductRequest(s.Id, item.Name, "", item.Price, item.CostPrice ?? 0, categoryId, item.Code, null,
                    item.Stock ?? 0, ImageUrl: item.Emoji is null ? null : "emoji:" + item.Emoji));
                row.Status = "Created"; row.ProductId = product.Id; result.Created++;
                AuditRoutes.Log(s, ctx.User(), "ProductCreated", "Product", product.Id);
            }
            return Api.Ok(result);
        }));
        api.MapGet("/catalog-import/template", () => Results.Text(Columns + "\n", "text/csv"));
        api.MapPost("/shops/{shopId}/catalog-import", async (string shopId, HttpRequest request, HttpContext ctx) =>
        {
            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            if (file is null || file.Length == 0) return Api.Fail("Choose a file to import.");
            List<string[]> rows;
            try
            {
                using var stream = file.OpenReadStream();
                rows = file.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? ReadCsv(stream) : ReadWorkbook(stream);
            }
            catch (Exception)
            {
                return Api.Fail("That file can't be read as CSV or Excel.");
            }
            return Api.WithShop(ctx, shopId, s =>
            {
                var job = Import(s, rows);
                s.ImportJobs.Add(job);
                return Api.Ok(job);
            });
        });
        api.MapGet("/catalog-import/{jobId}", (string jobId, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.ImportJobs, j => j.Id == jobId, "Import", (_, job) => Api.Ok(job)));
    }

    private static ProductDto? FindByCode(ShopData s, string code) =>
        s.Products.FirstOrDefault(p => p.Barcode == code || p.ExtraBarcodes.Contains(code));

    /// <summary>The id of the shop's category with this name (any case), made when there is none.</summary>
    private static string CategoryNamed(ShopData s, string name)
    {
        name = name.Trim();
        if (s.Categories.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) is { } found) return found.Id;
        var category = new CategoryDto { Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, Name = name, UpdatedAt = DateTime.UtcNow };
        s.Categories.Add(category);
        return category.Id;
    }

    /// <summary>Runs an import to its end: rows with a known SKU update that product, the others make new ones.</summary>
    private static ImportJobDto Import(ShopData s, List<string[]> rows)
    {
        var job = new ImportJobDto { Id = Guid.NewGuid().ToString("N"), Status = "Completed", Results = [] };
        var header = rows.Count > 0 ? rows[0].Select(h => h.Trim().TrimEnd('*')).ToList() : [];
        if (!header.Contains("Name", StringComparer.OrdinalIgnoreCase) || !header.Contains("Price", StringComparer.OrdinalIgnoreCase))
        {
            job.Status = "Failed";
            job.ErrorMessage = "The first row must name the columns, with Name and Price among them.";
            return job;
        }
        var data = rows.Skip(1).Select((cells, i) => (Number: i + 2, Cells: cells)).Where(r => r.Cells.Any(c => !string.IsNullOrWhiteSpace(c))).ToList();
        job.TotalRows = data.Count;
        foreach (var (number, cells) in data)
        {
            string? Cell(string column)
            {
                var at = header.FindIndex(h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase));
                return at >= 0 && at < cells.Length && !string.IsNullOrWhiteSpace(cells[at]) ? cells[at].Trim() : null;
            }
            decimal? Number(string column) => decimal.TryParse(Cell(column), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : null;
            var name = Cell("Name");
            var result = new ImportRowResultDto { RowNumber = number, ProductName = name };
            job.Results.Add(result);
            job.ProcessedRows++;
            var price = Number("Price");
            if (name is null || price is not > 0 || (Cell("CostPrice") is not null && Number("CostPrice") is null) || (Cell("Stock") is not null && Number("Stock") is null))
            {
                result.IsFailed = true;
                result.Message = name is null ? "Name is required." : price is not > 0 ? "Price must be a number above zero." : "CostPrice and Stock must be numbers.";
                job.FailedCount++;
                continue;
            }
            var categoryId = Cell("Category") is { } category ? CategoryNamed(s, category) : null;
            var sku = Cell("SKU");
            var product = sku is null ? null : s.Products.FirstOrDefault(p => string.Equals(p.SKU, sku, StringComparison.OrdinalIgnoreCase));
            if (product is null)
            {
                sku ??= $"{new string(name.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).Take(8).ToArray())}-{s.Products.Count + 1:000}";
                product = CatalogRoutes.AddProduct(s, new CreateProductRequest(s.Id, name, sku, price.Value, 0, categoryId ?? "", null, null, 0));
                job.SuccessCount++;
                result.Message = "Created";
            }
            else
            {
                job.UpdatedCount++;
                result.Message = "Updated";
            }
            product.Name = name;
            product.Price = price.Value;
            product.CostPrice = Number("CostPrice") ?? product.CostPrice;
            product.CategoryId = categoryId ?? product.CategoryId;
            product.StockQuantity = Number("Stock") ?? product.StockQuantity;
            product.ReorderLevel = (int)(Number("ReorderLevel") ?? product.ReorderLevel);
            product.Barcode = Cell("Barcode") ?? product.Barcode;
            product.Description = Cell("Description") ?? product.Description;
            product.Tags = Cell("Tags")?.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList() ?? product.Tags;
            product.IsActive = bool.TryParse(Cell("IsActive"), out var active) ? active : product.IsActive;
            product.ImageUrl = Cell("ImageUrl") ?? product.ImageUrl;
            product.UpdatedAt = DateTime.UtcNow;
        }
        return job;
    }

    private static List<string[]> ReadCsv(Stream stream)
    {
        using var parser = new TextFieldParser(stream) { HasFieldsEnclosedInQuotes = true };
        parser.SetDelimiters(",");
        var rows = new List<string[]>();
        while (!parser.EndOfData) rows.Add(parser.ReadFields() ?? []);
        return rows;
    }

    private static List<string[]> ReadWorkbook(Stream stream)
    {
        using var book = new XLWorkbook(stream);
        var sheet = book.Worksheet(1);
        var width = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        return sheet.RowsUsed().Select(r => Enumerable.Range(1, width).Select(c => r.Cell(c).GetFormattedString()).ToArray()).ToList();
    }
}
