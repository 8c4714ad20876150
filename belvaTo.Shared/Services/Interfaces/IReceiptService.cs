using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Receipts of sales.</summary>
public interface IReceiptService
{
    /// <summary>Emails a stored receipt; true when it went.</summary>
    Task<bool> EmailAsync(string receiptId, string email);

    /// <summary>The sale's receipt as the server keeps it, or null when it has none yet.</summary>
    Task<ReceiptDto?> GetByTransactionAsync(string transactionId);

    /// <summary>Makes the sale's receipt in a format ("Thermal"); null when the server can't.</summary>
    Task<ReceiptDto?> GenerateAsync(string transactionId, string format);
    /// <summary>Prints the receipt on a printer this library reaches; false when there is none, so the caller prints another way.</summary>
    Task<bool> PrintAsync(string receiptId);
}
