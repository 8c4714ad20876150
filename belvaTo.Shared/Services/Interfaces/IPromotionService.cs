namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Promotions the till applies.</summary>
public interface IPromotionService
{
}
