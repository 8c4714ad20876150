/*
 * Serves the platform console. Reads take only the Data half of ApiCalls.TryAsync's pair, so the
 * caller gets the value or null. Creating a team member returns the full pair. Every other change
 * goes through Act, which turns the pair into an ok flag and a message to show.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

/// <summary>The platform console's calls; a change's answer carries the server's message.</summary>
public sealed class PlatformService(IPlatformApi api) : IPlatformService
{
    /// <summary>
    /// The method group is passed directly. The error half of the pair is dropped, so the caller
    /// sees only null.
    /// </summary>
    public async Task<PlatformTeamDto?> GetTeamAsync() => (await ApiCalls.TryAsync(api.GetTeamAsync)).Data;

    public async Task<(CreatedTeamMemberDto? Created, string? Message)> CreateTeamMemberAsync(CreateTeamMemberRequest request) =>
        await ApiCalls.TryAsync(() => api.CreateTeamMemberAsync(request));

    /// <summary>
    /// The email is trimmed before it is sent.
    /// </summary>
    public Task<(bool Ok, string Message)> AddTeamMemberAsync(string email) => Act(() => api.AddTeamMemberAsync(new AddTeamMemberRequest(email.Trim())));

    public Task<(bool Ok, string Message)> RemoveTeamMemberAsync(string userId) => Act(() => api.RemoveTeamMemberAsync(userId));

    public async Task<List<PlatformShopRowDto>?> GetShopsAsync() => (await ApiCalls.TryAsync(api.GetShopsAsync)).Data;

    public async Task<List<PlatformUserDto>?> GetShopUsersAsync(string shopId) => (await ApiCalls.TryAsync(() => api.GetShopUsersAsync(shopId))).Data;

    public Task<(bool Ok, string Message)> SetUserEmailAsync(string shopId, string userId, string? email) =>
        Act(() => api.SetUserEmailAsync(shopId, userId, new PlatformUserEmailRequest(email)));

    public Task<(bool Ok, string Message)> SetUserRoleAsync(string shopId, string userId, string role) =>
        Act(() => api.SetUserRoleAsync(shopId, userId, new PlatformUserRoleRequest(role)));

    public Task<(bool Ok, string Message)> RemoveUserAsync(string shopId, string userId) => Act(() => api.RemoveUserAsync(shopId, userId));

    public Task<(bool Ok, string Message)> ChangeStatusAsync(string shopId, string status, string? reason) =>
        Act(() => api.ChangeStatusAsync(shopId, new PlatformStatusRequest(status, reason)));

    /// <summary>
    /// The days count and reason are sent as given; this class checks no range.
    /// </summary>
    public Task<(bool Ok, string Message)> ExtendTrialAsync(string shopId, int days, string? reason) =>
        Act(() => api.ExtendTrialAsync(shopId, new PlatformExtendTrialRequest(days, reason)));

    public Task<(bool Ok, string Message)> ChangePlanAsync(string shopId, PlatformChangePlanRequest request) =>
        Act(() => api.ChangePlanAsync(shopId, request));

    /// <summary>
    /// Act is shared by every change call that returns a string from the server.
    /// </summary>
    private static async Task<(bool Ok, string Message)> Act(Func<Task<ApiResponse<string>>> call)
    {
        var (done, error) = await ApiCalls.TryAsync(call);
        // With no error, Ok is true and the message is the server's text, or "Done" when that text
        // is null. With an error, Ok is false and the message is the error text.
        return error is null ? (true, done ?? "Done") : (false, error);
    }
}
