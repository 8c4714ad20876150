using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Notices the shop's managers send to staff.</summary>
public interface INoticeApi
{
    /// <summary>The newest notices; expired ones only when asked for.</summary>
    [Get("/api/shops/{shopId}/notices")]
    Task<ApiResponse<List<NoticeDto>>> GetRecentAsync(string shopId, int take = 30, bool includeExpired = false);

    [Post("/api/notices")]
    Task<ApiResponse<NoticeDto>> CreateAsync([Body] CreateNoticeRequest request);

    [Delete("/api/notices/{noticeId}")]
    Task<ApiResponse<bool>> DeleteAsync(string noticeId);
}
