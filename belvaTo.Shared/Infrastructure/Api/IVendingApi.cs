/*
 * Refit client for prepaid vending at a shop. Airtime and electricity each have their own request,
 * and both answer the resulting VendingSaleDto.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Prepaid vending: airtime, data, electricity.</summary>
public interface IVendingApi
{
    [Post("/api/shops/{shopId}/vending/airtime")]
    Task<ApiResponse<VendingSaleDto>> SellAirtimeAsync(string shopId, [Body] SellAirtimeRequest request);

    [Post("/api/shops/{shopId}/vending/electricity")]
    Task<ApiResponse<VendingSaleDto>> SellElectricityAsync(string shopId, [Body] SellElectricityRequest request);
}
