using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.State;

/// <summary>The signed-in shop's locale as the till uses it: money, tax, cash denominations.</summary>
public static class PosLocale
{
    public static ShopLocaleDto Current { get; set; } = new();
}
