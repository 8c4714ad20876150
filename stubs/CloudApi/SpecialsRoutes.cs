// Stand-in for the cloud API's specials routes: specials kept per shop, phases and previews computed from the shop's stored products.
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Specials;

namespace belvaTo.Stubs.CloudApi;

/// <summary>A special as the stand-in keeps it: the rule as sent, and the flags set by pause, resume and cancel.</summary>
public sealed class StoredSpecial
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public SpecialInput Rule { get; set; } = default!;
    public bool Paused { get; set; }
    public bool Cancelled { get; set; }
}

public static class SpecialsRoutes
{
    /// <summary>"Everything": the scope with no picker.</summary>
    private const string EntireTransaction = "EntireTransaction";

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/specials", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Specials.Select(x => View(s, x, DateTime.UtcNow)).OrderByDescending(v => v.StartsAt).ToList())));

        api.MapPost("/shops/{shopId}/specials/preview", (string shopId, SpecialInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Check(input, preview: true) is { } problem ? Refuse(problem) : Api.Ok(Preview(s, input, null))));

        api.MapPost("/shops/{shopId}/specials", (string shopId, SpecialInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (Refusal(s, input, null) is { } refused) return refused;
            var special = new StoredSpecial { Rule = Tidy(input) };
            s.Specials.Add(special);
            AuditRoutes.Log(s, ctx.User(), "SpecialCreated", "Special", special.Id);
            return Api.Ok(View(s, special, DateTime.UtcNow));
        }));

        api.MapPut("/shops/{shopId}/specials/{specialId}", (string shopId, string specialId, SpecialInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.Specials.FirstOrDefault(x => x.Id == specialId) is not { } special) return Api.NotFound("Special");
            var phase = Phase(special, DateTime.UtcNow);
            if (phase is SpecialPhase.Ended or SpecialPhase.Cancelled) return Refuse($"This special has {phase.ToLowerInvariant()}: make a new one.");
            if (Refusal(s, input, special) is { } refused) return refused;
            special.Rule = Tidy(input);
            return Api.Ok(View(s, special, DateTime.UtcNow));
        }));

        api.MapPost("/shops/{shopId}/specials/{specialId}/{action}", (string shopId, string specialId, string action, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.Specials.FirstOrDefault(x => x.Id == specialId) is not { } special) return Api.NotFound("Special");
            var now = DateTime.UtcNow;
            var phase = Phase(special, now);
            switch (action.ToLowerInvariant())
            {
                case "pause":
                    if (phase != SpecialPhase.Running) return Refuse("Only a special that is on now can be paused.");
                    special.Paused = true;
                    break;
                case "resume":
                    if (phase != SpecialPhase.Paused) return Refuse("Only a paused special can start again.");
                    special.Paused = false;
                    break;
                case "cancel":
                    if (phase is SpecialPhase.Ended or SpecialPhase.Cancelled) return Refuse($"This special has already {phase.ToLowerInvariant()}.");
                    special.Cancelled = true;
                    break;
                default:
                    return Refuse($"“{action}” is not something a special can do.");
            }
            AuditRoutes.Log(s, ctx.User(), special.Cancelled ? "SpecialCancelled" : special.Paused ? "SpecialPaused" : "SpecialResumed", "Special", special.Id);
            return Api.Ok(View(s, special, now));
        }));
    }

    /// <summary>
    /// A refusal comes back in the envelope with Success false (and a code where the client acts on
    /// it), as the specials screens read the answer rather than catch.
    /// </summary>
    private static IResult Refuse(string message, string? code = null) =>
        Results.Ok(new ApiResponse<SpecialView> { Success = false, Message = message, ErrorCode = code });

    /// <summary>Why a special can't be saved, as an answer; null when it can.</summary>
    private static IResult? Refusal(ShopData shop, SpecialInput input, StoredSpecial? self)
    {
        if (Check(input, preview: false) is { } problem) return Refuse(problem);
        var preview = Preview(shop, input, self);
        if (preview.Products.Count == 0) return Refuse("No product gets a lower price from this special. Check the products and the price.");
        if (preview.BelowCost > 0 && !input.AllowBelowCost)
            return Refuse($"{preview.BelowCost} product{(preview.BelowCost == 1 ? "" : "s")} would sell below cost. Tick “Sell below cost” to go ahead.", "BELOW_COST");
        return null;
    }

    /// <summary>The mistakes a special can carry on its own, before the catalogue is looked at; null when none.</summary>
    private static string? Check(SpecialInput input, bool preview)
    {
        if (!preview && string.IsNullOrWhiteSpace(input.Name)) return "Give the special a name.";
        if (input.Scope is not (SpecialScope.SpecificProducts or SpecialScope.Brands or SpecialScope.Categories or EntireTransaction))
            return "Say which products the special is for.";
        if (input.Scope == SpecialScope.SpecificProducts && (input.ProductIds?.Count ?? 0) == 0) return "Choose at least one product.";
        if (input.Scope == SpecialScope.Brands && (input.Brands?.Count ?? 0) == 0) return "Choose at least one brand.";
        if (input.Scope == SpecialScope.Categories && (input.CategoryIds?.Count ?? 0) == 0) return "Choose at least one category.";
        switch (input.Type)
        {
            case SpecialDiscountType.FixedPrice:
                if (input.Scope != SpecialScope.SpecificProducts) return "A set price is only for products you choose.";
                if (input.PromoPrice.GetValueOrDefault() <= 0) return "Enter the special price.";
                break;
            case SpecialDiscountType.PercentageOff:
                if (input.DiscountPercent is not (> 0 and < 100)) return "The percentage off must be between 0 and 100.";
                break;
            case SpecialDiscountType.FixedAmountOff:
                if (input.DiscountAmount.GetValueOrDefault() <= 0) return "Enter the amount off.";
                break;
            default:
                return "Say how the special is priced.";
        }
        if (input.EndsAt is { } end && end <= input.StartsAt) return "The special must end after it starts.";
        if (!IsTime(input.TimeStart) || !IsTime(input.TimeEnd)) return "Times of day are written HH:mm.";
        if (input.DaysOfWeek?.Any(d => d is < 0 or > 6) == true) return "Days of the week run from 0 (Sunday) to 6.";
        return null;
    }

    private static bool IsTime(string? t) => t is null || TimeOnly.TryParseExact(t, "HH:mm", out _);

    /// <summary>The rule as kept: lists never null, brands trimmed.</summary>
    private static SpecialInput Tidy(SpecialInput input) => input with
    {
        Name = input.Name.Trim(),
        ProductIds = [.. (input.ProductIds ?? []).Distinct()],
        Brands = [.. (input.Brands ?? []).Select(b => b.Trim()).Where(b => b.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)],
        CategoryIds = [.. (input.CategoryIds ?? []).Distinct()],
        DaysOfWeek = [.. (input.DaysOfWeek ?? []).Distinct().Order()],
    };

    /// <summary>Cancelled and ended come first; a paused special that hasn't ended is paused; otherwise the dates decide.</summary>
    private static string Phase(StoredSpecial special, DateTime now) =>
        special.Cancelled ? SpecialPhase.Cancelled
        : special.Rule.EndsAt is { } end && end <= now ? SpecialPhase.Ended
        : special.Paused ? SpecialPhase.Paused
        : special.Rule.StartsAt > now ? SpecialPhase.Scheduled
        : SpecialPhase.Running;

    private static SpecialView View(ShopData shop, StoredSpecial special, DateTime now)
    {
        var r = special.Rule;
        return new SpecialView
        {
            Id = special.Id, Name = r.Name, Scope = r.Scope, Type = r.Type,
            PromoPrice = r.PromoPrice, DiscountPercent = r.DiscountPercent ?? 0, DiscountAmount = r.DiscountAmount ?? 0,
            ProductIds = [.. r.ProductIds], Brands = [.. r.Brands], CategoryIds = [.. r.CategoryIds],
            ProductCount = Touched(shop, r).Count(p => Price(r, p) < p.Price),
            StartsAt = r.StartsAt, EndsAt = r.EndsAt, TimeStart = r.TimeStart, TimeEnd = r.TimeEnd,
            DaysOfWeek = [.. r.DaysOfWeek ?? []], Priority = r.Priority, Phase = Phase(special, now),
        };
    }

    /// <summary>The shop's active products a rule covers.</summary>
    private static IEnumerable<ProductDto> Touched(ShopData shop, SpecialInput r) => shop.Products.Where(p => p.IsActive && r.Scope switch
    {
        SpecialScope.SpecificProducts => (r.ProductIds ?? []).Contains(p.Id),
        SpecialScope.Brands => p.Brand is { } brand && (r.Brands ?? []).Any(b => string.Equals(b.Trim(), brand.Trim(), StringComparison.OrdinalIgnoreCase)),
        SpecialScope.Categories => p.CategoryId is { } category && (r.CategoryIds ?? []).Contains(category),
        EntireTransaction => true,
        _ => false,
    });

    /// <summary>The price a rule gives a product, never below zero.</summary>
    private static decimal Price(SpecialInput r, ProductDto p) => Math.Max(0, r.Type switch
    {
        SpecialDiscountType.FixedPrice => r.PromoPrice ?? p.Price,
        SpecialDiscountType.PercentageOff => Math.Round(p.Price * (100 - (r.DiscountPercent ?? 0)) / 100, 2),
        SpecialDiscountType.FixedAmountOff => p.Price - (r.DiscountAmount ?? 0),
        _ => p.Price,
    });

    /// <summary>Products first, then brands, then categories: the more specific special wins a tie in priority.</summary>
    private static int Specificity(string scope) => scope switch
    {
        SpecialScope.SpecificProducts => 3,
        SpecialScope.Brands => 2,
        SpecialScope.Categories => 1,
        _ => 0,
    };

    /// <summary>
    /// The products that get a lower price, with a note where another live special covers the same
    /// product. The preview carries no id, so when nothing is being saved a special of the same name
    /// counts as the one being edited.
    /// </summary>
    private static SpecialPreview Preview(ShopData shop, SpecialInput r, StoredSpecial? self)
    {
        var now = DateTime.UtcNow;
        var others = shop.Specials
            .Where(x => x != self && Phase(x, now) is SpecialPhase.Running or SpecialPhase.Scheduled or SpecialPhase.Paused)
            .Where(x => self is not null || !string.Equals(x.Rule.Name, r.Name?.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        var rows = new List<SpecialPreviewRow>();
        foreach (var p in Touched(shop, r).OrderBy(p => p.Name))
        {
            var price = Price(r, p);
            if (price >= p.Price) continue;
            var saving = p.Price - price;
            var clash = others.FirstOrDefault(o => Touched(shop, o.Rule).Any(x => x.Id == p.Id));
            rows.Add(new SpecialPreviewRow
            {
                Name = p.Name, Brand = p.Brand, NormalPrice = p.Price, SpecialPrice = price, Saving = saving,
                SavingPercent = p.Price == 0 ? 0 : Math.Round(saving / p.Price * 100, 1),
                CostPrice = p.CostPrice, BelowCost = p.CostPrice > 0 && price < p.CostPrice,
                Clash = clash is null ? null
                    : (clash.Rule.Priority, Specificity(clash.Rule.Scope)).CompareTo((r.Priority, Specificity(r.Scope))) > 0
                        ? $"“{clash.Rule.Name}” wins here"
                        : $"Wins over “{clash.Rule.Name}”",
            });
        }
        return new SpecialPreview { Products = rows, BelowCost = rows.Count(x => x.BelowCost) };
    }
}
