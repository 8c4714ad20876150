namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's own settings and details.</summary>
public interface IShopApi
{
}
