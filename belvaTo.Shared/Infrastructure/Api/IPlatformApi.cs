/*
 * Refit client for the platform operator: sign-in help requests, the platform team, every shop and
 * its users, and each shop's status, trial, plan and modules. Most changes answer only a string
 * message rather than the changed record, so the record must be read again to see the result. The
 * module calls instead answer the shop's ModulesDto.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The platform operator's view across shops.</summary>
public interface IPlatformApi
{
    /// <summary>Shop owners' "help me sign in" requests that reach the platform team.</summary>
    [Get("/api/platform/password-help")]
    Task<ApiResponse<List<PasswordHelpRequestDto>>> GetPasswordHelpAsync(bool includeHandled = false);

    [Get("/api/platform/team")]
    Task<ApiResponse<PlatformTeamDto>> GetTeamAsync();

    /// <summary>
    /// There are two ways onto the team. This one answers a CreatedTeamMemberDto, while the
    /// /existing route takes an AddTeamMemberRequest and answers only a message.
    /// </summary>
    [Post("/api/platform/team")]
    Task<ApiResponse<CreatedTeamMemberDto>> CreateTeamMemberAsync([Body] CreateTeamMemberRequest request);

    [Post("/api/platform/team/existing")]
    Task<ApiResponse<string>> AddTeamMemberAsync([Body] AddTeamMemberRequest request);

    [Delete("/api/platform/team/{userId}")]
    Task<ApiResponse<string>> RemoveTeamMemberAsync(string userId);

    [Get("/api/platform/shops")]
    Task<ApiResponse<List<PlatformShopRowDto>>> GetShopsAsync();

    /// <summary>
    /// The user calls that follow are scoped by both shop id and user id.
    /// </summary>
    [Get("/api/platform/shops/{shopId}/users")]
    Task<ApiResponse<List<PlatformUserDto>>> GetShopUsersAsync(string shopId);

    [Put("/api/platform/shops/{shopId}/users/{userId}/email")]
    Task<ApiResponse<string>> SetUserEmailAsync(string shopId, string userId, [Body] PlatformUserEmailRequest request);

    [Put("/api/platform/shops/{shopId}/users/{userId}/role")]
    Task<ApiResponse<string>> SetUserRoleAsync(string shopId, string userId, [Body] PlatformUserRoleRequest request);

    [Delete("/api/platform/shops/{shopId}/users/{userId}")]
    Task<ApiResponse<string>> RemoveUserAsync(string shopId, string userId);

    /// <summary>
    /// Status, trial and plan each take their own request body and answer a message string.
    /// </summary>
    [Put("/api/platform/shops/{shopId}/status")]
    Task<ApiResponse<string>> ChangeStatusAsync(string shopId, [Body] PlatformStatusRequest request);

    [Post("/api/platform/shops/{shopId}/extend-trial")]
    Task<ApiResponse<string>> ExtendTrialAsync(string shopId, [Body] PlatformExtendTrialRequest request);

    [Put("/api/platform/shops/{shopId}/plan")]
    Task<ApiResponse<string>> ChangePlanAsync(string shopId, [Body] PlatformChangePlanRequest request);

    [Get("/api/platform/shops/{shopId}/modules")]
    Task<ApiResponse<ModulesDto>> GetShopModulesAsync(string shopId);

    /// <summary>
    /// Setting modules answers the shop's modules as they now stand, and so does keeping one.
    /// </summary>
    [Put("/api/platform/shops/{shopId}/modules")]
    Task<ApiResponse<ModulesDto>> SetShopModulesAsync(string shopId, [Body] PlatformSetModulesRequest request);

    /// <summary>Keeps a module on with no trial end.</summary>
    [Post("/api/platform/shops/{shopId}/modules/{module}/keep")]
    Task<ApiResponse<ModulesDto>> KeepModuleTrialAsync(string shopId, string module);
}
