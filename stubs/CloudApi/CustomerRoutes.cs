// Stand-in for the cloud API's customer and loyalty routes: a customer's visits and points are worked out from the stored sales and points entries.
using belvaTo.Shared.Loyalty;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class CustomerRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/customers", (string shopId, string? q, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Customers.Where(c => Matches(c, q?.Trim() ?? "")).OrderBy(c => c.FirstName).ThenBy(c => c.LastName).ToList())));
        api.MapGet("/customers/{customerId}", (string customerId, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Customers, c => c.Id == customerId, "Customer", (s, c) => Api.Ok(Visits(s, c))));
        api.MapPost("/customers", (CreateCustomerRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (Refusal(s, null, req.FirstName, req.Phone) is { } refused) return refused;
            var customer = new CustomerDto { Id = Guid.NewGuid().ToString("N"), ShopId = s.Id };
            Fill(customer, req.FirstName, req.LastName, req.Email, req.Phone, req.Address);
            s.Customers.Add(customer);
            if (s.LoyaltyProgram is { Running: true, SignupBonusPoints: > 0 } p) AddPoints(s, customer, "Welcome", p.SignupBonusPoints, "Welcome points");
            return Api.Ok(customer);
        }));
        api.MapPut("/customers/{customerId}", (string customerId, UpdateCustomerRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Customers, c => c.Id == customerId, "Customer", (s, c) =>
            {
                if (Refusal(s, c, req.FirstName, req.Phone) is { } refused) return refused;
                Fill(c, req.FirstName, req.LastName, req.Email, req.Phone, req.Address);
                return Api.Ok(Visits(s, c));
            }));
        api.MapGet("/shops/{shopId}/loyalty/customers/{customerId}", (string shopId, string customerId, int? recentHistoryCount, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            s.Customers.FirstOrDefault(c => c.Id == customerId) is { } c ? Api.Ok(Profile(s, c, recentHistoryCount ?? 10)) : Api.NotFound("Customer")));
        api.MapPost("/shops/{shopId}/loyalty/adjust", (string shopId, AdjustPointsRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.Customers.FirstOrDefault(c => c.Id == req.CustomerId) is not { } c) return Api.NotFound("Customer");
            if (req.Points == 0) return Api.Fail("Give the number of points to add or remove.");
            if (string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("Say why the points change.");
            if (c.LoyaltyPoints + req.Points < 0) return Api.Fail($"{c.FirstName} has only {c.LoyaltyPoints:N0} points.");
            AddPoints(s, c, "Adjusted", req.Points, req.Reason.Trim());
            return Api.Ok(new PointsAdjustmentDto { NewBalance = c.LoyaltyPoints });
        }));
        api.MapGet("/shops/{shopId}/loyalty/program", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(Program(s))));
        api.MapPut("/shops/{shopId}/loyalty/program", (string shopId, ConfigureLoyaltyRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (ctx.User().Role is not ("Owner" or "Manager" or "Operator")) return Api.Fail("Only an owner or manager can do that.", StatusCodes.Status403Forbidden);
            if (req.PointsPerRand <= 0 || req.PointsPerRandRedemption < 1) return Api.Fail("Points must be earned and be worth something.");
            if (req.Tiers.Count == 0 || req.Tiers.Any(t => string.IsNullOrWhiteSpace(t.Name) || t.EarnMultiplier < 1)) return Api.Fail("Every tier needs a name and earns at least ×1.");
            if (req.Tiers.Select(t => t.MinimumPoints).Distinct().Count() != req.Tiers.Count) return Api.Fail("Two tiers can't start at the same points.");
            var p = s.LoyaltyProgram;
            (p.Configured, p.IsActive, p.ProgramName, p.PointsPerRand, p.MinimumEarnAmount) = (true, req.IsActive, req.ProgramName.Trim(), req.PointsPerRand, req.MinimumEarnAmount);
            (p.PointsPerRandRedemption, p.MinimumRedemptionPoints, p.MaxRedemptionPct, p.PointsExpireAfterMonths) =
                (req.PointsPerRandRedemption, req.MinimumRedemptionPoints, req.MaxRedemptionPct, req.PointsExpireAfterMonths);
            (p.SignupBonusPoints, p.BirthdayBonusEnabled, p.BirthdayBonusPoints) = (req.SignupBonusPoints, req.BirthdayBonusEnabled, req.BirthdayBonusPoints);
            p.Tiers = req.Tiers.OrderBy(t => t.MinimumPoints).Select(t => new LoyaltyTierDto { Name = t.Name, MinimumPoints = t.MinimumPoints, EarnMultiplier = t.EarnMultiplier }).ToList();
            s.Locale.Loyalty = p.IsActive ? new LoyaltyLocaleDto
            {
                PointsPerRand = p.PointsPerRand, PointsPerRandRedemption = p.PointsPerRandRedemption,
                MinimumRedemptionPoints = p.MinimumRedemptionPoints, MaxRedemptionPct = p.MaxRedemptionPct,
            } : null;
            return Api.Ok(Program(s));
        }));
    }

    /// <summary>Why the details can't be saved (no first name, a phone already on another customer), or null.</summary>
    private static IResult? Refusal(ShopData s, CustomerDto? self, string? firstName, string? phone)
    {
        if (string.IsNullOrWhiteSpace(firstName)) return Api.Fail("First name is required");
        var digits = Digits(phone);
        return digits.Length > 0 && s.Customers.FirstOrDefault(c => c != self && Digits(c.Phone) == digits) is { } other
            ? Api.Fail($"{phone} is already on {Name(other)}.", StatusCodes.Status409Conflict) : null;
    }

    private static void Fill(CustomerDto c, string firstName, string? lastName, string? email, string? phone, CustomerAddressDto? address)
    {
        c.FirstName = firstName.Trim();
        c.LastName = lastName?.Trim() ?? "";
        c.Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
        c.Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        c.Address = address is null || address.IsEmpty ? null : address;
    }

    /// <summary>The customer with their sales at the shop counted from the stored sales.</summary>
    private static CustomerDto Visits(ShopData s, CustomerDto c)
    {
        var sales = s.Transactions.Where(t => t.CustomerId == c.Id && t.Status != "Voided").ToList();
        c.TotalTransactions = sales.Count;
        c.TotalSpent = sales.Sum(t => t.TotalAmount - t.RefundedAmount);
        c.LastVisit = sales.Count == 0 ? null : sales.Max(t => t.TransactionDate);
        return c;
    }

    /// <summary>The programme the shop's seed describes, as though saved once.</summary>
    public static void SeedProgram(ShopData s)
    {
        if (s.Locale.Loyalty is not { } seed) return;
        var p = s.LoyaltyProgram;
        (p.Configured, p.IsActive, p.ProgramName, p.PointsPerRand, p.PointsPerRandRedemption) = (true, true, s.Name + " Rewards", seed.PointsPerRand, seed.PointsPerRandRedemption);
        (p.MinimumRedemptionPoints, p.MaxRedemptionPct, p.PointsExpireAfterMonths) = (seed.MinimumRedemptionPoints, seed.MaxRedemptionPct, 12);
        p.Tiers = [new LoyaltyTierDto { Name = "Member", MinimumPoints = 0, EarnMultiplier = 1m }];
    }

    /// <summary>The programme with its figures from the points entries.</summary>
    private static LoyaltyProgramDto Program(ShopData s)
    {
        var p = s.LoyaltyProgram;
        var month = s.PointsEntries.Where(e => e.Item.At > DateTime.UtcNow.AddDays(-30)).ToList();
        p.Available = s.BusinessType != "Workforce";
        p.GiveBackPercent = p.PointsPerRandRedemption > 0 ? Math.Round(p.PointsPerRand * 100m / p.PointsPerRandRedemption, 2) : 0;
        p.Members = s.Customers.Count(c => c.LoyaltyPoints > 0);
        p.OutstandingPoints = s.Customers.Sum(c => c.LoyaltyPoints);
        p.OutstandingValue = p.PointsPerRandRedemption > 0 ? Math.Round((decimal)p.OutstandingPoints / p.PointsPerRandRedemption, 2) : 0;
        p.IssuedLast30Days = month.Where(e => e.Item.Points > 0).Sum(e => e.Item.Points);
        p.RedeemedLast30Days = -month.Where(e => e.Kind == "Redeemed").Sum(e => e.Item.Points);
        p.ExpiredLast30Days = -month.Where(e => e.Kind == "Expired").Sum(e => e.Item.Points);
        return p;
    }

    /// <summary>The customer's points from their entries, the tier their lifetime points reach and the next one.</summary>
    private static CustomerLoyaltyProfileDto Profile(ShopData s, CustomerDto c, int historyCount)
    {
        var mine = s.PointsEntries.Where(e => e.CustomerId == c.Id).Select(e => e.Item).OrderByDescending(e => e.At).ToList();
        var lifetime = mine.Where(e => e.Points > 0).Sum(e => e.Points);
        var tiers = s.LoyaltyProgram.Tiers.OrderBy(t => t.MinimumPoints).ToList();
        var tier = tiers.LastOrDefault(t => t.MinimumPoints <= lifetime);
        var next = tiers.FirstOrDefault(t => t.MinimumPoints > lifetime);
        var months = s.LoyaltyProgram.PointsExpireAfterMonths;
        return new CustomerLoyaltyProfileDto
        {
            CustomerId = c.Id, CurrentBalance = c.LoyaltyPoints, Tier = tier?.Name, LifetimePoints = lifetime, EarnMultiplier = tier?.EarnMultiplier ?? 1m,
            NextTier = next?.Name, PointsToNextTier = next is null ? null : next.MinimumPoints - lifetime,
            RedemptionValue = s.Locale.Loyalty is { } l ? LoyaltyMath.ValueOf(l, c.LoyaltyPoints) : 0,
            ExpiresOn = months > 0 && c.LoyaltyPoints > 0 && mine.Count > 0 ? mine[0].At.AddMonths(months) : null,
            History = mine.Take(Math.Max(0, historyCount)).ToList(),
        };
    }

    /// <summary>A sale's points: those paid with, and those earned on the rest at the customer's tier (nothing under the smallest sale that earns).</summary>
    public static void PointsForSale(ShopData s, CustomerDto c, string saleNumber, decimal earningSpend, int pointsPaid)
    {
        if (pointsPaid > 0) AddPoints(s, c, "Redeemed", -pointsPaid, $"Paid with points, sale {saleNumber}");
        var p = s.LoyaltyProgram;
        if (earningSpend < p.MinimumEarnAmount) return;
        var multiplier = Profile(s, c, 0).EarnMultiplier;
        var earned = (int)Math.Floor(Math.Floor(earningSpend * p.PointsPerRand) * multiplier);
        if (earned > 0) AddPoints(s, c, "Earned", earned, $"Earned on sale {saleNumber}");
    }

    /// <summary>Records a points movement; the customer's balance and tier follow from their entries.</summary>
    private static void AddPoints(ShopData s, CustomerDto c, string kind, int points, string description)
    {
        s.PointsEntries.Add((c.Id, kind, new LoyaltyHistoryItemDto { At = DateTime.UtcNow, Description = description, Points = points }));
        c.LoyaltyPoints = s.PointsEntries.Where(e => e.CustomerId == c.Id).Sum(e => e.Item.Points);
        c.LoyaltyTier = Profile(s, c, 0).Tier;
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
