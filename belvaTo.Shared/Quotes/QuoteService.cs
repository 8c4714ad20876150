namespace belvaTo.Shared.Quotes;

/// <summary>Quotes given to customers, and turning one into a sale.</summary>
public sealed class QuoteService
{
}
