/*
 * Sells airtime and electricity through the vending API and returns each sale's Data, null when
 * the reply carries none. Nothing here catches a failing call.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class VendingService(IVendingApi api) : IVendingService
{
    public async Task<VendingSaleDto?> SellAirtimeAsync(string shopId, SellAirtimeRequest request) => (await api.SellAirtimeAsync(shopId, request)).Data;

    public async Task<VendingSaleDto?> SellElectricityAsync(string shopId, SellElectricityRequest request) =>
        (await api.SellElectricityAsync(shopId, request)).Data;
}
