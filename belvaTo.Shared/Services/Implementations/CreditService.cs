using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class CreditService(ICreditApi api) : ICreditService
{
    public Task<CreditResult<CreditSummaryDto>> GetSummaryAsync(string shopId, string customerId) => Call(() => api.GetSummaryAsync(shopId, customerId));

    public Task<CreditResult<WalletViewDto>> GetWalletAsync(string shopId, string customerId) => Call(() => api.GetWalletAsync(shopId, customerId));

    public Task<CreditResult<CreditSummaryDto>> GiveCreditAtTillAsync(string shopId, string customerId, string? managerPin) =>
        Call(() => api.GiveCreditAsync(shopId, customerId, new GiveCreditRequest(managerPin)));

    private static async Task<CreditResult<T>> Call<T>(Func<Task<ApiResponse<T>>> call)
    {
        var (data, error) = await ApiCalls.TryAsync(call);
        return new(data, error);
    }
}
