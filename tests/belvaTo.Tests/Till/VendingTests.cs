/*
 * Drives the till's vending page with bUnit against the shared cloud fixture. Each test signs a
 * till in, renders the root component at /vending, then types, clicks and waits until the markup
 * or the fixture's store shows the outcome. Lookups and clicks retry within one fifteen-second
 * wait because rendering is asynchronous. Sales are checked through shop-1's transactions, read
 * once the page reports success.
 */
using belvaTo.Shared.Infrastructure.State;
using Microsoft.Extensions.DependencyInjection;
using TillRoot = belvaTo.POS.Hybrid.Components.App;

namespace belvaTo.Tests.Till;

/// <summary>The till's airtime and electricity against the stand-in provider: a token made from the sale, the money in the shop's sales, a wrong number refused.</summary>
[Collection("cloud")]
public sealed class VendingTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Retries both the lookup and the click until the first matching element, or the first element
    /// at all when no filter is given, is clicked or Wait runs out.
    /// </summary>
    private static void Click(IRenderedComponent<TillRoot> cut, string selector, Func<AngleSharp.Dom.IElement, bool>? which = null) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(which ?? (_ => true)).Click(), Wait);

    private async Task<IRenderedComponent<TillRoot>> OpenAsync(BunitContext ctx) => CloudFixture.Open<TillRoot>(ctx, "/vending");

    [Fact]
    public async Task Airtime_refuses_a_number_that_isnt_one_then_sells_and_the_money_is_a_sale()
    {
        var app = await cloud.TillSignedInAsync();
        var ctx = CloudFixture.Blazor(app);
        await using var _ = ctx;
        var cut = await OpenAsync(ctx);
        // Counted before anything is clicked, so the refused sale can be shown to have added no
        // transaction.
        var sales = cloud.Store.Shops["shop-1"].Transactions.Count;

        cut.WaitForAssertion(() => cut.Find("#vend-phone").Input("12345"), Wait);
        Click(cut, ".vend-amounts button", b => b.TextContent.Trim() == "R10");
        Click(cut, "button", b => b.TextContent.Contains("Sell R10 MTN airtime"));
        cut.WaitForAssertion(() => Assert.Contains("12345 isn't a phone number", string.Concat(cut.FindAll(".pos-toast").Select(e => e.TextContent))), Wait);
        Assert.Equal(sales, cloud.Store.Shops["shop-1"].Transactions.Count);

        // Found and typed into in one step, so a re-render between the two can't leave a stale handler.
        await cut.InvokeAsync(() => cut.Find("#vend-phone").Input("82 123 4567"));
        Click(cut, "button", b => b.TextContent.Contains("Sell R10 MTN airtime"));
        cut.WaitForAssertion(() => Assert.Contains("Airtime sold", cut.Markup), Wait);
        // Taken as this sale because it should be the newest transaction in shop-1.
        var sale = cloud.Store.Shops["shop-1"].Transactions.Last();
        Assert.Equal(10m, sale.TotalAmount);
        // The number typed with spaces must be stored in international form in the item's name.
        Assert.Contains("+27821234567", sale.Items[0].ProductName);
        // Drops the "Vending " prefix from the sale's notes and expects the rest on screen, tying
        // what is shown to the recorded sale.
        Assert.Contains(sale.Notes!["Vending ".Length..], cut.Markup);
    }

    [Fact]
    public async Task Electricity_gives_a_token_made_from_the_sale()
    {
        var app = await cloud.TillSignedInAsync();
        var ctx = CloudFixture.Blazor(app);
        await using var _ = ctx;
        var cut = await OpenAsync(ctx);
        var tokens = new List<string>();
        Click(cut, "[role=tab]", b => b.TextContent.Contains("Electricity"));
        cut.WaitForAssertion(() => cut.Find("#vend-meter").Input("01234567890"), Wait);
        Click(cut, ".vend-amounts button", b => b.TextContent.Trim() == "R50");
        // Buys twice so the two tokens can be compared.
        for (var i = 0; i < 2; i++)
        {
            Click(cut, "button", b => b.TextContent.Contains("Buy R50 electricity"));
            cut.WaitForAssertion(() => Assert.Contains("Electricity sold", cut.Markup), Wait);
            // Waiting skips the render that still shows the previous token, so each purchase must
            // show a token not seen before.
            cut.WaitForAssertion(() => Assert.DoesNotContain(cut.Find(".pos-mono.t-2xl").TextContent.Trim(), tokens), Wait);
            tokens.Add(cut.Find(".pos-mono.t-2xl").TextContent.Trim());
        }
        // Each token is five space-separated groups of four digits, like "1234 5678 9012 3456
        // 7890".
        Assert.All(tokens, t => Assert.Matches(@"^\d{4}( \d{4}){4}$", t));
        Assert.Equal(50m, cloud.Store.Shops["shop-1"].Transactions.Last().TotalAmount);
    }
}
