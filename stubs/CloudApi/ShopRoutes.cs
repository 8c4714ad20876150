// Stand-in for the cloud API's shop routes: modules and trials, settings, staff.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class ShopRoutes
{
    public const int TrialDays = 14;

    /// <summary>Modules a shop can switch on for a trial; the till itself is never a trial.</summary>
    public static readonly string[] Trialable = ["workforce", "payroll", "ai-images", "laundry", "hire", "credit", "loyalty", "vending", "dining", "smartdine", "township"];

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/modules", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, shop => Api.Ok(Modules(shop))));
        api.MapGet("/shops/{shopId}/settings", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, shop => Api.Ok(new ShopSettingsDto
        {
            TargetMarginPercent = shop.TargetMarginPercent,
            Tax = new ShopTaxSettingsDto { Registered = shop.Locale.TaxRegistered, DefaultTaxRate = shop.Locale.TaxRate },
            Credit = CreditRoutes.Settings(shop),
        })));
        api.MapPut("/shops/{shopId}/settings/credit", (string shopId, CreditSettingsDto req, HttpContext ctx) => Api.WithShop(ctx, shopId, shop =>
        {
            if (ctx.User().Role is not ("Owner" or "Manager" or "Operator")) return Api.Fail("Only a manager sets the credit rules.", StatusCodes.Status403Forbidden);
            shop.CreditSettings = req;
            shop.Locale.WalletEnabled = req.WalletEnabled;
            return Api.Ok(CreditRoutes.Settings(shop));
        }));
        api.MapGet("/shops/{shopId}/staff", (string shopId, HttpContext ctx, Store store) => Api.WithShop(ctx, shopId, shop =>
            Api.Ok(store.Users.Where(u => u.ShopId == shop.Id)
                .Select(u => new StaffDto { Id = u.Id, Username = u.Username, FullName = u.FullName, Role = u.Role, IsActive = u.IsActive }).ToList())));
    }

    /// <summary>A module switched on and never paid runs as a trial from the day it was switched on.</summary>
    public static ModulesDto Modules(ShopData shop) => new()
    {
        ShopId = shop.Id,
        Enabled = [.. shop.Modules],
        BusinessType = shop.BusinessType,
        CountryCode = shop.Locale.CountryIsoCode,
        CurrencySymbol = shop.Locale.CurrencySymbol,
        Trialable = [.. Trialable],
        TrialDays = TrialDays,
        Trials = shop.Modules.Where(m => Trialable.Contains(m) && !shop.Paid.Contains(m)).Select(m =>
        {
            if (shop.KeptModules.Contains(m)) return new ModuleTrialDto { Module = m, State = "Kept" };
            var started = shop.TrialStarted.TryGetValue(m, out var d) ? d : shop.TrialStarted[m] = DateTime.UtcNow.Date;
            var ends = started.AddDays(TrialDays);
            return new ModuleTrialDto
            {
                Module = m, StartedAt = started, EndsAt = ends,
                State = DateTime.UtcNow < ends ? "Active" : "Ended",
                DaysLeft = Math.Max(0, (int)Math.Ceiling((ends - DateTime.UtcNow).TotalDays)),
            };
        }).ToList(),
    };
}
