using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class QrPaymentService(IQrPaymentApi api) : IQrPaymentService
{
    public async Task<QrPaymentSessionDto?> CreateSnapScanSessionAsync(QrSessionRequest request) => (await api.CreateSessionAsync("snapscan", request)).Data;

    public async Task<QrPaymentSessionDto?> CreateZapperSessionAsync(QrSessionRequest request) => (await api.CreateSessionAsync("zapper", request)).Data;

    public async Task<QrPaymentSessionDto?> GetSessionStatusAsync(string sessionId) => (await api.GetSessionAsync(sessionId)).Data;

    public Task CancelSessionAsync(string sessionId) => api.CancelSessionAsync(sessionId);
}
