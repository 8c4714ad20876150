/*
 * Drives the operator side of the admin app through bUnit against a shared cloud fixture: the
 * staff team, a shop's suspension, trial extension, modules and plan, plus an owner's own plan
 * page and branch comparison. Each test that changes a shop's standing first seeds a shop of its
 * own with NewShop, so the seeded shops the other tests rely on stay untouched. UI steps go
 * through Act, which retries each step until it stops throwing, because the page renders
 * asynchronously. Sign-in outcomes are checked on a separately built signed-out app, so the
 * operator's rendered session is never disturbed.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Stubs.CloudApi;
using Microsoft.Extensions.DependencyInjection;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The platform operator's jobs (team, shops' modules, plans, trials and standing) and a shop's own plan and branches.</summary>
[Collection("cloud")]
public sealed class PlatformTests(CloudFixture cloud)
{
    /// <summary>
    /// Upper bound for each retried step; a step that still throws after this long fails the test.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Reruns the step whenever it throws, until it passes or Wait runs out, so a lookup made
    /// before the page has rendered is retried rather than failing at once.
    /// </summary>
    private static void Act(IRenderedComponent<AdminRoot> cut, Action step) => cut.WaitForAssertion(step, Wait);

    /// <summary>
    /// Takes the first element under the selector whose trimmed text starts with the given text, so
    /// a prefix such as "Pay R" matches a button that also shows an amount.
    /// </summary>
    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, string text) =>
        Act(cut, () => cut.FindAll(selector).First(b => b.TextContent.Trim().StartsWith(text)).Click());

    /// <summary>
    /// Finds the label inside the scope by the start of its text and follows its for attribute to
    /// the input's id; Last is used so that the newest dialog wins when an earlier one is still in
    /// the markup.
    /// </summary>
    private static AngleSharp.Dom.IElement Field(IRenderedComponent<AdminRoot> cut, string label, string scope = ".mud-dialog") =>
        cut.Find("#" + cut.FindAll(scope + " label").Last(l => l.TextContent.Trim().StartsWith(label)).GetAttribute("for"));

    /// <summary>A shop of the test's own, with its owner, so the other tests' shops keep their standing.</summary>
    private (ShopData Shop, string Owner) NewShop(string name, DateTime? trialEnds = null)
    {
        // Eight hex digits of a fresh GUID keep each shop id apart from every other test's and
        // from the seeded shop-1.
        var id = "t-" + Guid.NewGuid().ToString("N")[..8];
        // The trial defaults to ten days ahead, so a new shop counts as active unless a test
        // passes an earlier end.
        var shop = new ShopData { Id = id, Name = name, TrialEndsAt = trialEnds ?? DateTime.UtcNow.AddDays(10) };
        shop.Modules.Add("pos");
        // The store is shared by every test in the cloud collection, so the shop and its owner are
        // added under its gate together.
        lock (cloud.Store.Gate)
        {
            cloud.Store.Shops[id] = shop;
            cloud.Store.Users.Add(new StoredUser { Username = id + "-owner", FullName = name + " Owner", Role = "Owner", ShopId = id, PasswordHash = Store.Hash("pw") });
        }
        // The owner's username is derived from the id, and the password is always "pw", which
        // SignInAsync uses by default.
        return (shop, id + "-owner");
    }

    private async Task<(bool Success, string? Error)> SignInAsync(string user, string password = "pw")
    {
        // A fresh signed-out app is used for each attempt, so an attempt never signs out or
        // replaces the operator session a test is rendering.
        var app = await cloud.AdminSignedOutAsync();
        using var scope = app.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IAuthService>().LoginAsync(user, password);
    }

    private async Task<(MauiApp App, BunitContext Ctx, IRenderedComponent<AdminRoot> Cut)> OperatorOpensAsync(string uri)
    {
        // Signs in as the seeded operator, then renders the admin root at the given route in a new
        // bUnit context that the caller must dispose.
        var app = await cloud.AdminSignedInAsync("operator", "operator-pass");
        var ctx = CloudFixture.Blazor(app);
        return (app, ctx, CloudFixture.Open<AdminRoot>(ctx, uri));
    }

    /// <summary>
    /// Finds the first table row containing the shop's name and clicks its button whose trimmed
    /// text equals the label exactly, unlike Click, which matches by prefix.
    /// </summary>
    private static void Row(IRenderedComponent<AdminRoot> cut, string shop, string button) =>
        Act(cut, () => cut.FindAll("tr").First(r => r.TextContent.Contains(shop)).QuerySelectorAll("button").First(b => b.TextContent.Trim() == button).Click());

    [Fact]
    public async Task The_operator_adds_a_team_member_with_a_one_time_password_and_removes_their_access()
    {
        var (_, ctx, cut) = await OperatorOpensAsync("/platform/team");
        await using var _ = ctx;
        Click(cut, "button", "New staff account");
        Act(cut, () => Field(cut, "First name", ".mud-paper").Change("Naledi"));
        Act(cut, () => Field(cut, "Last name", ".mud-paper").Change("Sithole"));
        // Create stays disabled while the email is still empty, even with both names filled in.
        Act(cut, () => Assert.True(cut.FindAll("button").First(b => b.TextContent.Trim() == "Create account").HasAttribute("disabled")));
        Act(cut, () => Field(cut, "Email", ".mud-paper").Change("naledi@platform.example"));
        Click(cut, "button", "Create account");
        Act(cut, () => Assert.Contains("one-time password", cut.Markup));
        // The one-time password is shown only once, so it is read from the page here to prove it
        // works at sign-in.
        var password = cut.Find(".team-pw").TextContent.Trim();
        // The username shown is built from the first and last names, lowercased and joined by a
        // dot.
        Assert.Contains("naledi.sithole", cut.Markup);

        Assert.True((await SignInAsync("naledi.sithole", password)).Success);

        Act(cut, () => cut.FindAll("tr").First(r => r.TextContent.Contains("Naledi Sithole")).QuerySelectorAll("button").First(b => b.TextContent.Contains("Remove access")).Click());
        // Removing access asks for confirmation in a dialog before the row goes.
        Click(cut, ".mud-dialog button", "Remove");
        Act(cut, () => Assert.DoesNotContain("Naledi Sithole", cut.Markup));
    }

    [Fact]
    public async Task A_suspended_shop_is_refused_at_sign_in_with_its_reason_until_reinstated()
    {
        var (shop, owner) = NewShop("Suspend Test Shop");
        var (_, ctx, cut) = await OperatorOpensAsync("/platform/shops");
        await using var _ = ctx;
        Row(cut, shop.Name, "Suspend");
        // Suspend shop stays disabled until a reason is entered.
        Act(cut, () => Assert.True(cut.FindAll(".mud-dialog button").First(b => b.TextContent.Trim() == "Suspend shop").HasAttribute("disabled")));
        Act(cut, () => Field(cut, "Reason").Input("Payment for October not received"));
        Click(cut, ".mud-dialog button", "Suspend shop");
        Act(cut, () => Assert.Contains("Suspended", cut.FindAll("tr").First(r => r.TextContent.Contains(shop.Name)).TextContent));

        var refused = await SignInAsync(owner);
        Assert.False(refused.Success);
        // The owner's failed sign-in carries the operator's suspension reason in its error text.
        Assert.Contains("Payment for October not received", refused.Error);

        Row(cut, shop.Name, "Reinstate");
        Act(cut, () => Assert.DoesNotContain("Suspended", cut.FindAll("tr").First(r => r.TextContent.Contains(shop.Name)).TextContent));
        Assert.True((await SignInAsync(owner)).Success);
    }

    [Fact]
    public async Task An_ended_trial_refuses_sign_in_until_the_operator_extends_it_from_today()
    {
        // The trial ended three days ago, so the owner is refused before the operator does
        // anything.
        var (shop, owner) = NewShop("Trial Test Shop", DateTime.UtcNow.AddDays(-3));
        Assert.Contains("trial ended", (await SignInAsync(owner)).Error);

        var (_, ctx, cut) = await OperatorOpensAsync("/platform/shops");
        await using var _ = ctx;
        Act(cut, () => Assert.Contains("Expired", cut.FindAll("tr").First(r => r.TextContent.Contains(shop.Name)).TextContent));
        Row(cut, shop.Name, "Extend trial");
        Click(cut, ".mud-dialog button", "7 days");
        Click(cut, ".mud-dialog button", "Add 7 days");
        Act(cut, () => Assert.Contains("Trial · 7 days left", cut.FindAll("tr").First(r => r.TextContent.Contains(shop.Name)).TextContent));
        // The extension counts from today rather than from the old end: adding 7 days to an end
        // three days in the past would leave only 4 days, but the end lands between 6.9 and 7.1
        // days from now. The test holds the same ShopData object the store holds, so the
        // operator's change is visible on it directly.
        Assert.InRange(shop.TrialEndsAt!.Value, DateTime.UtcNow.AddDays(6.9), DateTime.UtcNow.AddDays(7.1));
        Assert.True((await SignInAsync(owner)).Success);
    }

    [Fact]
    public async Task The_operator_switches_payroll_on_which_brings_workforce_and_keeps_them_on_with_no_trial()
    {
        var (shop, _) = NewShop("Modules Test Shop");
        var (_, ctx, cut) = await OperatorOpensAsync("/platform/shops");
        await using var _c = ctx;
        Row(cut, shop.Name, "Modules");
        // The payroll switch is found by its off label and turned on.
        Act(cut, () => cut.Find(".mud-dialog input[aria-label='Payroll off']").Change(true));
        Act(cut, () => Assert.Contains("Payroll switched on for Modules Test Shop", cut.Markup));
        // Turning payroll on also adds workforce to the shop's modules.
        Assert.Contains("workforce", shop.Modules);
        var modules = ShopRoutes.Modules(shop);
        // Every trial the module view reports for the shop is in the Kept state, so no module is
        // left on a trial.
        Assert.All(modules.Trials!, t => Assert.Equal("Kept", t.State));
        Act(cut, () => Assert.Contains("Kept on", cut.Find(".mud-dialog").TextContent));
    }

    [Fact]
    public async Task A_plan_change_needs_a_future_end_and_sets_the_term_and_limits()
    {
        var (shop, _) = NewShop("Plan Test Shop");
        var app = await cloud.AdminSignedInAsync("operator", "operator-pass");
        using var scope = app.Services.CreateScope();
        var platform = scope.ServiceProvider.GetRequiredService<IPlatformService>();
        // An end date one day in the past is refused, and the shop's plan stays Free.
        var past = await platform.ChangePlanAsync(shop.Id, new PlatformChangePlanRequest("Growth", DateTime.UtcNow.AddDays(-1), null, null, null, null, null));
        Assert.False(past.Ok);
        Assert.Equal("Free", shop.Plan);

        var ok = await platform.ChangePlanAsync(shop.Id, new PlatformChangePlanRequest("Growth", DateTime.UtcNow.AddMonths(1), null, 12, null, null, "EFT"));
        Assert.True(ok.Ok, ok.Message);
        var row = (await platform.GetShopsAsync())!.Single(s => s.Id == shop.Id);
        // Limits and fee are read back from the shop list after the change, as a 12-user limit, a
        // 5000 transaction limit and a 599 monthly fee.
        Assert.Equal(("Growth", 12, 5000, 599m), (row.Plan, row.UserLimit, row.TransactionLimit, row.MonthlyFee));
        Assert.StartsWith("Paid", belvaTo.Admin.Shared.Features.Platform.PlatformText.Term(row));
    }

    [Fact]
    public async Task The_owner_sees_the_shop_plan_and_standing_and_upgrading_is_not_paid_here()
    {
        // Opens the page as the seeded owner of shop-1, whose plan is Free and whose standing is
        // Active.
        var (_, ctx, cut) = await cloud.OpenAdminAsync("/admin/shop/subscription");
        await using var _ = ctx;
        Act(cut, () => Assert.Contains("Free plan", cut.Markup));
        Assert.Contains("Active", cut.Markup);
        Click(cut, "button", "Upgrade to Growth");
        Act(cut, () => Assert.Contains("contact Tillwise support", cut.Markup));
        // Pressing upgrade shows only a message pointing to support; the stored plan stays Free.
        Assert.Equal("Free", cloud.Store.Shops["shop-1"].Plan);
    }

    [Fact]
    public async Task The_owner_compares_today_across_the_organisation_branches()
    {
        var (_, ctx, cut) = await cloud.OpenAdminAsync("/branches");
        await using var _ = ctx;
        // The seeded organisation has two branches, and both names appear in the comparison.
        Act(cut, () => Assert.Contains("2 branches", cut.Markup));
        Assert.Contains("Corner Shop", cut.Markup);
        Assert.Contains("Station Road Spaza", cut.Markup);
    }
}
