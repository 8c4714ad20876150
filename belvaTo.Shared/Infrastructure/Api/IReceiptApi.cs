using System.Text.Json;
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Receipts of sales: view, send, print.</summary>
public interface IReceiptApi
{
    /// <summary>Sends the sale's receipt by "email" or "whatsapp" and records it against the sale.</summary>
    [Post("/api/transactions/{transactionId}/receipt/send")]
    Task<ApiResponse<DeliveryResultDto>> SendSaleReceiptAsync(string transactionId, [Body] SendDocumentRequest request);

    /// <summary>Emails a stored receipt and records it against its sale.</summary>
    [Post("/api/receipts/{receiptId}/email")]
    Task<ApiResponse<DeliveryResultDto>> EmailReceiptAsync(string receiptId, [Body] SendDocumentRequest request);

    /// <summary>Emails a slip (an invoice or quote) that isn't a sale.</summary>
    [Post("/api/receipts/slip/email")]
    Task<ApiResponse<DeliveryResultDto>> SlipEmailAsync([Body] SlipEmailRequest request);

    /// <summary>A slip that isn't a sale (a refund slip), as a PDF.</summary>
    [Post("/api/receipts/slip/pdf")]
    Task<HttpResponseMessage> SlipPdfAsync([Body] SlipDocumentRequest request);

    [Post("/api/receipts/slip/whatsapp")]
    Task<ApiResponse<DeliveryResultDto>> SlipWhatsAppAsync([Body] SlipWhatsAppRequest request);

    /// <summary>Makes the sale's receipt, in the form the server stores it.</summary>
    [Post("/api/receipts/generate")]
    Task<ApiResponse<JsonElement>> GenerateRawAsync([Body] GenerateReceiptRequest request);

    /// <summary>The sale's receipt as the server stores it: id and number, the rest under "data".</summary>
    [Get("/api/receipts/transaction/{transactionId}")]
    Task<ApiResponse<JsonElement>> GetRawByTransactionAsync(string transactionId);

    /// <summary>Whether the shop's own WhatsApp number is connected.</summary>
    [Get("/api/shops/{shopId}/whatsapp/status")]
    Task<ApiResponse<WhatsAppStatusDto>> WhatsAppStatusAsync(string shopId);

    /// <summary>The receipt as a PDF.</summary>
    [Get("/api/receipts/{receiptId}/pdf")]
    Task<HttpResponseMessage> GetPdfAsync(string receiptId);
}
