using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IGoodsReceivedNoteApi
{
    [Get("/api/shops/{shopId}/grns")]
    Task<ApiResponse<List<GoodsReceivedNoteDto>>> GetByShopAsync(string shopId);

    [Post("/api/grns")]
    Task<ApiResponse<GoodsReceivedNoteDto>> CreateAsync([Body] CreateGrnRequest request);

    /// <summary>Books the delivery's lines into stock and moves its order on.</summary>
    [Post("/api/grns/{id}/confirm")]
    Task<ApiResponse<GoodsReceivedNoteDto>> ConfirmAsync(string id);
}
