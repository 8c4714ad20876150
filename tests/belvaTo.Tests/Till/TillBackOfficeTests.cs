/*
 * Drives the till's back-office pages and services against a cloud fixture shared by every test in
 * the "cloud" collection, then checks results both in the rendered markup and directly in the
 * fixture's store. Most tests start by signing the till in and sending a WhatsApp order through
 * the webhook, which gives them a R25 and a R40 product and a R65 order. They then either confirm
 * the order through the API or work through the Blazor pages. Because the store is shared, each
 * test tags its names, phone numbers and registers with its own number so it can pick out its own
 * rows.
 */
using System.Net.Http.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.StockCount;
using Microsoft.Extensions.DependencyInjection;
using TillRoot = belvaTo.POS.Hybrid.Components.App;

namespace belvaTo.Tests.Till;

/// <summary>The till's orders, tabs, sales, customers, manage and count stock pages against the stand-in, and the cash they take in the drawer.</summary>
[Collection("cloud")]
public sealed class TillBackOfficeTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Retries inside WaitForAssertion until some button's trimmed text starts with the given
    /// prefix, then clicks the first such button, so a short prefix like "Pay" or "Tabs" clicks
    /// whichever matching button renders first.
    /// </summary>
    private static void Click(IRenderedComponent<TillRoot> cut, string text) =>
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Trim().StartsWith(text)).Click(), Wait);

    /// <summary>Two products and a WhatsApp order for both, sent in through the provider's webhook.</summary>
    private async Task<(SmartDineOrderDto Order, ProductDto A, ProductDto B)> WhatsAppOrderAsync(MauiApp app, string tag)
    {
        // The scope is disposed when the method returns; the products and the order it makes stay
        // in the shared store.
        using var scope = app.Services.CreateScope();
        var products = scope.ServiceProvider.GetRequiredService<IProductService>();
        var a = (await products.CreateAsync(new CreateProductRequest("shop-1", $"Pap {tag}", "", 25m, 10m, "", null, null, 20)))!;
        var b = (await products.CreateAsync(new CreateProductRequest("shop-1", $"Wors {tag}", "", 40m, 20m, "", null, null, 20)))!;
        // Posts straight to the fixture's address rather than through the till's services, which
        // is how an order from outside the till reaches the shop.
        using var http = new HttpClient { BaseAddress = new Uri(cloud.Address) };
        var res = await http.PostAsJsonAsync("/webhooks/whatsapp/shop-1/orders",
            new { from = "+2782000" + tag, name = "Guest " + tag, lines = new[] { new { productId = a.Id, quantity = 1 }, new { productId = b.Id, quantity = 1 } } });
        // Unwraps the ApiResponse envelope; the null-forgiving operators mean a failed webhook
        // call surfaces as a NullReferenceException in the calling test.
        return ((await res.Content.ReadFromJsonAsync<ApiResponse<SmartDineOrderDto>>())!.Data!, a, b);
    }

    [Fact]
    public async Task A_WhatsApp_order_shows_once_on_the_till_and_accepting_it_opens_a_tab()
    {
        var app = await cloud.TillSignedInAsync();
        var (order, _, _) = await WhatsAppOrderAsync(app, "401");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/orders");
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".pos-order"), e => e.TextContent.Contains("Guest 401")), Wait);
        // Finds the Accept button inside this order's own card, so other orders left in the shared
        // store are never accepted by mistake.
        cut.WaitForAssertion(() => cut.FindAll(".pos-order").Single(e => e.TextContent.Contains("Guest 401"))
            .QuerySelectorAll("button").First(b => b.TextContent.Trim() == "Accept").Click(), Wait);
        // The new tab must hold both order lines at their full price: 25 + 40 = 65.
        cut.WaitForAssertion(() => Assert.Contains(cloud.Store.Shops["shop-1"].Tabs, t => t.OrderId == order.Id && t.ActiveItemCount == 2 && t.TotalAmount == 65m), Wait);
        cut.WaitForAssertion(() => Assert.Equal("Accepted", cloud.Store.Shops["shop-1"].DineOrders.Single(o => o.Id == order.Id).Status), Wait);
        cut.WaitForAssertion(() => Assert.Contains("In progress", cut.FindAll(".pos-order").Single(e => e.TextContent.Contains("Guest 401")).TextContent), Wait);
    }

    [Fact]
    public async Task A_tab_of_two_items_is_split_between_two_guests_and_closes_as_one_sale()
    {
        var app = await cloud.TillSignedInAsync();
        var (order, _, _) = await WhatsAppOrderAsync(app, "402");
        // Confirms the order through the API, which opens the tab without going through the orders
        // page.
        var tab = (await app.Services.GetRequiredService<IWhatsAppOrderApi>().ConfirmOrderAsync("shop-1", order.Id)).Data!;
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, $"/tabs/{tab.Id}/payment");
        Click(cut, "Split between guests");
        // Money.F0 formats the note the same way the tender buttons do, so the click matches the
        // R50 button.
        Click(cut, Money.F0(50m));
        Click(cut, "Charge guest 1");
        cut.WaitForAssertion(() => Assert.Contains("Guest 1 paid", cut.Markup), Wait);
        // Guest 1 has paid a half share of R32.50, so the tab stays open until the second guest
        // pays.
        Assert.Equal("Open", cloud.Store.Shops["shop-1"].Tabs.Single(t => t.Id == tab.Id).Status);
        Click(cut, "Next guest");
        // The R17.50 change on guest 1's R50 note is no tip.
        cut.WaitForAssertion(() => Assert.Contains("Charge guest 2", cut.Markup), Wait);
        // 50 - 32.50 = 17.50 is change, not a tip, so no success line may start with "tip".
        Assert.DoesNotContain(cut.FindAll(".c-success"), e => e.TextContent.StartsWith("tip"));
        // Guest 2 pays with a R50 note too; the R17.50 change is on the sale.
        Click(cut, Money.F0(50m));
        Click(cut, "Charge guest 2");
        cut.WaitForAssertion(() => Assert.Contains("Tab closed", cut.Markup), Wait);
        var closed = cloud.Store.Shops["shop-1"].Tabs.Single(t => t.Id == tab.Id);
        Assert.Equal("Paid", closed.Status);
        var sale = cloud.Store.Shops["shop-1"].Transactions.Single(t => t.Id == closed.TransactionId);
        // The sale is booked once for the full R65 and records a change of R17.50.
        Assert.Equal((65m, 17.50m), (sale.TotalAmount, sale.ChangeAmount));
    }

    [Fact]
    public async Task A_tab_discount_needs_a_manager_PIN_cannot_exceed_the_tab_and_its_sale_carries_it_to_the_cent()
    {
        var app = await cloud.TillSignedInAsync();
        var (order, _, _) = await WhatsAppOrderAsync(app, "403");
        var tab = (await app.Services.GetRequiredService<IWhatsAppOrderApi>().ConfirmOrderAsync("shop-1", order.Id)).Data!;
        var tabs = app.Services.GetRequiredService<ITabService>();
        // The third argument switches between a percentage and a rand amount; with PIN 0000 the
        // discount is refused and with 4321 it is applied.
        Assert.NotNull((await tabs.ApplyDiscountAsync(tab.Id, 10m, false, "0000")).Error);
        // R70 off is refused because it is larger than the R65 tab.
        Assert.NotNull((await tabs.ApplyDiscountAsync(tab.Id, 70m, false, "4321")).Error);
        // As a percentage, 10% off 65 gives 58.50.
        Assert.Equal(58.5m, (await tabs.ApplyDiscountAsync(tab.Id, 10m, true, "4321")).Tab!.TotalAmount);
        // R10 off R25 + R40 doesn't split into whole cents by share; the sale still carries the tab's discount, total and change.
        Assert.Equal(55m, (await tabs.ApplyDiscountAsync(tab.Id, 10m, false, "4321")).Tab!.TotalAmount);
        // Paying R60 cash against the R55 total leaves R5 change, which the sale must carry.
        var closed = (await tabs.CloseAsync(tab.Id, "Cash", 60m)).Tab!;
        var sale = cloud.Store.Shops["shop-1"].Transactions.Single(t => t.Id == closed.TransactionId);
        Assert.Equal((10m, 55m, 5m), (sale.DiscountAmount, sale.TotalAmount, sale.ChangeAmount));
        // ApiCalls.TryAsync captures the failure as an error, so confirming an order whose tab is
        // already closed is shown to be refused rather than throwing out of the test.
        Assert.NotNull((await ApiCalls.TryAsync(() => app.Services.GetRequiredService<IWhatsAppOrderApi>().ConfirmOrderAsync("shop-1", order.Id))).Error);
    }

    [Fact]
    public async Task The_sales_list_finds_a_sale_by_number_and_a_void_needs_a_manager_PIN()
    {
        var app = await cloud.TillSignedInAsync();
        var (order, _, _) = await WhatsAppOrderAsync(app, "404");
        var tab = (await app.Services.GetRequiredService<IWhatsAppOrderApi>().ConfirmOrderAsync("shop-1", order.Id)).Data!;
        var tabs = app.Services.GetRequiredService<ITabService>();
        // The tab is closed through the service first, so the sales page has a finished sale to
        // search for: 100 - 65 = 35 change.
        var closed = (await tabs.CloseAsync(tab.Id, "Cash", 100m)).Tab!;
        var sale = cloud.Store.Shops["shop-1"].Transactions.Single(t => t.Id == closed.TransactionId);
        Assert.Equal(35m, sale.ChangeAmount);
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/transactions");
        // Typing inside WaitForAssertion retries until the search box has rendered.
        cut.WaitForAssertion(() => cut.Find("input[aria-label='Search sales']").Input(sale.TransactionNumber), Wait);
        Click(cut, "Find receipt");
        // A sale closed from a tab carries a "TAB-" number, so its appearance shows the search
        // found it.
        cut.WaitForAssertion(() => Assert.Contains("TAB-", cut.Markup), Wait);

        using var scope = app.Services.CreateScope();
        var txs = scope.ServiceProvider.GetRequiredService<ITransactionService>();
        Assert.Contains(await txs.FindByNumberAsync("shop-1", sale.TransactionNumber), t => t.Id == sale.Id);
        // PIN 0000 is refused and 4321 accepted; voiding a sale that is already voided returns an
        // error.
        Assert.False((await txs.VoidAsync(sale.Id, new VoidRequest("Wrong table", "0000"))).Ok);
        Assert.True((await txs.VoidAsync(sale.Id, new VoidRequest("Wrong table", "4321"))).Ok);
        Assert.Equal("Voided", (await txs.GetLocalAsync("shop-1")).Single(t => t.Id == sale.Id).Status); // what the till's sales and cash-up read
        Assert.NotNull((await txs.VoidAsync(sale.Id, new VoidRequest("Again", "4321"))).Error);
    }

    [Fact]
    public async Task The_customers_page_lists_the_shops_customers_with_their_points()
    {
        var app = await cloud.TillSignedInAsync();
        using (var scope = app.Services.CreateScope())
        {
            var customers = scope.ServiceProvider.GetRequiredService<ICustomerService>();
            await customers.CreateAsync(new CreateCustomerRequest("shop-1", "Thandi", "Till405", null, "0820000405", null));
            await customers.CreateAsync(new CreateCustomerRequest("shop-1", "Bongani", "Till405", null, "0820001405", null));
        }
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/customers");
        cut.WaitForAssertion(() => Assert.Contains("Thandi Till405", cut.Markup), Wait);
        Assert.Contains("Bongani Till405", cut.Markup);
        // The count covers every customer in shop-1, including those left by other tests, so it is
        // read from the store rather than fixed.
        Assert.Contains($"{cloud.Store.Shops["shop-1"].Customers.Count} customers", cut.Markup);
    }

    [Fact]
    public async Task The_manage_page_lists_the_catalogue_and_a_stock_correction_needs_a_manager_PIN()
    {
        var app = await cloud.TillSignedInAsync();
        var (_, pap, _) = await WhatsAppOrderAsync(app, "406");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/manage");
        cut.WaitForAssertion(() => Assert.Contains("Pap 406", cut.Markup), Wait);
        var products = app.Services.GetRequiredService<IProductService>();
        // A stock correction carries its own approval; PIN 0000 is refused and 4321 sets stock to
        // 5.
        Assert.False((await products.SetStockAsync(pap.Id, new UpdateStockRequest(5, "Counted", new StockCorrectionApproval("0000", "Counted"), pap.Id))).Ok);
        Assert.True((await products.SetStockAsync(pap.Id, new UpdateStockRequest(5, "Counted", new StockCorrectionApproval("4321", "Counted"), pap.Id))).Ok);
        Assert.Equal(5m, cloud.Store.Shops["shop-1"].Products.Single(p => p.Id == pap.Id).StockQuantity);
    }

    [Fact]
    public async Task Cash_from_a_tab_a_vending_sale_and_a_laundry_deposit_moves_the_drawers_expected_cash_and_a_void_takes_it_back()
    {
        var app = await cloud.TillSignedInAsync();
        var (order, _, _) = await WhatsAppOrderAsync(app, "409");
        var tab = (await app.Services.GetRequiredService<IWhatsAppOrderApi>().ConfirmOrderAsync("shop-1", order.Id)).Data!;
        var session = app.Services.GetRequiredService<UserSession>();
        using var scope = app.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var drawers = sp.GetRequiredService<ICashDrawerService>();
        // Opens register REG-40 with a R100 float; the laundry deposits below name this drawer by
        // its id.
        var drawer = (await drawers.OpenAsync(new OpenDrawerRequest("shop-1", session.UserId!, session.FullName!, "REG-40", null, 100m, null, [], 100m))).Drawer!;
        var customer = (await sp.GetRequiredService<ICustomerService>().CreateAsync(new CreateCustomerRequest("shop-1", "Zodwa", "Till409", null, "0820000409", null)))!;
        var laundry = sp.GetRequiredService<ILaundryService>();
        // Uses the first active laundry service whose name starts with "Suit", taken from the
        // shop's existing catalogue.
        var suit = (await laundry.GetServicesAsync("shop-1", activeOnly: true)).Data!.First(x => x.Name.StartsWith("Suit"));

        var sale = (await sp.GetRequiredService<ITabService>().CloseAsync(tab.Id, "Cash", 100m)).Tab!.TransactionId!;
        var airtime = (await sp.GetRequiredService<IVendingService>().SellAirtimeAsync("shop-1", new SellAirtimeRequest("0821234409", "MTN", 10m, null)))!;
        // The airtime sale is found as the transaction whose notes hold "Vending " followed by the
        // provider reference.
        var vended = cloud.Store.Shops["shop-1"].Transactions.Single(t => t.Notes == "Vending " + airtime.ProviderReference).Id;
        // A fresh idempotency id for each job keeps the two deposits apart; only the R60 cash
        // deposit is meant to reach the drawer.
        Assert.True((await laundry.CreateAsync("shop-1", new LaundryCreateInput(Guid.NewGuid().ToString("N"), customer.Id, [new(suit.Id, 1, null, null)],
            DateTime.UtcNow.AddDays(1), null, 0, null, new LaundryPaymentInput("409:deposit", 60m, "Cash", null, drawer.Id), null))).Ok);
        // A card deposit is no cash in the drawer.
        Assert.True((await laundry.CreateAsync("shop-1", new LaundryCreateInput(Guid.NewGuid().ToString("N"), customer.Id, [new(suit.Id, 1, null, null)],
            DateTime.UtcNow.AddDays(1), null, 0, null, new LaundryPaymentInput("409:card", 60m, "Card", null, drawer.Id), null))).Ok);

        await using var ctx = CloudFixture.Blazor(app);
        // The money page's first .pos-stat shows the drawer's expected cash.
        var cut = CloudFixture.Open<TillRoot>(ctx, "/money");
        // 100 float + 65 for the tab + 10 airtime + 60 deposit.
        cut.WaitForAssertion(() => Assert.Contains("R235.00", cut.Find(".pos-stat").TextContent), Wait);
        // A void takes the tab's cash back out, and the airtime's.
        Assert.True((await sp.GetRequiredService<ITransactionService>().VoidAsync(sale, new VoidRequest("Wrong table", "4321"))).Ok);
        // This is the store's own drawer object, so the assertion after the second void reads the
        // updated values without looking it up again.
        var after = cloud.Store.Shops["shop-1"].Drawers.Single(d => d.Id == drawer.Id);
        // 235 - 65 = 170; the laundry deposit counts as cash but not as a sale.
        Assert.Equal((170m, 10m, 1), (after.ExpectedBalance, after.TotalSales, after.TotalTransactions)); // the airtime alone is left as a sale
        Assert.True((await sp.GetRequiredService<ITransactionService>().VoidAsync(vended, new VoidRequest("Wrong number", "4321"))).Ok);
        // 170 - 10 = 160, leaving only the float and the cash deposit, with no sales left.
        Assert.Equal((160m, 0m, 0), (after.ExpectedBalance, after.TotalSales, after.TotalTransactions));
        // Closing with a counted R160 that matches the expected balance must give no error.
        Assert.Null((await drawers.CloseAsync(new CloseDrawerRequest(drawer.Id, 160m, null, []))).Error);
    }

    [Fact]
    public async Task An_accepted_order_shows_on_tabs_and_its_tab_takes_two_items_a_discount_with_a_manager_PIN_and_is_paid()
    {
        var app = await cloud.TillSignedInAsync();
        var (order, _, _) = await WhatsAppOrderAsync(app, "407");
        var tab = (await app.Services.GetRequiredService<IWhatsAppOrderApi>().ConfirmOrderAsync("shop-1", order.Id)).Data!;
        // A live reference to the store's tab, so every later assertion sees the changes the page
        // makes.
        var stored = cloud.Store.Shops["shop-1"].Tabs.Single(t => t.Id == tab.Id);
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/tabs");
        cut.WaitForAssertion(() => cut.FindAll(".tab-card").Single(c => c.TextContent.Contains("Guest 407")).Click(), Wait);
        // Each added item raises the total: 65 + 25 = 90, then 90 + 40 = 130.
        foreach (var (product, total) in new[] { ("Pap 407", 90m), ("Wors 407", 130m) })
        {
            Click(cut, "Add item");
            cut.WaitForAssertion(() => cut.FindAll(".addtab-pick").Single(b => b.TextContent.Contains(product)).Click(), Wait);
            cut.WaitForAssertion(() => Assert.Contains("Pay " + Money.F(total), cut.Markup), Wait);
            Assert.Equal(total, stored.TotalAmount);
        }

        Click(cut, "Discount");
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog .pos-chip").Single(c => c.TextContent == "10%").Click(), Wait);
        // A wrong PIN typed into the dialog must bring up an alert and leave the discount at zero.
        cut.Find(".mud-dialog input[type=password]").Change("0000");
        Click(cut, "Apply");
        cut.WaitForAssertion(() => Assert.Contains("manager's PIN", cut.Find(".mud-dialog [role=alert]").TextContent), Wait);
        Assert.Equal(0m, stored.DiscountAmount);
        cut.Find(".mud-dialog input[type=password]").Change("4321");
        Click(cut, "Apply");
        // 10% of 130 is 13, leaving 117.
        cut.WaitForAssertion(() => Assert.Equal((13m, 117m), (stored.DiscountAmount, stored.TotalAmount)), Wait);

        Click(cut, "Pay");
        // Pay opens the payment page and Close tab settles the tab, after which the store shows it
        // as paid.
        Click(cut, "Close tab");
        cut.WaitForAssertion(() => Assert.Equal("Paid", stored.Status), Wait);
        Click(cut, "Back to tables");
        cut.WaitForAssertion(() => Assert.EndsWith("/tabs", ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri), Wait);
        // A paid tab drops off the tables list.
        cut.WaitForAssertion(() => Assert.DoesNotContain("Guest 407", cut.Markup), Wait);
    }

    [Fact]
    public async Task The_More_sheet_opens_tabs()
    {
        await using var ctx = CloudFixture.Blazor(await cloud.TillSignedInAsync());
        var cut = CloudFixture.Open<TillRoot>(ctx, "/transactions");
        // More is found by its aria-label; its sheet holds the Tabs button that is clicked next.
        cut.WaitForAssertion(() => cut.Find("button[aria-label=More]").Click(), Wait);
        Click(cut, "Tabs");
        cut.WaitForAssertion(() => Assert.EndsWith("/tabs", ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri), Wait);
    }

    [Fact]
    public async Task Count_stock_starts_a_stocktake_and_counts_typed_or_scanned_reach_it_or_wait_offline()
    {
        var app = await cloud.TillSignedInAsync();
        var products = app.Services.GetRequiredService<IProductService>();
        var sugar = (await products.CreateAsync(new CreateProductRequest("shop-1", "Sugar 408", "SUGAR408", 30m, 20m, "", null, null, 20)))!;
        var salt = (await products.CreateAsync(new CreateProductRequest("shop-1", "Salt 408", "SALT408", 12m, 6m, "", null, null, 9)))!;
        var queue = app.Services.GetRequiredService<StockCountQueue>();
        // Earlier tests may have left counts queued, so later checks compare against this starting
        // number.
        var queued = await queue.PendingCountAsync();
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/stock-count");
        Click(cut, "Start stocktake");
        cut.WaitForAssertion(() => Assert.Contains("Sugar 408", cut.Markup), Wait);
        // The test keeps the store's open stocktake and reads counted quantities straight from it.
        var session = cloud.Store.Shops["shop-1"].Stocktakes.Single(t => t.Status == "Open");
        StocktakeItemDto Item(ProductDto p) => session.Items.Single(i => i.ProductId == p.Id);
        AngleSharp.Dom.IElement Row(string name) => cut.FindAll(".sc-line").Single(r => r.TextContent.Contains(name));
        void Save(string name) => cut.WaitForAssertion(() => Row(name).QuerySelector("button")!.Click(), Wait);
        void Count(string name, string value) => cut.WaitForAssertion(() => Row(name).QuerySelector("input")!.Input(value), Wait);

        Save("Sugar 408");
        // Saving a line with no count is refused with a prompt, and nothing is recorded.
        cut.WaitForAssertion(() => Assert.Contains("Type or scan the count of Sugar 408 first", cut.Markup), Wait);
        Assert.Null(Item(sugar).CountedQty);
        Count("Sugar 408", "18");
        Save("Sugar 408");
        cut.WaitForAssertion(() => Assert.Contains("counted 18", Row("Sugar 408").TextContent), Wait);
        Assert.Equal(18, Item(sugar).CountedQty);
        foreach (var _ in new[] { 1, 2 })
        {
            // Each scan followed by Enter adds one to the Salt line; the lowercase code still
            // matches SALT408, so two scans give a count of 2.
            cut.WaitForAssertion(() => cut.Find("input[aria-label='Scan a product']").Input("salt408"), Wait);
            cut.WaitForAssertion(() => cut.Find("input[aria-label='Scan a product']").KeyDown("Enter"), Wait);
        }
        Save("Salt 408");
        cut.WaitForAssertion(() => Assert.Contains("counted 2", Row("Salt 408").TextContent), Wait);
        Assert.Equal(2, Item(salt).CountedQty);

        // With the till offline, the save stays in the local queue: the queue grows by one and the
        // store keeps 18.
        app.Services.GetRequiredService<AppState>().IsOnline = false;
        Count("Sugar 408", "17");
        Save("Sugar 408");
        cut.WaitForAssertion(() => Assert.Contains("kept on this till", cut.Markup), Wait);
        Assert.Equal(queued + 1, await queue.PendingCountAsync());
        Assert.Equal(18, Item(sugar).CountedQty);
        // Closing the stocktake means later tests that look for the single open stocktake in the
        // shared store do not find this one.
        session.Status = "Closed";
    }
}
