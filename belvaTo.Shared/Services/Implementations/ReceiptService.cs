/*
 * Reads receipts from the API as raw JSON and reshapes them into ReceiptDto. Emailing reports only
 * whether the server says the receipt was sent. Printing is not done by this class.
 */
using System.Text.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class ReceiptService(IReceiptApi api) : IReceiptService
{
    public async Task<bool> EmailAsync(string receiptId, string email)
    {
        // True only when Data is present and Sent is true. Network and Refit errors return false.
        try { return (await api.EmailReceiptAsync(receiptId, new SendDocumentRequest("email", email))).Data?.Sent == true; }
        catch (Exception ex) when (ex is HttpRequestException or Refit.ApiException) { return false; }
    }

    public Task<ReceiptDto?> GetByTransactionAsync(string transactionId) => ReadAsync(() => api.GetRawByTransactionAsync(transactionId));

    public Task<ReceiptDto?> GenerateAsync(string transactionId, string format)
        => ReadAsync(() => api.GenerateRawAsync(new GenerateReceiptRequest(transactionId, format)));

    /// <summary>The shared library holds no printer connection: the till then prints the page itself.</summary>
    public Task<bool> PrintAsync(string receiptId) => Task.FromResult(false);

    /// <summary>The server's stored form: id, number and sale id outside, the receipt as printed under "data".</summary>
    private static async Task<ReceiptDto?> ReadAsync(Func<Task<ApiResponse<JsonElement>>> call)
    {
        try
        {
            var res = await call();
            // Any payload that isn't a JSON object, including null, gives null.
            if (!res.Success || res.Data.ValueKind != JsonValueKind.Object) return null;
            // Uses the same RefitDefaults.Json options that other services in this code use for
            // their JSON.
            var r = res.Data.Deserialize<StoredReceipt>(RefitDefaults.Json);
            // A stored receipt with no inner data gives null.
            if (r?.Data is not { } d) return null;
            // A missing business name becomes an empty string. The amount paid is the sum of all
            // payments, so 100 in cash plus 50 by card gives 150.
            return new ReceiptDto(r.Id, r.TransactionId, r.ReceiptNumber, d.BusinessName ?? "", d.CashierName,
                d.Items.Select(i => new ReceiptLineDto(i.ProductName, i.Quantity, i.UnitPrice, i.LineTotal)).ToList(),
                d.Subtotal, d.TaxAmount, d.DiscountAmount, d.TotalAmount, d.Payments.Sum(p => p.Amount), d.ChangeGiven, d.TransactionDate);
        }
        catch (Exception ex) when (ex is HttpRequestException or Refit.ApiException) { return null; }
    }

    /// <summary>
    /// These records mirror the stored shape and exist only for deserialization.
    /// </summary>
    private sealed record StoredReceipt(string Id, string TransactionId, string ReceiptNumber, StoredReceiptData? Data);
    private sealed record StoredReceiptData(string? BusinessName, string? CashierName, DateTime TransactionDate, List<ReceiptLineDto> Items,
        decimal Subtotal, decimal TaxAmount, decimal DiscountAmount, decimal TotalAmount, List<PaymentDto> Payments, decimal ChangeGiven);
}
