/*
 * Drives the admin app's Smart Dine screens end to end against the cloud fixture. A fresh menu is
 * created through the category and product services, then several screens are rendered, each in
 * its own bUnit context. The tests assert that an order placed on one screen shows up on the
 * others while they stay open. Every screen gets a NavigationManager rooted at the fixture's
 * address, so relative hub connections and reloads resolve there. The second test drives the
 * SnapScan payment page through bad and good query strings, then flips the QR session to paid
 * directly in the store.
 */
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
    /// <summary>
    /// Upper bound for every WaitForAssertion retry loop. The screens update asynchronously over
    /// the hub, so assertions poll until they pass or this runs out.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>The screens open their hub at their own origin; here that origin is the cloud stand-in itself.</summary>
    private sealed class CloudOrigin : NavigationManager
    {
        /// <summary>
        /// Initialize takes the base URI and the current URI. Both are set to the fixture address
        /// with exactly one trailing slash, so an address given with or without a slash resolves
        /// the same way in ToAbsoluteUri and ToBaseRelativePath.
        /// </summary>
        public CloudOrigin(string address) => Initialize(address.TrimEnd('/') + "/", address.TrimEnd('/') + "/");

        /// <summary>
        /// Navigation is only recorded: the URI is made absolute and LocationChanged fires. That
        /// lets the rendered router follow the move and lets tests read the new Uri, but nothing is
        /// fetched.
        /// </summary>
        protected override void NavigateToCore(string uri, NavigationOptions options)
        {
            Uri = ToAbsoluteUri(uri).ToString();
            // False marks the change as not coming from an intercepted link click.
            NotifyLocationChanged(false);
        }
    }

    /// <summary>A screen of the admin app (signed in, as the shop's own device) on <paramref name="uri"/>.</summary>
    private async Task<(BunitContext Ctx, IRenderedComponent<AdminRoot> Cut)> ScreenAsync(string uri)
    {
        // Each screen gets its own signed-in app and bUnit context, so screens share only the
        // fixture's store and hub, not client state.
        var ctx = CloudFixture.Blazor(await cloud.AdminSignedInAsync());
        // With dependency injection the last registration wins, so the screen resolves this origin
        // instead of the default navigation manager.
        ctx.Services.AddSingleton<NavigationManager>(new CloudOrigin(cloud.Address));
        return (ctx, CloudFixture.Open<AdminRoot>(ctx, uri));
    }

    /// <summary>
    /// The find and the click both happen inside the retry loop. A button that has not rendered yet
    /// makes First throw, and the click is retried until Wait runs out.
    /// </summary>
    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, Func<AngleSharp.Dom.IElement, bool> which) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(which).Click(), Wait);

    /// <summary>
    /// Creates a category and two products whose names carry the tag, so tests sharing the
    /// collection fixture don't collide on names. The burger goes to the Kitchen station at 65 and
    /// the drink to the Bar at 18.
    /// </summary>
    private async Task<(ProductDto Burger, ProductDto Coke)> MenuAsync(string tag)
    {
        // Service calls need a scope from the signed-in app's provider; the scope is disposed when
        // the method returns.
        using var scope = (await cloud.AdminSignedInAsync()).Services.CreateScope();
        var categories = scope.ServiceProvider.GetRequiredService<ICategoryService>();
        var products = scope.ServiceProvider.GetRequiredService<IProductService>();
        var food = (await categories.CreateAsync(new CreateCategoryRequest("shop-1", "Food " + tag, null, 0, null)))!;
        var burger = (await products.CreateAsync(new CreateProductRequest("shop-1", "Burger " + tag, "", 65m, 30m, food.Id, null, null, 20, PrepStation: "Kitchen", PrepTimeMinutes: 12)))!;
        var coke = (await products.CreateAsync(new CreateProductRequest("shop-1", "Coke " + tag, "", 18m, 9m, food.Id, null, null, 20, PrepStation: "Bar", PrepTimeMinutes: 1)))!;
        return (burger, coke);
    }

    [Fact]
    public async Task An_order_placed_at_the_kiosk_reaches_the_kitchen_bar_and_board_live_and_its_reloaded_tracker_follows_it()
    {
        await MenuAsync("SD1");
        // The three staff screens open before the order exists, so seeing it later shows it
        // arrived live rather than on first load.
        var (kitchenCtx, kitchen) = await ScreenAsync("/smart-dine/kitchen/shop-1");
        var (barCtx, bar) = await ScreenAsync("/smart-dine/bar/shop-1");
        var (boardCtx, board) = await ScreenAsync("/smart-dine/display/shop-1");
        await using var _ = kitchenCtx; await using var __ = barCtx; await using var ___ = boardCtx;
        // Waiting for the kitchen heading makes sure a staff screen has rendered before the kiosk
        // starts.
        kitchen.WaitForAssertion(() => Assert.Contains("Kitchen display", kitchen.Markup), Wait);

        // The table query value is expected to become the order's TableNumber, checked as "7"
        // below.
        var (kioskCtx, kiosk) = await ScreenAsync("/order/shop-1?table=7");
        await using var ____ = kioskCtx;
        // Adds one burger and two drinks, then opens the cart through the sticky bar. It runs
        // twice because the cart is emptied in between.
        void Choose()
        {
            Click(kiosk, ".product-card", c => c.TextContent.Contains("Burger SD1"));
            Click(kiosk, ".product-card", c => c.TextContent.Contains("Coke SD1"));
            Click(kiosk, ".product-card", c => c.TextContent.Contains("Coke SD1"));
            Click(kiosk, ".sticky-bar", _ => true);
        }
        Choose();
        Click(kiosk, "button", b => b.TextContent.Trim() == "Review my order");
        // The first review attempt has no name, so validation must stop it.
        kiosk.WaitForAssertion(() => Assert.Contains("Please enter your name.", kiosk.Markup), Wait);
        kiosk.Find("input[placeholder='e.g. Sarah']").Change("Zanele SD1");
        Click(kiosk, "button", b => b.TextContent.Trim() == "Review my order");
        kiosk.WaitForAssertion(() => Assert.Contains("Estimated wait", kiosk.Markup), Wait);
        // Both lines are removed, leaving an empty cart, which placing the order must refuse.
        Click(kiosk, "[aria-label='Remove Burger SD1']", _ => true);
        Click(kiosk, "[aria-label='Remove Coke SD1']", _ => true);
        Click(kiosk, "button.btn-primary.btn-lg", _ => true);
        kiosk.WaitForAssertion(() => Assert.Contains("Add something to your order first.", kiosk.Markup), Wait);
        Click(kiosk, "button", b => b.TextContent.Contains("Edit order"));
        Choose();
        Click(kiosk, "button", b => b.TextContent.Trim() == "Review my order");
        Click(kiosk, "button.btn-primary.btn-lg", b => b.TextContent.Contains("Place order"));
        // The guest is asked how to pay; paying at the counter reloads the page on the order's
        // tracker, which follows the order through its own hub.
        kiosk.WaitForAssertion(() => Assert.Contains("How would you like to pay?", kiosk.Markup), Wait);
        Click(kiosk, "button", b => b.TextContent.Contains("Pay at the counter"));
        var nav = kioskCtx.Services.GetRequiredService<NavigationManager>();
        // The order is read from the store only after the tracker navigation, by which point it
        // must exist.
        kiosk.WaitForAssertion(() => Assert.Contains("?track=", nav.Uri), Wait);
        var order = cloud.Store.Shops["shop-1"].DineOrders.Single(o => o.CustomerName == "Zanele SD1");
        // One burger at 65 plus two drinks at 18 gives 65 + 36 = 101.
        Assert.Equal((101m, "Bar", "7"), (order.TotalAmount, order.PrepStation, order.TableNumber));
        // ToBaseRelativePath strips the fixture origin, and the leading slash is put back. Open
        // then gets an app-relative route with its track query, as a fresh page load would.
        var (trackerCtx, tracker) = await ScreenAsync(nav.ToBaseRelativePath(nav.Uri).Insert(0, "/"));
        await using var _____ = trackerCtx;
        tracker.WaitForAssertion(() => Assert.Contains("Ready in about", tracker.Markup), Wait);

        kitchen.WaitForAssertion(() => Assert.Contains("Zanele SD1", kitchen.Markup), Wait);
        bar.WaitForAssertion(() => Assert.Contains("Zanele SD1", bar.Markup), Wait);
        board.WaitForAssertion(() => Assert.Contains("Zanele SD1", board.Markup), Wait);

        // Accept is matched by the card that holds the guest's name, two parents up from the
        // button, so another order's Accept is never clicked.
        Click(kitchen, "button", b => b.TextContent.Trim() == "Accept" && b.ParentElement!.ParentElement!.TextContent.Contains("Zanele SD1"));
        // Once the kitchen accepts, the bar's card for the same order must offer Mark ready.
        bar.WaitForAssertion(() => Assert.Contains("Mark ready", bar.FindAll(".bar-card").Single(d => d.TextContent.Contains("Zanele SD1")).TextContent), Wait);
        // The kitchen steps are clicked in this order. Each button is looked up afresh because the
        // previous click re-renders the card.
        foreach (var step in new[] { "Start cooking", "Send to oven", "Mark ready" })
            Click(kitchen, "button", b => b.TextContent.Trim() == step);
        // The final kitchen step must reach both the board and the reloaded tracker live.
        board.WaitForAssertion(() => Assert.Contains("On its way to table 7", board.Markup), Wait);
        tracker.WaitForAssertion(() => Assert.Contains("We're bringing it to table 7", tracker.Markup), Wait);
    }

    [Fact]
    public async Task SnapScan_for_a_guest_shows_the_code_waits_unpaid_and_confirms_once_paid_and_refuses_a_bad_amount_or_order()
    {
        // Only the burger is needed: two at 65 make the 130.00 used in the good query string.
        var (burger, _) = await MenuAsync("SD2");
        using var scope = (await cloud.AdminSignedInAsync()).Services.CreateScope();
        // The order is placed through the service rather than the kiosk, with QR as its payment
        // method.
        var (order, _) = await scope.ServiceProvider.GetRequiredService<ISmartDineService>().PlaceOrderAsync(new PlaceSmartDineOrderRequest(
            "shop-1", "Pay SD2", null, null, [new SmartDineItemDto { ProductId = burger.Id, Quantity = 2 }], null, "QR"));
        // The payment page is opened signed out, as a guest's phone would open it.
        var ctx = CloudFixture.Blazor(await cloud.AdminSignedOutAsync());
        ctx.Services.AddSingleton<NavigationManager>(new CloudOrigin(cloud.Address));
        await using var _ = ctx;
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // An unknown order id with the right amount must fail to produce a QR code.
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/order/shop-1/pay/snapscan?orderId=no-such-order&amount=130.00");
        cut.WaitForAssertion(() => Assert.Contains("We couldn't create a QR code just now.", cut.Markup), Wait);
        Click(cut, "button", b => b.TextContent.Contains("Back to my order"));
        // The real order with amount 0 must be reported as not found.
        await cut.InvokeAsync(() => nav.NavigateTo($"/order/shop-1/pay/snapscan?orderId={order!.Id}&amount=0"));
        cut.WaitForAssertion(() => Assert.Contains("We couldn't find this payment.", cut.Markup), Wait);
        Click(cut, "button", b => b.TextContent.Contains("Back to my order"));

        await cut.InvokeAsync(() => nav.NavigateTo($"/order/shop-1/pay/snapscan?orderId={order!.Id}&amount=130.00"));
        cut.WaitForAssertion(() => Assert.Contains("Waiting for your payment", cut.Markup), Wait);
        // Last picks the most recently added session with amount 130.
        var session = cloud.Store.Shops["shop-1"].QrSessions.Last(q => q.Amount == 130m);
        Assert.Equal("Pending", session.Status);

        // The payment is marked paid only in the store; the open page must pick this up by itself
        // and show the confirmation.
        QrPaymentRoutes.MarkPaid(cloud.Store, session.Id);
        cut.WaitForAssertion(() => Assert.Contains("Payment received", cut.Markup), Wait);
    }
}
