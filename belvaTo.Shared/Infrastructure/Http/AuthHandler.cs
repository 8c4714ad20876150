/*
 * Wraps outgoing API requests as a DelegatingHandler that stamps each one with the session's token
 * and the app name. Calls outside /api/auth/ get the token refreshed first when it is near expiry.
 * A 401 on such a call triggers one refresh and one resend of a copied request. Refreshes go
 * through a separate HttpClient, so they never pass back through this handler.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace belvaTo.Shared.Infrastructure.Http;

/// <summary>
/// Puts the bearer token and the app's name on every API call, refreshes the token shortly
/// before it expires or when the server answers 401, and retries the call once.
/// </summary>
public sealed class AuthHandler(UserSession session, IServiceProvider services) : DelegatingHandler
{
    /// <summary>One token refresh at a time, here or in the auth service: a refresh token works once.</summary>
    internal static readonly SemaphoreSlim RefreshGate = new(1, 1);
    /// <summary>
    /// Scheme, host and port of the first request, plus a slash, shared by every instance. Until it
    /// is set, FreshTokenAsync never refreshes.
    /// </summary>
    private static Uri? _apiBase;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        _apiBase ??= new Uri(request.RequestUri!.GetLeftPart(UriPartial.Authority) + "/");
        var isAuthCall = request.RequestUri!.AbsolutePath.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase);
        var token = isAuthCall ? session.AccessToken : await FreshTokenAsync();
        Stamp(request, token);
        var response = await base.SendAsync(request, ct);
        // Only a 401 on a non-auth call while a refresh token is held leads to a retry. Auth calls
        // are also never refreshed ahead of expiry.
        if (response.StatusCode != HttpStatusCode.Unauthorized || string.IsNullOrEmpty(session.RefreshToken) || isAuthCall)
            return response;

        // Passing the token this request carried lets RefreshAsync skip the post when another call
        // has already replaced it.
        if (!await RefreshAsync(token, ct))
        {
            // In the background a failed refresh keeps the session. Either way, the original 401
            // goes back to the caller.
            if (!ClientApp.InBackground) await SignOutAsync();
            return response;
        }
        response.Dispose();
        // The retry goes out as a copy with its own buffered body. A second 401 on it is returned
        // without another refresh.
        using var retry = await CloneAsync(request);
        Stamp(retry, session.AccessToken);
        return await base.SendAsync(retry, ct);
    }

    /// <summary>The access token, refreshed first when it expires within a minute.</summary>
    public async Task<string?> FreshTokenAsync()
    {
        // The refresh result is ignored. If the refresh fails, the old token is still returned,
        // and a 401 from the server is then handled in SendAsync.
        if (session.AccessTokenExpiresAt is { } exp && exp - DateTime.UtcNow < TimeSpan.FromMinutes(1)
            && !string.IsNullOrEmpty(session.RefreshToken) && _apiBase is not null)
            await RefreshAsync(session.AccessToken, CancellationToken.None);
        return session.AccessToken;
    }

    private async Task<bool> RefreshAsync(string? staleToken, CancellationToken ct)
    {
        await RefreshGate.WaitAsync(ct);
        try
        {
            // Another call refreshed while this one waited.
            if (session.AccessToken != staleToken && !string.IsNullOrEmpty(session.AccessToken)) return true;
            // A separate client, so this handler does not stamp or retry the refresh post.
            using var http = new HttpClient { BaseAddress = _apiBase, Timeout = TimeSpan.FromSeconds(30) };
            // Only HttpRequestException becomes false. A timeout or a cancelled token surfaces to
            // the caller as an exception.
            using var res = await http.PostAsJsonAsync("api/auth/refresh", new RefreshTokenRequest(session.RefreshToken!), RefitDefaults.Json, ct);
            var body = res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<ApiResponse<LoginResponse>>(RefitDefaults.Json, ct) : null;
            if (body is not { Success: true, Data: { } login }) return false;
            session.SetTokens(login.AccessToken, login.RefreshToken, login.ExpiresAt);
            var storage = services.GetService<IStorageService>();
            if (storage is not null) await storage.SetAsync(SessionKeys.Session, session.ToJson());
            return true;
        }
        catch (HttpRequestException) { return false; }
        finally { RefreshGate.Release(); }
    }

    private async Task SignOutAsync()
    {
        session.Clear();
        var storage = services.GetService<IStorageService>();
        if (storage is not null) await storage.RemoveAsync(SessionKeys.Session);
    }

    private static void Stamp(HttpRequestMessage request, string? token)
    {
        request.Headers.Authorization = string.IsNullOrEmpty(token) ? null : new AuthenticationHeaderValue("Bearer", token);
        // Removed before adding, so a copied request carries one app header, not two.
        request.Headers.Remove("X-iNdex-App");
        if (ClientApp.Name.Length > 0) request.Headers.Add("X-iNdex-App", ClientApp.Name);
    }

    private static async Task<HttpRequestMessage> CloneAsync(HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri) { Version = request.Version };
        if (request.Content is not null)
        {
            var bytes = await request.Content.ReadAsByteArrayAsync();
            clone.Content = new ByteArrayContent(bytes);
            foreach (var h in request.Content.Headers) clone.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
        }
        foreach (var h in request.Headers) clone.Headers.TryAddWithoutValidation(h.Key, h.Value);
        return clone;
    }
}

/// <summary>Keys under which the device keeps its sign-in.</summary>
public static class SessionKeys
{
    /// <summary>
    /// Written after each successful refresh and removed on sign-out.
    /// </summary>
    public const string Session = "auth_session";
}
