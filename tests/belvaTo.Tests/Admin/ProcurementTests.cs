/*
 * Exercises the admin's buying pages. Each test opens a page through the fixture, drives MudBlazor
 * dialogs and buttons by their visible text, and then checks both the markup and the app's
 * services for the saved result. SentOrderAsync builds the usual starting point: two new products
 * ordered from a seeded supplier and marked as sent. StockAsync reads stock back through the
 * inventory service. Page steps run through Act or Click, so each waits for the render and never
 * acts on a page that hasn't caught up.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The admin's buying jobs against the stand-in: suppliers, purchase orders, deliveries and paying suppliers.</summary>
[Collection("cloud")]
public sealed class ProcurementTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Retries the step until it stops throwing or Wait runs out.
    /// </summary>
    private static void Act(IRenderedComponent<AdminRoot> cut, Action step) => cut.WaitForAssertion(step, Wait);

    /// <summary>
    /// Clicks the first element that matches the selector and whose trimmed text starts with the
    /// given words, so "Pay R" matches a button that has an amount after it.
    /// </summary>
    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, string text) =>
        Act(cut, () => cut.FindAll(selector).First(b => b.TextContent.Trim().StartsWith(text)).Click());

    /// <summary>A sent order for two fresh products from the first seeded supplier.</summary>
    private static async Task<(PurchaseOrderDto Order, ProductDto Milk, ProductDto Bread)> SentOrderAsync(MauiApp app, string tag)
    {
        // Milk starts with 2 in stock and bread with 1. The order asks for 10 milk at 15 and 6
        // bread at 12, and the send must report success before the order is returned.
        using var scope = app.Services.CreateScope();
        var products = scope.ServiceProvider.GetRequiredService<IProductService>();
        var milk = (await products.CreateAsync(new CreateProductRequest("shop-1", "Milk " + tag, "", 21m, 15m, "", null, null, 2)))!;
        var bread = (await products.CreateAsync(new CreateProductRequest("shop-1", "Bread " + tag, "", 18.5m, 12m, "", null, null, 1)))!;
        // Picks the seeded supplier by its name, so the fixture's seed data must contain a
        // supplier with that name.
        var supplier = (await scope.ServiceProvider.GetRequiredService<ISupplierService>().GetByShopAsync("shop-1")).First(s => s.Name == "Metro Wholesalers");
        var orders = scope.ServiceProvider.GetRequiredService<IPurchaseOrderService>();
        var order = (await orders.CreateAsync(new CreatePurchaseOrderRequest("shop-1", supplier.Id,
            [new(milk.Id, milk.Name, 10, 15m), new(bread.Id, bread.Name, 6, 12m)], null, null, null, null)))!;
        Assert.True(await orders.SendAsync(order.Id));
        return (order, milk, bread);
    }

    /// <summary>
    /// Reads stock from a fresh scope, so the value comes from the inventory service and not from a
    /// page.
    /// </summary>
    private static async Task<int> StockAsync(MauiApp app, string productId)
    {
        using var scope = app.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IInventoryService>().GetStockAsync(productId);
    }

    [Fact]
    public async Task Suppliers_are_added_on_their_page_once_without_a_name_and_one_is_edited_there()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/suppliers");
        await using var _ = ctx;
        // Looks for an input only inside the open dialog, through the for attribute of its label.
        AngleSharp.Dom.IElement Field(string label) => cut.Find("#" + cut.FindAll(".mud-dialog label").First(l => l.TextContent.Trim() == label).GetAttribute("for"));
        Click(cut, "button", "Add supplier");
        // Saving the empty dialog must show the name error instead of closing it.
        Act(cut, () => cut.FindAll(".mud-dialog button").Last().Click());
        Act(cut, () => Assert.Contains("Supplier name is required", cut.Markup));
        Act(cut, () => Field("Supplier name").Change("Valley Farm Eggs"));
        Act(cut, () => Field("Notes").Change("Eggs on Tuesdays"));
        Act(cut, () => Field("Contact person").Change("Jan Botha"));
        Act(cut, () => cut.FindAll(".mud-dialog button").Last().Click());
        // The dialog closing means the supplier was saved.
        Act(cut, () => Assert.Empty(cut.FindAll(".mud-dialog")));
        Click(cut, "button", "Add supplier");
        Act(cut, () => Field("Supplier name").Change("Karoo Meat Co"));
        Act(cut, () => cut.FindAll(".mud-dialog button").Last().Click());
        Act(cut, () => Assert.Contains("Karoo Meat Co", cut.Find("tbody").TextContent));

        // The first button on the supplier's row opens it for editing, filled with the contact
        // saved earlier.
        Act(cut, () => cut.FindAll("tbody tr").First(r => r.TextContent.Contains("Valley Farm Eggs")).QuerySelector("button")!.Click());
        Act(cut, () => Assert.Equal("Jan Botha", Field("Contact person").GetAttribute("value")));
        Act(cut, () => Field("Contact person").Change("Anna Botha"));
        Act(cut, () => Field("Phone").Change("0215550100"));
        Act(cut, () => cut.FindAll(".mud-dialog button").Last().Click());
        Act(cut, () => Assert.Contains("0215550100", cut.FindAll("tbody tr").First(r => r.TextContent.Contains("Valley Farm Eggs")).TextContent));
        using var scope = app.Services.CreateScope();
        // The saved supplier keeps its notes while its phone and contact change.
        var edited = (await scope.ServiceProvider.GetRequiredService<ISupplierService>().GetByShopAsync("shop-1")).Single(s => s.Name == "Valley Farm Eggs");
        Assert.Equal(("0215550100", "Eggs on Tuesdays", "Anna Botha"), (edited.Phone, edited.Notes, edited.ContactName));
    }

    [Fact]
    public async Task An_order_with_no_lines_cant_be_made_and_a_part_delivery_raises_stock_and_the_status()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/procurement/purchase-orders/create");
        await using var _ = ctx;
        // A new order with no lines keeps its create button disabled.
        Act(cut, () => Assert.True(cut.FindAll("button").First(b => b.TextContent.Contains("Create order")).HasAttribute("disabled")));

        var (order, milk, _) = await SentOrderAsync(app, "PO1");
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo($"/procurement/purchase-orders/{order.Id}"));
        Click(cut, "button", "Receive goods");
        // Receives 4 of the 10 milk in the first quantity field, so milk goes from 2 to 6 and the
        // order is only partly received.
        Act(cut, () => cut.FindAll(".mud-dialog input[inputmode=numeric], .mud-dialog input[type=number]")[0].Change("4"));
        Click(cut, ".mud-dialog button", "Confirm receipt");
        Act(cut, () => Assert.Contains("Goods received and stock updated", cut.Markup));

        Assert.Equal(6, await StockAsync(app, milk.Id));
        using var scope = app.Services.CreateScope();
        Assert.Equal("PartiallyReceived", (await scope.ServiceProvider.GetRequiredService<IPurchaseOrderService>().GetByIdAsync(order.Id))!.Status);
    }

    [Fact]
    public async Task A_sent_order_is_cancelled_with_a_reason()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/");
        await using var _ = ctx;
        var (order, _, _) = await SentOrderAsync(app, "PO2");
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo($"/procurement/purchase-orders/{order.Id}"));
        Click(cut, "button", "Cancel order");
        // The reason is typed into the dialog's text field, whichever of a textarea or an input it
        // renders.
        Act(cut, () => cut.Find(".mud-dialog textarea, .mud-dialog input").Input("Supplier out of stock"));
        Act(cut, () => cut.FindAll(".mud-dialog button").Last().Click());
        using var scope = app.Services.CreateScope();
        var orders = scope.ServiceProvider.GetRequiredService<IPurchaseOrderService>();
        Act(cut, () => Assert.Contains("Cancelled", cut.Markup));
        Assert.Equal("Cancelled", (await orders.GetByIdAsync(order.Id))!.Status);
    }

    [Fact]
    public async Task A_delivery_booked_on_the_intake_page_goes_into_stock_and_is_then_owed_paid_and_voided()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/");
        await using var _ = ctx;
        var (order, milk, bread) = await SentOrderAsync(app, "PO3");
        // The intake page takes the order id from the query string and books that order's lines.
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo($"/grn/new?poId={order.Id}"));
        Click(cut, "button", "Confirm receipt and update stock");
        Act(cut, () => Assert.Contains("Delivery confirmed — stock updated", cut.Markup));
        // Receiving the whole order gives milk 2 + 10 = 12 and bread 1 + 6 = 7.
        Assert.Equal((12, 7), (await StockAsync(app, milk.Id), await StockAsync(app, bread.Id)));
        // The new costs leave the prices under the shop's margin, so the price review asks first.
        Click(cut, ".mud-dialog button", "Keep current prices");

        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/procurement/goods-received"));
        // The newest delivery, listed first, is this order's delivery.
        Act(cut, () => Assert.Contains(order.OrderNumber, cut.FindAll("tbody tr").First().TextContent));

        using var scope = app.Services.CreateScope();
        var inventory = scope.ServiceProvider.GetRequiredService<IInventoryService>();
        // Asks the inventory service what the shop owes this supplier, and fails the test on any
        // error.
        async Task<decimal> OwedAsync() { var (detail, error) = await inventory.GetSupplierOwedAsync("shop-1", order.SupplierId); Assert.Null(error); return detail!.Summary.Owed; }
        var owedBefore = await OwedAsync();
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo($"/suppliers/{order.SupplierId}"));
        // The amount owed is formatted the way the page shows it, with two decimals.
        Act(cut, () => Assert.Contains("You owe " + Money.F(owedBefore, 2), cut.Markup));
        Click(cut, "button", "Pay");
        Act(cut, () => Assert.Contains("You owe", cut.Find(".mud-dialog").TextContent));
        // Pay waits for how it was paid.
        Act(cut, () => Assert.True(cut.FindAll(".mud-dialog button").First(b => b.TextContent.StartsWith("Pay R")).HasAttribute("disabled")));
        // Choosing bank transfer brings up the bank reference field and enables Pay.
        Act(cut, () => cut.FindAll(".mud-dialog .mud-radio").First(r => r.TextContent.Contains("Bank transfer (EFT)")).QuerySelector("input")!.Click());
        Act(cut, () => Assert.Contains("Bank reference", cut.Find(".mud-dialog").TextContent));
        Click(cut, ".mud-dialog button", "Pay R");
        // Paying in full brings the amount owed to zero.
        Act(cut, () => Assert.Contains("You owe " + Money.F(0m, 2), cut.Markup));

        Click(cut, "tbody button", "Void");
        // Void payment stays disabled until a reason is typed.
        Act(cut, () => Assert.True(cut.FindAll(".mud-dialog button").Single(b => b.TextContent.Contains("Void payment")).HasAttribute("disabled")));
        Act(cut, () => cut.Find(".mud-dialog textarea, .mud-dialog input").Input("Paid twice by mistake"));
        Click(cut, ".mud-dialog button", "Void payment");
        Act(cut, () => Assert.Contains("Voided: Paid twice by mistake", cut.Markup));
        // Voiding the payment puts the amount owed back to what it was before paying.
        Assert.Equal(owedBefore, await OwedAsync());
    }
}
