/*
 * Refit client for mobile money. An MTN request opens a session, which is then read back by its
 * session id to follow the payment.
 */
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Mobile-money payments at the till.</summary>
public interface IMobileMoneyApi
{
    [Refit.Post("/api/payments/momo/mtn")]
    Task<ApiResponse<MobileMoneySessionDto>> RequestMtnPaymentAsync([Refit.Body] MoMoPaymentRequest request);

    [Refit.Get("/api/payments/momo/{sessionId}")]
    Task<ApiResponse<MobileMoneySessionDto>> GetSessionAsync(string sessionId);
}
