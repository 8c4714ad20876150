/*
 * Contract for the platform console: reading the team, the shops and a shop's users, and changing
 * team members, users' email and role, and a shop's status, trial and plan.
 */
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The platform console's team and shop changes; each change answers whether it went through and the message to show.</summary>
public interface IPlatformService
{
    Task<PlatformTeamDto?> GetTeamAsync();
    /// <summary>
    /// Creating a member returns the created record and a message, instead of the Ok flag the other
    /// changes use.
    /// </summary>
    Task<(CreatedTeamMemberDto? Created, string? Message)> CreateTeamMemberAsync(CreateTeamMemberRequest request);
    Task<(bool Ok, string Message)> AddTeamMemberAsync(string email);
    Task<(bool Ok, string Message)> RemoveTeamMemberAsync(string userId);
    /// <summary>
    /// These lists are nullable, so callers must handle null as well as empty.
    /// </summary>
    Task<List<PlatformShopRowDto>?> GetShopsAsync();
    Task<List<PlatformUserDto>?> GetShopUsersAsync(string shopId);
    Task<(bool Ok, string Message)> SetUserEmailAsync(string shopId, string userId, string? email);
    Task<(bool Ok, string Message)> SetUserRoleAsync(string shopId, string userId, string role);
    Task<(bool Ok, string Message)> RemoveUserAsync(string shopId, string userId);
    Task<(bool Ok, string Message)> ChangeStatusAsync(string shopId, string status, string? reason);
    Task<(bool Ok, string Message)> ExtendTrialAsync(string shopId, int days, string? reason);
    Task<(bool Ok, string Message)> ChangePlanAsync(string shopId, PlatformChangePlanRequest request);
}
