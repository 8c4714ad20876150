using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface ITransactionApi
{
    [Get("/api/shops/{shopId}/transactions")]
    Task<ApiResponse<PagedResult<TransactionDto>>> GetByShopAsync(string shopId, DateTime? from = null, DateTime? to = null,
        string? status = null, string? paymentMethod = null, int page = 1, int pageSize = 50, string? number = null);

    /// <summary>The sale a till made under its own id; 404 until it reaches the server.</summary>
    [Get("/api/transactions/by-client/{clientId}")]
    Task<ApiResponse<TransactionDto>> GetByClientIdAsync(string clientId, string shopId);

    /// <summary>Records a sale; refused when its payments do not cover the total or its prices are not the shop's.</summary>
    [Post("/api/transactions")]
    Task<ApiResponse<TransactionDto>> ProcessAsync([Body] ProcessTransactionRequest request);

    [Get("/api/transactions/{id}")]
    Task<ApiResponse<TransactionDto>> GetByIdAsync(string id);

    /// <summary>Refunds lines of a sale; a retry with the same OperationId answers the refund already made.</summary>
    [Post("/api/transactions/{id}/refund")]
    Task<ApiResponse<RefundResultDto>> RefundAsync(string id, [Body] RefundRequest request);

    /// <summary>Voids a sale with a manager's PIN; refused for a sale already voided or refunded.</summary>
    [Post("/api/transactions/{id}/void")]
    Task<ApiResponse<TransactionDto>> VoidAsync(string id, [Body] VoidRequest request);
}
