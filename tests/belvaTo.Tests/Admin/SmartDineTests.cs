using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Stubs.CloudApi;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>Smart Dine against the stand-in: the guest's kiosk, the kitchen, bar and status screens kept live through SmartDineHub, and SnapScan.</summary>
[Collection("cloud")]
public sealed class SmartDineTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>The screens open their hub at their own origin; here that origin is the cloud stand-in itself.</summary>
    private sealed class CloudOrigin : NavigationManager
    {
        public CloudOrigin(string address) => Initialize(address.TrimEnd('/') + "/", address.TrimEnd('/') + "/");

        protected override void NavigateToCore(string uri, NavigationOptions options)
        {
            Uri = ToAbsoluteUri(uri).ToString();
            NotifyLocationChanged(false);
        }
    }

    /// <summary>A screen of the admin app (signed in, as the shop's own device) on <paramref name="uri"/>.</summary>
    private async Task<(BunitContext Ctx, IRenderedComponent<AdminRoot> Cut)> ScreenAsync(string uri)
    {
        var ctx = CloudFixture.Blazor(await cloud.AdminSignedInAsync());
        ctx.Services.AddSingleton<NavigationManager>(new CloudOrigin(cloud.Address));
        return (ctx, CloudFixture.Open<AdminRoot>(ctx, uri));
    }

    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, Func<AngleSharp.Dom.IElement, bool> which) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(which).Click(), Wait);

    private async Task<(ProductDto Burger, ProductDto Coke)> MenuAsync(string tag)
    {
        using var scope = (await cloud.AdminSignedInAsync()).Services.CreateScope();
        var categories = scope.ServiceProvider.GetRequiredService<ICategoryService>();
        var products = scope.ServiceProvider.GetRequiredService<IProductService>();
        var food = (await categories.CreateAsync(new CreateCategoryRequest("shop-1", "Food " + tag, null, 0, null)))!;
        var burger = (await products.CreateAsync(new CreateProductRequest("shop-1", "Burger " + tag, "", 65m, 30m, food.Id, null, null, 20, PrepStation: "Kitchen", PrepTimeMinutes: 12)))!;
        var coke = (await products.CreateAsync(new CreateProductRequest("shop-1", "Coke " + tag, "", 18m, 9m, food.Id, null, null, 20, PrepStation: "Bar", PrepTimeMinutes: 1)))!;
        return (burger, coke);
    }

    [Fact]
    public async Task An_order_placed_at_the_kiosk_reaches_the_kitchen_bar_and_board_live_and_moves_on_them_and_an_empty_one_is_refused()
    {
        await MenuAsync("SD1");
        var (kitchenCtx, kitchen) = await ScreenAsync("/smart-dine/kitchen/shop-1");
        var (barCtx, bar) = await ScreenAsync("/smart-dine/bar/shop-1");
        var (boardCtx, board) = await ScreenAsync("/smart-dine/display/shop-1");
        await using var _ = kitchenCtx; await using var __ = barCtx; await using var ___ = boardCtx;
        kitchen.WaitForAssertion(() => Assert.Contains("Kitchen display", kitchen.Markup), Wait);

        var (kioskCtx, kiosk) = await ScreenAsync("/order/shop-1?table=7");
        await using var ____ = kioskCtx;
        Click(kiosk, ".product-card", c => c.TextContent.Contains("Burger SD1"));
        Click(kiosk, ".product-card", c => c.TextContent.Contains("Coke SD1"));
        Click(kiosk, ".sticky-bar", _ => true);
        kiosk.WaitForAssertion(() => kiosk.Find("input[placeholder='e.g. Sarah']").Change("Zanele SD1"), Wait);
        Click(kiosk, "button", b => b.TextContent.Trim() == "Review my order");
        kiosk.WaitForAssertion(() => Assert.Contains("Estimated wait", kiosk.Markup), Wait);
        Click(kiosk, "[aria-label='Remove Burger SD1']", _ => true);
        Click(kiosk, "[aria-label='Remove Coke SD1']", _ => true);
        Click(kiosk, "button.btn-primary.btn-lg", _ => true);
        kiosk.WaitForAssertion(() => Assert.Contains("Add something to your order first.", kiosk.Markup), Wait);

        using var scope = (await cloud.AdminSignedInAsync()).Services.CreateScope();
        var dine = scope.ServiceProvider.GetRequiredService<ISmartDineService>();
        var (burger, coke) = (cloud.Store.Shops["shop-1"].Products.First(p => p.Name == "Burger SD1"), cloud.Store.Shops["shop-1"].Products.First(p => p.Name == "Coke SD1"));
        var (order, _) = await dine.PlaceOrderAsync(new PlaceSmartDineOrderRequest("shop-1", "Zanele SD1", null, "7",
            [new SmartDineItemDto { ProductId = burger.Id, Quantity = 1 }, new SmartDineItemDto { ProductId = coke.Id, Quantity = 2 }], null, "QR"));
        Assert.Equal((101m, "Bar"), (order!.TotalAmount, order.PrepStation));

        kitchen.WaitForAssertion(() => Assert.Contains("Zanele SD1", kitchen.Markup), Wait);
        bar.WaitForAssertion(() => Assert.Contains("Zanele SD1", bar.Markup), Wait);
        board.WaitForAssertion(() => Assert.Contains("Zanele SD1", board.Markup), Wait);

        Click(kitchen, "button", b => b.TextContent.Trim() == "Accept" && b.ParentElement!.ParentElement!.TextContent.Contains("Zanele SD1"));
        bar.WaitForAssertion(() => Assert.Contains("Mark ready", bar.FindAll(".bar-card").Single(d => d.TextContent.Contains("Zanele SD1")).TextContent), Wait);
        foreach (var step in new[] { "Start cooking", "Send to oven", "Mark ready" })
            Click(kitchen, "button", b => b.TextContent.Trim() == step);
        board.WaitForAssertion(() => Assert.Contains("On its way to table 7", board.Markup), Wait);
    }

    [Fact]
    public async Task SnapScan_shows_the_code_waits_unpaid_and_confirms_once_the_provider_is_paid()
    {
        var (burger, _) = await MenuAsync("SD2");
        var (ctx, cut) = await ScreenAsync("/");
        await using var _ = ctx;
        using var scope = (await cloud.AdminSignedInAsync()).Services.CreateScope();
        var (order, _) = await scope.ServiceProvider.GetRequiredService<ISmartDineService>().PlaceOrderAsync(new PlaceSmartDineOrderRequest(
            "shop-1", "Pay SD2", null, null, [new SmartDineItemDto { ProductId = burger.Id, Quantity = 2 }], null, "QR"));
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo($"/order/shop-1/pay/snapscan?orderId={order!.Id}&amount=130.00"));
        cut.WaitForAssertion(() => Assert.Contains("Waiting for your payment", cut.Markup), Wait);
        var session = cloud.Store.Shops["shop-1"].QrSessions.Last(q => q.Amount == 130m);
        Assert.Equal("Pending", session.Status);

        QrPaymentRoutes.MarkPaid(cloud.Store, session.Id);
        cut.WaitForAssertion(() => Assert.Contains("Payment received", cut.Markup), Wait);
    }
}
