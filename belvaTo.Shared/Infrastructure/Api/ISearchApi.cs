namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Search across the shop's products and customers.</summary>
public interface ISearchApi
{
}
