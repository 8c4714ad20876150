/*
 * Checks the till's sign-in screen: password sign-in, a help request sent from it, and a refused
 * PIN. Each test starts from a till that one password sign-in has linked to its shop and that was
 * then signed out, so the till opens on its PIN pad. The test then renders the till root and
 * drives it through its markup.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TillRoot = belvaTo.POS.Hybrid.Components.App;

namespace belvaTo.Tests.Till;

/// <summary>
/// Shares the cloud collection with the other till tests, so it uses the same accounts and shop.
/// </summary>
[Collection("cloud")]
public sealed class TillSignInTests(CloudFixture cloud)
{
    /// <summary>A till that a password sign-in has linked to its shop (PIN sign-in needs that link), signed out again.</summary>
    private async Task<MauiApp> LinkedAndSignedOutAsync()
    {
        var app = await cloud.TillSignedOutAsync();
        using var scope = app.Services.CreateScope();
        var auth = scope.ServiceProvider.GetRequiredService<IAuthService>();
        // This sign-in links the till to its shop. Logging out afterwards clears the session but
        // leaves the link, which is what makes the PIN pad appear.
        Assert.True((await auth.LoginAsync("sipho", "cashier-pass")).Success);
        await auth.LogoutAsync();
        return app;
    }

    [Fact]
    public async Task Cashier_signs_in_with_a_password_and_gets_the_till_shell()
    {
        var app = await LinkedAndSignedOutAsync();
        await using var ctx = CloudFixture.Blazor(app);
        // Rendered from the root, not a route, so the test sees whatever start screen the till
        // picks.
        var cut = ctx.Render<TillRoot>();

        // A till already linked to its shop opens on the PIN pad; the cashier picks the password.
        cut.WaitForElement(".pos-keypad", TimeSpan.FromSeconds(10));
        // The tab switches the pad to the password form.
        cut.WaitForAssertion(() => cut.Find("[role=tab]").Click());
        cut.WaitForAssertion(() => cut.Find("#login-user").Change("sipho"));
        cut.Find("#login-pwd").Change("cashier-pass");
        cut.Find("form").Submit();

        // No drawer is open yet, so the signed-in cashier goes to count a float and open a shift.
        cut.WaitForAssertion(() => Assert.Contains("Sipho Dlamini • Cashier", cut.Markup), TimeSpan.FromSeconds(15));
        Assert.EndsWith("/shift/open", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Contains("Opening Float Total", cut.Markup);
    }

    [Fact]
    public async Task A_help_request_from_the_till_reaches_the_owners_badge()
    {
        var till = await LinkedAndSignedOutAsync();
        await using var ctx = CloudFixture.Blazor(till);
        var cut = ctx.Render<TillRoot>();
        cut.WaitForElement(".pos-keypad", TimeSpan.FromSeconds(10));
        // The help form is reached from the PIN pad without signing in.
        cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Forgot password or PIN?")).Click());
        cut.WaitForAssertion(() => cut.Find("#help-user").Change("sipho"));
        cut.Find("#help-note").Change("on till 2");
        cut.FindAll(".pos-modal button").Single(b => b.TextContent.Contains("Ask for help")).Click();
        cut.WaitForAssertion(() => Assert.Contains("Help is on the way", cut.Markup), TimeSpan.FromSeconds(10));

        // A separate admin app signs in as the owner and refreshes its badges. At least one is
        // expected, since requests from other tests may already be pending.
        var admin = cloud.Admin();
        using (var scope = admin.Services.CreateScope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<IAuthService>().LoginAsync("owner", "owner-pass")).Success);
        var badges = admin.Services.GetRequiredService<belvaTo.Admin.Shared.Infrastructure.NavBadges>();
        await badges.RefreshPasswordHelpAsync();
        Assert.True(badges.PasswordHelp >= 1);
    }

    [Fact]
    public async Task A_wrong_pin_shows_the_error_and_leaves_the_till_signed_out()
    {
        var app = await LinkedAndSignedOutAsync();
        await using var ctx = CloudFixture.Blazor(app);
        var cut = ctx.Render<TillRoot>();

        cut.WaitForElement(".pos-keypad", TimeSpan.FromSeconds(10));
        // Four digits with no submit: the pad submits on its own, and the error must appear.
        foreach (var digit in "9999") cut.Find($".pos-key[aria-label=\"{digit}\"]").Click();

        cut.WaitForAssertion(() => Assert.Equal("PIN not recognised.", cut.Find(".pos-alert--danger").TextContent.Trim()), TimeSpan.FromSeconds(10));
        // The refused PIN leaves the till's session unauthenticated.
        Assert.False(app.Services.GetRequiredService<UserSession>().IsAuthenticated);
    }
}
