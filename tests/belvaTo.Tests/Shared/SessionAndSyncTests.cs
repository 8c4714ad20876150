/*
 * Checks the admin app's token handling and its offline sync queue by calling the app's real
 * services against the cloud fixture. SignedInAsync starts the app signed out, logs in through
 * IAuthService, and returns the app with a scope to resolve services from. The token tests spoil
 * the UserSession from the app's root services in place and watch whether the next API call
 * repairs the session or ends it. The sync test fills the local SQLite queue and checks what
 * SyncAsync sends, what it keeps, and what the product cache then holds.
 */
using System.Text.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using SQLite;

namespace belvaTo.Tests.Shared;

/// <summary>The admin app's sign-in and cloud sync against the stand-in, through the app's own services.</summary>
[Collection("cloud")]
public sealed class SessionAndSyncTests(CloudFixture cloud)
{
    private static async Task<(MauiApp App, IServiceScope Scope)> SignedInAsync(CloudFixture cloud)
    {
        var app = await cloud.AdminSignedOutAsync();
        var scope = app.Services.CreateScope();
        Assert.True((await scope.ServiceProvider.GetRequiredService<IAuthService>().LoginAsync("owner", "owner-pass")).Success);
        return (app, scope);
    }

    [Fact]
    public async Task A_stale_access_token_is_refreshed_and_the_call_goes_through()
    {
        var (app, scope) = await SignedInAsync(cloud);
        var session = app.Services.GetRequiredService<UserSession>();
        // Only the access token is spoiled; the refresh token from sign-in stays valid.
        session.AccessToken = "stale";

        // The call can succeed only if the client renews the token and retries.
        var res = await scope.ServiceProvider.GetRequiredService<IModulesApi>().GetAsync("shop-1");

        Assert.True(res.Success);
        Assert.NotEqual("stale", session.AccessToken);
        // The renewed tokens are what the next start restores.
        var saved = await app.Services.GetRequiredService<IStorageService>().GetAsync(SessionKeys.Session);
        // The stored session JSON must hold the renewed token, not the one from sign-in.
        Assert.Equal(session.AccessToken, JsonSerializer.Deserialize<UserSession>(saved!)!.AccessToken);
    }

    [Fact]
    public async Task A_refused_refresh_signs_the_user_out_but_background_work_does_not()
    {
        var (app, scope) = await SignedInAsync(cloud);
        var session = app.Services.GetRequiredService<UserSession>();
        var api = scope.ServiceProvider.GetRequiredService<IModulesApi>();

        session.AccessToken = "stale";
        // An unknown refresh token makes the renewal fail.
        session.RefreshToken = "unknown";
        // Inside a ClientApp.Background() scope the failure reaches the caller as an ApiException,
        // but the user stays signed in.
        using (ClientApp.Background())
            await Assert.ThrowsAsync<Refit.ApiException>(() => api.GetAsync("shop-1"));
        Assert.True(session.IsAuthenticated);

        // The same failure outside that scope signs the user out and deletes the stored session.
        await Assert.ThrowsAsync<Refit.ApiException>(() => api.GetAsync("shop-1"));
        Assert.False(session.IsAuthenticated);
        Assert.Null(await app.Services.GetRequiredService<IStorageService>().GetAsync(SessionKeys.Session));
    }

    [Fact]
    public async Task Sync_sends_queued_changes_and_keeps_the_ones_the_server_refuses()
    {
        var (app, scope) = await SignedInAsync(cloud);
        var db = app.Services.GetRequiredService<SQLiteAsyncConnection>();
        // The table is created if missing and emptied, so rows from earlier runs don't change the
        // count.
        await db.CreateTableAsync<SyncQueueEntity>();
        await db.DeleteAllAsync<SyncQueueEntity>();
        var product = new ProductDto { Id = "p-sync", Name = "Bread", Price = 18.5m };
        await db.InsertAsync(new SyncQueueEntity { ShopId = "shop-1", EntityType = "Product", EntityId = "p-sync", Operation = "Create", PayloadJson = JsonSerializer.Serialize(product, RefitDefaults.Json) });
        // Same payload, whose Id is p-sync, queued under EntityId p-other; the server refuses this
        // mismatch with the message asserted below.
        await db.InsertAsync(new SyncQueueEntity { ShopId = "shop-1", EntityType = "Product", EntityId = "p-other", Operation = "Update", PayloadJson = JsonSerializer.Serialize(product, RefitDefaults.Json) });
        var sync = scope.ServiceProvider.GetRequiredService<ISyncService>();

        // SyncAsync returns how many changes were accepted: 1 of the 2.
        Assert.Equal(1, await sync.SyncAsync("shop-1"));

        // The accepted change leaves the queue. The refused one stays with Attempts raised to 1
        // and the server's message stored.
        var left = Assert.Single(await db.Table<SyncQueueEntity>().ToListAsync());
        Assert.Equal("p-other", left.EntityId);
        Assert.Equal(1, left.Attempts);
        Assert.Equal("The change doesn't match its record.", left.LastError);
        // Refreshing the product cache afterwards brings the accepted product into the
        // LocalProduct table.
        await scope.ServiceProvider.GetRequiredService<IProductService>().SyncCacheAsync("shop-1");
        Assert.Equal("Bread", (await db.FindAsync<LocalProduct>("p-sync"))?.Name);
    }
}
