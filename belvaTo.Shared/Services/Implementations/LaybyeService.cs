/*
 * Records a lay-bye instalment against a contract through the API and returns the response's Data,
 * or null when it has none. Exceptions are not caught here.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class LaybyeService(ILaybyeApi api) : ILaybyeService
{
    public async Task<LaybyeContractDto?> RecordInstalmentAsync(string contractId, LaybyeInstalmentRequest request)
        => (await api.RecordInstalmentAsync(contractId, request)).Data;
}
