namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Receipts of sales.</summary>
public interface IReceiptService
{
    /// <summary>Emails the sale's receipt; true when it went.</summary>
    Task<bool> EmailAsync(string transactionId, string email);
}
