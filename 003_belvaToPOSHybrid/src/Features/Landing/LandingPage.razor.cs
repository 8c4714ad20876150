/*
 * Sends the root URL to login, the POS screen or shift opening based on the session, first
 * starting a background token refresh when a refresh token exists.
 */
using Microsoft.AspNetCore.Components;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.POS.Hybrid.Shared.Layouts;
using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.POS.Hybrid.Features.Landing;

[Layout(typeof(EmptyLayout))]
[Route("/")]
public partial class LandingPage : ComponentBase
{
    [Inject] private IAuthService AuthService { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // Both the flag and a non-empty access token are required, and either one missing goes to
        // login.
        if (!Session.IsAuthenticated || string.IsNullOrEmpty(Session.AccessToken))
        {
            Nav.NavigateTo("/login", forceLoad: false, replace: true);
            return;
        }

        if (!string.IsNullOrEmpty(Session.RefreshToken))
        {
            // Navigation does not wait for this refresh, and any exception it throws is discarded.
            _ = Task.Run(async () =>
            {
                try { await AuthService.RefreshTokenAsync(); }
                catch { // ignore
                }
            });
        }

        // Replacing the history entry keeps this redirect page out of back navigation.
        Nav.NavigateTo(
            Session.HasActiveDrawer ? "/pos" : "/shift/open",
            forceLoad: false,
            replace: true);
    }
}
