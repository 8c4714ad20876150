namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Search across products and customers.</summary>
public interface ISearchService
{
}
