using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>QR-code payments at the till.</summary>
public interface IQrPaymentApi
{
    /// <summary>Opens a payment with the provider ("snapscan" or "zapper") for the customer to scan.</summary>
    [Refit.Post("/api/payments/qr/{provider}")]
    Task<ApiResponse<QrPaymentSessionDto>> CreateSessionAsync(string provider, [Refit.Body] QrSessionRequest request);

    [Refit.Get("/api/payments/qr/sessions/{sessionId}")]
    Task<ApiResponse<QrPaymentSessionDto>> GetSessionAsync(string sessionId);

    [Refit.Post("/api/payments/qr/sessions/{sessionId}/cancel")]
    Task<ApiResponse<QrPaymentSessionDto>> CancelSessionAsync(string sessionId);
}
