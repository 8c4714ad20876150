/*
 * Drives the admin app's laundry pages and its laundry service side by side: orders are created
 * through the service as the till would send them, then moved, paid, cancelled and printed from
 * the rendered pages. Each change is checked against the service's stored order, so the page and
 * the stored state must agree. UI steps go through Act, which retries them until the page has
 * rendered what they need. Service calls go through Call, which opens a fresh DI scope for each
 * call.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The admin's laundry jobs against the stand-in: the orders by stage, payments, collection and cancelling, stage messages and the ticket.</summary>
[Collection("cloud")]
public sealed class LaundryTests(CloudFixture cloud)
{
    /// <summary>
    /// Page updates arrive asynchronously after service calls, so every UI wait allows up to 15
    /// seconds before the last failure is reported.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// WaitForAssertion reruns the step after each render until it stops throwing, so a
    /// find-and-click retries until the element exists; on timeout the step's last exception fails
    /// the test.
    /// </summary>
    private static void Act(IRenderedComponent<AdminRoot> cut, Action step) => cut.WaitForAssertion(step, Wait);

    /// <summary>
    /// Matches on the start of the trimmed text and takes the first hit, so "Cancel &amp; refund"
    /// also matches a button whose label goes on with an amount such as "Cancel &amp; refund
    /// R20.00".
    /// </summary>
    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, string text) =>
        Act(cut, () => cut.FindAll(selector).First(b => b.TextContent.Trim().StartsWith(text)).Click());

    /// <summary>Clicks the button <paramref name="text"/> on the order's row of the laundry page.</summary>
    private static void OrderButton(IRenderedComponent<AdminRoot> cut, LaundryOrderDto order, string text) =>
        Act(cut, () => cut.FindAll(".laundry-order").First(o => o.TextContent.Contains(order.OrderNumber))
            .QuerySelectorAll("button").First(b => b.TextContent.Trim() == text).Click());

    /// <summary>
    /// A dialog label's for attribute holds its input's id, so the input is found by that id; Last
    /// picks the latest matching label when several on the page share the wording.
    /// </summary>
    private static AngleSharp.Dom.IElement Field(IRenderedComponent<AdminRoot> cut, string label) =>
        cut.Find("#" + cut.FindAll(".mud-dialog label").Last(l => l.TextContent.Trim().StartsWith(label)).GetAttribute("for"));

    /// <summary>
    /// Each call gets its own scope, so scoped services are built fresh and disposed with it rather
    /// than shared with the rendered app.
    /// </summary>
    private static async Task<T> Call<T>(MauiApp app, Func<ILaundryService, ICustomerService, Task<T>> call)
    {
        using var scope = app.Services.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<ILaundryService>(), scope.ServiceProvider.GetRequiredService<ICustomerService>());
    }

    /// <summary>An order of <paramref name="shirts"/> shirts (R25 each) for a new customer, as the till's intake sends it.</summary>
    private static Task<LaundryOrderDto> OrderAsync(MauiApp app, string name, int shirts, decimal deposit = 0) => Call(app, async (laundry, customers) =>
    {
        // The phone is "082" plus a random seven-digit number and the email comes from the name,
        // so customers from repeated runs differ.
        var customer = (await customers.CreateAsync(new CreateCustomerRequest("shop-1", name, "Tester", name.ToLowerInvariant() + "@example.com", "082" + Random.Shared.Next(1000000, 9999999), null)))!;
        // Takes the first active service whose name starts with "Shirt"; the tests' money figures
        // assume it costs R25 a shirt, so 3 shirts owe R75.
        var shirt = (await laundry.GetServicesAsync("shop-1", activeOnly: true)).Data!.First(s => s.Name.StartsWith("Shirt"));
        // A fresh id each call keeps orders apart, the order is due two days out, and a deposit
        // payment is attached only when deposit is above zero.
        var r = await laundry.CreateAsync("shop-1", new LaundryCreateInput(Guid.NewGuid().ToString("N"), customer.Id, [new(shirt.Id, shirts, null, null)],
            DateTime.UtcNow.AddDays(2), null, 0, null, deposit > 0 ? new LaundryPaymentInput(Guid.NewGuid().ToString("N"), deposit, "Cash", null, null) : null, null));
        Assert.True(r.Ok, r.Error);
        return r.Data!;
    });

    /// <summary>
    /// Reads the order back from the service so the tests can check what the page stored, not only
    /// what it shows.
    /// </summary>
    private static Task<LaundryOrderDto> GetAsync(MauiApp app, string id) => Call(app, async (l, _) => (await l.GetOrderAsync("shop-1", id)).Data!);

    [Fact]
    public async Task The_laundry_page_shows_the_orders_by_stage_and_moves_one_on()
    {
        // Opens at the root and waits for the laundry link, which shows the signed-in menu has
        // rendered before navigating.
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/");
        await using var _ = ctx;
        var first = await OrderAsync(app, "Zanele", 2);
        var second = await OrderAsync(app, "Musa", 3);
        Act(cut, () => cut.Find("a[href='/admin/laundry']"));
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/laundry"));
        // The wait is on the second order; once it shows, the list has loaded, so the first is
        // checked without waiting, and R75.00 owing is its 3 × R25.
        Act(cut, () => Assert.Contains(second.OrderNumber, cut.Markup));
        Assert.Contains(first.OrderNumber, cut.Markup);
        Assert.Contains("R75.00 owing", cut.Markup);

        // Each row's button names the next stage, so after moving to Tagged the same row offers
        // "Move to Washing".
        OrderButton(cut, first, "Move to Tagged");
        Act(cut, () => Assert.Contains("Move to Washing", cut.FindAll(".laundry-order").First(o => o.TextContent.Contains(first.OrderNumber)).TextContent));
        Assert.Equal("Tagged", (await GetAsync(app, first.Id)).Status);
    }

    [Fact]
    public async Task A_payment_takes_off_the_balance_and_more_than_the_balance_is_refused()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/");
        await using var _ = ctx;
        var order = await OrderAsync(app, "Palesa", 4);
        Act(cut, () => cut.Find("a[href='/admin/laundry']"));
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/laundry"));
        // 4 shirts at R25 make R100; paying R40 from the dialog leaves R60, and the confirm
        // button's label repeats the amount entered.
        OrderButton(cut, order, "Take payment");
        Act(cut, () => Field(cut, "Amount").Change("40"));
        Click(cut, ".mud-dialog button", "Take R40.00");
        Act(cut, () => Assert.Contains("R60.00 owing", cut.Markup));
        Assert.Equal(60m, (await GetAsync(app, order.Id)).Balance);

        // R61 is R1 over the R60 left, so the service refuses it and the amount paid stays at the
        // R40 taken through the page.
        var over = await Call(app, (l, _) => l.PayAsync("shop-1", order.Id, new LaundryPaymentInput("over", 61, "Cash", null, null)));
        Assert.Contains("more than the R60.00 owing", over.Error);
        Assert.Equal(40m, (await GetAsync(app, order.Id)).AmountPaid);
    }

    [Fact]
    public async Task A_cancel_needs_a_reason_and_gives_back_what_was_paid()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/");
        await using var _ = ctx;
        var order = await OrderAsync(app, "Kagiso", 2, deposit: 20);
        Act(cut, () => cut.Find("a[href='/admin/laundry']"));
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/laundry"));
        OrderButton(cut, order, "Cancel order");
        // With no reason entered the confirm button, labelled with the R20 deposit to refund,
        // stays disabled.
        Act(cut, () => Assert.True(cut.FindAll(".mud-dialog button").First(b => b.TextContent.Contains("Cancel & refund R20.00")).HasAttribute("disabled")));
        // The service refuses a blank reason as well: a single space does not count as a reason.
        Assert.Contains("Say why", (await Call(app, (l, _) => l.CancelAsync("shop-1", order.Id, new LaundryCancelInput("no-reason", " ", null, null)))).Error);

        // Once a reason is typed the button enables; the row then shows the reason, and the stored
        // order is zeroed with a Cash refund for the R20 taken in Cash.
        Act(cut, () => Field(cut, "Why is it cancelled?").Change("Customer moved away"));
        Click(cut, ".mud-dialog button", "Cancel & refund");
        Act(cut, () => Assert.Contains("Cancelled: Customer moved away", cut.Markup));
        var cancelled = await GetAsync(app, order.Id);
        Assert.Equal("Cancelled", cancelled.Status);
        Assert.Equal((0m, 0m), (cancelled.Balance, cancelled.AmountPaid));
        Assert.Contains(cancelled.Payments, p => p.IsRefund && p.Amount == 20 && p.Method == "Cash");
    }

    [Fact]
    public async Task A_ready_order_is_handed_over_only_on_its_ticket_number_with_the_balance_paid()
    {
        // Works through the service only: three advances take the new order to the stage where the
        // fourth is refused, since a ready order leaves only by collection.
        var app = await cloud.AdminSignedInAsync();
        var order = await OrderAsync(app, "Thabang", 1);
        for (var i = 0; i < 3; i++) Assert.True((await Call(app, (l, _) => l.AdvanceAsync("shop-1", order.Id))).Ok);
        Assert.Contains("collects", (await Call(app, (l, _) => l.AdvanceAsync("shop-1", order.Id))).Error);
        // The R25 for one shirt, paid by card at hand-over.
        var pay = new LaundryPaymentInput("collect:pay", 25, "Card", null, null);

        // The ticket number "999" does not match the order, so the hand-over is refused.
        var wrong = await Call(app, (l, _) => l.CollectAsync("shop-1", order.Id, new LaundryCollectInput("c1", "ticket", "999", pay, null)));
        Assert.Contains("ticket number", wrong.Error);
        // The last four digits of the customer's phone pass as proof, but with no payment the R25
        // still owing refuses it.
        var unpaid = await Call(app, (l, _) => l.CollectAsync("shop-1", order.Id, new LaundryCollectInput("c2", "phone", order.CustomerPhone![^4..], null, null)));
        Assert.Contains("R25.00 owing", unpaid.Error);
        // The ticket number is the order number with its first two characters dropped and leading
        // zeros trimmed; if the order number were "XX0042" this would send "42". It passes with
        // the payment, leaving the order collected with nothing owing.
        var done = await Call(app, (l, _) => l.CollectAsync("shop-1", order.Id, new LaundryCollectInput("c3", "ticket", order.OrderNumber[2..].TrimStart('0'), pay, null)));
        Assert.Equal(("Collected", 0m), (done.Data!.Status, done.Data.Balance));
    }

    [Fact]
    public async Task Stage_messages_chosen_on_the_card_are_sent_when_an_order_reaches_the_stage()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/admin/laundry");
        await using var _ = ctx;
        // Ticks Washing on the messages card and saves it, then waits until the shop's stored
        // settings include it.
        Click(cut, ".lm-stage", "Washing");
        Click(cut, "button", "Save messages");
        Act(cut, () => Assert.Contains("Washing", cloud.Store.Shops["shop-1"].LaundryNotifyOn));

        var order = await OrderAsync(app, "Refilwe", 3);
        Assert.Empty(order.Messages);
        // Three advances reach Ready; messages come for Washing and Ready but none for Tagged, and
        // Ready's message is by Email with the R75 owing on 3 shirts.
        await Call(app, (l, _) => l.AdvanceAsync("shop-1", order.Id));
        await Call(app, (l, _) => l.AdvanceAsync("shop-1", order.Id));
        var ready = (await Call(app, (l, _) => l.AdvanceAsync("shop-1", order.Id))).Data!;
        Assert.Equal(["Washing", "Ready"], ready.Messages.Select(m => m.Stage));
        Assert.Equal("Email", ready.Messages[1].Channel);
        Assert.Contains("ready for collection. Balance to pay: R75.00.", ready.Messages[1].Text);
    }

    [Fact]
    public async Task The_print_page_lays_out_the_orders_ticket_and_prints_it()
    {
        var app = await cloud.AdminSignedInAsync();
        // 2 shirts make R50, less the R10 deposit, leaving R40 to pay.
        var order = await OrderAsync(app, "Nandi", 2, deposit: 10);
        // Opens the print route directly from an app already signed in, so the page loads the
        // order by its id.
        var (_, ctx, cut) = await cloud.OpenAdminAsync($"/admin/laundry/{order.Id}/print");
        await using var __ = ctx;
        Act(cut, () => Assert.Contains("Laundry " + order.OrderNumber, cut.Markup));
        // The ticket's lines have a fixed width: the "Still to pay" line is padded out to 42
        // characters, with the amount at its end.
        Assert.Contains(cut.FindAll(".lpp-ticket div"), d => d.TextContent.StartsWith("Still to pay") && d.TextContent.EndsWith("R40.00") && d.TextContent.Length == 42);
        // The page calls the JavaScript function print once it has laid the ticket out, and the
        // test waits until that call is recorded.
        Act(cut, () => ctx.JSInterop.VerifyInvoke("print"));
    }
}
