namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Quotes given to customers.</summary>
public interface IQuoteApi
{
}
