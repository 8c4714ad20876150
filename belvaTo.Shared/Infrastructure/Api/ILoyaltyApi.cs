namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Loyalty programmes, tiers and points.</summary>
public interface ILoyaltyApi
{
}
