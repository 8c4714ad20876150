namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Loyalty points and tiers.</summary>
public interface ILoyaltyService
{
}
