/*
 * Starts a mobile-money payment and reads a session back through the API, returning each
 * response's Data or null. Exceptions reach the caller.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class MobileMoneyService(IMobileMoneyApi api) : IMobileMoneyService
{
    public async Task<MobileMoneySessionDto?> RequestMtnPaymentAsync(MoMoPaymentRequest request) => (await api.RequestMtnPaymentAsync(request)).Data;

    public async Task<MobileMoneySessionDto?> GetSessionStatusAsync(string sessionId) => (await api.GetSessionAsync(sessionId)).Data;
}
