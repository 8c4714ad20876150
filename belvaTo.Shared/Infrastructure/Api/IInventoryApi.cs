namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Stock levels and movements.</summary>
public interface IInventoryApi
{
}
