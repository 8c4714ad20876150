/*
 * Covers the admin catalogue pages: creating and editing products, the low-stock list and stock
 * adjustments, nested categories, the price review dialog, scan-to-add and CSV import. Most tests
 * sign in as admin, seed products through IProductService with MakeAsync and render the admin app
 * at a route. They then fill MudBlazor fields found by their label and confirm the outcome through
 * the product or category service. UI steps are wrapped in WaitForAssertion, so each is retried
 * until the page has rendered what it needs. One test checks ScanToAddList directly, without the
 * app.
 */
using belvaTo.Admin.Shared.Features.Products;
using belvaTo.Admin.Shared.Features.Products.Dialogs;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The admin's catalogue jobs against the stand-in: the product form, low stock, stock adjustment, categories.</summary>
[Collection("cloud")]
public sealed class ProductTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>The input a MudBlazor field's label names.</summary>
    private static AngleSharp.Dom.IElement Field(IRenderedComponent<AdminRoot> cut, string label) =>
        cut.Find("#" + cut.FindAll("label").First(l => l.TextContent.Trim() == label).GetAttribute("for"));

    /// <summary>
    /// Creates a shop-1 product with a price of 10 and a cost of 6. The stock is cast to int, so a
    /// fractional value would be cut, and lowAt becomes the product's reorder threshold.
    /// </summary>
    private static async Task<ProductDto> MakeAsync(MauiApp app, string name, decimal stock, int lowAt)
    {
        using var scope = app.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<IProductService>().CreateAsync(
            new CreateProductRequest("shop-1", name, "", 10m, 6m, "", null, null, (int)stock, ReorderThreshold: lowAt)))!;
    }

    [Fact]
    public async Task The_product_form_refuses_a_product_with_no_name_and_creates_one_with_a_name()
    {
        var app = await cloud.AdminSignedInAsync();
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/products/new");
        AngleSharp.Dom.IElement Create() => cut.FindAll("button").Single(b => b.TextContent.Contains("Create product"));

        // The price is filled but the name is not, so the create button must show the name error.
        cut.WaitForAssertion(() => Field(cut, "Selling price (R)").Change("24.50"), Wait);
        cut.WaitForAssertion(() => Create().Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Product name is required", cut.Markup), Wait);

        // These fields are set without a retry, because the earlier steps already waited for the
        // form.
        Field(cut, "Product name").Change("Maize meal 5kg");
        Field(cut, "Cost price (R)").Change("16");
        Field(cut, "Barcode").Change("6009001000017");
        Field(cut, "Low stock alert").Change("3");
        cut.WaitForAssertion(() => Create().Click(), Wait);

        // It lands on the products list, with the form's word that it was made.
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        cut.WaitForAssertion(() => Assert.EndsWith("/admin/products", nav.Uri), Wait);
        // The new row must show both the name and the price formatted as R24.50.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tr"), r => r.TextContent.Contains("Maize meal 5kg") && r.TextContent.Contains("R24.50")), Wait);
        Assert.Contains("Product created", cut.Markup);
        using var scope = app.Services.CreateScope();
        var made = (await scope.ServiceProvider.GetRequiredService<IProductService>().GetAllAsync("shop-1")).Single(p => p.Name == "Maize meal 5kg");
        // The low stock alert typed as 3 is saved as LowStockThreshold.
        Assert.Equal((24.50m, "6009001000017", 3), (made.Price, made.Barcode, made.LowStockThreshold));
    }

    [Fact]
    public async Task Editing_a_product_keeps_its_id_and_saves_the_new_price()
    {
        var app = await cloud.AdminSignedInAsync();
        var product = await MakeAsync(app, "Rooibos tea 80s", 10, 2);
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, $"/admin/products/{product.Id}/edit");

        // Waits until the edit form has loaded the product's name before changing the price.
        cut.WaitForAssertion(() => Assert.Equal("Rooibos tea 80s", Field(cut, "Product name").GetAttribute("value")), Wait);
        Field(cut, "Selling price (R)").Change("32");
        cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Save")).Click(), Wait);

        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        cut.WaitForAssertion(() => Assert.EndsWith("/admin/products", nav.Uri), Wait);
        using var scope = app.Services.CreateScope();
        // The same id must now carry the price of 32.
        Assert.Equal(32m, (await scope.ServiceProvider.GetRequiredService<IProductService>().GetAllAsync("shop-1")).Single(p => p.Id == product.Id).Price);
    }

    [Fact]
    public async Task Low_stock_lists_what_is_at_its_line_and_a_stock_adjustment_takes_it_off()
    {
        var app = await cloud.AdminSignedInAsync();
        // Candles have 1 in stock against a line of 4, so they are listed; matches have 40 and are
        // not.
        var low = await MakeAsync(app, "Candles 6s", 1, 4);
        await MakeAsync(app, "Matches 10s", 40, 4);
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/products/low-stock");
        cut.WaitForAssertion(() => Assert.Contains("Candles 6s", cut.Markup), Wait);
        Assert.DoesNotContain("Matches 10s", cut.Markup);

        // Stock levels adjusts it from its row.
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/inventory/stock"));
        cut.WaitForAssertion(() => Field(cut, "Search").Input("Candles 6s"), Wait);
        cut.WaitForAssertion(() => AdjustButton(cut, "Candles 6s").Click(), Wait);
        // "Add stock" is the adjustment the dialog starts on.
        cut.WaitForAssertion(() => cut.Find(".mud-dialog input[inputmode=numeric]").Change("10"), Wait);
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog button").Single(b => b.TextContent.Contains("Apply")).Click(), Wait);
        // 1 + 10 = 11, which is above the line of 4, so the product leaves the low-stock list.
        cut.WaitForAssertion(() => Assert.Contains("Stock updated to 11", cut.Markup), Wait);

        using var scope = app.Services.CreateScope();
        Assert.DoesNotContain(await scope.ServiceProvider.GetRequiredService<IProductService>().GetLowStockAsync("shop-1"), p => p.Id == low.Id);
    }

    /// <summary>The Adjust stock button on the row of the product named.</summary>
    private static AngleSharp.Dom.IElement AdjustButton(IRenderedComponent<AdminRoot> cut, string name) =>
        cut.FindAll("tr").Single(r => r.TextContent.Contains(name)).QuerySelectorAll("button").Single(b => b.TextContent.Trim() == "Adjust stock");

    [Fact]
    public async Task The_products_list_finds_a_product_by_its_SKU_and_adjusts_its_stock()
    {
        var app = await cloud.AdminSignedInAsync();
        var product = await MakeAsync(app, "List soap 3s", 4, 1);
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/products");

        // A search with no match shows the empty message before the real search is run.
        cut.WaitForAssertion(() => Field(cut, "Search").Input("no such product"), Wait);
        cut.WaitForAssertion(() => Assert.Contains("No products match", cut.Markup), Wait);
        // Searches by the SKU the service gave the product.
        Field(cut, "Search").Input(product.SKU);
        cut.WaitForAssertion(() => AdjustButton(cut, "List soap 3s").Click(), Wait);
        cut.WaitForAssertion(() => cut.Find(".mud-dialog input[inputmode=numeric]").Change("6"), Wait);
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog button").Single(b => b.TextContent.Contains("Apply")).Click(), Wait);
        // Starting at 4 and adding 6 gives 10, read from the fifth cell of the product's row.
        cut.WaitForAssertion(() => Assert.Equal("10", cut.FindAll("tr").Single(r => r.TextContent.Contains("List soap 3s")).Children[4].TextContent.Trim()), Wait);
    }

    [Fact]
    public async Task Categories_made_on_the_products_list_need_a_name_nest_take_their_parents_margin_and_filter_the_list()
    {
        var app = await cloud.AdminSignedInAsync();
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/products");
        AngleSharp.Dom.IElement Save() => cut.FindAll(".mud-dialog button").Last();
        // Selects a category by the exact text of its tree row.
        void Pick(string name) => cut.WaitForAssertion(() => cut.FindAll(".tree-node-row").Single(r => r.QuerySelector("p")!.TextContent == name).Click(), Wait);
        void Press(string text) => cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == text).Click(), Wait);

        Press("Add category");
        cut.WaitForAssertion(() => Field(cut, "Category name").Change("Groceries"), Wait);
        // The 25% margin set here is what the sub-category dialog then offers as its default.
        Field(cut, "Target margin (%)").Change("25");
        cut.WaitForAssertion(() => Save().Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Category created", cut.Markup), Wait);

        Pick("Groceries");
        Press("Add sub-category");
        cut.WaitForAssertion(() => Assert.Contains("Empty = the Groceries category's 25%.", cut.Markup), Wait);
        // Saving a sub-category with no name is refused with a name error.
        cut.WaitForAssertion(() => Save().Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Name is required", cut.Markup), Wait);
        cut.WaitForAssertion(() => Field(cut, "Category name").Change("Baking"), Wait);
        Field(cut, "Description").Change("For home bakers");
        cut.WaitForAssertion(() => Save().Click(), Wait);
        // The sub-category appears among a tree node's children, which shows it nested.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(".tree-children .tree-node-row p"), p => p.TextContent == "Baking"), Wait);

        Pick("Baking");
        Press("Edit Baking");
        cut.WaitForAssertion(() => Assert.Equal("For home bakers", Field(cut, "Description").GetAttribute("value")), Wait);
        cut.WaitForAssertion(() => Field(cut, "Category name").Change("Baking goods"), Wait);
        cut.WaitForAssertion(() => Save().Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Category updated", cut.Markup), Wait);

        using (var scope = app.Services.CreateScope())
        {
            var all = await scope.ServiceProvider.GetRequiredService<ICategoryService>().GetAllAsync("shop-1");
            // The renamed sub-category still points at Groceries and keeps its description.
            Assert.Equal(all.Single(c => c.Name == "Groceries").Id, all.Single(c => c.Name == "Baking goods").ParentId);
            Assert.Equal("For home bakers", all.Single(c => c.Name == "Baking goods").Description);
        }

        // A product is put in the sub-category from its row's Edit, and picking the sub-category lists only it.
        await MakeAsync(app, "Cake flour 1kg", 5, 1);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // Going to another page and back makes the list load again, so the product made through
        // the service appears in it.
        await cut.InvokeAsync(() => nav.NavigateTo("/admin/products/new"));
        await cut.InvokeAsync(() => nav.NavigateTo("/admin/products"));
        // Its Edit is a link, which the browser follows.
        var edit = "";
        // The href is captured inside the retry, so it holds a value once the row has rendered.
        cut.WaitForAssertion(() => edit = cut.FindAll("tr").Single(r => r.TextContent.Contains("Cake flour 1kg")).QuerySelector("a[href$='/edit']")!.GetAttribute("href")!, Wait);
        await cut.InvokeAsync(() => nav.NavigateTo(edit));
        // The select opens on a mouse down on its input area; the selector accepts either of the
        // two container classes the select may render.
        cut.WaitForAssertion(() => cut.FindAll(".mud-select").First(c => c.QuerySelector("label")?.TextContent.Trim() == "Category")
            .QuerySelector(".mud-input-control-input-container, .mud-input")!.MouseDown(), Wait);
        cut.WaitForAssertion(() => cut.FindAll(".mud-popover-open .mud-list-item").First(i => i.TextContent.Trim() == "Baking goods").Click(), Wait);
        cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Save")).Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Product updated", cut.Markup), Wait);
        Pick("Baking goods");
        // Picking the sub-category leaves exactly one row, the flour.
        cut.WaitForAssertion(() => Assert.Equal(["Cake flour 1kg"], cut.FindAll("tbody tr").Select(r => r.Children[0].TextContent.Trim())), Wait);
    }

    [Fact]
    public async Task Price_review_suggests_the_price_that_keeps_the_shop_margin_and_applies_it()
    {
        var app = await cloud.AdminSignedInAsync();
        ProductDto product;
        // A cost of 20 against a price of 22.
        using (var scope = app.Services.CreateScope())
            product = (await scope.ServiceProvider.GetRequiredService<IProductService>().CreateAsync(
                new CreateProductRequest("shop-1", "Cooking oil 2L", "", 22m, 20m, "", null, null, 5)))!;
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/");

        // A delivery that changed costs asks this way; the shop aims for 30% with 15% VAT in the price.
        var api = ctx.Services.GetRequiredService<belvaTo.Shared.Infrastructure.Api.IProductApi>();
        // The dialog's task is not awaited, so the test can drive the dialog while it is open.
        _ = cut.InvokeAsync(() => PriceReviewDialog.ShowAsync(ctx.Services.GetRequiredService<IDialogService>(), api, "shop-1", [product.Id]));
        cut.WaitForAssertion(() => Assert.Contains("Cooking oil 2L", cut.Find(".mud-dialog").TextContent), Wait);
        // The expected 32.86 agrees with a cost of 20 divided by 0.70 for the margin (28.57) and
        // then multiplied by 1.15 for VAT.
        Assert.Contains("32.86", cut.Find(".mud-dialog").TextContent);

        // The dialog's last button applies the suggested price.
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog button").Last().Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("1 price updated", cut.Markup), Wait);
        using var check = app.Services.CreateScope();
        Assert.Equal(32.86m, (await check.ServiceProvider.GetRequiredService<IProductService>().GetAllAsync("shop-1")).Single(p => p.Id == product.Id).Price);
        // The product's audit trail holds the price change and the creation, in the order
        // AuditedAsync returns them.
        Assert.Equal(["PriceChanged", "ProductCreated"], await CloudFixture.AuditedAsync(app, product.Id));
    }

    [Fact]
    public async Task Scanned_codes_are_looked_up_and_the_ready_ones_added_in_one_go()
    {
        var app = await cloud.AdminSignedInAsync();
        // Clears any scan list saved for shop-1, so cards from an earlier run don't appear.
        await app.Services.GetRequiredService<IStorageService>().RemoveAsync(ScanToAddList.StorageKey("shop-1"));
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/products/scan");
        void Scan(string code)
        {
            cut.WaitForAssertion(() => Field(cut, "Scan or type a barcode").Input(code), Wait);
            // Pressing Enter submits the code typed in the field.
            cut.WaitForAssertion(() => Field(cut, "Scan or type a barcode").KeyDown(new KeyboardEventArgs { Key = "Enter" }), Wait);
        }

        Scan("ab");
        // A two-letter code is rejected as not being a barcode.
        cut.WaitForAssertion(() => Assert.Contains("That doesn't look like a barcode.", cut.Markup), Wait);
        // Another shop on the platform sells this one; nobody does the second.
        Scan("5449000000286");
        Scan("6009555000011");
        cut.WaitForAssertion(() => Assert.Contains("Not found", cut.Markup), Wait);
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(".ix-scan-card input"), i => i.GetAttribute("value") == "Coca-Cola 2L"), Wait);
        // The found code gets a name and a price from the lookup, so only the other card still
        // needs a name or price.
        Assert.Contains("· from 1 other shop", cut.Markup);
        Assert.Contains("1 need a name or price", cut.Markup);

        var unknown = cut.FindAll(".ix-scan-card").Single(c => c.TextContent.Contains("6009555000011"));
        unknown.QuerySelector("input")!.Change("Amasi 2L");
        cut.WaitForAssertion(() =>
        {
            // The card is found again inside the retry, because changing its name re-renders it.
            var card = cut.FindAll(".ix-scan-card").Single(c => c.TextContent.Contains("6009555000011"));
            cut.Find("#" + card.QuerySelectorAll("label").First(l => l.TextContent.Trim() == "Selling price").GetAttribute("for")).Change("32");
        }, Wait);
        cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Add 2 products")).Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Added 2 products", cut.Markup), Wait);

        using var scope = app.Services.CreateScope();
        var products = await scope.ServiceProvider.GetRequiredService<IProductService>().GetAllAsync("shop-1");
        // The found product takes the lookup's price of 27.99, and the unknown one takes the 32
        // that was typed.
        Assert.Equal(27.99m, products.Single(p => p.Barcode == "5449000000286").Price);
        Assert.Equal(32m, products.Single(p => p.Barcode == "6009555000011").Price);
        // Only the creation is audited for the typed product, with no price change.
        Assert.Equal(["ProductCreated"], await CloudFixture.AuditedAsync(app, products.Single(p => p.Barcode == "6009555000011").Id));
    }

    [Fact]
    public void A_lookup_keeps_what_was_typed_and_only_named_priced_cards_are_ready()
    {
        var list = new ScanToAddList();
        // Surrounding spaces are trimmed, so " 6001 " and "6001" are one card: the second add is
        // not new and the card's stock reads 2. "60 01", with a space inside, gives no item.
        var (item, _) = list.Add(" 6001 ");
        Assert.Null(list.Add("60 01").Item);
        Assert.False(list.Add("6001").IsNew);
        Assert.Equal(2, item!.Stock);
        item.Name = "My name";
        item.NameEdited = true;

        // Because the name is marked as edited, the lookup's name is ignored. Its price is taken,
        // and its category name "Drinks" is matched to the option "drinks", giving the id "c1".
        list.ApplyLookup(item.Key, new BarcodeLookupDto { Found = true, Name = "Their name", SuggestedPrice = 9m, CategoryName = "Drinks" }, [("c1", "drinks")]);
        Assert.Equal(("My name", 9m, "c1"), (item.Name, item.Price, item.CategoryId));
        var (owned, _) = list.Add("7001");
        // A code that already belongs to a product (ExistingProductId set) is left out of the
        // request, even though it has a name and a price.
        list.ApplyLookup(owned!.Key, new BarcodeLookupDto { Found = true, Name = "Sold here", SuggestedPrice = 5m, ExistingProductId = "p1" }, []);
        Assert.Equal(["6001"], list.ToRequest().Select(r => r.Code));
    }

    [Fact]
    public async Task A_bulk_import_creates_updates_and_names_the_rows_that_failed()
    {
        var app = await cloud.AdminSignedInAsync();
        // The SKU of an existing product, which the CSV uses to update it.
        var sku = (await MakeAsync(app, "Sugar 2kg", 3, 0)).SKU;
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/products");
        cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == "Import").Click(), Wait);

        // Row 2 has a quoted name that contains a comma and a category, row 3 updates the sugar by
        // SKU to a price of 44, and row 4 has no price. Rows count the header as row 1.
        var csv = $"Name,Price,SKU,Category,Stock\n\"Samp, 1kg\",21.5,,Grains,6\n{"Sugar 2kg"},44,{sku},,\nNo price,,,,\n";
        // The CSV text is uploaded through bUnit's InputFile support as products.csv.
        cut.WaitForAssertion(() => cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(csv, "products.csv")), Wait);
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog button").Single(b => b.TextContent.Contains("Import products.csv")).Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Import complete", cut.Markup), Wait);
        Assert.Contains("Row 4 (No price): Price must be a number above zero.", cut.Find(".mud-dialog").TextContent);
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog button").Single(b => b.TextContent.Trim() == "Close").Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tr"), r => r.TextContent.Contains("Samp, 1kg") && r.TextContent.Contains("Grains")), Wait);

        using var check = app.Services.CreateScope();
        var products = await check.ServiceProvider.GetRequiredService<IProductService>().GetAllAsync("shop-1");
        // The quoted row was created with a stock of 6, and the sugar found by its SKU now has a
        // price of 44.
        Assert.Equal(6, products.Single(p => p.Name == "Samp, 1kg").StockQuantity);
        Assert.Equal(44m, products.Single(p => p.SKU == sku).Price);
    }
}
