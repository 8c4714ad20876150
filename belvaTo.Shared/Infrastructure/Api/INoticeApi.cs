using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Notices the shop's managers send to staff.</summary>
public interface INoticeApi
{
    [Get("/api/shops/{shopId}/notices")]
    Task<ApiResponse<List<NoticeDto>>> GetRecentAsync(string shopId, int take = 30);
}
