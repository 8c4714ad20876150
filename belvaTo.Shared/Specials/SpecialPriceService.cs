using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Specials;

/// <summary>The specials in force, and the price they give a line at the till.</summary>
public sealed class SpecialPriceService(ISpecialsApi? api = null)
{
    private List<SpecialView> _running = [];

    /// <summary>Reads the shop's specials; those running now are the ones that price lines. Offline, the last read stays.</summary>
    public async Task RefreshAsync(string shopId)
    {
        if (api is null) return;
        try
        {
            var res = await api.GetAllAsync(shopId);
            if (res.Success && res.Data is not null) _running = res.Data.Where(s => s.Phase == SpecialPhase.Running).ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or Refit.ApiException) { }
    }

    /// <summary>The product's price now: the lowest a running special that touches it gives, else its own.</summary>
    public SpecialQuote For(ProductDto product)
    {
        var best = _running.Where(s => Touches(s, product))
            .Select(s => (Special: s, Price: PriceUnder(s, product.Price)))
            .Where(x => x.Price < product.Price)
            .OrderBy(x => x.Price).ThenByDescending(x => x.Special.Priority)
            .FirstOrDefault();
        return best.Special is null ? new SpecialQuote(product.Price, product.Price, null) : new SpecialQuote(best.Price, product.Price, best.Special.Name);
    }

    private static bool Touches(SpecialView s, ProductDto p) => s.Scope switch
    {
        SpecialScope.SpecificProducts => s.ProductIds.Contains(p.Id),
        SpecialScope.Brands => p.Brand is not null && s.Brands.Contains(p.Brand, StringComparer.OrdinalIgnoreCase),
        SpecialScope.Categories => p.CategoryId is not null && s.CategoryIds.Contains(p.CategoryId),
        _ => true,
    };

    private static decimal PriceUnder(SpecialView s, decimal price) => Math.Max(0, s.Type switch
    {
        SpecialDiscountType.FixedPrice => s.PromoPrice ?? price,
        SpecialDiscountType.PercentageOff => Math.Round(price * (100 - s.DiscountPercent) / 100, 2),
        SpecialDiscountType.FixedAmountOff => price - s.DiscountAmount,
        _ => price,
    });
}

/// <summary>A product's price at the till; SpecialName names the special that gives it, when one does.</summary>
public sealed record SpecialQuote(decimal Price, decimal NormalPrice, string? SpecialName)
{
    public bool OnSpecial => SpecialName is not null;
}
