using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's expenses and their slip photos.</summary>
public interface IExpenseApi
{
    [Post("/api/shops/{shopId}/expenses")]
    Task<ApiResponse<ExpenseDto>> CreateAsync(string shopId, [Body] CreateExpenseRequest request);

    /// <summary>Keeps a slip photo and reads what it can from it.</summary>
    [Multipart]
    [Post("/api/shops/{shopId}/expenses/receipts")]
    Task<ApiResponse<ReceiptScanDto>> ScanReceiptAsync(string shopId, [AliasAs("file")] StreamPart file);

    /// <summary>A kept slip photo's bytes.</summary>
    [Get("/api/shops/{shopId}/expenses/receipts/{photoId}")]
    Task<HttpResponseMessage> GetReceiptPhotoAsync(string shopId, string photoId);
}
