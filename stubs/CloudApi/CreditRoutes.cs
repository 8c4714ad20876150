// Stand-in for the cloud API's customer credit and wallet routes.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class CreditRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/credit/{shopId}/customers/{customerId}", (string shopId, string customerId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Summary(s, customerId) is { } summary ? Api.Ok(summary) : Api.NotFound("Customer")));
        api.MapGet("/credit/{shopId}/customers/{customerId}/wallet", (string shopId, string customerId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Summary(s, customerId) is null ? Api.NotFound("Customer")
                : Api.Ok(new WalletViewDto { CustomerId = customerId, Balance = s.Wallets.GetValueOrDefault(customerId) })));
        api.MapPost("/credit/{shopId}/customers/{customerId}/give", (string shopId, string customerId, GiveCreditRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (Summary(s, customerId) is not { } summary) return Api.NotFound("Customer");
            if (!IsManager(ctx, s.Id, req.ManagerPin)) return Api.Fail("A manager's PIN is needed.", StatusCodes.Status403Forbidden);
            if (!s.Credit.Contains(summary)) s.Credit.Add(summary);
            summary.Status = "Active";
            if (summary.CreditLimit == 0) summary.CreditLimit = 500;
            summary.TermsText = "30 days";
            return Api.Ok(Fill(s, summary));
        }));
    }

    /// <summary>The customer's stored summary, or a fresh one for a known customer never given credit; null for an unknown customer.</summary>
    private static CreditSummaryDto? Summary(ShopData s, string customerId)
    {
        if (s.Credit.FirstOrDefault(c => c.CustomerId == customerId) is { } stored) return Fill(s, stored);
        if (s.Customers.FirstOrDefault(c => c.Id == customerId) is not { } customer) return null;
        return Fill(s, new CreditSummaryDto { CustomerId = customerId, CustomerName = CustomerRoutes.Name(customer) });
    }

    /// <summary>Works out the fields that follow from the balance, limit, status and the shop's modules.</summary>
    private static CreditSummaryDto Fill(ShopData s, CreditSummaryDto c)
    {
        c.ShopCreditEnabled = s.Modules.Contains("credit");
        c.Outstanding = c.Balance;
        c.Available = Math.Max(0, c.CreditLimit - c.Balance);
        c.CanBuyOnCredit = c.Status == "Active" && c.ShopCreditEnabled;
        c.CannotBuyReason = c.CanBuyOnCredit ? null
            : c.Status == "None" ? "No credit given yet"
            : !c.ShopCreditEnabled ? "Credit isn't switched on for this shop."
            : $"The account is {c.Status.ToLowerInvariant()}.";
        return c;
    }

    /// <summary>Whether the caller is an owner or manager, or sent the PIN of one of the shop's.</summary>
    public static bool IsManager(HttpContext ctx, string shopId, string? pin)
    {
        if (ctx.User().Role is "Owner" or "Manager") return true;
        if (string.IsNullOrWhiteSpace(pin)) return false;
        var hash = Store.Hash(shopId + "|" + pin);
        return ctx.RequestServices.GetRequiredService<Store>().Users
            .Any(u => u.ShopId == shopId && u.IsActive && u.Role is ("Owner" or "Manager") && u.PinHash == hash);
    }
}
