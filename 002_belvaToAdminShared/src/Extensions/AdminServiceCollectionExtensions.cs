/*
 * Registers the admin app's dependencies on one service collection: a typed HTTP client for each
 * API interface, all sharing one base address, one auth handler and one settings object, then the
 * services built over those clients and the app-wide state. Session, app state, module state,
 * badges and the hub service are singletons, so every scope sees the same instance, while the
 * feature services are scoped. The device-bound services are added only when the caller says the
 * host already registered the database, so a host without one never gets them.
 */
using belvaTo.Admin.Shared.Features.Workforce;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Implementations;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Specials;
using belvaTo.Shared.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Refit;

namespace belvaTo.Admin.Shared.Extensions;

public static class AdminServiceCollectionExtensions
{
    /// <summary>
    /// Registers what the admin pages need: the API clients at <paramref name="apiBaseUrl"/>, the
    /// services over them, the session and app state. With <paramref name="addDatabase"/> the
    /// host has registered the device database, and the services that keep data on it come too.
    /// </summary>
    public static IServiceCollection AddAdminSharedServices(this IServiceCollection services, string apiBaseUrl, bool addDatabase = false)
    {
        var baseUri = new Uri(apiBaseUrl.TrimEnd('/') + "/");
        services.AddSingleton<UserSession>();
        services.AddSingleton<AppState>();
        // Transient, so the client factory builds each client's handler chain from its own
        // instance of this handler.
        services.AddTransient<AuthHandler>();

        // Adds one typed client with the shared settings, puts AuthHandler in its pipeline, adds
        // AddIndexResilience and points it at the shared base address; every Api<T>() call below
        // goes through here.
        void Api<T>() where T : class =>
            services.AddRefitClient<T>(RefitDefaults.Settings)
                .AddHttpMessageHandler<AuthHandler>()
                .AddIndexResilience()
                .ConfigureHttpClient(c => c.BaseAddress = baseUri);

        Api<IAuthApi>();
        Api<IModulesApi>();
        Api<ISyncApi>();
        Api<IProductApi>();
        Api<ICategoryApi>();
        Api<ICreditApi>();
        Api<IStaffApi>();
        Api<ITransactionApi>();
        Api<IDashboardApi>();
        Api<IAnalyticsApi>();
        Api<IFinancialEventApi>();
        Api<IPlatformApi>();
        Api<ITabApi>();
        Api<IPurchaseOrderApi>();
        Api<IGoodsReceivedNoteApi>();
        Api<IWorkforceApi>();
        Api<IPayrollApi>();
        Api<IShopApi>();
        Api<ISpecialsApi>();
        Api<IRecipeApi>();
        Api<ICatalogImportApi>();
        Api<IApprovalsApi>();
        Api<INoticeApi>();
        Api<IAuditApi>();
        Api<IReceiptApi>();
        Api<IReportsApi>();
        Api<IInventoryApi>();
        Api<IStocktakeApi>();
        Api<ISupplierApi>();
        Api<ICashDrawerApi>();
        Api<ICustomerApi>();
        Api<ISmartDineApi>();
        Api<ILaybyeApi>();
        Api<IQrPaymentApi>();
        Api<IQuoteApi>();
        Api<ILoyaltyApi>();
        Api<ILaundryApi>();
        Api<IShiftApi>();
        Api<ICashFlowApi>();
        Api<IExpenseApi>();
        Api<IMultiLocationApi>();
        Api<IHireApi>();

        // Services that need only the API clients; these are registered whatever addDatabase says.
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IDashboardService, DashboardService>();
        services.AddScoped<ITabService, TabService>();
        services.AddScoped<IPurchaseOrderService, PurchaseOrderService>();
        services.AddScoped<IGoodsReceivedNoteService, GoodsReceivedNoteService>();
        services.AddScoped<IShopService, ShopService>();
        services.AddScoped<IPlatformService, PlatformService>();
        services.AddScoped<IInventoryService, InventoryService>();
        // Only when the host has registered the device database; without it these services are
        // never registered, so nothing may ask for them.
        if (addDatabase)
        {
            services.AddScoped<ISyncService, SyncService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<ICategoryService, CategoryService>();
            services.AddScoped<IStaffDirectory, StaffDirectory>();
            services.AddScoped<ICreditBalanceSync, CreditBalanceSync>();
            services.AddScoped<ICashDrawerService, CashDrawerService>();
            services.AddScoped<ITransactionService, TransactionService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<IShiftService, ShiftService>();
        }

        services.AddSingleton<ModuleState>();
        services.AddSingleton<NavBadges>();
        // Built by a factory because the hub takes the raw base URL, trimmed of its trailing slash
        // unlike baseUri, together with the session, a logger and the provider itself.
        services.AddSingleton(sp => new AdminHubService(apiBaseUrl.TrimEnd('/'), sp.GetRequiredService<UserSession>(),
            sp.GetRequiredService<ILogger<AdminHubService>>(), sp));
        services.AddScoped<IApprovalAlertSound, JsApprovalAlertSound>();
        services.AddScoped<ApprovalCenter>();
        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<IStocktakeService, StocktakeService>();
        services.AddScoped<ISupplierService, SupplierService>();
        services.AddScoped<IReceiptService, ReceiptService>();
        services.AddScoped<ISmartDineService, SmartDineService>();
        services.AddScoped<ILaybyeService, LaybyeService>();
        services.AddScoped<IQrPaymentService, QrPaymentService>();
        services.AddScoped<IAllServices, AllServices>();
        services.AddScoped<belvaTo.Shared.Quotes.QuoteService>();
        services.AddScoped<PayrollTerms>();
        services.AddScoped<ICreditService, CreditService>();
        services.AddScoped<ILoyaltyService, LoyaltyService>();
        services.AddScoped<ILaundryService, LaundryService>();
        services.AddScoped<IExpenseService, ExpenseService>();
        services.AddScoped<IHireService, HireService>();
        // Returns the same collection so calls can be chained.
        return services;
    }
}
