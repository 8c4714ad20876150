using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>Signs the cashier out: the session ends, the cart empties, the till shows the sign-in page.</summary>
public sealed class PosSignOut(IAuthService auth, CartState cart, PosUiService ui, NavigationManager nav)
{
    public async Task SignOutAsync()
    {
        if (ui.IsSigningOut) return;
        ui.IsProfileOpen = false;
        ui.IsSigningOut = true;
        try
        {
            await auth.LogoutAsync();
            cart.Clear();
        }
        finally { ui.IsSigningOut = false; }
        nav.NavigateTo("/login", replace: true);
    }
}
