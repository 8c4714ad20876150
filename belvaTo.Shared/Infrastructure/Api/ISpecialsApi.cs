namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Specials and discounts, and whether the shop uses them.</summary>
public interface ISpecialsApi
{
}
