using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Changes made offline, pushed up from a device's queue.</summary>
public interface ISyncApi
{
    /// <summary>The answer lists the queue ids the server took.</summary>
    [Post("/api/sync/{shopId}/push")]
    Task<ApiResponse<SyncPushResult>> PushAsync(string shopId, [Body] SyncPushRequest request);
}
