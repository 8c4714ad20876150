// Stand-in for the cloud API's platform console: the team, the shops' plans, terms, standing and
// modules, a shop's own plan, and an organisation's branches compared.
using belvaTo.Admin.Shared.Features.Platform;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class PlatformRoutes
{
    public static readonly string[] Roles = ["Admin", "Owner", "Manager", "Cashier", "Inventory", "Staff"];

    /// <summary>Why a shop's people may not sign in (suspended, cancelled, or its term has run out); null when they may.</summary>
    public static string? Refusal(Store store, StoredUser user)
    {
        if (user.ShopId is null || !store.Shops.TryGetValue(user.ShopId, out var shop)) return null;
        if (shop.Status is "Suspended" or "Cancelled")
            return $"{shop.Name} is {shop.Status.ToLowerInvariant()}: {shop.StatusReason}. Contact support.";
        return EndsAt(shop) is { } end && end < DateTime.UtcNow
            ? $"{shop.Name}'s {(shop.Plan == "Free" ? "trial" : "subscription")} ended on {end:dd MMM yyyy}. Contact support."
            : null;
    }

    public static DateTime? EndsAt(ShopData shop) => shop.Plan == "Free" ? shop.TrialEndsAt : shop.PaidUntil;

    public static PlatformShopRowDto Row(ShopData shop)
    {
        var plan = PlatformText.Defaults(shop.Plan);
        var end = EndsAt(shop);
        return new PlatformShopRowDto
        {
            Id = shop.Id, Name = shop.Name, Plan = shop.Plan, IsFree = shop.Plan == "Free",
            TrialEndsAt = shop.TrialEndsAt, EndsAt = end,
            DaysLeft = end is { } e ? (e.Date - DateTime.UtcNow.Date).Days : null,
            Status = shop.Status, StatusReason = shop.StatusReason,
            TransactionLimit = shop.TransactionLimit ?? plan.Transactions, UserLimit = shop.UserLimit ?? plan.Users,
            ProductLimit = shop.ProductLimit ?? plan.Products, MonthlyFee = shop.MonthlyFee ?? plan.MonthlyFee,
        };
    }

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/mine", (HttpContext ctx, Store store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
                return user.ShopId is { } id && store.Shops.TryGetValue(id, out var shop)
                    ? Api.Ok(new ShopDto { Id = shop.Id, Name = shop.Name, SubscriptionPlan = shop.Plan, Status = shop.Status })
                    : Api.NotFound("Your shop");
        });
        api.MapGet("/organisations/{organisationId}/report/latest", (string organisationId, HttpContext ctx, Store store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
            {
                var mine = user.ShopId is { } id && store.Shops.TryGetValue(id, out var own) && own.OrganisationId == organisationId;
                if (!mine && !user.IsPlatformAdmin) return Api.Fail("You don't have access to this organisation.", StatusCodes.Status403Forbidden);
                var today = DateTime.UtcNow.Date;
                return Api.Ok<object>(new
                {
                    organisationId,
                    branches = store.Shops.Values.Where(s => s.OrganisationId == organisationId).Select(s =>
                    {
                        var sales = s.Transactions.Where(t => t.TransactionDate.ToUniversalTime().Date == today && t.Type == "Sale" && t.Status != "Voided").ToList();
                        return new { shopId = s.Id, shopName = s.Name, revenueToday = sales.Sum(t => t.TotalAmount - t.RefundedAmount), transactionsToday = sales.Count };
                    }).ToList(),
                });
            }
        });

        var platform = api.MapGroup("/platform").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.User().IsPlatformAdmin ? await next(ctx) : Api.Fail("Only the platform team can do this.", StatusCodes.Status403Forbidden));

        // The team: everyone with access to the console; only the owner (the seeded operator) changes it.
        platform.MapGet("/team", (HttpContext ctx, Store store) =>
        {
            lock (store.Gate)
                return Api.Ok(new PlatformTeamDto
                {
                    CanManage = ctx.User().Role == "Operator",
                    Members = store.Users.Where(u => u.IsPlatformAdmin).Select(u => new PlatformTeamMemberDto
                    {
                        Id = u.Id, Name = u.FullName, Email = u.Email, Username = u.Username, IsOwner = u.Role == "Operator",
                        MustChangePassword = u.MustChangePassword, LastLogin = u.LastLogin,
                    }).ToList(),
                });
        });
        platform.MapPost("/team", (CreateTeamMemberRequest req, HttpContext ctx, Store store) =>
        {
            if (ctx.User().Role != "Operator") return Api.Fail("Only the owner changes the team.", StatusCodes.Status403Forbidden);
            if (string.IsNullOrWhiteSpace(req.FirstName) || string.IsNullOrWhiteSpace(req.LastName)) return Api.Fail("Give a first and last name.");
            var email = req.Email?.Trim() ?? "";
            if (!System.Net.Mail.MailAddress.TryCreate(email, out _) || !email.Contains('@')) return Api.Fail("Give a valid email address.");
            lock (store.Gate)
            {
                if (store.FindUser(email) is not null) return Api.Fail($"{email} already has an account: use Add existing account.", StatusCodes.Status409Conflict);
                var stem = new string((req.FirstName.Trim() + "." + req.LastName.Trim()).ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '.').ToArray());
                var username = stem;
                for (var n = 2; store.FindUser(username) is not null; n++) username = stem + n;
                var password = Store.NewToken()[..10];
                store.Users.Add(new StoredUser
                {
                    Username = username, Email = email, FullName = $"{req.FirstName.Trim()} {req.LastName.Trim()}", Role = "Staff",
                    Phone = req.Phone, PlatformAccess = true, MustChangePassword = true, PasswordHash = Store.Hash(password),
                });
                return Api.Ok(new CreatedTeamMemberDto { Email = email, Username = username, TemporaryPassword = password });
            }
        });
        platform.MapPost("/team/existing", (AddTeamMemberRequest req, HttpContext ctx, Store store) =>
        {
            if (ctx.User().Role != "Operator") return Api.Fail("Only the owner changes the team.", StatusCodes.Status403Forbidden);
            lock (store.Gate)
            {
                var user = store.Users.FirstOrDefault(u => string.Equals(u.Email, req.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (user is null) return Api.Fail($"No account has the email {req.Email}.", StatusCodes.Status404NotFound);
                if (user.IsPlatformAdmin) return Api.Fail($"{user.FullName} is already on the team.");
                user.PlatformAccess = true;
                return Api.Ok($"{user.FullName} can use the platform console after signing in again");
            }
        });
        platform.MapDelete("/team/{userId}", (string userId, HttpContext ctx, Store store) =>
        {
            if (ctx.User().Role != "Operator") return Api.Fail("Only the owner changes the team.", StatusCodes.Status403Forbidden);
            lock (store.Gate)
            {
                var user = store.Users.FirstOrDefault(u => u.Id == userId && u.IsPlatformAdmin);
                if (user is null) return Api.NotFound("Team member");
                if (user.Role == "Operator") return Api.Fail("The owner's access can't be removed.");
                user.PlatformAccess = false;
                store.Sessions.RemoveAll(s => s.UserId == user.Id && user.ShopId is null);
                return Api.Ok($"{user.FullName} no longer has access to the platform console");
            }
        });

        // The shops, and a shop's sign-in accounts.
        platform.MapGet("/shops", (Store store) => { lock (store.Gate) return Api.Ok(store.Shops.Values.Select(Row).ToList()); });
        platform.MapGet("/shops/{shopId}/users", (string shopId, HttpContext ctx, Store store) => Api.WithShop(ctx, shopId, shop =>
            Api.Ok(store.Users.Where(u => u.ShopId == shop.Id).Select(u => new PlatformUserDto { Id = u.Id, Username = u.Username, Email = u.Email, Role = u.Role, Name = u.FullName }).ToList())));
        platform.MapPut("/shops/{shopId}/users/{userId}/email", (string shopId, string userId, PlatformUserEmailRequest req, HttpContext ctx, Store store) =>
            WithUser(ctx, store, shopId, userId, (shop, user) =>
            {
                var email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim();
                if (email is not null && (!email.Contains('@') || !System.Net.Mail.MailAddress.TryCreate(email, out _))) return Api.Fail("That is not an email address.");
                if (email is not null && store.Users.Any(u => u != user && string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail($"{email} is already someone else's sign-in.", StatusCodes.Status409Conflict);
                user.Email = email;
                Note(shop, ctx, $"{user.Username}'s email set to {email ?? "(none)"}");
                return Api.Ok($"{user.FullName}'s email is now {email ?? "empty"}");
            }));
        platform.MapPut("/shops/{shopId}/users/{userId}/role", (string shopId, string userId, PlatformUserRoleRequest req, HttpContext ctx, Store store) =>
            WithUser(ctx, store, shopId, userId, (shop, user) =>
            {
                if (!Roles.Contains(req.Role)) return Api.Fail($"Unknown role {req.Role}.");
                user.Role = req.Role;
                Note(shop, ctx, $"{user.Username}'s role set to {req.Role}");
                return Api.Ok($"{user.FullName} is now {req.Role}");
            }));
        platform.MapDelete("/shops/{shopId}/users/{userId}", (string shopId, string userId, HttpContext ctx, Store store) =>
            WithUser(ctx, store, shopId, userId, (shop, user) =>
            {
                store.Users.Remove(user);
                store.Sessions.RemoveAll(s => s.UserId == user.Id);
                Note(shop, ctx, $"{user.Username}'s account removed");
                return Api.Ok($"{user.FullName}'s account is removed");
            }));

        // Standing, term and plan.
        platform.MapPut("/shops/{shopId}/status", (string shopId, PlatformStatusRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, shop =>
        {
            if (req.Status is not ("Active" or "Suspended" or "Cancelled")) return Api.Fail($"Unknown status {req.Status}.");
            if (req.Status != "Active" && string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("Give a reason: the owner sees it when they try to sign in.");
            shop.Status = req.Status;
            shop.StatusReason = req.Status == "Active" ? null : req.Reason!.Trim();
            Note(shop, ctx, $"Status set to {req.Status}" + (req.Reason is { Length: > 0 } r ? $": {r}" : ""));
            return Api.Ok(req.Status == "Active" ? $"{shop.Name} is active again" : $"{shop.Name} is {req.Status.ToLowerInvariant()}");
        }));
        platform.MapPost("/shops/{shopId}/extend-trial", (string shopId, PlatformExtendTrialRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, shop =>
        {
            if (req.Days is < 1 or > 365) return Api.Fail("Add between 1 and 365 days.");
            var from = shop.TrialEndsAt is { } e && e > DateTime.UtcNow ? e : DateTime.UtcNow;
            shop.TrialEndsAt = from.AddDays(req.Days);
            Note(shop, ctx, $"Trial extended by {req.Days} days to {shop.TrialEndsAt:dd MMM yyyy}" + (req.Reason is { Length: > 0 } r ? $": {r}" : ""));
            return Api.Ok($"{shop.Name}'s trial now ends on {shop.TrialEndsAt:dd MMM yyyy}");
        }));
        platform.MapPut("/shops/{shopId}/plan", (string shopId, PlatformChangePlanRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, shop =>
        {
            if (!PlatformText.Plans.Contains(req.Plan)) return Api.Fail($"Unknown plan {req.Plan}.");
            if (req.Plan != "Free" && req.EndsAt is null) return Api.Fail("A paid plan needs an end date.");
            if (req.EndsAt is { } end && end <= DateTime.UtcNow) return Api.Fail("The end date must be in the future.");
            if (req.UserLimit is < 1 || req.TransactionLimit is < 0 || req.ProductLimit is < 0 || req.MonthlyFee is < 0) return Api.Fail("Limits can't be below zero, and a shop needs at least one staff account.");
            shop.Plan = req.Plan;
            if (req.Plan == "Free") shop.TrialEndsAt = req.EndsAt; else shop.PaidUntil = req.EndsAt;
            (shop.TransactionLimit, shop.UserLimit, shop.ProductLimit, shop.MonthlyFee) = (req.TransactionLimit, req.UserLimit, req.ProductLimit, req.MonthlyFee);
            Note(shop, ctx, $"Plan set to {req.Plan} until {(req.EndsAt is { } d ? d.ToString("dd MMM yyyy") : "no end")}" + (req.Reason is { Length: > 0 } r ? $": {r}" : ""));
            return Api.Ok($"{shop.Name} is on {req.Plan}" + (req.EndsAt is { } until ? $" until {until:dd MMM yyyy}" : ""));
        }));

        // Modules: the operator's switch keeps an add-on on with no trial.
        platform.MapGet("/shops/{shopId}/modules", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, shop => Api.Ok(ShopRoutes.Modules(shop))));
        platform.MapPut("/shops/{shopId}/modules", async (string shopId, PlatformSetModulesRequest req, HttpContext ctx, ShopEvents events) =>
        {
            var known = ModuleKeys();
            if (req.Modules.FirstOrDefault(m => !known.Contains(m)) is { } bad) return Api.Fail($"Unknown module {bad}.");
            var res = Api.WithShop(ctx, shopId, shop =>
            {
                foreach (var m in req.Modules.Where(m => !shop.Modules.Contains(m))) shop.KeptModules.Add(m);
                shop.Modules.Clear();
                foreach (var m in req.Modules) shop.Modules.Add(m);
                shop.Locale.CreditEnabled = shop.Modules.Contains("credit");
                Note(shop, ctx, $"Modules set to {string.Join(", ", shop.Modules)}: {req.Reason}");
                return Api.Ok(ShopRoutes.Modules(shop));
            });
            await events.PublishAsync(shopId, "shop.modules_changed", new { shopId });
            return res;
        });
        platform.MapPost("/shops/{shopId}/modules/{module}/keep", async (string shopId, string module, HttpContext ctx, ShopEvents events) =>
        {
            var res = Api.WithShop(ctx, shopId, shop =>
            {
                if (!shop.Modules.Contains(module)) return Api.Fail($"{module} is not switched on.");
                shop.KeptModules.Add(module);
                Note(shop, ctx, $"{module} kept on with no end date");
                return Api.Ok(ShopRoutes.Modules(shop));
            });
            await events.PublishAsync(shopId, "shop.modules_changed", new { shopId });
            return res;
        });
    }

    private static HashSet<string> ModuleKeys() => new([.. ShopRoutes.Trialable, "pos", "tabs"], StringComparer.OrdinalIgnoreCase);

    private static void Note(ShopData shop, HttpContext ctx, string what) => shop.History.Add((DateTime.UtcNow, ctx.User().Username, what));

    private static IResult WithUser(HttpContext ctx, Store store, string shopId, string userId, Func<ShopData, StoredUser, IResult> act) =>
        Api.WithShop(ctx, shopId, shop => store.Users.FirstOrDefault(u => u.Id == userId && u.ShopId == shop.Id) is { } user ? act(shop, user) : Api.NotFound("Account"));
}
