/*
 * Refit client for card payments at a shop. A payment is started from a request body, then read or
 * cancelled by its payment id, and each call answers the payment's current state.
 */
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Card machines paired to tills.</summary>
public interface ICardMachineApi
{
    [Refit.Post("/api/shops/{shopId}/card-payments")]
    Task<ApiResponse<CardPaymentDto>> StartAsync(string shopId, [Refit.Body] CardPaymentRequest request);

    [Refit.Get("/api/shops/{shopId}/card-payments/{paymentId}")]
    Task<ApiResponse<CardPaymentDto>> GetAsync(string shopId, string paymentId);

    [Refit.Post("/api/shops/{shopId}/card-payments/{paymentId}/cancel")]
    Task<ApiResponse<CardPaymentDto>> CancelAsync(string shopId, string paymentId);
}
