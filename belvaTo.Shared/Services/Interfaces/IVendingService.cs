using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Prepaid vending: airtime, data, electricity.</summary>
public interface IVendingService
{
    /// <summary>The sale, or null when nothing came back; a refusal throws with the provider's reason.</summary>
    Task<VendingSaleDto?> SellAirtimeAsync(string shopId, SellAirtimeRequest request);

    Task<VendingSaleDto?> SellElectricityAsync(string shopId, SellElectricityRequest request);
}
