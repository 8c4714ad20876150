using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.State;

/// <summary>What the till's pages hand each other: the shop, and the amount being paid now.</summary>
public sealed class SharedState(UserSession session)
{
    public string? ShopId => session.ShopId;
    public string? CurrentShopId => session.ShopId;
    public ShopLocaleDto? Locale => session.Locale;

    /// <summary>The amount due on the payment being taken.</summary>
    public decimal CurrentTotal { get; set; }
}
