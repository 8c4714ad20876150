/*
 * Handles staff sign-in by password or PIN, token refresh, manager PIN checks and sign-out through
 * the auth API, keeping UserSession and its stored copy in step. Both sign-in paths go through
 * CallAsync, which reads a refusal from an error body, signs the session in, saves it, and
 * publishes the shop locale when a sync bootstrapper is present. A successful password sign-in
 * also stores the shop id and name under the device-shop key, which GetDeviceShopAsync reads back.
 * Offline credentials are saved only when that store is supplied. Refresh is serialised on
 * AuthHandler.RefreshGate so that concurrent callers refresh only once.
 */
using System.Text.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Sync;

namespace belvaTo.Shared.Services.Implementations;

/// <summary>
/// Signs staff in against the API, keeps the sign-in in the device store so the next start is
/// still signed in, and remembers which shop the device belongs to for PIN sign-in.
/// </summary>
public sealed class AuthService(IAuthApi api, UserSession session, IStorageService storage, IDeviceIdentityService? device = null,
    IOfflineCredentialStore? offline = null, ISyncBootstrapper? sync = null) : IAuthService
{
    private const string DeviceShopKey = "device_shop";

    public async Task InitializeAsync()
    {
        // A live session is never overwritten by the stored one.
        if (session.IsAuthenticated) return;
        // The session is saved at sign-in, before the shop's locale is loaded: the locale the app loaded since comes back with it.
        if (session.Restore(await storage.GetAsync(SessionKeys.Session)) && await storage.GetAsync(SyncBootstrapper.LocaleKey) is { } locale)
            session.Locale ??= JsonSerializer.Deserialize<ShopLocaleDto>(locale);
    }

    public async Task<(bool Success, string? Error)> LoginAsync(string username, string password, bool reconnect = false)
    {
        // The password is only checked for being empty, so a password of spaces is sent on; the
        // username is trimmed before it is sent.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return (false, "Username and password are required.");
        var deviceId = device is null ? null : await device.GetOrCreateDeviceIdAsync();
        var (result, login) = await CallAsync(() => api.LoginAsync(new LoginRequest(username.Trim(), password, deviceId)));
        // The shop is remembered only after a successful sign-in that left a shop id on the
        // session; otherwise any earlier device shop stays as it was.
        if (login is not null && session.ShopId is { Length: > 0 } shopId)
        {
            // Stored as a two-element JSON array of id and name, the shape GetDeviceShopAsync
            // expects.
            await storage.SetAsync(DeviceShopKey, JsonSerializer.Serialize(new[] { shopId, session.ShopName }));
            if (offline is not null) await offline.SavePasswordAsync(shopId, username, password, login);
        }
        return result;
    }

    public async Task<(bool Success, string? Error)> LoginWithPinAsync(string pin, string? shopId)
    {
        if (string.IsNullOrEmpty(shopId))
            return (false, "This till is not linked to a shop yet. Sign in once with a username and password.");
        if (string.IsNullOrWhiteSpace(pin)) return (false, "Enter your PIN.");
        var deviceId = device is null ? null : await device.GetOrCreateDeviceIdAsync();
        var (result, login) = await CallAsync(() => api.PinLoginAsync(new PinLoginRequest(pin, shopId, deviceId)));
        if (login is not null && offline is not null) await offline.SavePinAsync(shopId, pin, login);
        return result;
    }

    public async Task<(string? ShopId, string? ShopName)> GetDeviceShopAsync()
    {
        try
        {
            // A missing entry becomes the JSON literal null, so the result is null and the method
            // returns (null, null); a corrupt entry is caught below.
            var saved = JsonSerializer.Deserialize<string?[]>(await storage.GetAsync(DeviceShopKey) ?? "null");
            return saved is { Length: 2 } ? (saved[0], saved[1]) : (null, null);
        }
        catch (JsonException) { return (null, null); }
    }

    public async Task<bool> RefreshTokenAsync()
    {
        if (string.IsNullOrEmpty(session.RefreshToken)) return false;
        // The token is noted before waiting, so after the gate the method can tell whether another
        // caller has already refreshed.
        var stale = session.AccessToken;
        await AuthHandler.RefreshGate.WaitAsync();
        try
        {
            // A call refreshed the tokens while this one waited.
            if (session.AccessToken != stale && !string.IsNullOrEmpty(session.AccessToken)) return true;
            var res = await api.RefreshAsync(new RefreshTokenRequest(session.RefreshToken));
            if (!res.Success || res.Data is null) return false;
            session.SetTokens(res.Data.AccessToken, res.Data.RefreshToken, res.Data.ExpiresAt);
            // Saving the new tokens lets a restart resume with them.
            await storage.SetAsync(SessionKeys.Session, session.ToJson());
            return true;
        }
        catch (Exception ex) when (ex is Refit.ApiException or HttpRequestException or TaskCanceledException)
        {
            // A refusal, network failure or timeout reports false; the gate is still released in
            // finally.
            return false;
        }
        finally { AuthHandler.RefreshGate.Release(); }
    }

    public async Task<(ManagerAuthResult? Manager, string? Message)> VerifyManagerPinAsync(string pin)
    {
        if (string.IsNullOrEmpty(session.ShopId)) return (null, "Sign in first.");
        try
        {
            var res = await api.VerifyManagerPinAsync(new VerifyManagerPinRequest(session.ShopId, pin));
            return res.Success && res.Data is not null ? (res.Data, null) : (null, res.Message);
        }
        catch (Refit.ApiException ex)
        {
            // An error status carries the envelope as its body; its message is used when it can be
            // read, otherwise a fixed text.
            return (null, TryRead<ManagerAuthResult>(ex.Content)?.Message ?? "PIN not recognised as a manager or admin.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The literal "OFFLINE" sets a network failure apart from a rejected PIN.
            return (null, "OFFLINE");
        }
    }

    public async Task LogoutAsync()
    {
        if (!string.IsNullOrEmpty(session.RefreshToken))
        {
            try { await api.LogoutAsync(new RefreshTokenRequest(session.RefreshToken)); }
            catch (Exception ex) when (ex is Refit.ApiException or HttpRequestException or TaskCanceledException) { /* signed out here either way */ }
        }
        // Local sign-out always happens, even when the server call failed or was skipped.
        await storage.RemoveAsync(SessionKeys.Session);
        session.Clear();
    }

    /// <summary>Runs a sign-in call; on success the session holds the user and the device keeps it.</summary>
    private async Task<((bool Success, string? Error) Result, LoginResponse? Login)> CallAsync(Func<Task<ApiResponse<LoginResponse>>> call)
    {
        ApiResponse<LoginResponse>? res;
        try { res = await call(); }
        catch (Refit.ApiException ex)
        {
            // The server's refusal comes as an error status with the envelope as its body.
            res = TryRead<LoginResponse>(ex.Content);
            // When the body is not an envelope, the HTTP status is reported, e.g. a 500 gives
            // "Sign-in failed (500).".
            if (res is null) return ((false, $"Sign-in failed ({(int)ex.StatusCode})."), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return ((false, "Can't reach the server. Check the connection and try again."), null);
        }
        // A readable refusal and an answer without data both end here, preferring the server's
        // message.
        if (!res.Success || res.Data is null) return ((false, res.Message ?? "Sign-in failed."), null);
        session.SignIn(res.Data);
        await storage.SetAsync(SessionKeys.Session, session.ToJson());
        // The shop's locale (what payroll's EMP201 hangs on) is loaded as the app's sync pass loads it; signed in either way.
        try { if (sync is not null && await api.GetLocaleAsync() is { Success: true, Data: { } locale }) await sync.PublishLocaleAsync(locale); }
        catch (Exception ex) when (ex is Refit.ApiException or HttpRequestException or TaskCanceledException) { }
        return ((true, null), res.Data);
    }

    private static ApiResponse<T>? TryRead<T>(string? json)
    {
        // An empty body gives null, so callers fall back to their own message.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<ApiResponse<T>>(json, RefitDefaults.Json); }
        catch (JsonException) { return null; }
    }
}
