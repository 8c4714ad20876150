/*
 * Exercises the admin's sales work end to end through the shared cloud fixture. Each test builds
 * its own products, and often a cash sale through a signed-in till's services. It then either
 * renders the admin app in bUnit and clicks through its pages, or calls the admin services
 * directly. Finally it checks the rendered markup, the service results or the fixture's store.
 * Every product and customer name carries a short tag, so a test can pick out its own rows among
 * data that other tests in the "cloud" collection have already added; nothing here clears that
 * store between tests.
 */
using System.Net.Http.Json;
using belvaTo.Admin.Shared.Features.Township.Components;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Quotes;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The admin's sales jobs against the stand-in: transactions, refunds, receipts and the sales report.</summary>
[Collection("cloud")]
public sealed class SalesTests(CloudFixture cloud)
{
    /// <summary>
    /// Upper bound for every retried assertion and click below; the pages update asynchronously
    /// after service calls, so each check is repeated until it passes or this time runs out.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>A cash sale rung up on the till: two of one fresh product and one of another.</summary>
    private async Task<TransactionDto> TillSaleAsync(string tag)
    {
        // Creates two fresh products per tag, so each sale's refund limits start from zero. The
        // sale totals 2 x 21 + 1 x 18.50 = 60.50, paid with 100 cash. Callers rely on that total
        // and on the item order: milk is Items[0] and bread is Items[1].
        var till = await cloud.TillSignedInAsync();
        using var scope = till.Services.CreateScope();
        var products = scope.ServiceProvider.GetRequiredService<IProductService>();
        // The 21 and 18.5 here match the unit prices that the sale lines below charge.
        var milk = (await products.CreateAsync(new CreateProductRequest("shop-1", "Milk " + tag, "", 21m, 15m, "", null, null, 10)))!;
        var bread = (await products.CreateAsync(new CreateProductRequest("shop-1", "Bread " + tag, "", 18.5m, 12m, "", null, null, 10)))!;
        var sale = await scope.ServiceProvider.GetRequiredService<ITransactionService>().ProcessLocalFirstAsync(new ProcessTransactionRequest(
            "shop-1", till.Services.GetRequiredService<UserSession>().UserId!, null, null,
            [new TransactionItemRequest(milk.Id, 2, 21m, 0, milk.Name, milk.SKU, null, null, null, null, null),
             new TransactionItemRequest(bread.Id, 1, 18.5m, 0, bread.Name, bread.SKU, null, null, null, null, null)],
            [new PaymentRequest("Cash", 100m, null, null)], null, 0, "Sipho Dlamini", null, null, null, null));
        // Requiring Synced means the sale has reached the cloud before any admin page or service
        // looks for it.
        Assert.True(sale.Synced);
        return sale.Transaction;
    }

    /// <summary>
    /// The find and the click run inside WaitForAssertion, so they are retried after each render
    /// until a matching element exists. First throws while nothing matches, and that counts as a
    /// failed attempt rather than a test failure.
    /// </summary>
    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, Func<AngleSharp.Dom.IElement, bool> which) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(which).Click(), Wait);

    [Fact]
    public async Task A_line_refunded_from_the_sale_page_stops_at_what_was_sold_and_shows_in_the_list()
    {
        var sale = await TillSaleAsync("RF1");
        await using var ctx = CloudFixture.Blazor(await cloud.AdminSignedInAsync());
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/transactions/" + sale.Id);
        Click(cut, "button", b => b.TextContent.Trim() == "Refund");
        // Two "One more" clicks reach the 2 milk sold. The button then turns disabled, so the
        // refund quantity is capped at what was sold.
        Click(cut, "[aria-label='One more Milk RF1']", _ => true);
        Click(cut, "[aria-label='One more Milk RF1']", _ => true);
        cut.WaitForAssertion(() => Assert.True(cut.Find("[aria-label='One more Milk RF1']").HasAttribute("disabled")), Wait);
        // Stepping back to one milk makes the refund 1 x 21, which is why the button label reads
        // R21.00.
        Click(cut, "[aria-label='One less Milk RF1']", _ => true);
        Click(cut, "button", b => b.TextContent.Trim() == "Refund R21.00");
        cut.WaitForAssertion(() => Assert.Contains("Refunded R21.00.", cut.Markup), Wait);
        Assert.Contains("1 x Milk RF1", cut.Find("pre.refund-slip").TextContent);
        Click(cut, "button", b => b.TextContent.Trim() == "Done");
        // After Done, the sale page shows the refund total in its heading and the sale's
        // part-refunded status.
        cut.WaitForAssertion(() => Assert.Contains("Refunds (R21.00)", cut.Markup), Wait);
        Assert.Contains("Part refunded", cut.Markup);

        // Navigation runs inside InvokeAsync so that it happens on the renderer's dispatcher.
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/transactions"));
        // The list row shows the 21 refunded against the sale's 60.50 total.
        cut.WaitForAssertion(() => Assert.Contains("R21.00 refunded of R60.50", cut.Markup), Wait);
    }

    [Fact]
    public async Task The_server_refuses_more_than_is_left_counts_a_retry_once_and_closes_a_fully_refunded_sale()
    {
        var sale = await TillSaleAsync("RF2");
        using var scope = (await cloud.AdminSignedInAsync()).Services.CreateScope();
        var sales = scope.ServiceProvider.GetRequiredService<ITransactionService>();
        // The op string is the retry key. Sending "op-b" twice below yields the same refund
        // number, so a repeated request is counted once.
        RefundRequest Refund(string op, RefundLineRequest line) => new("Changed mind", null, [line], "Cash", null, op, null, null);

        // Asking for 3 of the 2 milk sold returns no result and an error naming the 2 that can
        // still be refunded.
        var (none, tooMany) = await sales.RefundAsync(sale.Id, Refund("op-a", new RefundLineRequest(sale.Items[0].ProductId, 3, 0, null)));
        Assert.Null(none);
        Assert.Contains("Only 2", tooMany);

        var (first, _) = await sales.RefundAsync(sale.Id, Refund("op-b", new RefundLineRequest(sale.Items[0].ProductId, 2, 0, null)));
        var (again, _) = await sales.RefundAsync(sale.Id, Refund("op-b", new RefundLineRequest(sale.Items[0].ProductId, 2, 0, null)));
        // 2 milk x 21 = 42. The bread is still unrefunded, so the sale is not yet fully refunded.
        Assert.Equal(42m, first!.Refund!.Amount);
        Assert.Equal(first.Refund.Number, again!.Refund!.Number);
        Assert.False(first.FullyRefunded);

        // Refunding the one remaining bread brings the refunds to 42 + 18.50 = 60.50, the full
        // total, so the sale closes.
        var (last, _) = await sales.RefundAsync(sale.Id, Refund("op-c", new RefundLineRequest(sale.Items[1].ProductId, 1, 1, false)));
        Assert.True(last!.FullyRefunded);
        var after = (await sales.GetByIdAsync(sale.Id))!;
        Assert.Equal(("Refunded", 60.5m), (after.Status, after.RefundedAmount));
        // Once status is Refunded and the refunded amount equals the total, RefundMath reports
        // that nothing is left to refund.
        Assert.False(RefundMath.CanRefund(after));
    }

    [Fact]
    public async Task A_receipt_opened_from_the_list_is_emailed_and_the_report_counts_sales_net_of_refunds()
    {
        var sale = await TillSaleAsync("RC1");
        var admin = await cloud.AdminSignedInAsync();
        await using var ctx = CloudFixture.Blazor(admin);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/transactions");
        // The list's receipt button is found by an aria-label built from the transaction number;
        // the receipt it opens shows that number with an "RCP-" prefix.
        Click(cut, $"[aria-label='View receipt for {sale.TransactionNumber}']", _ => true);
        cut.WaitForAssertion(() => Assert.Contains("RCP-" + sale.TransactionNumber, cut.Markup), Wait);
        Click(cut, ".mud-dialog button", b => b.TextContent.Trim() == "Email");
        cut.WaitForAssertion(() => cut.Find(".mud-dialog input[type=email]").Input("nomsa@example.com"), Wait);
        Click(cut, ".mud-dialog button", b => b.TextContent.Trim() == "Send");
        // The send is proven through the fixture's store: shop-1 must hold a delivery for this
        // transaction and address.
        cut.WaitForAssertion(() => Assert.Contains(cloud.Store.Shops["shop-1"].Deliveries, d => d.TransactionId == sale.Id && d.To == "nomsa@example.com"), Wait);

        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/transactions/report"));
        using var scope = admin.Services.CreateScope();
        // The expected figure comes from the same service: the last 30 days, up to one minute
        // ahead, as one page of up to 1000 rows.
        var today = (await scope.ServiceProvider.GetRequiredService<ITransactionService>()
            .GetByShopAsync("shop-1", DateTime.Today.AddDays(-30).ToUniversalTime(), DateTime.UtcNow.AddMinutes(1), 1, 1000)).Items;
        // Only these three statuses count. Each sale adds its total less its refunds, floored at
        // 0; for example, a 60.50 sale with 21 refunded adds 39.50.
        var kept = today.Where(t => t.Status is "Completed" or "PartialRefund" or "Refunded").Sum(t => Math.Max(0, t.TotalAmount - t.RefundedAmount));
        // Money.F gives the amount in the same format the report page prints.
        cut.WaitForAssertion(() => Assert.Contains(Money.F(kept), cut.Markup), Wait);
    }

    [Fact]
    public async Task WhatsApp_orders_come_in_priced_by_the_shop_and_show_their_status_and_an_empty_one_is_refused()
    {
        var admin = await cloud.AdminSignedInAsync();
        using var scope = admin.Services.CreateScope();
        var eggs = (await scope.ServiceProvider.GetRequiredService<IProductService>().CreateAsync(
            new CreateProductRequest("shop-1", "Eggs WA", "", 30m, 20m, "", null, null, 10)))!;
        using var http = new HttpClient { BaseAddress = new Uri(cloud.Address) };
        // Posts an order to shop-1's WhatsApp webhook. The customer name is "Customer " plus the
        // last two characters of the sender, and the order line carries no price.
        Task<HttpResponseMessage> Send(string from, decimal quantity) => http.PostAsJsonAsync("/webhooks/whatsapp/shop-1/orders",
            new { from, name = "Customer " + from[^2..], lines = new[] { new { productId = eggs.Id, quantity } } });
        // A zero quantity leaves the order empty, and the webhook answers 400.
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await Send("+27820000001", 0)).StatusCode);
        // The reply wraps the created order in an ApiResponse; Data holds it.
        var first = (await (await Send("+27820000011", 2)).Content.ReadFromJsonAsync<belvaTo.Shared.Infrastructure.Api.ApiResponse<SmartDineOrderDto>>())!.Data!;
        await Send("+27820000012", 1);
        var dine = scope.ServiceProvider.GetRequiredService<ISmartDineService>();
        // Completed is accepted, but moving the same order back to Preparing returns an Error
        // instead of an order.
        Assert.NotNull((await dine.UpdateStatusAsync(first.Id, "Completed")).Order);
        Assert.NotNull((await dine.UpdateStatusAsync(first.Id, "Preparing")).Error);

        await using var ctx = CloudFixture.Blazor(admin);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/orders/whatsapp");
        cut.WaitForAssertion(() => Assert.Contains("+27820000012", cut.Markup), Wait);
        var row = cut.FindAll("tr").First(r => r.TextContent.Contains("+27820000011"));
        // 2 x 30 = R60.00: the price comes from the shop's own product, since the webhook request
        // sent only a quantity.
        Assert.Contains("R60.00", row.TextContent);
        Assert.Contains("Completed", row.TextContent);
    }

    [Fact]
    public async Task A_lay_bye_instalment_lowers_the_balance_and_more_than_is_owed_is_refused()
    {
        var admin = await cloud.AdminSignedInAsync();
        var shop = cloud.Store.Shops["shop-1"];
        // The contract is seeded straight into the store with 500 owed and 100 paid, plus a
        // matching payment record. The Gate lock is held while both lists change.
        var laybye = new LaybyeContractDto { Id = Guid.NewGuid().ToString("N"), ContractNumber = "LB-T1", CustomerName = "Nomsa Zulu", TotalValue = 500m, TotalPaid = 100m };
        lock (cloud.Store.Gate) { shop.Laybyes.Add(laybye); shop.LaybyePayments.Add((laybye.Id, 100m, "Cash", DateTime.UtcNow)); }

        await using var ctx = CloudFixture.Blazor(admin);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/");
        IDialogReference dialog = null!;
        await cut.InvokeAsync(async () => dialog = await ctx.Services.GetRequiredService<IDialogService>().ShowAsync<LaybyeInstalmentDialog>("Instalment",
            new DialogParameters<LaybyeInstalmentDialog> { { x => x.Contract, laybye } }));
        // 100 of 500 paid shows as 20%.
        cut.WaitForAssertion(() => Assert.Contains("20% paid", cut.Markup), Wait);
        cut.WaitForAssertion(() => cut.Find(".mud-dialog input[inputmode]").Input("150"), Wait);
        // The record button's label follows the typed amount, so finding it by "R150.00" also
        // checks that the input was taken.
        Click(cut, ".mud-dialog button", b => b.TextContent.Contains("Record R150.00"));
        Assert.False((await dialog.Result.WaitAsync(Wait))!.Canceled);
        // 100 + 150 = 250 paid, leaving 500 - 250 = 250. The check reads the same instance that
        // was put in the store and passed to the dialog.
        Assert.Equal((250m, 250m), (laybye.TotalPaid, laybye.Balance));

        using var scope = admin.Services.CreateScope();
        // 300 is more than the 250 still owed, so the service throws, and its user message names
        // the remaining balance.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => scope.ServiceProvider.GetRequiredService<ILaybyeService>()
            .RecordInstalmentAsync(laybye.Id, new LaybyeInstalmentRequest(300m, "Cash", null, null)));
        Assert.Contains("more than the 250.00", error.ToUserMessage());
    }

    [Fact]
    public async Task A_quote_opened_from_the_list_is_changed_and_cancelled_and_a_new_one_waits_for_lines()
    {
        var admin = await cloud.AdminSignedInAsync();
        var sale = await TillSaleAsync("QT1");
        var quotes = admin.Services.CreateScope().ServiceProvider.GetRequiredService<QuoteService>();
        // Seeds a quote for 2 milk at 21, valid for three days.
        var (quote, _) = await quotes.SaveAsync(null, new SaveQuoteRequest("shop-1", "Lindiwe QT1", null, DateTime.Today.AddDays(3),
            [new QuoteLineDto { ProductId = sale.Items[0].ProductId, Name = "Milk QT1", Quantity = 2, UnitPrice = 21m }], null));

        await using var ctx = CloudFixture.Blazor(admin);
        // The new=1 query opens an empty new-quote dialog. Its hint is shown, and Make quote stays
        // disabled until a line is added.
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/quotes?new=1");
        cut.WaitForAssertion(() => Assert.Contains("Add at least one product", cut.Markup), Wait);
        Assert.True(cut.FindAll(".mud-dialog button").Single(b => b.TextContent.Trim() == "Make quote").HasAttribute("disabled"));
        Click(cut, ".mud-dialog button", b => b.TextContent.Trim() == "Close");

        Click(cut, "tr", r => r.TextContent.Contains("Lindiwe QT1"));
        // Changing the quantity to 5 gives 5 x 21 = R105.00.
        cut.WaitForAssertion(() => cut.Find("input[aria-label='How many Milk QT1']").Change("5"), Wait);
        Click(cut, ".mud-dialog button", b => b.TextContent.Trim() == "Save changes");
        // The total follows the typed quantity at once; Cancel quote stays disabled (a click on it is lost) until the save lands.
        cut.WaitForAssertion(() => Assert.Contains($"Quote {quote!.Number} saved", cut.Markup), Wait);
        Assert.Contains("Total R105.00", cut.Markup);
        Click(cut, ".mud-dialog button", b => b.TextContent.Trim() == "Cancel quote");
        // A cancelled quote leaves the default list; the service still finds it by number with
        // status Cancelled.
        cut.WaitForAssertion(() => Assert.DoesNotContain("Lindiwe QT1", cut.Markup), Wait);
        Assert.Equal("Cancelled", (await quotes.ListAsync("shop-1", null, quote!.Number)).Items.Single().Status);
    }

    [Fact]
    public async Task A_quote_needs_lines_is_sold_by_a_sale_that_names_it_and_then_stays_as_sold()
    {
        var till = await cloud.TillSignedInAsync();
        using var scope = till.Services.CreateScope();
        var quotes = scope.ServiceProvider.GetRequiredService<QuoteService>();
        // A quote with no lines is refused: the result is null and an error is returned.
        var (none, error) = await quotes.SaveAsync(null, new SaveQuoteRequest("shop-1", "Sizwe QT2", null, DateTime.Today, [], null));
        Assert.Null(none);
        Assert.Equal("A quote needs at least one line.", error);

        var product = (await scope.ServiceProvider.GetRequiredService<IProductService>().CreateAsync(
            new CreateProductRequest("shop-1", "Paint QT2", "", 250m, 180m, "", null, null, 10)))!;
        // The quoted 240 is below the product's 250, and the quote total is 2 x 240 = 480.
        var line = new QuoteLineDto { ProductId = product.Id, Name = product.Name, Quantity = 2, UnitPrice = 240m };
        var (quote, _) = await quotes.SaveAsync(null, new SaveQuoteRequest("shop-1", "Sizwe QT2", null, DateTime.Today, [line], null));
        Assert.Equal(480m, quote!.Total);
        // The sale charges the quoted price. Its last argument passes quote.Id, which links the
        // sale to the quote.
        var sale = await scope.ServiceProvider.GetRequiredService<ITransactionService>().ProcessLocalFirstAsync(new ProcessTransactionRequest(
            "shop-1", till.Services.GetRequiredService<UserSession>().UserId!, null, null,
            [new TransactionItemRequest(product.Id, 2, 240m, 0, product.Name, null, 250m, "Quote " + quote.Number, null, null, null)],
            [new PaymentRequest("Cash", 480m, null, null)], null, 0, "Sipho Dlamini", null, null, null, quote.Id));
        Assert.True(sale.Synced);

        // The sale turns the quote Accepted and stores the sale's transaction number on it.
        var sold = (await quotes.ListAsync("shop-1", "Accepted", "Sizwe QT2")).Items.Single();
        Assert.Equal(sale.Transaction.TransactionNumber, sold.AcceptedTransactionNumber);
        // Saving an accepted quote again is refused, even with identical lines.
        var (_, changed) = await quotes.SaveAsync(sold.Id, new SaveQuoteRequest("shop-1", "Sizwe QT2", null, DateTime.Today, [line], null));
        Assert.Contains("sold and can't be changed", changed);
    }
}
