/*
 * Drives the till's shift flows end to end against the shared cloud fixture. The flows are opening
 * a drawer with a counted float, recording cash in and out, closing on a short count, clocking
 * staff in and out, and opening a drawer while the cloud cannot be reached. Each test signs a till
 * in through `cloud`. It then either renders the till root at a route and clicks through its
 * markup, or calls the drawer service directly to set up or check state. Every test in the "cloud"
 * collection shares one shop, so each test that opens a drawer uses its own register number. Each
 * such test also closes its drawer before it ends, so the next test's user starts with none.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TillRoot = belvaTo.POS.Hybrid.Components.App;

namespace belvaTo.Tests.Till;

/// <summary>The till's shift jobs against the stand-in: open with a float, cash in and out, close with a count, clocking.</summary>
[Collection("cloud")]
public sealed class ShiftTests(CloudFixture cloud)
{
    /// <summary>
    /// Upper bound for every retried wait in these tests. Renders settle asynchronously after
    /// service calls, so assertions poll for up to this long instead of checking once.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>The till with a drawer of its own already open on the given register.</summary>
    private async Task<(MauiApp App, CashDrawerDto Drawer)> WithDrawerAsync(string user, string password, string register)
    {
        // The session filled by this sign-in supplies the user id and full name for the open
        // request below.
        var app = await cloud.TillSignedInAsync(user, password);
        var session = app.Services.GetRequiredService<UserSession>();
        // The drawer service comes from a scope that is disposed when the helper returns, while
        // the app outlives it; callers that need the service again create their own scope.
        using var scope = app.Services.CreateScope();
        // Passes 100 for both amounts in the request, so the drawer starts with R100.00 expected,
        // which the money and close pages show at the start of the tests that use this helper.
        var (drawer, error) = await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().OpenAsync(
            new OpenDrawerRequest("shop-1", session.UserId!, session.FullName!, register, null, 100m, null, [], 100m));
        // Stops the test here, so the null-forgiving return below never hands back a missing
        // drawer.
        Assert.Null(error);
        return (app, drawer!);
    }

    /// <summary>Leaves the cashier with no open drawer, for the tests that come after.</summary>
    private static async Task CloseAsync(MauiApp app, CashDrawerDto drawer)
    {
        // Closes with a counted amount of zero and no note. Asserting no error guarantees the
        // drawer really closed, since an open one would stay attached to this user for later tests
        // in the shared collection.
        using var scope = app.Services.CreateScope();
        Assert.Null((await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().CloseAsync(new CloseDrawerRequest(drawer.Id, 0m, null, []))).Error);
    }

    [Fact]
    public async Task A_counted_float_opens_the_drawer_and_a_zero_float_must_be_confirmed()
    {
        var app = await cloud.TillSignedInAsync("sipho", "cashier-pass");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/shift/open");
        // Looks the button up afresh on every call, because a re-render replaces the element an
        // earlier lookup returned.
        AngleSharp.Dom.IElement OpenButton() => cut.FindAll("button").Single(b => b.TextContent.Contains("Open Shift"));

        // The first tap comes with nothing counted, so the page must ask to confirm a zero float
        // instead of opening the shift.
        cut.WaitForAssertion(() => OpenButton(), Wait);
        OpenButton().Click();
        cut.WaitForAssertion(() => Assert.Contains("tap Open Shift again to confirm a zero float", cut.Markup));

        // One R100 and one R50 make a float of 150, so the second tap opens the shift without the
        // zero-float prompt.
        cut.Find("[aria-label=\"More R100\"]").Click();
        cut.Find("[aria-label=\"More R50\"]").Click();
        OpenButton().Click();

        // A successful open moves the till to the sale screen at /pos.
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        cut.WaitForAssertion(() => Assert.EndsWith("/pos", nav.Uri), Wait);
        using var scope = app.Services.CreateScope();
        // Reads the drawer back through the service to check what was stored: 150 opening balance,
        // REG-01 as the register the page chose, and a shift id set.
        var drawer = await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().GetActiveAsync(app.Services.GetRequiredService<UserSession>().UserId!);
        Assert.Equal(150m, drawer!.OpeningBalance);
        Assert.Equal("REG-01", drawer.RegisterNumber);
        Assert.False(string.IsNullOrEmpty(drawer.ShiftId));
        await CloseAsync(app, drawer);
    }

    [Fact]
    public async Task Cash_in_and_out_need_a_reason_and_a_manager_pin_and_move_the_expected_cash()
    {
        // A manager's drawer on REG-02 opened through the helper, so the money page begins at
        // R100.00.
        var (app, drawer) = await WithDrawerAsync("lerato", "manager-pass", "REG-02");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/money");
        // Waits for the drawer to load before any movement; the first stat card holds the drawer's
        // expected cash.
        cut.WaitForAssertion(() => Assert.Contains("R100.00", cut.Find(".pos-stat").TextContent), Wait);

        // The panel re-renders as the drawer loads; each step is retried until it lands on the current render.
        void Act(Action step) => cut.WaitForAssertion(step, Wait);
        // Records one movement: open the cash-movement panel, pick the kind, type amount and
        // reason, authorise with the manager PIN, then wait for the confirmation.
        void Move(string kind, string amount, string reason)
        {
            Act(() => cut.FindAll("button").First(b => b.TextContent.Contains("Cash movement")).Click());
            Act(() => cut.FindAll("[aria-label=\"Cash drawer\"] button").First(b => b.TextContent.Contains(kind)).Click());
            Act(() => cut.Find("[aria-label=\"Cash drawer\"] input[placeholder=\"0.00\"]").Input(amount));
            AngleSharp.Dom.IElement Confirm() => cut.FindAll("button").Single(b => b.TextContent.Contains("Authorise & record"));
            // Checked once, not retried: with an amount typed but no reason yet, the authorise
            // button must be disabled.
            Assert.True(Confirm().HasAttribute("disabled"));
            Act(() => cut.Find("[aria-label=\"Cash drawer\"] input.pos-input:not([placeholder=\"0.00\"])").Input(reason));
            Act(() => Confirm().Click());
            // The manager PIN goes in one keypad key at a time; the fourth digit completes the
            // authorisation with no separate submit.
            foreach (var digit in "4321") Act(() => cut.Find($".pos-key[aria-label=\"{digit}\"]").Click());
            cut.WaitForAssertion(() => Assert.Contains("recorded", cut.Markup), Wait);
        }

        // 100 + 50 in − 30 out = 120, which the stat card must show once both movements are
        // recorded.
        Move("Cash In", "50", "Float top-up");
        Move("Cash Out", "30", "Cash to manager");

        cut.WaitForAssertion(() => Assert.Contains("R120.00", cut.Find(".pos-stat").TextContent), Wait);
        Assert.Contains("Float top-up", cut.Markup);
        Assert.Contains("Cash to manager", cut.Markup);
        await CloseAsync(app, drawer);
    }

    [Fact]
    public async Task Closing_on_a_short_count_needs_a_note_and_records_the_variance()
    {
        // The owner's drawer on REG-03, with R100 expected.
        var (app, drawer) = await WithDrawerAsync("owner", "owner-pass", "REG-03");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/shift/close");
        // The optional hint is removed before matching, so the check holds whether or not the hint
        // is shown.
        cut.WaitForAssertion(() => Assert.Contains("Count the cash to close", cut.Markup.Replace(" (or type the total)", "")), Wait);

        // Counting one R50 against R100 expected leaves it R50 short. The amount is rendered
        // across two spans, so the span boundary is stripped before matching.
        cut.Find("[aria-label=\"More R50\"]").Click();
        cut.WaitForAssertion(() => Assert.Contains("Short R50.00", cut.Markup.Replace("</span><span>", "")));
        Assert.Contains("Add a note explaining the difference to close.", cut.Markup);

        // With the note typed, the close button is allowed to close the drawer.
        cut.Find("textarea").Input("Paid the bread man");
        cut.FindAll("button").Single(b => b.TextContent.Contains("Close drawer")).Click();
        cut.WaitForAssertion(() => Assert.Contains("Variance", cut.Markup), Wait);

        using var scope = app.Services.CreateScope();
        // The page closed the drawer itself, so this test skips the close helper and only checks
        // that the drawer has left the shop's open drawers.
        var open = await scope.ServiceProvider.GetRequiredService<ICashDrawerService>().GetOpenByShopAsync("shop-1");
        Assert.DoesNotContain(open, d => d.Id == drawer.Id);
    }

    [Fact]
    public async Task Staff_clock_in_and_out_with_their_pin_and_a_wrong_pin_is_refused()
    {
        // The clock page identifies the employee by number and PIN typed on it, not by the
        // signed-in user.
        var app = await cloud.TillSignedInAsync("sipho", "cashier-pass");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/clock");

        // Enters the number on the clock card's digit buttons, goes Next, then enters the PIN on
        // the keypad. Each tap is retried because the card re-renders between taps.
        void Identify(string number, string pin)
        {
            cut.WaitForAssertion(() => cut.Find(".clock-card"), Wait);
            foreach (var digit in number) cut.WaitForAssertion(() => cut.FindAll(".clock-card button").First(b => b.TextContent.Trim() == digit.ToString()).Click());
            cut.FindAll("button").Single(b => b.TextContent.Contains("Next")).Click();
            foreach (var digit in pin) cut.WaitForAssertion(() => cut.Find($".pos-key[aria-label=\"{digit}\"]").Click());
        }

        // A wrong PIN for employee 1003 is refused with one message that does not say which of the
        // two was wrong.
        Identify("1003", "9876");
        cut.WaitForAssertion(() => Assert.Contains("Employee number or PIN is wrong.", cut.Markup), Wait);
        // The PIN pad stays up after the refusal, so the right PIN goes in without entering the
        // number again.
        foreach (var digit in "4321") cut.WaitForAssertion(() => cut.Find($".pos-key[aria-label=\"{digit}\"]").Click());
        cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Clock in")).Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Clocked in.", cut.Markup), Wait);

        using var scope = app.Services.CreateScope();
        var workforce = scope.ServiceProvider.GetRequiredService<IWorkforceApi>();
        // Reads the employee's clock state from the shop's workforce board through the API, so the
        // check is on what the cloud recorded, not on the page text.
        async Task<ClockState> State() => (await workforce.GetBoardAsync("shop-1")).Data!.Rows.Single(r => r.Employee.FullName == "Lerato Khumalo").State;
        Assert.Equal(ClockState.In, await State());

        // Done returns to number entry. Identifying again with the right PIN now offers Clock out,
        // since the employee is in.
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Done").Click();
        Identify("1003", "4321");
        cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Clock out")).Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Clocked out.", cut.Markup), Wait);
        Assert.Equal(ClockState.Out, await State());
    }

    [Fact]
    public async Task A_drawer_opened_offline_is_kept_on_the_till_and_reaches_the_cloud_with_the_next_sync()
    {
        var app = await cloud.TillSignedInAsync("owner", "owner-pass");
        var session = app.Services.GetRequiredService<UserSession>();
        using var scope = app.Services.CreateScope();
        var sync = scope.ServiceProvider.GetRequiredService<ISyncService>();
        // The till's local SQLite connection, shared by the offline service built below.
        var db = app.Services.GetRequiredService<SQLite.SQLiteAsyncConnection>();
        // A second drawer service whose API client points at an address the cloud does not serve.
        // It still uses the till's own database, session and sync service, so whatever it cannot
        // send is left for sync.
        var offline = new belvaTo.Shared.Services.Implementations.CashDrawerService(
            Refit.RestService.For<ICashDrawerApi>("http://127.0.0.1:9", belvaTo.Shared.Infrastructure.Http.RefitDefaults.Settings), db, session, sync);

        // The open succeeds with no error, and the drawer is at once the owner's active drawer on
        // the till.
        var (drawer, error) = await offline.OpenAsync(new OpenDrawerRequest("shop-1", session.UserId!, session.FullName!, "REG-04", null, 80m, null, [], 80m));
        Assert.Null(error);
        Assert.Equal(drawer!.Id, (await offline.GetActiveAsync(session.UserId!))!.Id);
        var online = scope.ServiceProvider.GetRequiredService<ICashDrawerService>();
        // The normal service asks the cloud, where this drawer does not exist yet.
        Assert.DoesNotContain(await online.GetOpenByShopAsync("shop-1"), d => d.Id == drawer.Id);

        // One sync pushes the locally kept drawer up; afterwards the cloud lists it as open with
        // its 80 opening balance.
        await sync.SyncAsync("shop-1");

        Assert.Contains(await online.GetOpenByShopAsync("shop-1"), d => d.Id == drawer.Id && d.OpeningBalance == 80m);
        await CloseAsync(app, drawer);
    }
}
