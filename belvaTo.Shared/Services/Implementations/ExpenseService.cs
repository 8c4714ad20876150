/*
 * Forwards expense work to the expense API: a receipt scan uploads the photo as a multipart part,
 * a photo download returns raw bytes, and creating an expense returns the data or null.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Refit;

namespace belvaTo.Shared.Services.Implementations;

public sealed class ExpenseService(IExpenseApi api) : IExpenseService
{
    /// <summary>
    /// The stream is only wrapped here, not read, so the caller must keep it open until the
    /// returned task completes.
    /// </summary>
    public Task<(ReceiptScanDto? Scan, string? Error)> ScanReceiptAsync(string shopId, Stream photo, string fileName, string contentType) =>
        ApiCalls.TryAsync(() => api.ScanReceiptAsync(shopId, new StreamPart(photo, fileName, contentType)));

    public async Task<byte[]?> GetReceiptPhotoAsync(string shopId, string photoId)
    {
        try
        {
            // The response is disposed after reading. A non-success status, a network failure and
            // a timeout all return null.
            using var res = await api.GetReceiptPhotoAsync(shopId, photoId);
            return res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }

    public Task<ExpenseDto?> CreateAsync(CreateExpenseRequest request) =>
        ApiCalls.DataOrNullAsync(() => api.CreateAsync(request.ShopId, request));
}
