namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>AI helpers: bought-together, suggestions.</summary>
public interface IAiApi
{
}
