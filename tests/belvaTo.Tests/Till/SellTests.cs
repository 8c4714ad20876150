using System.Text.Json;
using System.Text.RegularExpressions;
using belvaTo.POS.Hybrid.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Services.Realtime;
using belvaTo.Stubs.CloudApi;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TillRoot = belvaTo.POS.Hybrid.Components.App;

namespace belvaTo.Tests.Till;

/// <summary>The till's sell page and payment against the stand-in: cash with change, a short tender, a split bill, what follows a sale.</summary>
[Collection("cloud")]
public sealed class SellTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>The cashier signed in with a drawer open, two fresh products in the shop, and the sell page open.</summary>
    private async Task<(MauiApp App, BunitContext Ctx, IRenderedComponent<TillRoot> Cut, CashDrawerDto Drawer)> SellingAsync(string register)
    {
        var app = await cloud.TillSignedInAsync();
        var session = app.Services.GetRequiredService<UserSession>();
        CashDrawerDto drawer;
        using (var scope = app.Services.CreateScope())
        {
            drawer = (await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().OpenAsync(
                new OpenDrawerRequest("shop-1", session.UserId!, session.FullName!, register, null, 100m, null, [], 100m))).Drawer!;
            var products = scope.ServiceProvider.GetRequiredService<IProductService>();
            await products.CreateAsync(new CreateProductRequest("shop-1", $"Bread {register}", "", 18.5m, 12m, "", null, null, 20));
            await products.CreateAsync(new CreateProductRequest("shop-1", $"Milk {register}", "", 21m, 15m, "", null, null, 20));
        }
        app.Services.GetRequiredService<CartState>().ClearAll();
        var ctx = CloudFixture.Blazor(app);
        return (app, ctx, CloudFixture.Open<TillRoot>(ctx, "/pos"), drawer);
    }

    private static void Click(IRenderedComponent<TillRoot> cut, string selector, Func<AngleSharp.Dom.IElement, bool>? which = null) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(which ?? (_ => true)).Click(), Wait);

    private static Func<AngleSharp.Dom.IElement, bool> Text(string text) => e => e.TextContent.Trim().StartsWith(text);

    [Fact]
    public async Task A_cash_sale_refuses_a_short_tender_and_gives_change_on_enough()
    {
        var (app, ctx, cut, drawer) = await SellingAsync("REG-11");
        await using var _ = ctx;
        Click(cut, "[aria-label^='Add Bread REG-11']");
        Click(cut, "[aria-label^='Add Bread REG-11']");
        Click(cut, "[aria-label^='Add Milk REG-11']");
        cut.WaitForAssertion(() => Assert.Contains("Pay R58.00", cut.Markup), Wait);
        Click(cut, "button", Text("Pay R58.00"));

        foreach (var key in "50") Click(cut, "[aria-label=Payment] button", e => e.TextContent.Trim() == key.ToString());
        cut.WaitForAssertion(() => Assert.Contains("Short by", cut.Markup), Wait);
        Assert.True(cut.FindAll("button").Single(b => b.TextContent.Contains("Complete sale")).HasAttribute("disabled"));

        Click(cut, "[aria-label=Payment] button", e => e.TextContent.Trim() == "0");
        Click(cut, "button", e => e.TextContent.Contains("Complete sale"));
        cut.WaitForAssertion(() => Assert.Contains("Sale complete", cut.Markup), Wait);
        Assert.Contains("R442.00", cut.Markup);

        using var scope = app.Services.CreateScope();
        var after = await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().GetActiveAsync(app.Services.GetRequiredService<UserSession>().UserId!);
        Assert.Equal(158m, after!.ExpectedBalance);
        Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }

    [Fact]
    public async Task A_split_bill_takes_cash_then_card_for_what_is_left()
    {
        var (app, ctx, cut, drawer) = await SellingAsync("REG-12");
        await using var _ = ctx;
        Click(cut, "[aria-label^='Add Bread REG-12']");
        Click(cut, "[aria-label^='Add Milk REG-12']");
        Click(cut, "button", Text("Pay R39.50"));
        Click(cut, "button", Text("Split the bill"));
        foreach (var key in "20") Click(cut, "[aria-label=Payment] button", e => e.TextContent.Trim() == key.ToString());
        Click(cut, "button", Text("Add Cash"));
        cut.WaitForAssertion(() => Assert.Contains("R19.50", cut.Find("[aria-label='Split payment']").TextContent), Wait);
        Click(cut, "button", Text("Add Card"));
        Click(cut, "button", e => e.TextContent.Contains("Complete sale"));
        cut.WaitForAssertion(() => Assert.Contains("Sale complete", cut.Markup), Wait);

        using var scope = app.Services.CreateScope();
        var sale = (await scope.ServiceProvider.GetRequiredService<ITransactionService>().GetLocalAsync("shop-1", take: 1)).Single();
        Assert.Equal(["Cash", "Card"], sale.Payments.Select(p => p.Method));
        Assert.True(sale.IsSynced);
        Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }

    [Fact]
    public async Task A_held_cart_leaves_the_till_empty_and_comes_back_whole()
    {
        var (app, ctx, cut, drawer) = await SellingAsync("REG-13");
        await using var _ = ctx;
        Click(cut, "[aria-label^='Add Bread REG-13']");
        Click(cut, "[aria-label^='Add Milk REG-13']");
        Click(cut, "button", Text("Hold"));
        cut.WaitForAssertion(() => Assert.Contains("Tap a product to add it.", cut.Markup), Wait);

        Click(cut, "button", Text("Held carts"));
        Click(cut, ".pos-modal [role=button], .pos-modal button", e => e.TextContent.Contains("R39.50"));
        cut.WaitForAssertion(() => Assert.Contains("Pay R39.50", cut.Markup), Wait);
        using var scope = app.Services.CreateScope();
        Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }

    [Fact]
    public async Task A_discount_needs_a_manager_pin_and_the_sale_is_recorded_at_the_lower_total()
    {
        var (app, ctx, cut, drawer) = await SellingAsync("REG-14");
        await using var _ = ctx;
        Click(cut, "[aria-label^='Add Milk REG-14']");
        Click(cut, "[aria-label^='Add Bread REG-14']");
        Click(cut, "[aria-label^='Add Bread REG-14']");
        void Discount(string pick)
        {
            Click(cut, "button", Text("Discount"));
            Click(cut, ".pos-modal button", e => e.TextContent.Trim() == pick);
            Click(cut, "button", e => e.TextContent.Contains("Authorise & apply"));
            foreach (var digit in "4321") Click(cut, $".pos-key[aria-label=\"{digit}\"]");
        }
        // 5% of 58.00 is 2.90, which the two breads can't share evenly: the milk takes the odd cent.
        Discount("5%");
        cut.WaitForAssertion(() => Assert.Contains("Pay R55.10", cut.Markup), Wait);
        Discount("10%");
        // 10% of 58.00 spread over the units: 1.85 off each bread, 2.10 off the milk.
        cut.WaitForAssertion(() => Assert.Contains("Pay R52.20", cut.Markup), Wait);

        Click(cut, "button", Text("Pay R52.20"));
        Click(cut, "button", e => e.TextContent.Contains("Complete sale"));
        cut.WaitForAssertion(() => Assert.Contains("Sale complete", cut.Markup), Wait);
        using var scope = app.Services.CreateScope();
        var sale = (await scope.ServiceProvider.GetRequiredService<ITransactionService>().GetLocalAsync("shop-1", take: 1)).Single();
        Assert.Equal((52.20m, 5.80m, true), (sale.TotalAmount, sale.DiscountAmount, sale.IsSynced));
        Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }

    [Fact]
    public async Task A_snapscan_payment_completes_only_once_the_provider_says_paid()
    {
        var (app, ctx, cut, drawer) = await SellingAsync("REG-15");
        await using var _ = ctx;
        Click(cut, "[aria-label^='Add Milk REG-15']");
        Click(cut, "button", Text("Pay R21.00"));
        Click(cut, ".pos-paytile", Text("SnapScan"));
        var store = cloud.Store;
        QrPaymentSessionDto session = null!;
        cut.WaitForAssertion(() => session = store.Shops["shop-1"].QrSessions.Single(q => q.Amount == 21m && q.Status == "Pending"), Wait);
        Assert.True(cut.FindAll("button").Single(b => b.TextContent.Contains("Complete sale")).HasAttribute("disabled"));

        belvaTo.Stubs.CloudApi.QrPaymentRoutes.MarkPaid(store, session.Id);
        cut.WaitForAssertion(() => Assert.False(cut.FindAll("button").Single(b => b.TextContent.Contains("Complete sale")).HasAttribute("disabled")), Wait);
        Click(cut, "button", e => e.TextContent.Contains("Complete sale"));
        cut.WaitForAssertion(() => Assert.Contains("Sale complete", cut.Markup), Wait);
        using var scope = app.Services.CreateScope();
        Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }

    [Fact]
    public async Task An_account_sale_needs_credit_given_by_a_manager_and_goes_on_the_account()
    {
        var (app, ctx, cut, drawer) = await SellingAsync("REG-16");
        await using var _ = ctx;
        CustomerDto customer;
        using (var scope = app.Services.CreateScope())
            customer = (await scope.ServiceProvider.GetRequiredService<ICustomerService>().CreateAsync(
                new CreateCustomerRequest("shop-1", "Nomsa", "Khoza", null, "0825551616", null)))!;
        await cut.InvokeAsync(() => app.Services.GetRequiredService<CartState>().SetCustomer(customer.Id, "Nomsa Khoza"));
        Click(cut, "[aria-label^='Add Bread REG-16']");
        Click(cut, "button", Text("Pay R18.50"));
        Click(cut, ".pos-paytile", Text("On account"));
        Click(cut, "button", e => e.TextContent.Contains("Ask a manager to give credit"));
        foreach (var digit in "4321") Click(cut, $".pos-key[aria-label=\"{digit}\"]");
        cut.WaitForAssertion(() => Assert.False(cut.FindAll("button").Single(b => b.TextContent.Contains("Complete sale")).HasAttribute("disabled")), Wait);
        Click(cut, "button", e => e.TextContent.Contains("Complete sale"));
        cut.WaitForAssertion(() => Assert.Contains("Sale complete", cut.Markup), Wait);

        Assert.Equal(18.50m, belvaTo.Stubs.CloudApi.CreditRoutes.Summary(cloud.Store.Shops["shop-1"], customer.Id)!.Balance);
        using var check = app.Services.CreateScope();
        Assert.Null((await check.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }

    [Fact]
    public async Task The_customer_display_shows_the_cart_as_the_cashier_builds_it()
    {
        var (app, ctx, cut, drawer) = await SellingAsync("REG-17");
        await using var _ = ctx;
        var display = ctx.Render<belvaTo.POS.Hybrid.Components.CustomerDisplayRoot>();
        Assert.Contains("Your items will appear here", display.Markup);

        Click(cut, "[aria-label^='Add Bread REG-17']");
        Click(cut, "[aria-label^='Add Bread REG-17']");
        display.WaitForAssertion(() => Assert.Contains("2 × R18.50", display.Markup), Wait);
        Assert.Contains("R37.00", display.Markup);
        using var scope = app.Services.CreateScope();
        Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }

    [Fact]
    public async Task A_cash_sale_thanks_the_customer_with_the_change_marks_the_till_paid_and_its_slip_holds_the_whole_number()
    {
        var (app, ctx, cut, drawer) = await SellingAsync("REG-18");
        await using var _ = ctx;
        var display = ctx.Render<belvaTo.POS.Hybrid.Components.CustomerDisplayRoot>();
        Click(cut, "[aria-label^='Add Bread REG-18']");
        Click(cut, "button", Text("Pay R18.50"));
        foreach (var key in "50") Click(cut, "[aria-label=Payment] button", e => e.TextContent.Trim() == key.ToString());
        Click(cut, "button", e => e.TextContent.Contains("Complete sale"));
        cut.WaitForAssertion(() => Assert.Contains("Sale complete", cut.Markup), Wait);

        display.WaitForAssertion(() => Assert.Contains("Thank you!", display.Markup), Wait);
        Assert.Equal("R31.50", display.Find(".pos-change-box__val").TextContent);
        using var scope = app.Services.CreateScope();
        var number = (await scope.ServiceProvider.GetRequiredService<ITransactionService>().GetLocalAsync("shop-1", take: 1)).Single().TransactionNumber;
        var shown = app.Services.GetRequiredService<TillCartBroadcaster>().Snapshot();
        Assert.Equal(("paid", number, 31.50m), (shown.State, shown.LastSale?.TransactionNumber, shown.LastSale?.Change));

        Click(cut, "button", Text("Receipt"));
        cut.WaitForAssertion(() => Assert.Contains(number, cut.Find("pre[aria-label='Receipt text']").TextContent.Split('\n')), Wait);
        Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }

    [Fact]
    public async Task A_gold_customers_points_and_a_14_day_accounts_due_date_are_what_the_shop_records()
    {
        var shop = cloud.Store.Shops["shop-1"];
        shop.LoyaltyProgram.Tiers.Add(new LoyaltyTierDto { Name = "Gold", MinimumPoints = 1000, EarnMultiplier = 1.5m });
        try
        {
            CustomerDto customer;
            using (var admin = (await cloud.AdminSignedInAsync()).Services.CreateScope())
            {
                var sp = admin.ServiceProvider;
                customer = (await sp.GetRequiredService<ICustomerService>().CreateAsync(new CreateCustomerRequest("shop-1", "Lindiwe", "Gold", null, "0825551919", null)))!;
                Assert.True((await sp.GetRequiredService<ILoyaltyService>().AdjustPointsAsync("shop-1", new AdjustPointsRequest(customer.Id, 1000, "Welcome"))).Ok);
                Assert.True((await sp.GetRequiredService<ICreditService>().UpdateAccountAsync("shop-1", customer.Id, new UpdateCreditAccountRequest { CreditEnabled = true, TermsDays = 14 })).Ok);
            }
            var (app, ctx, cut, drawer) = await SellingAsync("REG-19");
            await using var _ = ctx;
            await cut.InvokeAsync(() => app.Services.GetRequiredService<CartState>().SetCustomer(customer.Id, "Lindiwe Gold"));
            Click(cut, "[aria-label^='Add Bread REG-19']");
            Click(cut, "button", Text("Pay R18.50"));
            cut.WaitForAssertion(() => Assert.Contains("Worth R10.00", cut.Markup), Wait);
            Click(cut, ".pos-paytile", Text("On account"));
            Click(cut, "button", e => e.TextContent.Contains("Complete sale") && !e.HasAttribute("disabled"));
            cut.WaitForAssertion(() => Assert.Contains("Sale complete", cut.Markup), Wait);

            // 18 points on R18.50, at Gold's ×1.5; the invoice falls due after the customer's 14 days.
            var earned = shop.PointsEntries.Single(e => e.CustomerId == customer.Id && e.Kind == "Earned").Item.Points;
            var invoice = CreditRoutes.Invoices(shop, customer.Id).Single();
            Assert.Equal((27, DateTime.Today.AddDays(14)), (earned, invoice.DueDate));
            Assert.Contains("Lindiwe earned 27 points", cut.Markup);
            Assert.Contains(invoice.DueDate.ToString("d MMM yyyy"), cut.Markup);
            using var scope = app.Services.CreateScope();
            Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
        }
        finally { shop.LoyaltyProgram.Tiers.RemoveAll(t => t.Name == "Gold"); }
    }

    [Fact]
    public async Task A_product_a_realtime_event_brings_in_shows_on_the_open_sell_page()
    {
        var (app, ctx, cut, drawer) = await SellingAsync("REG-20");
        await using var _ = ctx;
        cut.WaitForAssertion(() => Assert.Contains("Bread REG-20", cut.Markup), Wait);
        using var scope = app.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IProductService>().CreateAsync(new CreateProductRequest("shop-1", "Rusks REG-20", "", 32m, 20m, "", null, null, 10));
        Assert.DoesNotContain("Rusks REG-20", cut.Markup);

        foreach (var handler in scope.ServiceProvider.GetServices<IRealtimeEventHandler>())
            await handler.HandleAsync("product.created", JsonDocument.Parse("""{"names":"Rusks REG-20"}""").RootElement);
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("[aria-label^='Add Rusks REG-20']")), Wait);
        Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }

    [Fact]
    public async Task The_product_cards_and_the_join_wizard_have_rules_in_the_tills_stylesheet()
    {
        var (app, ctx, cut, drawer) = await SellingAsync("REG-21");
        await using var _ = ctx;
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "belvaTo.slnx"))) dir = dir.Parent!;
        var css = File.ReadAllText(Path.Combine(dir.FullName, "003_belvaToPOSHybrid", "wwwroot", "css", "pos.css"));
        // A modifier (block--modifier) may lean on its block's rule alone.
        void HasRules(string pattern) => Assert.All(Regex.Matches(cut.Markup, pattern).Select(m => m.Value.Split("--")[0]).Distinct(),
            c => Assert.Matches($@"\.{c}[\s,{{.:]", css));

        cut.WaitForAssertion(() => Assert.Contains("pos-product__price", cut.Markup), Wait);
        HasRules(@"\b(grid-4|pos-product[\w-]*)");
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/register"));
        cut.WaitForAssertion(() => Assert.Contains("pos-wizard__card", cut.Markup), Wait);
        HasRules(@"\bpos-wizard[\w-]*");
        using var scope = app.Services.CreateScope();
        Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }
}
