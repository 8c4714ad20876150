using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's expenses and their slip photos.</summary>
public interface IExpenseService
{
    /// <summary>Uploads a slip photo for the server to keep and read; the error is why it was not taken.</summary>
    Task<(ReceiptScanDto? Scan, string? Error)> ScanReceiptAsync(string shopId, Stream photo, string fileName, string contentType);

    /// <summary>A kept slip photo, or null when it could not be fetched.</summary>
    Task<byte[]?> GetReceiptPhotoAsync(string shopId, string photoId);

    /// <summary>The recorded expense, or null when the server refused it.</summary>
    Task<ExpenseDto?> CreateAsync(CreateExpenseRequest request);
}
