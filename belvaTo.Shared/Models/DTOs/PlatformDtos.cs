namespace belvaTo.Shared.Models.DTOs;

/// <summary>The people who can use the platform console, and whether the caller may change that.</summary>
public class PlatformTeamDto
{
    public bool CanManage { get; set; }
    public List<PlatformTeamMemberDto> Members { get; set; } = [];
}

public class PlatformTeamMemberDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Email { get; set; }
    public string Username { get; set; } = "";
    public bool IsOwner { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTime? LastLogin { get; set; }
}

public record CreateTeamMemberRequest(string FirstName, string LastName, string Email, string? Phone);

/// <summary>A new platform account and its one-time password, shown once.</summary>
public class CreatedTeamMemberDto
{
    public string Email { get; set; } = "";
    public string Username { get; set; } = "";
    public string TemporaryPassword { get; set; } = "";
}

public record AddTeamMemberRequest(string Email);

/// <summary>A shop's sign-in account, as the platform operator edits it.</summary>
public class PlatformUserDto
{
    public string Id { get; set; } = "";
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string Role { get; set; } = "";
    public string Name { get; set; } = "";
}

public record PlatformUserEmailRequest(string? Email);

public record PlatformUserRoleRequest(string Role);

/// <summary>One shop on the platform: its plan, term, limits and standing.</summary>
public class PlatformShopRowDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Plan { get; set; } = "Free";
    public bool IsFree { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    /// <summary>The end of the current term: the trial's end on Free, else the paid-until date.</summary>
    public DateTime? EndsAt { get; set; }
    public int? DaysLeft { get; set; }
    /// <summary>"Active", "Suspended" or "Cancelled".</summary>
    public string Status { get; set; } = "Active";
    public string? StatusReason { get; set; }
    public int TransactionLimit { get; set; }
    public int UserLimit { get; set; }
    public int ProductLimit { get; set; }
    public decimal MonthlyFee { get; set; }
}

public record PlatformStatusRequest(string Status, string? Reason);

public record PlatformExtendTrialRequest(int Days, string? Reason);

public record PlatformChangePlanRequest(string Plan, DateTime? EndsAt, int? TransactionLimit, int? UserLimit, int? ProductLimit, decimal? MonthlyFee, string? Reason);

public record PlatformSetModulesRequest(List<string> Modules, string? Reason);

/// <summary>The signed-in user's own shop, as the subscription page shows it.</summary>
public class ShopDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? SubscriptionPlan { get; set; }
    public string? Status { get; set; }
}
