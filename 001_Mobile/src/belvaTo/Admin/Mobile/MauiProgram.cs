using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Maui;
using belvaTo.Admin.Mobile.Infrastructure;
using belvaTo.Admin.Mobile.Infrastructure.Storage;
using belvaTo.Admin.Shared.Extensions;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Implementations;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Services.Push;
using belvaTo.Shared.Sync;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using MudBlazor.Services;
using SQLite;

namespace belvaTo.Admin.Mobile;

/// <summary>
/// Admin mobile app — hosts the shared Blazor admin component library in a
/// native WebView, with encrypted on-device SQLite storage. Cloud sync runs
/// on network changes, after peer sync sessions and periodically.
/// </summary>
public static class MauiProgram
{
    /// <summary>Online catalogue re-check throttle (see below).</summary>
    private static DateTime _catalogueCheckedAt = DateTime.MinValue;

    /// <summary>
    /// Builds the MAUI host.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        try
        {
            // Default language BEFORE the builder runs — every startup resource resolves
            // once, in the default culture. CORE-990.
            AppCulture.Apply("R");
            // AppCulture.Apply runs first because resources resolved while building the host keep
            // the culture that is active at that moment.
            var builder = MauiApp.CreateBuilder();
            // Provenance for the server's first-pair gate — this is the admin
            // app, never the cashier one.
            ClientApp.Name = "admin-app";
            FileLogger.Info("[MauiProgram] builder created");
            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .ConfigureFonts(fonts =>
                {
                    // Inter — the canonical app-wide family, matching the web admin
                    // surface. Each weight registers under its own logical name.
                    fonts.AddFont("Inter-Regular.ttf", "InterRegular");
                    fonts.AddFont("Inter-Medium.ttf", "InterMedium");
                    fonts.AddFont("Inter-SemiBold.ttf", "InterSemiBold");
                    fonts.AddFont("Inter-Bold.ttf", "InterBold");
                });

            builder.Services.AddMauiBlazorWebView();
            FileLogger.Info("[MauiProgram] BlazorWebView registered");

            // Mobile-scale notifications: bottom-right slide-in (off the
            // AppBar), deduplicated, and held long enough on 360dp screens.
            builder.Services.AddMudServices(cfg =>
            {
                cfg.SnackbarConfiguration.PositionClass = MudBlazor.Defaults.Classes.Position.BottomRight;
                cfg.SnackbarConfiguration.PreventDuplicates = true;
                // At most two snackbars show at once, each for 4000 ms.
                cfg.SnackbarConfiguration.MaxDisplayedSnackbars = 2;
                cfg.SnackbarConfiguration.VisibleStateDuration = 4000;
            });

            // The MAUI host hands the database path in directly — on-device
            // storage is outside the server (CON-625). Encrypted (CRCON-326):
            // the key lives in the secure store.
            var dbPath = Path.Combine(FileSystem.AppDataDirectory, "indexadmin.db3");
            // The SQLCipher provider must be set before any connection opens, or the database
            // would be opened without encryption support.
            EncryptedDatabase.UseProvider(new SQLitePCL.SQLite3Provider_e_sqlcipher());
            // Platform secure storage, with a Preferences-backed fallback store
            // for devices whose secure storage backend misbehaves.
            var secureStore = new ResilientSecureStore(new KeyValueStore(
                get: async k => await SecureStorage.Default.GetAsync(k),
                set: async (k, v) => await SecureStorage.Default.SetAsync(k, v),
                remove: k => SecureStorage.Default.Remove(k),
                removeAll: () => SecureStorage.Default.RemoveAll()),
                new KeyValueStore(
                    get: k => Task.FromResult(Preferences.Default.Get<string?>(k, null, "ix_secure_fallback")),
                    set: (k, v) => { Preferences.Default.Set(k, v, "ix_secure_fallback"); return Task.CompletedTask; },
                    remove: k => Preferences.Default.Remove(k, "ix_secure_fallback"),
                    removeAll: () => Preferences.Default.Clear("ix_secure_fallback")),
                null,
                m => { });
            // The fallback store uses its own Preferences section, so Clear empties only that
            // section and leaves the app's other preferences alone.
            builder.Services.AddSingleton(secureStore);
            // The key is fetched or created on the first resolve of the connection, not at
            // registration. The database opens only once the container is first asked for it.
            builder.Services.AddSingleton(_ =>
            {
                // The DI factory is synchronous, so the async secure store is
                // awaited through Task.Run rather than blocked on directly.
                var key = EncryptedDatabase.GetOrCreateKey(
                    k => Task.Run(() => secureStore.GetAsync(k)).GetAwaiter().GetResult(),
                    (k, v) => Task.Run(() => secureStore.SetAsync(k, v)).GetAwaiter().GetResult());
                // The key and path must match every run. With a different key, an existing file
                // cannot be read.
                return EncryptedDatabase.Open(dbPath, key, m => FileLogger.Error("[DB] " + m));
            });
            builder.Services.AddSingleton<IStorageService, MauiSecureStorageService>();
            builder.Services.AddSingleton<IConnectivityService, MauiConnectivityService>();
            builder.Services.AddSingleton<INetworkGuardService, MauiNetworkGuardService>();
            // Offline-first connectivity: MAUI connectivity + optional reachability probe.
            builder.Services.AddSingleton<INetworkMonitor, MauiNetworkMonitor>();
            builder.Services.AddSingleton<IDeviceIdentityService, DeviceIdentityService>();
            // Staff push — started once the container is built (see below).
            builder.Services.AddSingleton<StaffPushRegistrar>();
            builder.Services.AddPeerSync();
            // MAUI hostname on the pairing handshake + inbox.
            builder.Services.AddSingleton<IDeviceNameProvider, MauiDeviceNameProvider>();
            // The admin app has no native Wi-Fi Direct transport.
            builder.Services.AddSingleton<IWifiDirectService, belvaTo.Admin.Hybrid.Infrastructure.NullWifiDirectService>();
            builder.Services.AddSingleton<IHotspotService, MauiHotspotService>();
            builder.Services.AddSingleton<PairingInbox>();
            builder.Services.AddSingleton<IFileSaver, MauiFileSaver>();
            builder.Services.AddSingleton<ILocationProvider, MauiLocationProvider>();
            builder.Services.AddSingleton<belvaTo.Shared.Scanning.IBarcodeScanner, belvaTo.Shared.Scanning.NoBarcodeScanner>();
            builder.Services.AddScoped<IOfflineAnalyticsService, OfflineAnalyticsService>();
            // BLE discovery: placeholder stub until a platform backend exists.
            builder.Services.AddSingleton<belvaTo.Shared.Services.Ble.IBleDiscoveryService, LoopbackBle>();

            // The base URL is read once here at startup. Later changes to the setting do not
            // change the HttpClient base address already registered.
            var setting = new ApiServerSetting();
            builder.Services.AddSingleton<IApiServerSetting>(setting);
            var apiBaseUrl = setting.Effective;

            // The MAUI host is the one that knows the platform path, so it owns DB creation.
            builder.Services.AddAdminSharedServices(apiBaseUrl, addDatabase: true);
            FileLogger.Info("[MauiProgram] services registered, Build next");

            var app = builder.Build();
            FileLogger.Info("[MauiProgram] Build OK");

            // Native push listeners only after the DI container is built — resolving
            // IPlatformPushDispatcher inside AddSingleton re-enters the container
            // while its internal lock is still held (see StaffPushRegistrar).
            try
            {
                // Setup errors here are logged and swallowed, so push registration can never block
                // app startup.
                var registrar = app.Services.GetRequiredService<StaffPushRegistrar>();
                // DevicePlatform's name is lowercased, for example "Android" becomes "android".
                registrar.Platform = DeviceInfo.Current.Platform.ToString().ToLowerInvariant();
                registrar.AppVersion = AppInfo.Current.VersionString;
                registrar.Start();
            }
            catch (Exception pex) { FileLogger.Error("[MauiProgram] StaffPushRegistrar.Start: " + pex.Message); }

            // Create the SQLite tables before anything queries a LocalX table. The
            // server no longer makes SQLite its data store (CON-625), so on a device
            // this client-side schema is what lets the offline admin app work.
            _ = Task.Run(async () =>
            {
                try
                {
                    // This runs in the background and is not awaited. A page that queries a LocalX
                    // table before it finishes can still see a missing table. Errors are only
                    // logged, and the app starts without the tables.
                    var db = app.Services.GetRequiredService<SQLiteAsyncConnection>();
                    await db.CreateTableAsync<LocalProduct>();
                    await db.CreateTableAsync<LocalCategory>();
                    await db.CreateTableAsync<LocalTransaction>();
                    await db.CreateTableAsync<LocalCustomer>();
                    await db.CreateTableAsync<LocalCartItem>();
                    await db.CreateTableAsync<LocalShiftState>();
                    await db.CreateTableAsync<SyncQueueEntity>();
                    await db.CreateTableAsync<LocalShift>();
                    await db.CreateTableAsync<LocalCashDrawer>();
                    // Was missing — reports/dashboards query LocalTab, so on a
                    // clean install those pages threw "no such table: LocalTab"
                    // until the cashier sync had created it. Create up front
                    // (ICloudSyncService's lazy CreateTableAsync then no-ops).
                    await db.CreateTableAsync<LocalTab>();
                    await db.CreateTableAsync<LocalDeviceIdentity>();
                    await db.CreateTableAsync<LocalPairingRequest>();
                    await db.CreateTableAsync<LocalStoreVersionManifest>();
                    await db.CreateTableAsync<LocalPeerSyncSession>();
                    await db.CreateTableAsync<LocalBusinessEvent>();
                    // Were missing — the mobile cloud seed queries the LocalX
                    // tables by name (ICloudSeedService / SeedLocalIfNeededAsync)
                    // but only created them lazily on the cashier-sync path, so
                    // the first tenant seed after a clean/reinstalled app hit
                    // "no such table: LocalCashMovement".
                    // Create every mobile-written table up front, same as above.
                    await db.CreateTableAsync<LocalCashMovement>();
                    // CreateTableAsync creates the table if it is missing and otherwise migrates
                    // it, so calling it on every start is harmless.
                    await db.CreateTableAsync<LocalTransactionItem>();
                    await db.CreateTableAsync<LocalStaffProfile>();
                    await db.CreateTableAsync<LocalStaffCredential>();
                    await db.CreateTableAsync<LocalDineOrder>();
                    await db.CreateTableAsync<LocalDineMenuCache>();
                    FileLogger.Info("[MauiProgram] LocalX tables ensured");
                }
                catch (Exception ex)
                {
                    FileLogger.Error("[MauiProgram] local table ensure: " + ex.Message);
                }
            });

            // Subscribe to online/offline transitions and re-push pending edits
            // the moment we regain a connection.
            _ = Task.Run(async () =>
            {
                // The 1 s delay lets the app finish starting before singletons are resolved from
                // the built container.
                await Task.Delay(1000);
                var guard = app.Services.GetRequiredService<INetworkGuardService>();
                var conn = app.Services.GetRequiredService<IConnectivityService>();
                var state = app.Services.GetRequiredService<AppState>();
                var session = app.Services.GetRequiredService<UserSession>();

                conn.OnConnectivityChanged += online => state.IsOnline = online;
                // Seed the current state once. The handler above only fires on later changes.
                state.IsOnline = conn.IsOnline;

                var policy = app.Services.GetRequiredService<ICloudSyncPolicy>();

                guard.OnNetworkChanged += async type =>
                {
                    // Only Wi-Fi or cellular count as online. Any other NetworkType, including
                    // none, marks the app offline.
                    state.IsOnline = type is NetworkType.Wifi or NetworkType.Cellular;
                    // Defer sync slightly so the network settles after switching.
                    await Task.Delay(2000);
                    await RunCloudSyncPushAsync();
                };

                // After a peer sync session delivers rows, refresh the catalogue
                // and push local changes.
                var peerSync = app.Services.GetRequiredService<IPeerSyncService>();
                peerSync.OnSessionCompleted += r =>
                {
                    // A session with zero received rows changes nothing locally. Returning here
                    // avoids a pointless catalogue refresh and cloud push.
                    if (r.Received <= 0)
                    {
                        return; // no incoming rows — don't wake the catalogue or re-push
                    }
                    // CORE-1309: the peer sync writes straight into SQLite, bypassing
                    // LocalCatalogueService — the menu/categories screens only refresh
                    // on a mutation tick, so raise it here.
                    app.Services.GetRequiredService<AppState>().NotifyCatalogChanged();
                    _ = Task.Run(async () =>
                    {
                        // The push waits 3 s after the peer session ends. It runs on its own task
                        // so the session's completion callback is not held up.
                        await Task.Delay(3000);
                        await RunCloudSyncPushAsync();
                    });
                };

                // One automatic cloud sync pass for the active shop.
                async Task RunCloudSyncPushAsync()
                {
                    // With no signed-in user or no shop, there is nothing to sync against. This
                    // makes the periodic loop and the network-change handler no-ops before login.
                    if (!session.IsAuthenticated || string.IsNullOrEmpty(session.ShopId))
                    {
                        return;
                    }
                    try
                    {
                        // A fresh scope per pass, because scoped services are resolved here from a
                        // root provider that is otherwise used only for singletons. Disposing the
                        // scope at the end of the pass releases them.
                        using var scope = app.Services.CreateScope();
                        var syncSvc = scope.ServiceProvider.GetRequiredService<ISyncService>();
                        // Metered + nothing pending: don't even open the connection.
                        var pendingNow = await syncSvc.GetPendingCountAsync();
                        // The policy sees the pending count, so it can refuse when nothing is
                        // waiting. A refusal skips the staff, credit and catalogue steps too, not
                        // just the upload.
                        if (!await policy.MayUploadNowAsync(pendingNow))
                        {
                            return;
                        }
                        // Push staff profiles before product rows — transactions may reference seeded staff UUIDs offline.
                        try
                        {
                            var staffDir = scope.ServiceProvider.GetRequiredService<IStaffDirectory>();
                            await staffDir.SyncWithCloudAsync(session.ShopId);
                        }
                        catch
                        {
                        }
                        try
                        {
                            await scope.ServiceProvider.GetRequiredService<ICreditBalanceSync>()
                                .RefreshFromCloudAsync(session.ShopId);
                        }
                        catch
                        {
                        }
                        // Menu/catalogue pulls into the local cache, throttled to
                        // one pass every 30 minutes.
                        if (DateTime.UtcNow - _catalogueCheckedAt > TimeSpan.FromMinutes(30))
                        {
                            try
                            {
                                await scope.ServiceProvider.GetRequiredService<IProductService>().SyncCacheAsync(session.ShopId);
                            }
                            catch { }
                            try
                            {
                                await scope.ServiceProvider.GetRequiredService<ICategoryService>().SyncCacheAsync(session.ShopId);
                            }
                            catch { }
                            // Refresh the shop's locale.
                            try
                            {
                                var localeResp = await scope.ServiceProvider.GetRequiredService<IAuthApi>().GetLocaleAsync();
                                if (localeResp.Success && localeResp.Data != null)
                                {
                                    await scope.ServiceProvider.GetRequiredService<ISyncBootstrapper>().PublishLocaleAsync(localeResp.Data);
                                }
                            }
                            catch { }
                            // The timestamp is set only after all three pulls have been attempted,
                            // even if some of them threw. A failing pull therefore waits the full
                            // 30 minutes like a successful one. It starts at DateTime.MinValue, so
                            // the first authenticated pass always pulls.
                            _catalogueCheckedAt = DateTime.UtcNow;
                        }
                        // This push runs last, after staff profiles and the catalogue, so rows it
                        // sends can refer to what was pulled or pushed above.
                        await syncSvc.SyncAsync(session.ShopId);
                        // Re-read after the sync so the UI badge shows what is still queued, not
                        // what was queued before.
                        state.PendingSyncCount = await syncSvc.GetPendingCountAsync();
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Error("[MauiProgram] RunCloudSyncPushAsync: " + ex);
                    }
                }

                // Periodic cloud sync pass: first after 30 s, then every 5 minutes.
                _ = Task.Run(async () =>
                {
                    // The first pass waits 30 s so startup and the table creation have time to
                    // finish. Each later pass starts 5 minutes after the previous one ends, so the
                    // passes never overlap on this loop. The loop has no exit and runs for the
                    // life of the process.
                    await Task.Delay(TimeSpan.FromSeconds(30));
                    while (true)
                    {
                        await RunCloudSyncPushAsync();
                        await Task.Delay(TimeSpan.FromMinutes(5));
                    }
                });
            });
            return app;
        }
        catch (Exception ex)
        {
            // Log the failure and rethrow. The platform host still sees the failure, and the log
            // keeps the stack trace.
            FileLogger.Error("[MauiProgram] CreateMauiApp: " + ex);
            throw;
        }
    }
}
