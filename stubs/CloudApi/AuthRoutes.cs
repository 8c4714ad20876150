// Stand-in for the cloud API's sign-in: passwords and PINs checked against the seed, random bearer tokens.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class AuthRoutes
{
    public static void Map(WebApplication app)
    {
        var open = app.MapGroup("/api/auth");
        open.MapPost("/login", (LoginRequest req, Store store) =>
        {
            lock (store.Gate)
            {
                var user = store.FindUser(req.Username ?? "");
                if (user is null || user.PasswordHash != Store.Hash(req.Password ?? ""))
                    return Api.Fail("Wrong username or password.", StatusCodes.Status401Unauthorized);
                if (!user.IsActive) return Api.Fail("This account is switched off. Ask your manager.", StatusCodes.Status403Forbidden);
                if (PlatformRoutes.Refusal(store, user) is { } refused) return Api.Fail(refused, StatusCodes.Status403Forbidden);
                return Api.Ok(Login(store, user));
            }
        });
        open.MapPost("/pin-login", (PinLoginRequest req, Store store) =>
        {
            lock (store.Gate)
            {
                var hash = Store.Hash(req.ShopId + "|" + req.Pin);
                var user = store.Users.FirstOrDefault(u => u.ShopId == req.ShopId && u.PinHash == hash && u.IsActive);
                if (user is null) return Api.Fail("PIN not recognised.", StatusCodes.Status401Unauthorized);
                return PlatformRoutes.Refusal(store, user) is { } refused ? Api.Fail(refused, StatusCodes.Status403Forbidden) : Api.Ok(Login(store, user));
            }
        });
        open.MapPost("/refresh", (RefreshTokenRequest req, Store store) =>
        {
            lock (store.Gate)
            {
                var old = store.Sessions.FirstOrDefault(s => s.RefreshToken == req.RefreshToken);
                var user = old is null ? null : store.Users.FirstOrDefault(u => u.Id == old.UserId && u.IsActive);
                if (old is null || user is null) return Api.Fail("Your session has ended. Sign in again.", StatusCodes.Status401Unauthorized);
                if (PlatformRoutes.Refusal(store, user) is { } refused) return Api.Fail(refused, StatusCodes.Status403Forbidden);
                store.Sessions.Remove(old);
                return Api.Ok(Login(store, user));
            }
        });
        open.MapPost("/logout", (RefreshTokenRequest req, Store store) =>
        {
            lock (store.Gate) store.Sessions.RemoveAll(s => s.RefreshToken == req.RefreshToken);
            return Api.Ok(true);
        });
        open.MapPost("/password-help", async (PasswordHelpAskRequest req, Store store, ShopEvents events) =>
        {
            if (string.IsNullOrWhiteSpace(req.Who)) return Api.Fail("Say who you are.");
            PasswordHelpRequestDto? help = null;
            lock (store.Gate)
            {
                // An unknown name gets the same answer, so the form can't be used to find accounts.
                if (store.FindUser(req.Who.Trim()) is { } user)
                {
                    help = new PasswordHelpRequestDto
                    {
                        Id = Guid.NewGuid().ToString("N"), Who = user.Username, Note = req.Note, App = req.App,
                        ShopId = user.ShopId, CreatedAt = DateTime.UtcNow,
                        // An owner has nobody above them in the shop: the platform team helps.
                        Platform = user.Role is "Owner" or "Operator",
                    };
                    store.PasswordHelp.Add(help);
                }
            }
            if (help is { ShopId: { } shopId })
                await events.PublishAsync(shopId, "password.help", new PasswordHelpEventDto { Id = help.Id, Who = help.Who, Note = help.Note, ShopId = shopId, Platform = help.Platform });
            return Api.Ok(true);
        });

        var auth = app.MapGroup("/api").AddEndpointFilter(Api.Authenticate);
        auth.MapGet("/auth/locale", (HttpContext ctx, Store store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
                return Api.Ok(user.ShopId is { } id && store.Shops.TryGetValue(id, out var shop) ? shop.Locale : new ShopLocaleDto());
        });
        auth.MapGet("/auth/password-help", (string shopId, HttpContext ctx, Store store) =>
        {
            var user = ctx.User();
            if (!user.IsPlatformAdmin && (user.ShopId != shopId || user.Role is not ("Owner" or "Manager")))
                return Api.Fail("Only the shop's managers see these.", StatusCodes.Status403Forbidden);
            lock (store.Gate) return Api.Ok(store.PasswordHelp.Where(h => h.ShopId == shopId && !h.Platform && !h.Handled).ToList());
        });
        auth.MapGet("/platform/password-help", (bool? includeHandled, HttpContext ctx, Store store) =>
        {
            if (!ctx.User().IsPlatformAdmin) return Api.Fail("Only the platform team sees these.", StatusCodes.Status403Forbidden);
            lock (store.Gate) return Api.Ok(store.PasswordHelp.Where(h => h.Platform && (includeHandled == true || !h.Handled)).ToList());
        });
    }

    private static LoginResponse Login(Store store, StoredUser user)
    {
        var session = store.Issue(user);
        user.LastLogin = DateTime.UtcNow;
        store.Shops.TryGetValue(user.ShopId ?? "", out var shop);
        return new LoginResponse
        {
            AccessToken = session.AccessToken,
            RefreshToken = session.RefreshToken,
            ExpiresAt = session.ExpiresAt,
            User = new UserDto
            {
                Id = user.Id, Username = user.Username, FullName = user.FullName, Role = user.Role,
                ShopId = user.ShopId, ShopName = shop?.Name, BusinessType = shop?.BusinessType, OrganisationId = shop?.OrganisationId,
                IsPlatformAdmin = user.IsPlatformAdmin,
                IsHospitality = shop?.BusinessType == "Hospitality",
                EnableSmartDine = shop?.Modules.Contains("smartdine") == true,
                EnableTabs = shop?.Modules.Contains("tabs") == true || shop?.Modules.Contains("dining") == true,
            },
        };
    }
}
