using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface ITransactionApi
{
    [Get("/api/shops/{shopId}/transactions")]
    Task<ApiResponse<PagedResult<TransactionDto>>> GetByShopAsync(string shopId, DateTime? from = null, DateTime? to = null,
        string? status = null, string? paymentMethod = null, int page = 1, int pageSize = 50);
}
