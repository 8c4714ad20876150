/*
 * Contract for QR payment sessions: start one with SnapScan or Zapper for a request, check its
 * status by id, or cancel it.
 */
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>QR-code payments.</summary>
public interface IQrPaymentService
{
    Task<QrPaymentSessionDto?> CreateSnapScanSessionAsync(QrSessionRequest request);
    Task<QrPaymentSessionDto?> CreateZapperSessionAsync(QrSessionRequest request);
    Task<QrPaymentSessionDto?> GetSessionStatusAsync(string sessionId);
    Task CancelSessionAsync(string sessionId);
}
