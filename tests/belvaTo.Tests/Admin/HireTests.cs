/*
 * Drives the hire shop's service and admin pages end to end against the shared cloud fixture. Each
 * test signs the owner in, makes a fresh customer and pool-table assets through IHireService, and
 * then checks the returned DTOs, the rendered markup or the fixture's store. ShopAsync runs first
 * in most tests, because it supplies the app, the scoped hire service and the customer that
 * bookings need. All four tests use one shop id, so each creates its own assets and finds them by
 * id instead of assuming the shop is empty.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The hire shop's jobs against the stand-in: equipment, a booking through its life, stickers and scan.</summary>
[Collection("cloud")]
public sealed class HireTests(CloudFixture cloud)
{
    /// <summary>
    /// Upper limit for each WaitForAssertion retry loop; a page that takes longer than this to
    /// render what a step expects fails the test.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private const string Shop = "shop-4";
    /// <summary>
    /// Uses the machine's local date, so bookings and availability windows are counted from its
    /// today.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>The hire shop's owner signed in, with the app's hire service and a new customer.</summary>
    private async Task<(MauiApp App, IHireService Hire, CustomerDto Customer)> ShopAsync(string name)
    {
        var app = await cloud.AdminSignedInAsync("jolly", "jolly-pass");
        var sp = app.Services.CreateScope().ServiceProvider;
        // The phone is "082" plus a random number from 1000000 to 9999998, since Next excludes its
        // upper bound, so repeated runs seldom repeat a customer's number.
        var customer = (await sp.GetRequiredService<ICustomerService>().CreateAsync(new CreateCustomerRequest(Shop, name, "Hire", null, "082" + Random.Shared.Next(1000000, 9999999), null)))!;
        return (app, sp.GetRequiredService<IHireService>(), customer);
    }

    /// <summary>
    /// Saves a new pool-table asset at the given rate and returns the saved DTO. Tests use its Id
    /// for bookings and its AssetNumber for messages, routes and lookups.
    /// </summary>
    private static async Task<HireAssetDto> AssetAsync(IHireService hire, string name, decimal rate) =>
        (await hire.SaveAssetAsync(Shop, new HireAssetInput(null, name, "Pool table", null, null, 1000m, rate, null, 1))).Data!;

    /// <summary>
    /// Builds a booking request for the listed asset ids with a fresh GUID string in the first
    /// slot, so no two calls share it. Every money field starts at zero, so tests add a deposit
    /// with a with-expression.
    /// </summary>
    private static HireCreateInput Booking(CustomerDto c, DateOnly from, DateOnly to, params string[] assets) =>
        new(Guid.NewGuid().ToString("N"), c.Id, from, to, [.. assets], null, null, null, 0m, false, 0m, null, null, null);

    [Fact]
    public async Task A_booking_holds_its_pieces_goes_out_comes_back_and_closes_as_a_sale_when_paid()
    {
        var (app, hire, customer) = await ShopAsync("Zola");
        var table = await AssetAsync(hire, "Green table", 300m);
        // Booked for today and tomorrow at a rate of 300: the asserted total of 600 is two
        // inclusive days at that rate, and the 100 cash deposit leaves a balance of 500.
        var booked = (await hire.CreateAsync(Shop, Booking(customer, Today, Today.AddDays(1), table.Id) with
        {
            Deposit = new HirePaymentInput("dep", 100m, "Cash", null, null),
        })).Data!;
        Assert.Equal(600m, booked.Total);
        Assert.Equal(500m, booked.Balance);

        // This booking starts tomorrow, a day the first booking already holds, so the service
        // refuses it with an error that names the asset number.
        var clash = await hire.CreateAsync(Shop, Booking(customer, Today.AddDays(1), Today.AddDays(2), table.Id));
        Assert.Contains($"{table.AssetNumber} is already booked", clash.Error);
        // Today falls inside the booking, so the table is not free for that period; two days on,
        // after the booking ends, it is free again.
        Assert.False((await hire.GetAvailabilityAsync(Shop, Today, Today)).Data!.Single(a => a.AssetId == table.Id).FreeAllPeriod);
        Assert.True((await hire.GetAvailabilityAsync(Shop, Today.AddDays(2), Today.AddDays(3))).Data!.Single(a => a.AssetId == table.Id).FreeAllPeriod);

        Assert.Equal("Out", (await hire.OutAsync(Shop, booked.Id, new HireOutInput(null, null))).Data!.Status);
        // A damaged return with no condition text is refused. The second return gives the
        // condition and adds a 150 damage charge tied to the asset number.
        var noCondition = await hire.ReturnAsync(Shop, booked.Id, new HireReturnInput([new(table.Id, true, null)], [], null));
        Assert.Contains("Say what is wrong", noCondition.Error);
        var back = (await hire.ReturnAsync(Shop, booked.Id, new HireReturnInput([new(table.Id, true, "torn cloth")], [new("Damage: torn cloth", 150m, table.AssetNumber)], null))).Data!;
        // The 150 damage charge raises the balance from 500 to 650, and the damaged table's status
        // becomes Workshop.
        Assert.Equal(("Returned", 650m), (back.Status, back.Balance));
        Assert.Equal("Workshop", (await hire.FindAssetAsync(Shop, table.AssetNumber)).Data!.Status);

        // Paying 700 against a 650 balance is refused. Paying exactly 650 closes the booking and
        // records a sale whose total is 750, the 600 hire plus the 150 damage.
        Assert.Contains("more than", (await hire.PayAsync(Shop, booked.Id, new HirePaymentInput("p0", 700m, "Card", null, null))).Error);
        var closed = (await hire.PayAsync(Shop, booked.Id, new HirePaymentInput("p1", 650m, "Card", null, null))).Data!;
        Assert.Equal(("Closed", 0m), (closed.Status, closed.Balance));
        Assert.Equal(750m, cloud.Store.Shops[Shop].Transactions.Single(t => t.Id == closed.SaleTransactionId).TotalAmount);

        // Opens the booking page in the same signed-in app to check that it shows the closed state
        // and the sale's number.
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, $"/admin/hire/bookings/{booked.Id}");
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("Closed — paid in full", cut.Markup);
            Assert.Contains("Sale " + closed.SaleTransactionNumber, cut.Markup);
        }, Wait);
    }

    [Fact]
    public async Task Cancelling_gives_the_deposit_back_and_frees_the_dates()
    {
        var (_, hire, customer) = await ShopAsync("Bongi");
        var castle = await AssetAsync(hire, "Castle", 500m);
        var b = (await hire.CreateAsync(Shop, Booking(customer, Today.AddDays(5), Today.AddDays(5), castle.Id) with
        {
            Deposit = new HirePaymentInput("dep", 200m, "Cash", null, null),
        })).Data!;
        // The booking is five days out and carries a 200 cash deposit. Cancelling brings the
        // amount paid to zero, and that day reads as free again.
        var cancelled = (await hire.CancelAsync(Shop, b.Id, new HireCancelInput("c1", "Rained out", null, null))).Data!;
        Assert.Equal(("Cancelled", 0m), (cancelled.Status, cancelled.AmountPaid));
        Assert.True((await hire.GetAvailabilityAsync(Shop, Today.AddDays(5), Today.AddDays(5))).Data!.Single(a => a.AssetId == castle.Id).FreeAllPeriod);
    }

    [Fact]
    public async Task A_stickers_code_opens_its_piece()
    {
        var (app, hire, _) = await ShopAsync("Sipho");
        var table = await AssetAsync(hire, "Red table", 250m);
        // Exactly one sticker is expected, for the one asset asked for.
        var sticker = Assert.Single((await hire.GetStickersAsync(Shop, [table.Id])).Data!);
        // Leading whitespace is trimmed, and an opening XML declaration is rewritten to "<svg", so
        // an SVG with or without that declaration passes the same StartsWith check.
        Assert.StartsWith("<svg", sticker.Svg.TrimStart().Replace("<?xml", "<svg"));
        // Sets 90 as the plan's days interval and 12 as its hires interval; the dialog step below
        // must leave both untouched.
        Assert.True((await hire.SetServicePlanAsync(Shop, table.Id, new HireServicePlanInput(90, 12))).Ok);

        await using var ctx = CloudFixture.Blazor(app);
        // The route takes the asset number without its "A-" prefix and leading zeros, so "A-0007"
        // opens "/admin/hire/a/7".
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/hire/a/" + table.AssetNumber.Replace("A-", "").TrimStart('0'));
        cut.WaitForAssertion(() => Assert.Contains($"{table.AssetNumber} · Red table", cut.Markup), Wait);

        // Its own service plan survives the plan dialog saved unchanged.
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Service plan").Click(), Wait);
        // The dialog's last button is taken as its save action and is pressed without changing any
        // field.
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog button").Last().Click(), Wait);
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".mud-dialog")), Wait);
        // The asset is read back after the dialog has closed, so a save that reset the plan would
        // show here.
        var kept = (await hire.FindAssetAsync(Shop, table.AssetNumber)).Data!;
        Assert.Equal((90, 12), (kept.ServiceEveryDays, kept.ServiceEveryHires));
    }

    [Fact]
    public async Task A_placement_lands_on_its_venue_where_takings_are_collected_a_piece_taken_back_and_the_deal_changed()
    {
        var (app, hire, _) = await ShopAsync("Venue");
        // Two assets at 200 each, to be placed at a new venue through the page.
        var (blue, black) = (await AssetAsync(hire, "Blue table", 200m), await AssetAsync(hire, "Black table", 200m));
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/hire/venues/new");
        // Act wraps each UI step in WaitForAssertion, retrying it until the rendered page allows
        // it or Wait runs out.
        void Act(Action step) => cut.WaitForAssertion(step, Wait);
        AngleSharp.Dom.IElement Button(string text) => cut.FindAll("button").First(b => b.TextContent.Trim().StartsWith(text));
        // Finds an input through the for attribute of the label that has exactly this text.
        AngleSharp.Dom.IElement Field(string label) => cut.Find("#" + cut.FindAll("label").First(l => l.TextContent.Trim() == label).GetAttribute("for"));

        Act(() => Field("Venue name").Input("Corner Tavern"));
        // With no pieces chosen, the button counts 0 and is disabled; choosing both pieces changes
        // its text to "Place 2".
        Act(() => Assert.True(Button("Place 0 at the venue").HasAttribute("disabled")));
        foreach (var t in new[] { blue, black }) Act(() => cut.FindAll("button.nv-asset").First(b => b.TextContent.Contains(t.AssetNumber)).Click());
        Act(() => Button("Place 2 at the venue").Click());
        Act(() => Assert.Contains("Corner Tavern", cut.Find(".mud-main-content").TextContent));
        // The newest placement in the shop's store is the one just made, and the page must have
        // navigated to that placement's route.
        var venue = cloud.Store.Shops[Shop].HirePlacements.Last().Placement;
        Assert.EndsWith($"/admin/hire/venues/{venue.Id}", ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri);

        Act(() => Button("Collect").Click());
        Act(() => Field($"{blue.AssetNumber} Blue table").Input("100"));
        Act(() => Button("Save · ").Click());
        // Non-breaking spaces are turned into plain spaces, so the amount matches whatever spacing
        // the money formatter used. The 100 entered for the blue table shows as R60.00 collected.
        Act(() => Assert.Contains("Collected R60.00", cut.Find(".mud-main-content").TextContent.Replace("\u00a0", " ")));

        Act(() => Button("Take back").Click());
        // Ticks only the first piece in the take-back dialog, so one of the two stays at the
        // venue.
        Act(() => cut.FindAll(".mud-dialog .mud-checkbox input").First().Change(true));
        Act(() => Button("Take back 1").Click());
        Act(() => Assert.Contains("Taken back", cut.Find("tbody").TextContent));

        Act(() => Button("Change deal").Click());
        Act(() => Field("Your share").Input("50"));
        Act(() => cut.FindAll(".mud-dialog button").Last().Click());
        Act(() => Assert.Contains("Coin share 50% to you", cut.Markup));
        // The placement read earlier is checked after the page steps: 60 collected, a 50% share
        // and one piece still here. It must therefore reflect what the page saved.
        Assert.Equal((60m, 50m, 1), (venue.Collected, venue.OurSharePercent, venue.Here.Count()));
        // Navigates inside the renderer's dispatcher, then expects the venues list to show the
        // placement by its number and venue name.
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo("/admin/hire/venues"));
        Act(() => Assert.Contains($"{venue.PlacementNumber} · Corner Tavern", cut.Find("tbody").TextContent));
    }
}
