/*
 * Builds and starts the point-of-sale app. It configures the MAUI host with the Blazor WebView,
 * MudBlazor, barcode reading, fonts and an encrypted SQLite database whose key lives in a secure
 * store that falls back to preferences. It registers state singletons, scoped domain services and
 * Refit API clients that all share one base URL and one handler chain. After Build it starts push
 * registration and creates the local tables in the background. It then feeds connectivity and
 * cloud-sync consent into AppState and launches endless background loops (credit refresh, offline
 * queue drain, stock count push, peer sync, realtime hub and notices, API warm-up) that re-read
 * the shared UserSession and AppState on each tick. Any exception thrown while constructing the
 * app is written to the startup crash log and rethrown.
 */
using CommunityToolkit.Maui;
using belvaTo.POS.Hybrid.Infrastructure.SignalR;
using belvaTo.POS.Hybrid.Infrastructure.Storage;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.POS.Hybrid.Shared.Versioning;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Quotes;
using belvaTo.Shared.Scanning;
using belvaTo.Shared.Payments;
using belvaTo.Shared.Printing;
using belvaTo.Shared.Services.Ble;
using belvaTo.Shared.Services.Implementations;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Services.Push;
using belvaTo.Shared.Services.Realtime;
using belvaTo.Shared.Specials;
using belvaTo.Shared.StockCount;
using belvaTo.Shared.Sync;
using Microsoft.Extensions.Logging;
using belvaTo.Shared.Ai.Services;
using belvaTo.POS.Hybrid.Infrastructure;
using MudBlazor.Services;
using Refit;
using Scrutor;
using SQLite;
using ZXing.Net.Maui.Controls;

namespace belvaTo.POS.Hybrid;

/// <summary>
/// Static entry point that MAUI calls to build the app; it also holds the theme preference key read
/// at launch.
/// </summary>
public static class MauiProgram
{
    /// <summary>Pref key for the saved appearance toggle — shared with the native tray so the
    /// in-window theme switch and the tray menu stay in step.</summary>
    public const string PosThemeKey = "pos_theme_navy";

    /// <summary>
    /// Registration order matters in one place only: explicit registrations made before the Scrutor
    /// scan win, because the scan skips interfaces that are already registered. Every other
    /// registration is only resolved after Build, so its position in the list does not matter.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        // Wraps registration, Build and the launch of the background loops so a startup failure is
        // logged before it propagates. Exceptions inside the Task.Run loops happen later on their
        // own tasks and never reach this catch.
        try
        {
            // Runs before the builder exists, so everything below, including culture-dependent
            // formatting in services built later, happens after the culture is applied.
            AppCulture.Apply("R");
            // The builder collects every registration below; nothing is constructed until Build.
            var builder = MauiApp.CreateBuilder();
            // Set before any service is built, so shared code that reads ClientApp.Name sees this
            // value from the first resolution onward.
            ClientApp.Name = "pos";

            // App is the root of the UI; the barcode reader comes from ZXing.Net.Maui controls,
            // and the toolkit and fonts extend the same builder chain.
            builder.UseMauiApp<App>()
                .UseBarcodeReader()
                .UseMauiCommunityToolkit()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that UI styles use as the font family name;
                    // the four files are weights of one family.
                    fonts.AddFont("Inter-Regular.ttf", "InterRegular");
                    fonts.AddFont("Inter-Medium.ttf", "InterMedium");
                    fonts.AddFont("Inter-SemiBold.ttf", "InterSemiBold");
                    fonts.AddFont("Inter-Bold.ttf", "InterBold");
                });

            // Hosts the Blazor UI inside the native window; without it the Razor pages have no
            // renderer.
            builder.Services.AddMauiBlazorWebView();
            // MudBlazor services back the dialogs and snackbars that PosUiService and the pages
            // use.
            builder.Services.AddMudServices(cfg =>
            {
                // Bottom-right keeps toasts out of the 48px top bar and the table header row.
                cfg.SnackbarConfiguration.PositionClass = "mud-snackbar-location-bottom-right";
                // Duplicates are allowed, so two identical sync warnings in a row both show. A
                // visible duration of 4000 ms keeps each toast up for four seconds.
                cfg.SnackbarConfiguration.PreventDuplicates = false;
                cfg.SnackbarConfiguration.VisibleStateDuration = 4000;
            });

            // The database file sits in the per-app data directory; the same path is used every
            // run, so the key must also stay the same.
            var dbPath = Path.Combine(FileSystem.AppDataDirectory, "belvato.db3");

            // Database at rest is encrypted with a key held in the secure store.
            EncryptedDatabase.UseProvider(new SQLitePCL.SQLite3Provider_e_sqlcipher());
            // Register the secure-store wrapper once and reuse it for both the
            // DI service and the encryption-key read/write so the fallback
            // behaviour is consistent everywhere.
            var secureStore = new ResilientSecureStore(
                new KeyValueStore(
                    k => SecureStorage.Default.GetAsync(k),
                    (k, v) => SecureStorage.Default.SetAsync(k, v),
                    k => SecureStorage.Default.Remove(k),
                    () => SecureStorage.Default.RemoveAll()),
                new KeyValueStore(
                    k => Task.FromResult(Microsoft.Maui.Storage.Preferences.Default.Get<string?>(k, null, "ix_secure_fallback")),
                    (k, v) => { Microsoft.Maui.Storage.Preferences.Default.Set(k, v, "ix_secure_fallback"); return Task.CompletedTask; },
                    k => Microsoft.Maui.Storage.Preferences.Default.Remove(k, "ix_secure_fallback"),
                    () => Microsoft.Maui.Storage.Preferences.Default.Clear("ix_secure_fallback")),
                null,
                m => { });
            // Registered as this exact instance, so DI hands out the same object that the key read
            // and write below use.
            builder.Services.AddSingleton(secureStore);

            // A factory registration, so the key lookup and the file open happen on first
            // resolution of the connection (in practice the table-creation task), not at Build.
            builder.Services.AddSingleton(sp =>
            {
                // GetOrCreateKey takes synchronous delegates, so each async store call runs on the
                // thread pool via Task.Run and is blocked on. Running it off the caller's
                // synchronization context avoids a deadlock if the first resolution happens on the
                // UI thread.
                var encKey = EncryptedDatabase.GetOrCreateKey(
                    k => Task.Run(() => secureStore.GetAsync(k)).GetAwaiter().GetResult(),
                    (k, v) => Task.Run(() => secureStore.SetAsync(k, v)).GetAwaiter().GetResult());
                // Opens the file at dbPath with the key; the lambda passed last discards whatever
                // messages Open emits.
                return EncryptedDatabase.Open(dbPath, encKey, m => { });
            });

            // UserSession and AppState are singletons that the background loops below capture once
            // and re-read on every tick, so sign-in and online changes reach them without
            // re-resolving.
            builder.Services.AddSingleton<UserSession>();
            builder.Services.AddSingleton<AppState>();
            builder.Services.AddSingleton<CartState>();
            // Cashier cart broadcaster — a singleton so it lives across
            // login/logout/navigation.
            builder.Services.AddSingleton<TillCartBroadcaster>();
            builder.Services.AddSingleton<SharedState>();

            // Platform and device services are singletons because they wrap app-wide hardware or
            // OS state.
            builder.Services.AddSingleton<IStorageService, MauiSecureStorageService>();
            builder.Services.AddSingleton<IApiServerSetting, ApiServerSettingService>();
            builder.Services.AddSingleton<IConnectivityService, MauiConnectivityService>();
            builder.Services.AddSingleton<IBatteryAwareService, BatteryAwareService>();
            builder.Services.AddSingleton<IOfflineSyncService, OfflineSyncService>();
            builder.Services.AddSingleton<INetworkGuardService, MauiNetworkGuardService>();
            builder.Services.AddSingleton<INetworkMonitor, MauiNetworkMonitor>();
            builder.Services.AddSingleton<IDeviceIdentityService, DeviceIdentityService>();
            builder.Services.AddSingleton<StaffPushRegistrar>();
            // Peer sync is registered as a group at singleton lifetime so the coordinator resolved
            // by the peer-sync loop keeps one instance for the app's life.
            builder.Services.AddPeerSync(ServiceLifetime.Singleton);
            builder.Services.AddSingleton<IDeviceNameProvider, MauiDeviceNameProvider>();
            builder.Services.AddSingleton<IHotspotService, MauiHotspotService>();
            // Scoped, so each resolution must come from a scope; the root provider is not meant
            // for it.
            builder.Services.AddScoped<IOfflineAnalyticsService, OfflineAnalyticsService>();
            builder.Services.AddSingleton<IBleDiscoveryService, LoopbackBle>();
            builder.Services.AddSingleton<IWifiDirectService, WifiDirectStub>();
            builder.Services.AddSingleton(new AzureSpeechSettings());
            builder.Services.AddSingleton<VoiceIntentParser>();
            builder.Services.AddSingleton<AzureVoiceCommandService>();

            // Read once here. The typed clients, the hub and the warm-up loop all capture this
            // string, so a changed saved URL only takes effect after the app restarts.
            var apiBase = GetApiBaseUrl();
            // Delegating handlers are transient because HttpClientFactory builds a fresh handler
            // instance for each pipeline it creates.
            builder.Services.AddTransient<AuthHandler>();
            // One ServerReachability instance is shared by every ReachabilityHandler and by the
            // connectivity callback below, so all of them read the same server-up flag.
            builder.Services.AddSingleton<ServerReachability>();
            builder.Services.AddTransient<ReachabilityHandler>();

            // Each Refit interface gets a typed client with the same pipeline. AuthHandler is
            // outermost, AddIndexResilience sits in the middle and ReachabilityHandler is closest
            // to the network, so the reachability handler sees each attempt the middle layer
            // makes, while auth wraps the whole sequence.
            void AddApi<T>(IServiceCollection s) where T : class =>
                s.AddRefitClient<T>(RefitDefaults.Settings)
                    .AddHttpMessageHandler<AuthHandler>()
                    .AddIndexResilience()
                    .AddHttpMessageHandler<ReachabilityHandler>()
                    .ConfigureHttpClient(c =>
                    {
                        // Every client shares the base set at startup; Refit route paths are
                        // appended to it.
                        c.BaseAddress = new Uri(apiBase);
                        // 180 seconds applies per HttpClient call; a request still pending at that
                        // point is cancelled with a timeout.
                        c.Timeout = TimeSpan.FromSeconds(180);
                    });

            // One typed client registration per API interface; each interface is passed only once.
            AddApi<IAuthApi>(builder.Services);
            AddApi<IShopApi>(builder.Services);
            AddApi<ICreditApi>(builder.Services);
            AddApi<IApprovalsApi>(builder.Services);
            AddApi<IProductApi>(builder.Services);
            AddApi<ICategoryApi>(builder.Services);
            AddApi<ISearchApi>(builder.Services);
            AddApi<ITransactionApi>(builder.Services);
            AddApi<ICashDrawerApi>(builder.Services);
            AddApi<IShiftApi>(builder.Services);
            AddApi<IReceiptApi>(builder.Services);
            AddApi<ICustomerApi>(builder.Services);
            AddApi<IInventoryApi>(builder.Services);
            AddApi<IDashboardApi>(builder.Services);
            AddApi<IAuditApi>(builder.Services);
            AddApi<ISyncApi>(builder.Services);
            AddApi<ITabApi>(builder.Services);
            AddApi<ITabLedgerApi>(builder.Services);
            AddApi<ILaybyeApi>(builder.Services);
            AddApi<IQrPaymentApi>(builder.Services);
            AddApi<IMobileMoneyApi>(builder.Services);
            // Analytics + bought-together.
            AddApi<IAnalyticsApi>(builder.Services);
            AddApi<IAiApi>(builder.Services);
            AddApi<ILoadSheddingApi>(builder.Services);
            AddApi<IVendingApi>(builder.Services);
            AddApi<IWhatsAppOrderApi>(builder.Services);
            AddApi<IStokvelApi>(builder.Services);
            AddApi<IOzowApi>(builder.Services);
            AddApi<ILoyaltyApi>(builder.Services);
            AddApi<ILaundryApi>(builder.Services);
            AddApi<IHireApi>(builder.Services);
            AddApi<IPromotionApi>(builder.Services);
            // Specials & discounts — till-side promo resolution + Specials on/off.
            AddApi<ISpecialsApi>(builder.Services);
            // A singleton alongside the specials client, so the till-side price resolution lives
            // for the app's life rather than per scope.
            builder.Services.AddSingleton<SpecialPriceService>();
            AddApi<IQuoteApi>(builder.Services);
            // Scoped, like the other domain services, so pages and loops get it through a scope.
            builder.Services.AddScoped<QuoteService>();
            AddApi<IBarcodeSessionApi>(builder.Services);
            AddApi<ISmartDineApi>(builder.Services);
            AddApi<IHardwareApi>(builder.Services);
            // A singleton, so stored offline credentials are shared by every scope, including the
            // scoped AuthService.
            builder.Services.AddSingleton<IOfflineCredentialStore, OfflineCredentialStore>();
            // Explicit scoped bindings placed before the scan; with the Skip strategy the scan
            // will not register a second implementation for any of these interfaces.
            builder.Services.AddScoped<IAuthService, AuthService>();
            builder.Services.AddScoped<IProductService, ProductService>();
            builder.Services.AddScoped<ICategoryService, CategoryService>();
            builder.Services.AddScoped<ITransactionService, TransactionService>();
            builder.Services.AddScoped<ICashDrawerService, CashDrawerService>();
            builder.Services.AddScoped<IShiftService, ShiftService>();
            builder.Services.AddScoped<IReceiptService, ReceiptService>();
            builder.Services.AddScoped<ICustomerService, CustomerService>();
            builder.Services.AddScoped<IInventoryService, InventoryService>();
            builder.Services.AddScoped<ISyncService, SyncService>();
            builder.Services.AddScoped<ITabService, TabService>();
            builder.Services.AddScoped<ISearchService, SearchService>();
            builder.Services.AddScoped<IShopService, ShopService>();
            builder.Services.AddScoped<ILoyaltyService, LoyaltyService>();
            builder.Services.AddScoped<IVendingService, VendingService>();
            builder.Services.AddScoped<ILaybyeService, LaybyeService>();
            // Registers every class in the Implementations namespace of AuthService's assembly as
            // scoped under each interface it implements. The Skip strategy ignores an interface
            // that already has a registration. For example, IAuthService keeps AuthService, while
            // an interface first seen by the scan gets the scanned class.
            builder.Services.Scan(scan => scan
                .FromAssemblyOf<AuthService>()
                .AddClasses(c => c.InNamespaces("belvaTo.Shared.Services.Implementations")
                    // AllServices is registered explicitly below, so it is kept out of the scan.
                    .Where(t => t != typeof(AllServices)))
                .UsingRegistrationStrategy(RegistrationStrategy.Skip)
                .AsImplementedInterfaces()
                .WithScopedLifetime());
            // Registered after the scan. If the scan already bound this interface, this later
            // descriptor is the one a single-service resolution returns, because Microsoft DI
            // resolves the last registration.
            builder.Services.AddScoped<IStokvelService, StokvelService>();
            builder.Services.AddScoped<ITabLedgerService, TabLedgerService>();
            builder.Services.AddScoped<IDashboardService, DashboardService>();
            builder.Services.AddScoped<IAuditService, AuditService>();
            builder.Services.AddScoped<IQrPaymentService, QrPaymentService>();
            // Placement after the scan is harmless for an API client, since resolution only
            // happens after Build.
            AddApi<ICardMachineApi>(builder.Services);
            builder.Services.AddScoped<CardMachineClient>();
            builder.Services.AddScoped<IMobileMoneyService, MobileMoneyService>();
            builder.Services.AddScoped<ISmartDineService, SmartDineService>();
            builder.Services.AddScoped<IPromotionService, PromotionService>();
            builder.Services.AddScoped<IAnalyticsService, AnalyticsService>();
            builder.Services.AddScoped<ILoadSheddingService, LoadSheddingService>();
            // Registered by hand because the scan filter above excludes AllServices.
            builder.Services.AddScoped<IAllServices, AllServices>();

            // TabCacheService and PosUiService are singletons, so the background loops can resolve
            // them from the root provider.
            builder.Services.AddSingleton<TabCacheService>();
            builder.Services.AddSingleton<PosUiService>();
            builder.Services.AddSingleton<IBarcodeScanner, NoBarcodeScanner>();
            // Stocktake is online-only, but a count started offline is
            // queued locally and pushed once the till reconnects.
            builder.Services.AddSingleton(sp => new StockCountQueue(
               sp.GetRequiredService<SQLiteAsyncConnection>(),
               null));
            // Scoped page-level services, created per Blazor scope.
            builder.Services.AddScoped<PosLiveState>();
            builder.Services.AddScoped<PosSignOut>();
            // TillModules and ShopLocaleRefresher are app-wide singletons.
            builder.Services.AddSingleton<TillModules>();
            builder.Services.AddSingleton<ShopLocaleRefresher>();
            builder.Services.AddScoped<ManagerAuthService>();
            builder.Services.AddScoped<HeldCartService>();
            builder.Services.AddScoped<ICreditBalanceSync, CreditBalanceSync>();
            builder.Services.AddScoped<CreditOfflineCache>();
            builder.Services.AddSingleton<IReceiptPrinterPort, NoReceiptPrinterPort>();
            // A singleton, so receipt printing shares one printer port registration for the whole
            // app.
            builder.Services.AddSingleton<ReceiptPrinting>();
            // Built by hand because the hub needs the apiBase string, which is not in the
            // container. It receives the root provider, so anything it resolves through sp comes
            // from root scope.
            builder.Services.AddSingleton(sp => new PosHubService(
               apiBase,
               sp.GetRequiredService<UserSession>(),
               sp,
               sp.GetRequiredService<ILogger<PosHubService>>()));
            // A singleton, so the bell state the hub loop fills stays in place across navigation.
            builder.Services.AddSingleton<IPosNotificationCenter, PosNotificationCenter>();
            // Scoped handler for realtime catalogue events.
            builder.Services.AddScoped<IRealtimeEventHandler, CatalogRealtimeHandler>();
            // Built from its own scope so it can resolve the scoped catalogue services its check reads from
            // (a singleton capturing those from the root fails DI validation).
            builder.Services.AddSingleton<IStockAlerts>(sp => ActivatorUtilities.CreateInstance<StockAlerts>(sp.CreateScope().ServiceProvider));
            AddApi<INoticeApi>(builder.Services);
            AddApi<IModulesApi>(builder.Services);
            AddApi<IWorkforceApi>(builder.Services);
            AddApi<IPayrollApi>(builder.Services);
            AddApi<IStocktakeApi>(builder.Services);
            // Scoped; the stock-count loop reaches it through a fresh scope each tick.
            builder.Services.AddScoped<IStocktakeService, StocktakeService>();

            // Build freezes the registrations. From here on, scoped services must be resolved from
            // scopes, which is why the loops call CreateScope.
            var app = builder.Build();

            // Stock-alert push: best-effort at launch.
            try
            {
                // Platform is lowercased, so DevicePlatform.Android becomes "android"; the version
                // string comes from the app package.
                var push = app.Services.GetRequiredService<StaffPushRegistrar>();
                push.Platform = DeviceInfo.Current.Platform.ToString().ToLowerInvariant();
                push.AppVersion = AppInfo.Current.VersionString;
                // Start runs inside the try, so a throw here is swallowed and launch continues.
                push.Start();
            }
            catch (Exception)
            {
                // Non-fatal: the till still works without push.
            }

            // Fire-and-forget on the thread pool. The first resolution of the connection, with its
            // key lookup and file open, happens here off the UI thread. sqlite-net's
            // CreateTableAsync creates a missing table and adds new columns to an existing one,
            // one table at a time in the order listed.
            _ = Task.Run(async () =>
            {
                var db = app.Services.GetRequiredService<SQLiteAsyncConnection>();
                await db.CreateTableAsync<LocalProduct>();
                await db.CreateTableAsync<LocalCategory>();
                await db.CreateTableAsync<LocalTransaction>();
                await db.CreateTableAsync<LocalTransactionItem>();
                await db.CreateTableAsync<LocalShiftState>();
                await db.CreateTableAsync<LocalShift>();
                await db.CreateTableAsync<LocalCashDrawer>();
                await db.CreateTableAsync<LocalBusinessEvent>();
                await db.CreateTableAsync<LocalStoreVersionManifest>();
                await db.CreateTableAsync<LocalDeviceIdentity>();
                await db.CreateTableAsync<LocalPairingRequest>();
                await db.CreateTableAsync<LocalCashMovement>();
                await db.CreateTableAsync<LocalHeldCart>();
                await db.CreateTableAsync<SyncQueueEntity>();
                await db.CreateTableAsync<LocalCustomer>();
                await db.CreateTableAsync<LocalCartItem>();
                await db.CreateTableAsync<LocalTab>();
                await db.CreateTableAsync<LocalPeerSyncSession>();
                await db.CreateTableAsync<LocalDineOrder>();
                await db.CreateTableAsync<LocalDineMenuCache>();
                await db.CreateTableAsync<LocalStaffProfile>();
                await db.CreateTableAsync<LocalStaffCredential>();
                await db.CreateTableAsync<LocalStockCount>();
            });

            // Monitoring starts as soon as the app is built, before any page appears.
            app.Services.GetRequiredService<INetworkGuardService>()
                .StartMonitoring();
            // Resolve so continuous ping + wake checks run from app start (connectivity wiring).
            app.Services.GetRequiredService<INetworkGuardService>();
            // Captured here and closed over by every loop below.
            var session = app.Services.GetRequiredService<UserSession>();
            var state = app.Services.GetRequiredService<AppState>();
            // Restore the staff's saved dark/light choice at launch.
            state.IsDarkMode = Microsoft.Maui.Storage.Preferences.Default.Get(PosThemeKey, true);

            var connectivity = app.Services.GetRequiredService<IConnectivityService>();
            // The initial value uses network connectivity alone; server reachability is only
            // combined into IsOnline on later change events.
            state.IsOnline = connectivity.IsOnline;
            var reach = app.Services.GetRequiredService<ServerReachability>();
            // Online needs both a network and a reachable server.
            connectivity.OnConnectivityChanged += online => state.IsOnline = online && reach.ServerUp;
            var policy = app.Services.GetRequiredService<ICloudSyncPolicy>();
            var posUi = app.Services.GetRequiredService<PosUiService>();
            // Bridges the sync policy to the UI. Button index 0 maps to Sync, 1 to AlwaysToday,
            // and any other result, including "Not now", to Decline. TrySetResult leaves a
            // decision that is already set in place instead of throwing.
            policy.ConsentRequested += async req =>
            {
                // The plural suffix follows the count, so 3 pending gives "3 records".
                var choice = await posUi.ConfirmAsync(
                    "Offline data ready to sync",
                    $"{req.PendingRecords} record{(req.PendingRecords == 1 ? "" : "s")} are waiting to go to the cloud.\nYou are on mobile data.",
                    "Sync now", "Sync now and don't ask again today", "Not now");
                req.Decision.TrySetResult(choice switch { 0 => CloudSyncDecision.Sync, 1 => CloudSyncDecision.AlwaysToday, _ => CloudSyncDecision.Decline });
            };

            // Credit balances are refreshed from the cloud every three minutes while credit is enabled.
            _ = Task.Run(async () =>
            {
                // A 20-second head start gives sign-in time to finish before the first check.
                await Task.Delay(TimeSpan.FromSeconds(20));
                while (true)
                {
                    try
                    {
                        // All four conditions must hold; an empty ShopId skips the tick, because
                        // the refresh is keyed by shop.
                        if (session.IsAuthenticated && !string.IsNullOrEmpty(session.ShopId) && state.IsOnline && PosLocale.Current.CreditEnabled)
                        {
                            // ICreditBalanceSync is scoped, so each tick builds and disposes its
                            // own scope.
                            using var scope = app.Services.CreateScope();
                            await scope.ServiceProvider.GetRequiredService<ICreditBalanceSync>()
                                .RefreshFromCloudAsync(session.ShopId);
                        }
                    }
                    catch
                    {
                        // Non-fatal: the refresh runs again on the next tick.
                    }
                    // The wait sits outside the try, so a failing refresh still waits three
                    // minutes instead of spinning.
                    await Task.Delay(TimeSpan.FromMinutes(3));
                }
            });

            // Background drain of the offline sync queue, subject to the cloud-sync policy.
            _ = Task.Run(async () =>
            {
                // The delay comes first, so the first drain runs five minutes after launch, and a
                // signed-out tick still waits before the next check.
                while (true)
                {
                    await Task.Delay(TimeSpan.FromMinutes(5));
                    if (!session.IsAuthenticated) continue;
                    try
                    {
                        using var scope = app.Services.CreateScope();
                        var syncService = scope.ServiceProvider.GetRequiredService<ISyncService>();
                        // The pending count lets the policy decide whether this upload may run
                        // now, for example by raising the consent prompt wired above.
                        var pending = await syncService.GetPendingCountAsync();
                        if (await policy.MayUploadNowAsync(pending))
                            await syncService.SyncAsync(session.ShopId);
                    }
                    catch
                    {
                        // Non-fatal: offline queue drain retries on the next tick.
                    }
                }
            });

            // Pending stock counts are pushed once the till is signed in and online.
            _ = Task.Run(async () =>
            {
                // The 30-second head start lets sign-in and connectivity settle. The queue is a
                // singleton, so it is resolved once outside the loop.
                await Task.Delay(TimeSpan.FromSeconds(30));
                var stockCount = app.Services.GetRequiredService<StockCountQueue>();
                while (true)
                {
                    try
                    {
                        // Checking the queue count before creating a scope avoids building one
                        // when nothing is waiting.
                        if (session.IsAuthenticated && state.IsOnline && (await stockCount.PendingCountAsync()) > 0)
                        {
                            using var scope = app.Services.CreateScope();
                            var stocktake = scope.ServiceProvider.GetRequiredService<IStocktakeService>();
                            // The queue drives the push and calls this delegate per count;
                            // ToRequest maps a queued row to the stocktake request.
                            await stockCount.PushPendingAsync(
                                c => stocktake.SubmitCountAsync(c.SessionId, StockCountQueue.ToRequest(c)));
                        }
                    }
                    catch
                    {
                        // Non-fatal: a failed stocktake push only delays the upload — the
                        // count stays marked pending and this loop retries it on next tick.
                    }
                    // Two minutes between attempts, whether the tick succeeded, failed or had
                    // nothing to send.
                    await Task.Delay(TimeSpan.FromMinutes(2));
                }
            });

            // Peer sync begins four seconds after launch; the handler is attached before the
            // coordinator first starts, so no result is missed.
            _ = Task.Run(async () =>
            {
                await Task.Delay(4000);
                try
                {
                    var coordinator = app.Services.GetRequiredService<IPeerSyncCoordinator>();
                    var ui = app.Services.GetRequiredService<PosUiService>();
                    // A successful sync that touched Product, Category or Settings refreshes the
                    // shell. An error is only warned about when that catalogue branch did not
                    // fire; for example, Success false with Error "timeout" shows "Device sync:
                    // timeout".
                    coordinator.OnSynced += r =>
                    {
                        if (r.Success) ui.Success($"Synced with {r.PeerName}: sent {r.Sent}, received {r.Received}");
                        // A merge that brought catalog config in (products, categories, settings)
                        // must refresh the open shell.
                        if (r.Success && (r.Counts.ContainsKey("Product") || r.Counts.ContainsKey("Category") || r.Counts.ContainsKey("Settings")))
                            state.NotifyCatalogChanged();
                        else if (!string.IsNullOrEmpty(r.Error)) ui.Warn($"Device sync: {r.Error}");
                        // Refresh the pending sync count after every peer sync.
                        _ = app.Services.GetRequiredService<ISyncService>().GetPendingCountAsync()
                            .ContinueWith(t => { if (t.IsCompletedSuccessfully) state.PendingSyncCount = t.Result; });
                    };
                    // Every 20 seconds the coordinator is started if a user is signed in and it is
                    // not already running.
                    while (true)
                    {
                        if (session.IsAuthenticated && !coordinator.IsRunning) await coordinator.StartAsync();
                        await Task.Delay(TimeSpan.FromSeconds(20));
                    }
                }
                catch
                {
                    // Non-fatal: peer sync stops for this run.
                }
            });

            // Defer the first SignalR connect so the shell, login page and first API call
            // are in flight before the WebSocket handshake.
            _ = Task.Run(async () =>
            {
                await Task.Delay(3000);
                var hub = app.Services.GetRequiredService<PosHubService>();
                // Resolved only so the singleton is constructed now; the container keeps the
                // instance.
                app.Services.GetRequiredService<TillCartBroadcaster>();
                var notifications = app.Services.GetRequiredService<IPosNotificationCenter>();
                // Remembers which shop the notification center was initialised for; null at
                // launch, so the first signed-in tick initialises it.
                string? initializedShopId = null;

                while (true)
                {
                    try
                    {
                        // Sign-out tears the realtime socket down.
                        if (session.IsAuthenticated && !string.IsNullOrEmpty(session.ShopId))
                        {
                            // Signing out and back into shop A skips re-initialisation because the
                            // id is unchanged, while signing into shop B initialises again and
                            // reloads notices.
                            if (initializedShopId != session.ShopId)
                            {
                                await notifications.InitializeAsync(session.ShopId);
                                initializedShopId = session.ShopId;

                                try
                                {
                                    var api = app.Services.GetRequiredService<INoticeApi>();
                                    // Fetches up to 30 recent notices. They are added oldest first
                                    // by CreatedAt, so the newest is added last.
                                    var res = await api.GetRecentAsync(session.ShopId, 30);
                                    if (res.Success && res.Data != null)
                                    {
                                        foreach (var n in res.Data.OrderBy(n => n.CreatedAt))
                                        {
                                            await notifications.AddAsync(PosNotificationCenter.FromNotice(n));
                                        }
                                    }
                                }
                                catch
                                {
                                    // Non-fatal: the bell is best-effort local state, not a sync gate.
                                }
                            }

                            // Starts the hub if it was never started or if its connection has
                            // dropped.
                            if (!hub.IsStarted || !hub.IsConnected)
                            {
                                await hub.StartAsync();
                            }
                        }
                        else if (hub.IsStarted)
                        {
                            await hub.StopAsync();
                        }
                    }
                    catch (Exception)
                    {
                        // Non-fatal: the loop retries on the next tick.
                    }

                    // Fifteen seconds between checks, after both success and failure.
                    await Task.Delay(TimeSpan.FromSeconds(15));
                }
            });

            // Keep the connection to the API warm every four minutes so the first
            // user-driven call after idle doesn't pay a cold-start penalty.
            _ = Task.Run(async () =>
            {
                // A plain HttpClient, so the warm-up bypasses the auth and reachability handlers;
                // its 10-second timeout bounds each ping.
                using var warmupHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                while (true)
                {
                    await Task.Delay(TimeSpan.FromMinutes(4));
                    try
                    {
                        // The response and its status are ignored; only opening the connection
                        // matters.
                        await warmupHttp.GetAsync(apiBase + "/health");
                    }
                    catch
                    {
                        // Non-fatal: warm-up only affects the next call's latency.
                    }
                }
            });

            return app;
        }
        catch (Exception ex)
        {
            // Logged with a tag and rethrown with throw; so the original stack trace is kept.
            StartupCrashLog.Write("CreateMauiApp", ex);
            throw;
        }
    }

    private static string GetApiBaseUrl()
    {
        // Env var overrides for a fixed LAN box; otherwise the saved server URL, then the cloud default.
        var env = Environment.GetEnvironmentVariable("BELVATO_API");
        if (!string.IsNullOrWhiteSpace(env)) return env.TrimEnd('/');
        try
        {
            // The empty default means a missing preference falls through to the default below.
            var saved = Microsoft.Maui.Storage.Preferences.Default.Get("pos_api_base_url", "");
            if (!string.IsNullOrWhiteSpace(saved)) return saved.TrimEnd('/');
        }
        catch
        {
            // Preferences may be unavailable very early in app startup; the cloud default below is the
            // safe fallback for a packaged POS.
        }
        // The built-in default has no trailing slash, matching the trimmed forms above.
        return "https://api.till-cloud.example";
    }
}
