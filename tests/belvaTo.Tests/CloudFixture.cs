using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Stubs.CloudApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;

namespace belvaTo.Tests;

/// <summary>
/// The cloud stand-in, started in-process on a free port, and the platform stand-in, set up
/// with a data folder of the test run's own. Apps built here talk to that server.
/// </summary>
public sealed class CloudFixture : IAsyncLifetime
{
    private WebApplication? _cloud;

    public string Address { get; private set; } = "";

    /// <summary>The stand-in's data, for a test's own call (a provider marking a payment paid).</summary>
    public Store Store => _cloud!.Services.GetRequiredService<Store>();

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("BELVATO_DATA", Path.Combine(Path.GetTempPath(), "belvato-tests-" + Guid.NewGuid().ToString("N")));
        MauiHost.InstallPlatform();
        _cloud = CloudApiHost.Build(["--urls", "http://127.0.0.1:0"]);
        await _cloud.StartAsync();
        Address = _cloud.Urls.First();
        Environment.SetEnvironmentVariable("BELVATO_API", Address);
    }

    public async Task DisposeAsync()
    {
        if (_cloud is not null) await _cloud.DisposeAsync();
    }

    /// <summary>The admin app as its start builds it.</summary>
    public MauiApp Admin() => belvaTo.Admin.Mobile.MauiProgram.CreateMauiApp();

    /// <summary>The admin app on a device where nobody is signed in (the tests share one device store).</summary>
    public Task<MauiApp> AdminSignedOutAsync() => SignedOutAsync(Admin());

    /// <summary>The till as its start builds it, with nobody signed in.</summary>
    public Task<MauiApp> TillSignedOutAsync() => SignedOutAsync(belvaTo.POS.Hybrid.MauiProgram.CreateMauiApp());

    /// <summary>The admin app as its start builds it, with <paramref name="user"/> signed in.</summary>
    public async Task<MauiApp> AdminSignedInAsync(string user = "owner", string password = "owner-pass") =>
        await SignedInAsync(await AdminSignedOutAsync(), user, password);

    /// <summary>The till as its start builds it, with <paramref name="user"/> signed in.</summary>
    public async Task<MauiApp> TillSignedInAsync(string user = "sipho", string password = "cashier-pass") =>
        await SignedInAsync(await TillSignedOutAsync(), user, password);

    private static async Task<MauiApp> SignedInAsync(MauiApp app, string user, string password)
    {
        using var scope = app.Services.CreateScope();
        Assert.True((await scope.ServiceProvider.GetRequiredService<IAuthService>().LoginAsync(user, password)).Success);
        return app;
    }

    /// <summary>The admin app with the owner signed in, its root rendered on <paramref name="uri"/>.</summary>
    public async Task<(MauiApp App, BunitContext Ctx, IRenderedComponent<belvaTo.Admin.Mobile.Components.App> Cut)> OpenAdminAsync(string uri)
    {
        var app = await AdminSignedInAsync();
        var ctx = Blazor(app);
        return (app, ctx, Open<belvaTo.Admin.Mobile.Components.App>(ctx, uri));
    }

    /// <summary>Renders the app's root on <paramref name="uri"/>, as its router opens a page.</summary>
    public static IRenderedComponent<TRoot> Open<TRoot>(BunitContext ctx, string uri) where TRoot : Microsoft.AspNetCore.Components.IComponent
    {
        ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo(uri);
        return ctx.Render<TRoot>();
    }

    private static async Task<MauiApp> SignedOutAsync(MauiApp app)
    {
        await app.Services.GetRequiredService<IStorageService>().RemoveAsync(SessionKeys.Session);
        return app;
    }

    /// <summary>What the audit log holds done to the record <paramref name="entityId"/>, newest first.</summary>
    public static async Task<List<string>> AuditedAsync(MauiApp app, string entityId)
    {
        using var scope = app.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<IAuditService>().GetLogsAsync("shop-1", null, null, null, entityId, null, null, 1, 50))
            .Items.Select(l => l.Action).ToList();
    }

    /// <summary>A bUnit context that renders on the app's own services, with loose JS interop.</summary>
    public static BunitContext Blazor(MauiApp app)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddFallbackServiceProvider(app.Services);
        return ctx;
    }
}

[CollectionDefinition("cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudFixture>;
