/*
 * Puts a sale through the till app as its cashier, works out that cashier's takings for today
 * straight from the fixture's store, and then opens the admin live-tills page. The test checks
 * that the cashier's row shows that amount and that the live count agrees with the cards on
 * screen. A till snapshot three hours old is planted in the store before the page opens, so the
 * count has to leave it out.
 */
using belvaTo.Admin.Shared.Features.Workforce;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The owner's live tills page against the stand-in: today's takings by cashier.</summary>
[Collection("cloud")]
public sealed class LiveTillsTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task A_sale_on_the_till_shows_in_the_cashiers_takings_for_today()
    {
        var till = await cloud.TillSignedInAsync();
        var session = till.Services.GetRequiredService<UserSession>();
        using (var scope = till.Services.CreateScope())
        {
            var sp = scope.ServiceProvider;
            // The drawer opens with a 100 float. Two units at 37.25 come to 74.50, paid with 100
            // cash, and the drawer is closed before the page is checked.
            var drawer = (await sp.GetRequiredService<ICashDrawerService>().OpenAsync(
                new OpenDrawerRequest("shop-1", session.UserId!, session.FullName!, "REG-21", null, 100m, null, [], 100m))).Drawer!;
            var product = (await sp.GetRequiredService<IProductService>().CreateAsync(
                new CreateProductRequest("shop-1", "Samp 2kg REG-21", "", 37.25m, 25m, "", null, null, 20)))!;
            var sale = await sp.GetRequiredService<ITransactionService>().ProcessLocalFirstAsync(new ProcessTransactionRequest("shop-1", session.UserId!, null, drawer.Id,
                [new TransactionItemRequest(product.Id, 2, 37.25m, 0, product.Name, null, null, null, null, null, null)],
                [new PaymentRequest("Cash", 100m, null, null)], null, 0, session.FullName, null, null, null, null));
            // The sale must have reached the store, because the takings below are read from there.
            Assert.True(sale.Synced, sale.Error);
            Assert.Null((await sp.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
        }
        // Other tests sell as Sipho too, so today's takings are everything he sold today.
        decimal takings;
        // Store reads and writes are done under its Gate lock. The sum keeps this cashier's
        // non-voided sales since the shop day's start and subtracts any refunded amounts.
        lock (cloud.Store.Gate)
            takings = cloud.Store.Shops["shop-1"].Transactions.Where(t => t.CashierId == session.UserId && t.TransactionDate >= ShopDay.StartUtc() && t.Status != "Voided")
                .Sum(t => t.TotalAmount - t.RefundedAmount);

        // A till that last showed a cart three hours ago is listed, but not counted as live now.
        lock (cloud.Store.Gate)
            cloud.Store.Shops["shop-1"].TillCarts["REG-QUIET"] = new TillCartSnapshotDto
                { TillId = "till-quiet", ShopId = "shop-1", CashierName = "Quiet Till", RegisterName = "REG-QUIET", UpdatedAt = DateTime.UtcNow.AddHours(-3) };

        // The admin is signed in as a separate app and renders the page in its own bUnit context.
        var admin = await cloud.AdminSignedInAsync();
        await using var ctx = CloudFixture.Blazor(admin);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/live-tills");

        cut.WaitForAssertion(() =>
        {
            var row = cut.FindAll(".till-row").Single(r => r.TextContent.Contains("Sipho Dlamini"));
            Assert.Contains(Wf.R(takings), row.TextContent);
        }, Wait);
        // Every other till card here was pushed during this run; the cashiers selling without one count too.
        var tills = cut.FindAll(".glass-card.is-clickable");
        Assert.Contains(tills, c => c.TextContent.Contains("Quiet Till"));
        var live = cut.FindAll(".stat-card-content").Single(c => c.TextContent.Contains("Tills live now")).QuerySelector(".stat-value")!.TextContent;
        // The quiet till's card is shown but not counted, and each "Selling · last sale" line adds
        // one. For example, 3 cards and 2 such lines give 4 live.
        Assert.Equal(tills.Count - 1 + cut.FindAll(".ix-muted").Count(e => e.TextContent.StartsWith("Selling · last sale")), int.Parse(live));
    }
}
