using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The platform operator's view across shops.</summary>
public interface IPlatformApi
{
    /// <summary>Shop owners' "help me sign in" requests that reach the platform team.</summary>
    [Get("/api/platform/password-help")]
    Task<ApiResponse<List<PasswordHelpRequestDto>>> GetPasswordHelpAsync(bool includeHandled = false);
}
