// Stand-in for the cloud API's customer and loyalty routes.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class CustomerRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/customers", (string shopId, string? q, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Customers.Where(c => Matches(c, q?.Trim() ?? "")).OrderBy(c => c.FirstName).ThenBy(c => c.LastName).ToList())));
        api.MapGet("/customers/{customerId}", (string customerId, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Customers, c => c.Id == customerId, "Customer", (_, c) => Api.Ok(c)));
        api.MapPost("/customers", (CreateCustomerRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (string.IsNullOrWhiteSpace(req.FirstName)) return Api.Fail("First name is required");
            var phone = Digits(req.Phone);
            if (phone.Length > 0 && s.Customers.FirstOrDefault(c => Digits(c.Phone) == phone) is { } other)
                return Api.Fail($"{req.Phone} is already on {Name(other)}.", StatusCodes.Status409Conflict);
            var customer = new CustomerDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, FirstName = req.FirstName.Trim(), LastName = req.LastName?.Trim() ?? "",
                Phone = string.IsNullOrWhiteSpace(req.Phone) ? null : req.Phone.Trim(), Email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim(),
            };
            s.Customers.Add(customer);
            return Api.Ok(customer);
        }));
        api.MapGet("/shops/{shopId}/loyalty/customers/{customerId}", (string shopId, string customerId, int? page, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            s.Customers.FirstOrDefault(c => c.Id == customerId) is { } c
                ? Api.Ok(new CustomerLoyaltyProfileDto { CustomerId = c.Id, CurrentBalance = c.LoyaltyPoints, Tier = c.LoyaltyTier })
                : Api.NotFound("Customer")));
    }

    /// <summary>Whether the customer's name, phone (as typed or digits only) or email holds <paramref name="q"/>.</summary>
    private static bool Matches(CustomerDto c, string q)
    {
        if (q.Length == 0) return true;
        bool Has(string? field) => field?.Contains(q, StringComparison.OrdinalIgnoreCase) == true;
        var digits = Digits(q);
        return Has($"{c.FirstName} {c.LastName}") || Has(c.Phone) || Has(c.Email) || (digits.Length > 0 && Digits(c.Phone).Contains(digits));
    }

    internal static string Name(CustomerDto c) => $"{c.FirstName} {c.LastName}".Trim();

    internal static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
}
