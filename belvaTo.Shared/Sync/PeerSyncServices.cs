/*
 * Lets a shop's devices share the product catalogue without the cloud. PeerSyncHost on the admin
 * device answers GET /sync/products and checks the X-Sync-Key header against the shop key.
 * PeerSyncService on a till sends that key, fetches the list and writes each product into
 * LocalProduct. PeerSyncCoordinator finds the admin's address through IWifiDirectService and
 * repeats the pull every 20 seconds. Both sides need the same key from ISyncKeyStore and the same
 * port from PeerLink.
 */
using System.Net;
using System.Text.Json;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Ble;
using belvaTo.Shared.Services.Implementations;
using belvaTo.Shared.Services.Interfaces;
using SQLite;
using Microsoft.Extensions.DependencyInjection;

namespace belvaTo.Shared.Sync;

/// <summary>Where a shop's devices reach each other for sync: the admin device serves on this port.</summary>
public static class PeerLink
{
    /// <summary>
    /// Read on every access, so a changed BELVATO_PEER_PORT applies to the next call. A missing or
    /// non-numeric value gives 8765.
    /// </summary>
    public static int Port => int.TryParse(Environment.GetEnvironmentVariable("BELVATO_PEER_PORT"), out var p) ? p : 8765;
    /// <summary>
    /// The shop key travels in this header as Base64, and the host compares that exact text.
    /// </summary>
    public const string KeyHeader = "X-Sync-Key";
}

/// <summary>Runs device-to-device sync sessions: pulls the shop's products from a peer into the device's catalogue.</summary>
public sealed class PeerSyncService(SQLiteAsyncConnection db, ISyncKeyStore keys, UserSession session) : IPeerSyncService
{
    /// <summary>
    /// One static client is shared by all sessions with a 15-second limit. A timeout surfaces as
    /// TaskCanceledException, which is caught below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public event Action<PeerSyncResult>? OnSessionCompleted;
    public event Action<PeerSyncProgress>? OnProgress;

    /// <summary>
    /// Every handled outcome raises OnSessionCompleted once with the same result that is returned.
    /// Exceptions other than the three caught types escape without raising it.
    /// </summary>
    public async Task<PeerSyncResult> SyncWithPeerAsync(string peerUrl)
    {
        PeerSyncResult result;
        try
        {
            OnProgress?.Invoke(new PeerSyncProgress(10, "Pulling products…"));
            using var req = new HttpRequestMessage(HttpMethod.Get, peerUrl.TrimEnd('/') + "/sync/products");
            // With no shop key stored, the request goes without the header, and PeerSyncHost then
            // answers 403.
            if (await keys.GetShopKeyAsync() is { } key) req.Headers.Add(PeerLink.KeyHeader, Convert.ToBase64String(key));
            using var res = await Http.SendAsync(req);
            // A refused pull becomes an Error: the peer's body text when there is one, such as the
            // host's 403 message, else the bare status code.
            if (!res.IsSuccessStatusCode)
                result = new PeerSyncResult { Error = await res.Content.ReadAsStringAsync() is { Length: > 0 } why ? why : $"The peer answered {(int)res.StatusCode}" };
            else
            {
                // Products are saved under the shop id the peer reports, falling back to the
                // signed-in shop and then to an empty string.
                var shopId = res.Headers.TryGetValues("X-Shop-Id", out var ids) ? ids.First() : session.ShopId ?? "";
                // Web defaults use camel-case, case-insensitive names, matching the options the
                // host writes with. A JSON null body gives an empty list.
                var products = JsonSerializer.Deserialize<List<ProductDto>>(await res.Content.ReadAsStringAsync(), JsonOptions) ?? [];
                OnProgress?.Invoke(new PeerSyncProgress(60, $"Saving {products.Count} products…"));
                await db.CreateTableAsync<LocalProduct>();
                // Each product is upserted separately, outside a transaction. Products absent from
                // the peer's list stay in LocalProduct.
                foreach (var p in products) await db.InsertOrReplaceAsync(ProductService.ToLocal(p, shopId));
                OnProgress?.Invoke(new PeerSyncProgress(100, "Up to date"));
                result = new PeerSyncResult { Success = true, PeerName = res.Headers.TryGetValues("X-Peer-Name", out var n) ? n.First() : peerUrl,
                    Received = products.Count, Counts = new() { ["Product"] = products.Count } };
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A network failure, timeout or unreadable JSON ends here instead of reaching the
            // caller.
            result = new PeerSyncResult { Error = "Could not reach the shop's device: " + ex.Message };
        }
        OnSessionCompleted?.Invoke(result);
        return result;
    }

    /// <summary>
    /// Shared with PeerSyncHost, so both ends write and read the product list with the same naming
    /// rules.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}

/// <summary>Reaches the admin device this till is paired with and keeps syncing with it while signed in.</summary>
public sealed class PeerSyncCoordinator(PeerSyncService sessions, IDeviceIdentityService identity, IWifiDirectService wifi) : IPeerSyncCoordinator
{
    /// <summary>
    /// Never cleared in this class, so only the first StartAsync starts a loop and later calls
    /// return at once.
    /// </summary>
    public bool IsRunning { get; private set; }
    public event Action<PeerSyncResult>? OnSynced;
    public event Action<string>? OnStatus;

    public Task StartAsync()
    {
        if (IsRunning) return Task.CompletedTask;
        IsRunning = true;
        // Runs on the thread pool and does not end. Each round reads the device identity and, only
        // while its status is Active, pulls from the admin and passes the result to OnSynced.
        // Errors are swallowed, and the next round starts 20 seconds later.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    var me = await identity.GetIdentityAsync();
                    // The shop name doubles as the hotspot SSID passed to AdminUrlAsync.
                    if (me.Status == "Active") OnSynced?.Invoke(await sessions.SyncWithPeerAsync(await AdminUrlAsync(me.ShopName ?? "", me.WifiPassword)));
                }
                catch { /* Non-fatal: the next round tries again. */ }
                await Task.Delay(TimeSpan.FromSeconds(20));
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// A one-off pull with the chosen nearby shop, reporting through OnStatus. Unlike the loop, it
    /// does not check that the device is Active, and errors from joining the link reach the caller.
    /// </summary>
    public async Task<PeerSyncResult> SyncWithAdminAsync(NearbyShop shop)
    {
        OnStatus?.Invoke($"Connecting to {shop.ShopName}…");
        var url = await AdminUrlAsync(shop.ShopName, (await identity.GetIdentityAsync()).WifiPassword);
        OnStatus?.Invoke("Syncing with " + shop.ShopName + "…");
        return await sessions.SyncWithPeerAsync(url);
    }

    /// <summary>The admin device over its Wi-Fi Direct link where one comes up, else on the shop's own network.</summary>
    private async Task<string> AdminUrlAsync(string ssid, string? password)
    {
        var ip = wifi.IsConnected ? wifi.AdminIp : (await wifi.ConnectAsync(ssid, password ?? "")) is { Success: true } r ? r.AdminIp : null;
        return $"http://{ip ?? "127.0.0.1"}:{PeerLink.Port}";
    }
}

/// <summary>The admin device's side of peer sync: serves the shop's products to the devices holding its sync key.</summary>
public sealed class PeerSyncHost(IServiceProvider services, ISyncKeyStore keys, UserSession session) : IDisposable
{
    /// <summary>
    /// Null until Start succeeds, after which a second Start returns true without opening another
    /// listener.
    /// </summary>
    private HttpListener? _listener;

    /// <summary>Starts serving on <see cref="PeerLink.Port"/>; false when the port is taken.</summary>
    public bool Start()
    {
        if (_listener is not null) return true;
        var listener = new HttpListener();
        // PeerLink.Port is read once here, so changing the environment variable later does not
        // move a running listener.
        listener.Prefixes.Add($"http://127.0.0.1:{PeerLink.Port}/");
        // A port already in use, or any other start failure of this kind, is reported as false
        // with _listener left null, so Start can be tried again.
        try { listener.Start(); } catch (HttpListenerException) { return false; }
        _listener = listener;
        // Accept loop: each request is answered on its own task, so a slow reply does not hold up
        // the next. The loop ends when GetContextAsync throws or the listener stops listening, as
        // after Dispose.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => AnswerAsync(ctx));
            }
        });
        return true;
    }

    private async Task AnswerAsync(HttpListenerContext ctx)
    {
        var (status, body) = (404, "Not found");
        try
        {
            // The key is fetched for every request, so a key changed in the store applies to the
            // next request.
            var key = await keys.GetShopKeyAsync();
            // Any path other than /sync/products takes this empty branch and keeps the 404
            // default.
            if (ctx.Request.Url?.AbsolutePath != "/sync/products") { }
            else if (key is null || ctx.Request.Headers[PeerLink.KeyHeader] != Convert.ToBase64String(key))
                (status, body) = (403, "This device is not paired with the shop.");
            else
            {
                // IProductService is resolved inside a new scope that is disposed after this
                // block, so this singleton host does not keep it.
                using var scope = services.CreateScope();
                // Products of the shop signed in on this device; with no session shop, an empty id
                // is asked for.
                var products = await scope.ServiceProvider.GetRequiredService<IProductService>().GetAllAsync(session.ShopId ?? "");
                // The puller saves under this shop id and shows this name as the peer.
                ctx.Response.Headers["X-Shop-Id"] = session.ShopId;
                ctx.Response.Headers["X-Peer-Name"] = session.ShopName;
                (status, body) = (200, JsonSerializer.Serialize(products, PeerSyncService.JsonOptions));
            }
        }
        catch (Exception ex) { (status, body) = (500, ex.Message); }
        // Every path ends here, including errors, whose exception message becomes the 500 body.
        ctx.Response.StatusCode = status;
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        await ctx.Response.OutputStream.WriteAsync(bytes);
        // Closing the response sends it and ends the exchange, so the puller's request completes.
        ctx.Response.Close();
    }

    /// <summary>
    /// Closing the listener makes the accept loop end.
    /// </summary>
    public void Dispose() => _listener?.Close();
}

/// <summary>Keeps the shop's locale in the device store and applies its money symbol.</summary>
public sealed class SyncBootstrapper(IStorageService storage, UserSession session) : ISyncBootstrapper
{
    public const string LocaleKey = "shop_locale";

    /// <summary>
    /// Stores the locale first, then sets it on the session, on PosLocale.Current (which
    /// TransactionService reads for tax) and on the app culture's money symbol.
    /// </summary>
    public async Task PublishLocaleAsync(ShopLocaleDto locale)
    {
        await storage.SetAsync(LocaleKey, JsonSerializer.Serialize(locale));
        session.Locale = locale;
        PosLocale.Current = locale;
        AppCulture.Apply(locale.CurrencySymbol);
    }

    /// <summary>Nothing to derive from the key here: the sync key store already holds it for the peer link.</summary>
    public Task OnSessionReadyAsync(string? syncKey) => Task.CompletedTask;
}

/// <summary>Keep-alive for platforms that need no foreground service: keeps the last status line.</summary>
public sealed class NoSyncKeepAlive : ISyncKeepAlive
{
    public string? Status { get; private set; }
    public void Update(string status) => Status = status;
}

public static class PeerSyncServiceCollectionExtensions
{
    /// <summary>Registers peer sync, the cloud-sync policy and the locale bootstrapper.</summary>
    public static IServiceCollection AddPeerSync(this IServiceCollection services, ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
        // PeerSyncService is registered as itself, and IPeerSyncService maps to that same
        // instance, so the coordinator, which takes the concrete type, shares its events with
        // every other consumer.
        services.AddSingleton<PeerSyncService>();
        services.AddSingleton<IPeerSyncService>(sp => sp.GetRequiredService<PeerSyncService>());
        services.AddSingleton<IPeerSyncCoordinator, PeerSyncCoordinator>();
        services.AddSingleton<ISyncKeyStore, SyncKeyStore>();
        // PeerSyncHost is only registered here, not started.
        services.AddSingleton<PeerSyncHost>();
        // Only the bootstrapper follows the lifetime argument; every other registration is a
        // singleton whatever is passed.
        services.Add(new ServiceDescriptor(typeof(ISyncBootstrapper), typeof(SyncBootstrapper), lifetime));
        services.AddSingleton<ICloudSyncPolicy, CloudSyncPolicy>();
        services.AddSingleton<ISyncKeepAlive, NoSyncKeepAlive>();
        return services;
    }
}
