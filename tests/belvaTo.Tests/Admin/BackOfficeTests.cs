/*
 * Drives the admin app's rendered Blazor root against the shared cloud fixture, with a signed-in
 * till app beside it, and checks each back-office job end to end: what the till sends shows on the
 * admin screen, and what the admin does reaches the till's APIs. Each test signs the apps in,
 * opens a page by its route, and then polls the markup, because the data arrives asynchronously.
 * The Click helper keeps looking for its element and clicking it until that succeeds or the wait
 * runs out.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The admin's back-office jobs against the stand-in: approvals from a till, notices for the tills, the audit log.</summary>
[Collection("cloud")]
public sealed class BackOfficeTests(CloudFixture cloud)
{
    /// <summary>
    /// Upper bound for every poll: a WaitForAssertion retries its check until it passes, and once
    /// this much time has passed it fails with the last exception.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// First throws while no element matches the selector and predicate, and that throw is what
    /// makes WaitForAssertion try again after the next render.
    /// </summary>
    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, Func<AngleSharp.Dom.IElement, bool> which) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(which).Click(), Wait);

    [Fact]
    public async Task A_tills_request_rings_on_the_admin_and_a_decline_needs_a_reason()
    {
        var till = await cloud.TillSignedInAsync();
        // The till raises the request before the admin page opens, so the page's first load
        // already includes it.
        var asked = (await till.Services.GetRequiredService<IApprovalsApi>().CreateAsync(new CreateApprovalRequest("Refund", "T00042 • R120.00", "Till 1"))).Data!;

        var admin = await cloud.AdminSignedInAsync();
        await using var ctx = CloudFixture.Blazor(admin);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/approvals");
        cut.WaitForAssertion(() => Assert.Contains("Sipho Dlamini needs your approval", cut.Markup), Wait);

        // The first press on Decline does not send anything; it asks for a reason.
        Click(cut, ".apx-card button", b => b.TextContent.Trim() == "Decline");
        // The button is found afresh on each call, because a re-render replaces the element
        // objects that an earlier FindAll returned.
        AngleSharp.Dom.IElement Decline() => cut.FindAll(".apx-card button").Single(b => b.TextContent.Trim() == "Decline");
        // Decline stays disabled until a reason is chosen, so a decline without a reason cannot be
        // sent.
        cut.WaitForAssertion(() => Assert.True(Decline().HasAttribute("disabled")), Wait);
        Click(cut, ".apx-card .mud-chip", c => c.TextContent.Contains("Come and see me"));
        // With a reason chip picked, the second press sends the decline.
        cut.WaitForAssertion(() => Decline().Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Declined — the till has been told", cut.Markup), Wait);

        // The result is read back through the till's own API, which shows that the status, the
        // chosen reason and the deciding admin's name all reached the shared store.
        var answer = (await till.Services.GetRequiredService<IApprovalsApi>().GetAsync(asked.Id)).Data!;
        Assert.Equal(("Declined", "Come and see me", "Thandi Mokoena"), (answer.Status, answer.DeclineReason, answer.DecidedByName));
    }

    [Fact]
    public async Task A_notice_needs_a_message_and_reaches_the_tills()
    {
        var admin = await cloud.AdminSignedInAsync();
        await using var ctx = CloudFixture.Blazor(admin);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/notices");
        AngleSharp.Dom.IElement Send() => cut.FindAll("button").Single(b => b.TextContent.Contains("Send to all tills"));
        // Send stays disabled while the message box is empty.
        cut.WaitForAssertion(() => Assert.True(Send().HasAttribute("disabled")), Wait);

        cut.WaitForAssertion(() => cut.Find("textarea").Change("Take yesterday's bread off the shelves before 9am."), Wait);
        cut.WaitForAssertion(() => Send().Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Sent to all tills", cut.Markup), Wait);

        // A till signed in after the notice was sent still finds it among the recent notices for
        // shop-1.
        var till = await cloud.TillSignedInAsync();
        var seen = (await till.Services.GetRequiredService<INoticeApi>().GetRecentAsync("shop-1")).Data!;
        Assert.Contains(seen, n => n.Body == "Take yesterday's bread off the shelves before 9am." && n.AuthorName == "Thandi Mokoena");
    }

    [Fact]
    public async Task The_audit_log_lists_who_changed_what_newest_first()
    {
        var admin = await cloud.AdminSignedInAsync();
        // The product is created through a scope of the admin app, so the audit entry is
        // attributed to the signed-in admin, and the scope is disposed before the page opens.
        using (var scope = admin.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IProductService>().CreateAsync(new CreateProductRequest("shop-1", "Audit soap", "", 9m, 5m, "", null, null, 3));
        await using var ctx = CloudFixture.Blazor(admin);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/audit");
        // Only the first body row is read: the log is newest first, so the product just created
        // has to head it.
        cut.WaitForAssertion(() => Assert.Contains("ProductCreated", cut.Find("tbody tr").TextContent), Wait);
        Assert.Contains("Thandi Mokoena", cut.Find("tbody tr").TextContent);
    }

    [Fact]
    public async Task A_sale_on_a_till_shows_on_an_open_dashboard_without_a_refresh()
    {
        var admin = await cloud.AdminSignedInAsync();
        await using var ctx = CloudFixture.Blazor(admin);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/dashboard");
        cut.WaitForAssertion(() => Assert.Contains("Revenue today", cut.Markup), Wait);
        // The page joins the live hub after its first load; a sale made before that has no one to reach.
        cut.WaitForAssertion(() => Assert.True(admin.Services.GetRequiredService<belvaTo.Admin.Shared.Infrastructure.AdminHubService>().IsConnected), Wait);

        // The sale is made only after the hub is connected, so the dashboard can receive it
        // without reloading.
        var till = await cloud.TillSignedInAsync();
        using var scope = till.Services.CreateScope();
        var product = (await scope.ServiceProvider.GetRequiredService<IProductService>().CreateAsync(
            new CreateProductRequest("shop-1", "Dashboard candles", "", 1200m, 700m, "", null, null, 10)))!;
        // Three units at 1200 each come to the single 3600 cash payment.
        var sale = await scope.ServiceProvider.GetRequiredService<ITransactionService>().ProcessLocalFirstAsync(new ProcessTransactionRequest(
            "shop-1", till.Services.GetRequiredService<belvaTo.Shared.Infrastructure.State.UserSession>().UserId!, null, null,
            [new TransactionItemRequest(product.Id, 3, 1200m, 0, product.Name, product.SKU, null, null, null, null, null)],
            [new PaymentRequest("Cash", 3600m, null, null)], null, 0, "Sipho Dlamini", null, null, null, null));
        // The sale must be synced, otherwise it never reaches the cloud and the dashboard check
        // would only time out.
        Assert.True(sale.Synced);

        // The transaction number appears with no reload or navigation on the admin side.
        cut.WaitForAssertion(() => Assert.Contains(sale.Transaction.TransactionNumber, cut.Markup), Wait);
        Assert.Contains("Dashboard candles", cut.Markup);
        // Switching the range to seven days reloads the figures, and the same sale must still be
        // listed.
        Click(cut, "button, .mud-button-root", b => b.TextContent.Trim() == "7 days");
        cut.WaitForAssertion(() => Assert.Contains(sale.Transaction.TransactionNumber, cut.Markup), Wait);
    }
}
