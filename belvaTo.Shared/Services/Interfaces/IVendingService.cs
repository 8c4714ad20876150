namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Prepaid vending: airtime, data, electricity.</summary>
public interface IVendingService
{
}
