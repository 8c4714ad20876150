namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Prepaid vending: airtime, data, electricity.</summary>
public interface IVendingApi
{
}
