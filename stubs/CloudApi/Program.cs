// Stand-in for the cloud API server: `dotnet run --project stubs/CloudApi` listens on http://127.0.0.1:5080.
using System.Text.Json.Serialization;
using belvaTo.Admin.Shared.Hubs;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Stubs.CloudApi;

var app = CloudApiHost.Build(args);
app.Run();

namespace belvaTo.Stubs.CloudApi
{
    public static class CloudApiHost
    {
        /// <summary>Builds the stand-in; tests build it with their own URL.</summary>
        public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            configure?.Invoke(builder);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
            builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
            var store = new Store();
            store.Seed(builder.Configuration.GetSection("Seed"));
            builder.Services.AddSingleton(store);
            builder.Services.AddSingleton<ShopEvents>();
            builder.Services.AddSingleton<ISmartDineHubNotifier, SmartDineHubNotifier>();

            var app = builder.Build();
            app.UseWebSockets();
            app.MapGet("/health", () => Results.Ok("ok"));
            AuthRoutes.Map(app);
            WhatsAppRoutes.Map(app);
            SmartDineRoutes.MapPublic(app);
            QrPaymentRoutes.Map(app.MapGroup("/api").AddEndpointFilter(Api.Identify));
            var api = app.MapGroup("/api").AddEndpointFilter(Api.Authenticate);
            ShopRoutes.Map(api);
            CatalogRoutes.Map(api);
            SalesRoutes.Map(api);
            BackOfficeRoutes.Map(api);
            TillRoutes.Map(api);
            ShiftRoutes.Map(api);
            SpecialsRoutes.Map(api);
            RecipeRoutes.Map(api);
            CatalogImportRoutes.Map(api);
            AuditRoutes.Map(api);
            InventoryRoutes.Map(api);
            ProcurementRoutes.Map(api);
            CustomerRoutes.Map(api);
            CreditRoutes.Map(api);
            LaundryRoutes.Map(api);
            VendingRoutes.Map(api);
            HireRoutes.Map(api);
            MobileMoneyRoutes.Map(api);
            CardMachineRoutes.Map(api);
            ReceiptRoutes.Map(api);
            RefundRoutes.Map(api);
            LaybyeRoutes.Map(api);
            QuoteRoutes.Map(api);
            SmartDineRoutes.Map(api);
            TabRoutes.Map(api);
            ReportRoutes.Map(api);
            WorkforceRoutes.Map(api);
            PayrollRoutes.Map(api);
            ExpenseRoutes.Map(api);
            CashFlowRoutes.Map(api);
            PlatformRoutes.Map(api);
            LoadSheddingRoutes.Map(api);
            app.MapHub<PosHub>("/hubs/pos");
            app.MapHub<SmartDineHub>("/hubs/smart-dine");
            return app;
        }
    }
}
