namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Promotions the till applies.</summary>
public interface IPromotionApi
{
}
