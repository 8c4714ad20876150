using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using TillRoot = belvaTo.POS.Hybrid.Components.App;

namespace belvaTo.Tests.Till;

/// <summary>The till's laundry against the stand-in: taking an order in with a deposit and its ready time, and the list by stage with its counts.</summary>
[Collection("cloud")]
public sealed class LaundryTillTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private static void Click(IRenderedComponent<TillRoot> cut, string selector, Func<AngleSharp.Dom.IElement, bool>? which = null) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(which ?? (_ => true)).Click(), Wait);

    private static async Task<CustomerDto> CustomerAsync(MauiApp app, string name)
    {
        using var scope = app.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<ICustomerService>().CreateAsync(
            new CreateCustomerRequest("shop-1", name, "Till", null, "083" + Random.Shared.Next(1000000, 9999999), null)))!;
    }

    /// <summary>Letters that keep a name apart from the other tests' customers.</summary>
    private static string Unique() => new(Guid.NewGuid().ToString("N").Select(c => (char)('a' + c % 26)).Take(6).ToArray());

    /// <summary>The intake page open with a new customer chosen as the cashier does.</summary>
    private async Task<(MauiApp App, BunitContext Ctx, IRenderedComponent<TillRoot> Cut, CustomerDto Customer)> IntakeAsync(string first)
    {
        var app = await cloud.TillSignedInAsync();
        var name = first + Unique();
        var customer = await CustomerAsync(app, name);
        var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/laundry/new");
        Click(cut, "button", b => b.TextContent.Contains("Choose the customer"));
        cut.WaitForAssertion(() => cut.Find("input[placeholder='Phone, name or email']").Input(name), Wait);
        Click(cut, ".pos-device--clickable", b => b.TextContent.Contains(name));
        return (app, ctx, cut, customer);
    }

    /// <summary>The customer's one order, once Create order has reached the stand-in.</summary>
    private static async Task<LaundryOrderDto> OrderAsync(MauiApp app, IRenderedComponent<TillRoot> cut, CustomerDto customer)
    {
        using var scope = app.Services.CreateScope();
        var laundry = scope.ServiceProvider.GetRequiredService<ILaundryService>();
        LaundryOrderDto? order = null;
        await cut.WaitForAssertionAsync(async () => order = Assert.Single((await laundry.GetOrdersAsync("shop-1", customerId: customer.Id)).Data!.Items), Wait);
        return order!;
    }

    [Fact]
    public async Task Intake_takes_the_customer_lines_per_piece_and_per_kg_and_a_half_deposit()
    {
        var (app, ctx, cut, customer) = await IntakeAsync("Nomsa");
        await using var _ = ctx;
        Click(cut, "[aria-label^='Add Shirt']");
        Click(cut, "[aria-label^='Add Shirt']");
        Click(cut, "[aria-label^='Add Wash']");
        Click(cut, ".pos-chip", b => b.TextContent.Contains("Stain"));
        cut.WaitForAssertion(() => Assert.Contains("Create order · R80.00", cut.Markup), Wait);
        Click(cut, ".pos-chip", b => b.TextContent.StartsWith("Half"));
        Click(cut, "button", b => b.TextContent.Contains("Create order"));
        cut.WaitForAssertion(() => Assert.Contains("created", cut.Find(".pos-alert--success").TextContent), Wait);

        var order = await OrderAsync(app, cut, customer);
        Assert.Equal(80m, order.Total);
        Assert.Equal(40m, order.Balance);
        Assert.Equal(["Shirt washed & ironed", "Wash & fold"], order.Lines.Select(l => l.Name));
        Assert.Equal(2, order.Lines[0].Pieces);
        Assert.Equal("Stain", order.Lines[0].Notes);
        // Ready by was left as it was: two days on, at four.
        Assert.Equal(DateTime.Today.AddDays(2).AddHours(16), order.DueAt.ToLocalTime());
    }

    [Fact]
    public async Task Intake_keeps_the_ready_by_time_typed_and_a_full_deposit_follows_a_line_taken_off()
    {
        var (app, ctx, cut, customer) = await IntakeAsync("Sizwe");
        await using var _ = ctx;
        Click(cut, "[aria-label^='Add Shirt']");
        Click(cut, "[aria-label^='Add Wash']");
        Click(cut, ".pos-chip", b => b.TextContent == "Full");
        Click(cut, "[aria-label^='Remove Wash']");
        var ready = DateTime.Today.AddDays(3).AddHours(10);
        cut.WaitForAssertion(() => cut.Find("input[aria-label='Ready by']").Change(ready.ToString("yyyy-MM-ddTHH:mm:ss")), Wait);
        Click(cut, "button", b => b.TextContent.Contains("Create order"));
        var order = await OrderAsync(app, cut, customer);
        Assert.Equal((ready, 0m), (order.DueAt.ToLocalTime(), order.Balance));
    }

    [Fact]
    public async Task The_list_shows_the_counts_and_filters_by_stage_and_name()
    {
        var app = await cloud.TillSignedInAsync();
        using var scope = app.Services.CreateScope();
        var laundry = scope.ServiceProvider.GetRequiredService<ILaundryService>();
        var suit = (await laundry.GetServicesAsync("shop-1", activeOnly: true)).Data!.First(s => s.Name.StartsWith("Suit"));
        async Task<LaundryOrderDto> Order(string name) => (await laundry.CreateAsync("shop-1", new LaundryCreateInput(Guid.NewGuid().ToString("N"),
            (await CustomerAsync(app, name)).Id, [new(suit.Id, 1, null, null)], DateTime.UtcNow.AddDays(1), null, 0, null, null, null))).Data!;
        var (palesa, kagiso) = ("Palesa" + Unique(), "Kagiso" + Unique());
        var waiting = await Order(palesa);
        var ready = await Order(kagiso);
        foreach (var _ in LaundryStages.Flow.Skip(1)) await laundry.AdvanceAsync("shop-1", ready.Id);
        var before = (await laundry.GetSummaryAsync("shop-1", DateOnly.FromDateTime(DateTime.Now), DateOnly.FromDateTime(DateTime.Now))).Data!;
        Assert.True(before.Ready >= 1 && before.InProgress >= 1 && before.ReceivedInPeriod >= 2);

        var ctx = CloudFixture.Blazor(app);
        await using var __ = ctx;
        var cut = CloudFixture.Open<TillRoot>(ctx, "/laundry");
        cut.WaitForAssertion(() => Assert.Contains($"{before.Ready} ready", cut.Markup), Wait);
        Assert.Contains(palesa, cut.Find(".ll-list").TextContent);
        Assert.Contains(kagiso, cut.Find(".ll-list").TextContent);

        Click(cut, ".pos-chip", b => b.TextContent == "Ready");
        cut.WaitForAssertion(() =>
        {
            Assert.Contains(kagiso, cut.Find(".ll-list").TextContent);
            Assert.DoesNotContain(palesa, cut.Find(".ll-list").TextContent);
        }, Wait);

        Click(cut, ".pos-chip", b => b.TextContent == "All");
        cut.Find("input[type=search]").Input(palesa);
        cut.WaitForAssertion(() => Assert.Equal(waiting.OrderNumber, cut.Find(".ll-card__num").TextContent), Wait);
        Assert.Single(cut.FindAll(".ll-card"));
    }

    [Fact]
    public async Task An_order_opens_from_the_list_moves_on_to_ready_and_is_handed_over_on_its_ticket_number()
    {
        var app = await cloud.TillSignedInAsync();
        using var scope = app.Services.CreateScope();
        var laundry = scope.ServiceProvider.GetRequiredService<ILaundryService>();
        var suit = (await laundry.GetServicesAsync("shop-1", activeOnly: true)).Data!.First(s => s.Name.StartsWith("Suit"));
        var name = "Lindiwe" + Unique();
        var order = (await laundry.CreateAsync("shop-1", new LaundryCreateInput(Guid.NewGuid().ToString("N"),
            (await CustomerAsync(app, name)).Id, [new(suit.Id, 1, null, null)], DateTime.UtcNow.AddDays(1), null, 0, null, null, null))).Data!;

        var ctx = CloudFixture.Blazor(app);
        await using var _ = ctx;
        var cut = CloudFixture.Open<TillRoot>(ctx, "/laundry");
        cut.WaitForAssertion(() => cut.Find("input[type=search]").Input(name), Wait);
        Click(cut, ".ll-card", c => c.TextContent.Contains(name));
        cut.WaitForAssertion(() => Assert.Contains(order.OrderNumber, cut.Find(".pos-h2").TextContent), Wait);
        Assert.Contains(name, cut.Markup);
        foreach (var stage in LaundryStages.Flow.Skip(1))
        {
            Click(cut, "button", b => b.TextContent.StartsWith("Move to"));
            cut.WaitForAssertion(() => Assert.Equal(LaundryStages.Label(stage), cut.Find(".pos-pill").TextContent), Wait);
        }

        Click(cut, "button", b => b.TextContent.Trim() == "Hand over");
        cut.WaitForAssertion(() => cut.Find(".mud-dialog input[type=text]").Change("999999"), Wait);
        Click(cut, ".mud-dialog button", b => b.TextContent.Contains("hand over"));
        cut.WaitForAssertion(() => Assert.Contains("isn't this order's ticket number", cut.Find(".mud-dialog").TextContent), Wait);
        cut.Find(".mud-dialog input[type=text]").Change(order.OrderNumber);
        Click(cut, ".mud-dialog button", b => b.TextContent.Contains("hand over"));
        cut.WaitForAssertion(() => Assert.Contains("Collected", cut.Find(".pos-pill").TextContent), Wait);
        var collected = cloud.Store.Shops["shop-1"].LaundryOrders.Single(o => o.Id == order.Id);
        Assert.Equal((0m, 120m), (collected.Balance, collected.AmountPaid));
    }
}
