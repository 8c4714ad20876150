using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Payments;

/// <summary>Takes a card payment on the card machine paired to this till.</summary>
public sealed class CardMachineClient(ICardMachineApi api)
{
    /// <summary>Sends the amount to the machine; the payment then waits for the card.</summary>
    public Task<CreditResult<CardPaymentDto>> StartPaymentAsync(string shopId, decimal amount, string? registerId) =>
        Call(() => api.StartAsync(shopId, new CardPaymentRequest(amount, registerId)));

    public Task<CreditResult<CardPaymentDto>> GetPaymentAsync(string shopId, string paymentId) => Call(() => api.GetAsync(shopId, paymentId));

    public Task<CreditResult<CardPaymentDto>> CancelPaymentAsync(string shopId, string paymentId) => Call(() => api.CancelAsync(shopId, paymentId));

    private static async Task<CreditResult<CardPaymentDto>> Call(Func<Task<ApiResponse<CardPaymentDto>>> call)
    {
        var (data, error) = await ApiCalls.TryAsync(call);
        return new(data, error);
    }
}
