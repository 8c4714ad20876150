// Stand-in for the cloud API: the answer envelope, and who is calling.
using belvaTo.Shared.Infrastructure.Api;

namespace belvaTo.Stubs.CloudApi;

public static class Api
{
    public static IResult Ok<T>(T data) => Results.Ok(new ApiResponse<T> { Success = true, Data = data });

    public static IResult Fail(string message, int status = StatusCodes.Status400BadRequest) =>
        Results.Json(new ApiResponse<object> { Success = false, Message = message }, statusCode: status);

    public static IResult NotFound(string what) => Fail($"{what} not found.", StatusCodes.Status404NotFound);

    /// <summary>The signed-in caller, set by <see cref="Authenticate"/>.</summary>
    public static StoredUser User(this HttpContext ctx) => (StoredUser)ctx.Items["user"]!;

    /// <summary>The caller's shop by id, or null when the caller may not see it.</summary>
    public static ShopData? Shop(this HttpContext ctx, string shopId)
    {
        var store = ctx.RequestServices.GetRequiredService<Store>();
        var user = ctx.User();
        return store.Shops.TryGetValue(shopId, out var shop) && (user.IsPlatformAdmin || user.ShopId == shopId) ? shop : null;
    }

    /// <summary>Finds the user a bearer token (header, or the query for hub sockets) belongs to.</summary>
    public static StoredUser? FindCaller(Store store, HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header[7..] : ctx.Request.Query["access_token"].ToString();
        if (string.IsNullOrEmpty(token)) return null;
        lock (store.Gate)
        {
            var session = store.Sessions.FirstOrDefault(s => s.AccessToken == token && s.ExpiresAt > DateTime.UtcNow);
            return session is null ? null : store.Users.FirstOrDefault(u => u.Id == session.UserId && u.IsActive);
        }
    }

    /// <summary>Endpoint filter: 401 unless the call carries a live access token.</summary>
    public static async ValueTask<object?> Authenticate(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var user = FindCaller(ctx.HttpContext.RequestServices.GetRequiredService<Store>(), ctx.HttpContext);
        if (user is null) return Fail("Sign in first.", StatusCodes.Status401Unauthorized);
        ctx.HttpContext.Items["user"] = user;
        return await next(ctx);
    }

    /// <summary>Endpoint filter for routes a guest may call too: the caller, where the call carries a live access token.</summary>
    public static async ValueTask<object?> Identify(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        if (FindCaller(ctx.HttpContext.RequestServices.GetRequiredService<Store>(), ctx.HttpContext) is { } user) ctx.HttpContext.Items["user"] = user;
        return await next(ctx);
    }

    /// <summary>Runs <paramref name="read"/> on a shop under the store's lock, or answers 403.</summary>
    public static IResult WithShop(HttpContext ctx, string shopId, Func<ShopData, IResult> read)
    {
        var shop = ctx.Shop(shopId);
        if (shop is null) return Fail("You don't have access to this shop.", StatusCodes.Status403Forbidden);
        lock (ctx.RequestServices.GetRequiredService<Store>().Gate) return read(shop);
    }

    /// <summary>
    /// Runs <paramref name="act"/> on the item a shop's list holds, under the store's lock, or
    /// answers 404 when no shop the caller may see holds it.
    /// </summary>
    public static IResult WithItem<T>(HttpContext ctx, Func<ShopData, List<T>> list, Func<T, bool> match, string what, Func<ShopData, T, IResult> act) where T : class
    {
        var store = ctx.RequestServices.GetRequiredService<Store>();
        lock (store.Gate)
        {
            foreach (var shop in store.Shops.Values)
                if (list(shop).FirstOrDefault(match) is { } item)
                    return ctx.Shop(shop.Id) is null ? NotFound(what) : act(shop, item);
            return NotFound(what);
        }
    }
}
