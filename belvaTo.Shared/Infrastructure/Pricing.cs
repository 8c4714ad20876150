using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure;

/// <summary>Target margins and the prices that keep them, net of the tax in the price.</summary>
public static class Pricing
{
    /// <summary>
    /// The margin a product aims for: its own when set, else the nearest category up the tree
    /// that has one, else the shop's. Source is "product", "category", "shop" or "none".
    /// </summary>
    public static (decimal Target, string Source, CategoryDto? Category) TargetFor(decimal? own, string? categoryId, IReadOnlyList<CategoryDto> categories, decimal shopMargin)
    {
        if (own is > 0) return (own.Value, "product", null);
        var seen = new HashSet<string>();
        for (var c = categories.FirstOrDefault(x => x.Id == categoryId); c is not null && seen.Add(c.Id); c = categories.FirstOrDefault(x => x.Id == c.ParentId))
            if (c.TargetMarginPercent is > 0) return (c.TargetMarginPercent.Value, "category", c);
        return shopMargin > 0 ? (shopMargin, "shop", null) : (0m, "none", null);
    }

    /// <summary>The selling price that gives the target margin on a cost, with the tax added back where prices include it.</summary>
    public static decimal? Suggest(decimal cost, decimal targetMargin, decimal taxRate, bool taxInclusive, bool taxRegistered)
    {
        if (cost <= 0 || targetMargin <= 0 || targetMargin >= 100) return null;
        var net = cost / (1 - targetMargin / 100m);
        return Math.Round(Gross(net, taxRate, taxInclusive, taxRegistered), 2);
    }

    /// <summary>The gross margin a price gives on a cost, in percent of the price net of tax; negative loses money.</summary>
    public static decimal? MarginOf(decimal price, decimal cost, decimal taxRate, bool taxInclusive, bool taxRegistered)
    {
        if (price <= 0) return null;
        var net = taxRegistered && taxInclusive && taxRate > 0 ? price / (1 + taxRate / 100m) : price;
        return Math.Round((net - cost) / net * 100m, 1);
    }

    private static decimal Gross(decimal net, decimal taxRate, bool taxInclusive, bool taxRegistered) =>
        taxRegistered && taxInclusive && taxRate > 0 ? net * (1 + taxRate / 100m) : net;
}

/// <summary>The tax kinds a product can carry.</summary>
public static class TaxCategories
{
    /// <summary>How a tax kind reads in a picker, e.g. "Standard (15% VAT)".</summary>
    public static string Label(string category, decimal rate, string taxName) => category switch
    {
        "ZeroRated" => $"Zero-rated (0% {taxName})",
        "Exempt" => $"Exempt (no {taxName})",
        _ => $"Standard ({rate:0.##}% {taxName})",
    };
}
