using System.Text.Json;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.State;

/// <summary>
/// Who is signed in on this device, for which shop, with which tokens. One per app; the auth
/// service fills it at sign-in and restores it at start.
/// </summary>
public sealed class UserSession
{
    public string? UserId { get; set; }
    public string? Username { get; set; }
    public string? FullName { get; set; }
    public string? Role { get; set; }
    public string? ShopId { get; set; }
    public string? ShopName { get; set; }
    public string? BusinessType { get; set; }
    public string? CurrentOrganisationId { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? AccessTokenExpiresAt { get; set; }
    public bool IsPlatformAdmin { get; set; }
    public bool IsHospitality { get; set; }
    public bool EnableSmartDine { get; set; }
    public bool EnableTabs { get; set; }
    public bool AllowNegativeStock { get; set; }
    public int PaperSalesMaxDays { get; set; }
    public bool MustChangePassword { get; set; }
    public bool MustChangePin { get; set; }
    /// <summary>Signed in from the device's own credential store while the server was away.</summary>
    public bool IsOfflineSession { get; set; }
    public string? ActiveShiftId { get; set; }
    public string? ActiveDrawerId { get; set; }
    public string? ActiveRegister { get; set; }
    public ShopLocaleDto? Locale { get; set; }

    public bool IsAuthenticated => !string.IsNullOrEmpty(UserId) && (!string.IsNullOrEmpty(AccessToken) || IsOfflineSession);
    public string? CurrentShopId => ShopId;
    public string FirstName => (FullName ?? Username ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
    public bool IsManager => IsPlatformAdmin || Role is "Owner" or "Manager" or "Admin";
    public bool HasActiveShift => !string.IsNullOrEmpty(ActiveShiftId);
    public bool HasActiveDrawer => !string.IsNullOrEmpty(ActiveDrawerId);

    /// <summary>Raised after sign-in, sign-out and other changes to who is signed in.</summary>
    public event Action? OnChange;

    public void NotifyChanged() => OnChange?.Invoke();

    /// <summary>Takes the signed-in user from the server's sign-in answer.</summary>
    public void SignIn(LoginResponse login)
    {
        var u = login.User;
        UserId = u.Id;
        Username = u.Username;
        FullName = u.FullName;
        Role = u.Role;
        ShopId = u.ShopId;
        ShopName = u.ShopName;
        BusinessType = u.BusinessType;
        CurrentOrganisationId = u.OrganisationId;
        IsPlatformAdmin = u.IsPlatformAdmin;
        IsHospitality = u.IsHospitality;
        EnableSmartDine = u.EnableSmartDine;
        EnableTabs = u.EnableTabs;
        AllowNegativeStock = u.AllowNegativeStock;
        PaperSalesMaxDays = u.PaperSalesMaxDays;
        MustChangePassword = u.MustChangePassword;
        MustChangePin = u.MustChangePin;
        IsOfflineSession = false;
        SetTokens(login.AccessToken, login.RefreshToken, login.ExpiresAt);
        NotifyChanged();
    }

    public void SetTokens(string accessToken, string? refreshToken, DateTime? expiresAt)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken ?? RefreshToken;
        AccessTokenExpiresAt = expiresAt;
    }

    /// <summary>Forgets everything; the device is signed out.</summary>
    public void Clear()
    {
        foreach (var p in typeof(UserSession).GetProperties().Where(p => p.CanWrite))
            p.SetValue(this, p.PropertyType.IsValueType ? Activator.CreateInstance(p.PropertyType) : null);
        NotifyChanged();
    }

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Copies a saved session back in; false when the text isn't one.</summary>
    public bool Restore(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        UserSession? saved;
        try { saved = JsonSerializer.Deserialize<UserSession>(json); }
        catch (JsonException) { return false; }
        if (saved is null || string.IsNullOrEmpty(saved.UserId)) return false;
        foreach (var p in typeof(UserSession).GetProperties().Where(p => p.CanWrite))
            p.SetValue(this, p.GetValue(saved));
        NotifyChanged();
        return true;
    }
}
