/*
 * Drives the admin app's stock screens and services against the cloud fixture for one new product
 * per test. OpenAsync makes the product with the stock asked for and opens the page, after which
 * each test works through the UI or the inventory, stocktake and supplier services. The results
 * are checked in the markup, in GetStockAsync and in the store. The stocktake test closes its
 * session in the store, so later tests can open one.
 */
using belvaTo.Admin.Shared.Features.Stocktake.Dialogs;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The admin's stock jobs against the stand-in: movements, bulk adjust, stock levels and checks, stocktakes, supplier returns.</summary>
[Collection("cloud")]
public sealed class InventoryTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Makes a product priced 30 with cost 18, the given stock and a reorder threshold of 2. It
    /// then renders the app at uri, with "{id}" replaced by the new product's id.
    /// </summary>
    private async Task<(MauiApp App, BunitContext Ctx, IRenderedComponent<AdminRoot> Cut, ProductDto Product)> OpenAsync(string uri, string name, int stock)
    {
        var app = await cloud.AdminSignedInAsync();
        ProductDto product;
        using (var scope = app.Services.CreateScope())
        {
            product = (await scope.ServiceProvider.GetRequiredService<IProductService>().CreateAsync(
                new CreateProductRequest("shop-1", name, "", 30m, 18m, "", null, null, stock, ReorderThreshold: 2)))!;
        }
        // The context is handed back for the caller to dispose with await using.
        var ctx = CloudFixture.Blazor(app);
        return (app, ctx, CloudFixture.Open<AdminRoot>(ctx, uri.Replace("{id}", product.Id)), product);
    }

    private static void Act(IRenderedComponent<AdminRoot> cut, Action step) => cut.WaitForAssertion(step, Wait);

    private static AngleSharp.Dom.IElement Button(IRenderedComponent<AdminRoot> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Trim().StartsWith(text));

    private static async Task<int> StockAsync(MauiApp app, string productId)
    {
        using var scope = app.Services.CreateScope();
        // Reads the stock count through the inventory service in its own scope.
        return await scope.ServiceProvider.GetRequiredService<IInventoryService>().GetStockAsync(productId);
    }

    [Fact]
    public async Task A_movement_of_zero_is_refused_and_a_delivery_raises_the_stock_and_shows_in_the_history()
    {
        var (app, ctx, cut, product) = await OpenAsync("/admin/inventory/product/{id}", "Paraffin 1L", 4);
        await using var _ = ctx;
        Act(cut, () => Button(cut, "Record movement").Click());
        // The dialog starts from the product's current 4 in stock.
        Act(cut, () => Assert.Contains("4 in stock now", cut.Find(".mud-dialog").TextContent));
        // The page's icons reach the SVG with their quotes, so each path is drawn.
        Assert.DoesNotContain(cut.FindAll("svg path"), p => p.GetAttribute("d")?.StartsWith('"') == true);
        // The quantity field holds a zero up to its least, one.
        Act(cut, () => cut.Find(".mud-dialog input[inputmode=numeric], .mud-dialog input[type=number]").Input("0"));
        // The zero is raised to 1, so the preview shows 4 → 5.
        Act(cut, () => Assert.Contains("4 in stock now → 5 after", cut.Find(".mud-dialog").TextContent));

        Act(cut, () => cut.Find(".mud-dialog input[inputmode=numeric], .mud-dialog input[type=number]").Input("6"));
        // A movement of 6 on the 4 in stock gives 10, both on the page and in the service.
        Act(cut, () => cut.FindAll(".mud-dialog button").Single(b => b.TextContent.Trim() == "Record").Click());
        Act(cut, () => Assert.Contains("Paraffin 1L: 10 in stock now", cut.Markup));
        Assert.Equal(10, await StockAsync(app, product.Id));
        Act(cut, () => Assert.Contains("Stock received", cut.Markup));
    }

    [Fact]
    public async Task A_bulk_adjustment_sets_each_product_to_its_count()
    {
        var (app, ctx, cut, product) = await OpenAsync("/admin/inventory", "Matches 10s", 12);
        await using var _ = ctx;
        Act(cut, () => Button(cut, "Bulk adjust").Click());
        // The first field takes the adjustment's reason.
        Act(cut, () => cut.Find(".mud-dialog textarea, .mud-dialog input").Change("Shelf count"));
        var inputs = cut.FindAll(".mud-dialog input");
        // The second input takes the product id and the third its counted quantity.
        Act(cut, () => cut.FindAll(".mud-dialog input")[1].Change(product.Id));
        Act(cut, () => cut.FindAll(".mud-dialog input")[2].Change("7"));
        Act(cut, () => Button(cut, "Apply adjustments").Click());
        Act(cut, () => Assert.Contains("Bulk adjustment applied for 1 product(s)", cut.Markup));
        // The count replaces the stock rather than being subtracted: 12 becomes 7.
        Assert.Equal(7, await StockAsync(app, product.Id));
    }

    [Fact]
    public async Task A_stocktake_opens_once_and_takes_counts_from_the_admin_and_the_till()
    {
        var (app, ctx, cut, product) = await OpenAsync("/", "Stocktake rice 2kg", 9);
        await using var _ = ctx;
        var dialogs = ctx.Services.GetRequiredService<IDialogService>();
        IDialogReference started = null!;
        // The start dialog is shown on the renderer's dispatcher with the shop id, and its
        // reference is kept to read the session it returns.
        await cut.InvokeAsync(async () => started = await dialogs.ShowAsync<StartStocktakeDialog>("Start stocktake",
            new DialogParameters<StartStocktakeDialog> { { x => x.ShopId, "shop-1" } }));
        // The dialog's last button starts the count.
        Act(cut, () => cut.FindAll(".mud-dialog button").Last().Click());
        var session = (StocktakeSessionDto)(await started.Result)!.Data!;
        var item = session.Items.Single(i => i.ProductId == product.Id);
        // The session copies the product's stock, 9, as its system quantity.
        Assert.Equal(9, item.SystemQty);

        IDialogReference counted = null!;
        await cut.InvokeAsync(async () => counted = await dialogs.ShowAsync<RecordCountDialog>("Count",
            new DialogParameters<RecordCountDialog> { { x => x.SessionId, session.Id }, { x => x.Item, item } }));
        // The admin's count of 8 is saved into the session held in the store.
        Act(cut, () => cut.Find(".mud-dialog input[inputmode=numeric], .mud-dialog input[type=number]").Change("8"));
        Act(cut, () => cut.FindAll(".mud-dialog button").Last().Click());
        Assert.False((await counted.Result)!.Canceled);
        Assert.Equal(8, cloud.Store.Shops["shop-1"].Stocktakes.Single(t => t.Id == session.Id).Items.Single(i => i.ProductId == product.Id).CountedQty);

        // A second one can't start while this one is open; the till's queued count joins this one.
        using var scope = app.Services.CreateScope();
        // OpenAsync returns null while a session is already open.
        Assert.Null(await scope.ServiceProvider.GetRequiredService<IStocktakeService>().OpenAsync(new OpenStocktakeRequest("shop-1", null, null, null)));
        // The till's count of 7 for the same session replaces the admin's 8.
        Assert.True(await scope.ServiceProvider.GetRequiredService<IStocktakeService>().SubmitCountAsync(session.Id,
            new StockCountRequest([new StockCountLineDto(product.Id, 7)], DateTime.UtcNow)));
        Assert.Equal(7, cloud.Store.Shops["shop-1"].Stocktakes.Single(t => t.Id == session.Id).Items.Single(i => i.ProductId == product.Id).CountedQty);
        // Closing the session straight in the store lets later tests open a stocktake of their
        // own.
        cloud.Store.Shops["shop-1"].Stocktakes.Single(t => t.Id == session.Id).Status = "Closed";
    }

    [Fact]
    public async Task A_supplier_return_takes_the_stock_off_and_is_credited_once()
    {
        var (app, ctx, cut, product) = await OpenAsync("/", "Brake pads Z9", 5);
        await using var _ = ctx;
        using var scope = app.Services.CreateScope();
        var inventory = scope.ServiceProvider.GetRequiredService<IInventoryService>();
        var supplier = (await scope.ServiceProvider.GetRequiredService<ISupplierService>().GetByShopAsync("shop-1")).First();
        // Returns 2 units at 18 each: the total is 36 and stock drops from 5 to 3.
        var (ret, error) = await inventory.CreateSupplierReturnAsync("shop-1", new CreateSupplierReturnRequest(supplier.Id,
            [new SupplierReturnLineRequest(product.Id, 2, 18m, "Faulty", false)], null, null, null));
        Assert.Null(error);
        Assert.Equal((36m, 3), (ret!.Total, await StockAsync(app, product.Id)));
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/inventory/supplier-returns"));

        // The return is marked credited through the page; the dialog's last button confirms.
        Act(cut, () => cut.FindAll("button").First(b => b.TextContent.Contains("Supplier credited")).Click());
        Act(cut, () => cut.FindAll(".mud-dialog button").Last().Click());
        Act(cut, () => Assert.Contains($"{ret.Number} credited", cut.Markup));
        // Marking the same return credited a second time through the service gives an error.
        Assert.NotNull((await inventory.MarkSupplierReturnCreditedAsync("shop-1", ret.Id, new SupplierCreditedRequest(null, 36m))).Error);
    }

    [Fact]
    public async Task A_stock_check_finds_a_product_by_id_with_its_movements_and_says_when_there_is_none()
    {
        var (app, ctx, cut, product) = await OpenAsync("/admin/inventory/stock-check", "Stock check soap", 3);
        await using var _ = ctx;
        // The manual entry box is found by its exact label.
        AngleSharp.Dom.IElement Manual() => cut.Find("#" + cut.FindAll("label").First(l => l.TextContent.Trim() == "Or enter a product ID or SKU").GetAttribute("for"));
        void Check(string id)
        {
            Act(cut, () => Manual().Input(id));
            // The lookup runs on Enter, not as the text is typed.
            Act(cut, () => Manual().KeyDown(new Microsoft.AspNetCore.Components.Web.KeyboardEventArgs { Key = "Enter" }));
        }

        // Receiving 2 under "StockIn" gives the product a "Stock received" row in its history.
        using (var scope = app.Services.CreateScope())
            Assert.Null((await scope.ServiceProvider.GetRequiredService<IInventoryService>().TryRecordMovementAsync(
                new RecordMovementRequest("shop-1", product.Id, 2, "StockIn", "GRN-7", null, null, null))).Error);
        // An id that matches nothing shows the not-found message.
        Check("no-such-product");
        Act(cut, () => Assert.Contains("No stock record found for", cut.Markup));
        // Enter checks what is in the box as typed, here the SKU.
        Check(product.SKU);
        Act(cut, () => Assert.Contains("units in stock", cut.Markup));
        Assert.Contains("Stock received", cut.Markup);
    }
}
