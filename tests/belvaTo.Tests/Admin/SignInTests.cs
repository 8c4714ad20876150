/*
 * Checks admin sign-in three ways. First, the whole app shell sends a signed-out owner to the
 * login form and lands on the dashboard once valid details are sent. Second, the login page alone
 * shows the server's error for a wrong password and leaves the session unauthenticated. Third, a
 * second app instance, started after a service-level login on the first, opens already signed in.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

[Collection("cloud")]
public sealed class SignInTests(CloudFixture cloud)
{
    [Fact]
    public async Task Owner_signs_in_and_reaches_the_home_dashboard()
    {
        var app = await cloud.AdminSignedOutAsync();
        await using var ctx = CloudFixture.Blazor(app);
        var cut = ctx.Render<AdminRoot>();

        // Signed out: the shell sends the owner to the sign-in page.
        cut.WaitForElement("#login-user", TimeSpan.FromSeconds(10));
        cut.Find("#login-user").Change("owner");
        cut.Find("#login-password").Change("owner-pass");
        cut.Find("form").Submit();

        // "Revenue today" is text on the home dashboard, so its appearance shows the sign-in
        // finished and the shell navigated.
        cut.WaitForAssertion(() => Assert.Contains("Revenue today", cut.Markup), TimeSpan.FromSeconds(15));
        Assert.EndsWith("/", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        // The session picks up the owner's shop from the sign-in.
        Assert.Equal("shop-1", app.Services.GetRequiredService<UserSession>().ShopId);
    }

    [Fact]
    public async Task A_wrong_password_shows_the_servers_error_and_stays_signed_out()
    {
        var app = cloud.Admin();
        await using var ctx = CloudFixture.Blazor(app);
        // The login page is rendered on its own, without the app shell, to test only its error
        // handling.
        var cut = ctx.Render<belvaTo.Admin.Shared.Features.Auth.Pages.LoginPage>();

        cut.Find("#login-user").Change("owner");
        cut.Find("#login-password").Change("not-the-password");
        cut.Find("form").Submit();

        cut.WaitForAssertion(() => Assert.Equal("Wrong username or password.", cut.Find("#login-error").TextContent.Trim()), TimeSpan.FromSeconds(10));
        Assert.False(app.Services.GetRequiredService<UserSession>().IsAuthenticated);
    }

    [Fact]
    public async Task The_next_start_is_still_signed_in()
    {
        var first = cloud.Admin();
        using (var scope = first.Services.CreateScope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<IAuthService>().LoginAsync("owner", "owner-pass")).Success);

        // This fresh app does no login of its own. Reaching the dashboard shows that the first
        // instance's sign-in carries over through what the two instances share.
        var next = cloud.Admin();
        await using var ctx = CloudFixture.Blazor(next);
        var cut = ctx.Render<AdminRoot>();

        cut.WaitForAssertion(() => Assert.Contains("Revenue today", cut.Markup), TimeSpan.FromSeconds(15));
        Assert.Equal("owner", next.Services.GetRequiredService<UserSession>().Username);
    }
}
