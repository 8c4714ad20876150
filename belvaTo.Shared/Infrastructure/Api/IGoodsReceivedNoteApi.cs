using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IGoodsReceivedNoteApi
{
    [Get("/api/shops/{shopId}/grns")]
    Task<ApiResponse<List<GoodsReceivedNoteDto>>> GetByShopAsync(string shopId);
}
