/*
 * Opens QR payment sessions for two providers through one API call keyed by provider text, reads a
 * session's state back, and cancels a session.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class QrPaymentService(IQrPaymentApi api) : IQrPaymentService
{
    /// <summary>
    /// The fixed first argument picks the provider; both create methods share CreateSessionAsync.
    /// </summary>
    public Task<QrPaymentSessionDto?> CreateSnapScanSessionAsync(QrSessionRequest request) => ApiCalls.DataOrNullAsync(() => api.CreateSessionAsync("snapscan", request));

    public Task<QrPaymentSessionDto?> CreateZapperSessionAsync(QrSessionRequest request) => ApiCalls.DataOrNullAsync(() => api.CreateSessionAsync("zapper", request));

    public Task<QrPaymentSessionDto?> GetSessionStatusAsync(string sessionId) => ApiCalls.DataOrNullAsync(() => api.GetSessionAsync(sessionId));

    /// <summary>
    /// The API's task is returned unwrapped, so its exceptions reach the caller.
    /// </summary>
    public Task CancelSessionAsync(string sessionId) => api.CancelSessionAsync(sessionId);
}
