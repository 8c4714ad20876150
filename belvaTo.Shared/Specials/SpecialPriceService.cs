namespace belvaTo.Shared.Specials;

/// <summary>The specials in force, and the price they give a line at the till.</summary>
public sealed class SpecialPriceService
{
}
