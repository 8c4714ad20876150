/*
 * Maps an exception to a short sentence for a cashier, preferring the server's own message found
 * in a Refit error body.
 */
using System.Net;
using System.Text.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;

namespace belvaTo.Shared.Infrastructure;

/// <summary>Turns what went wrong into a sentence a cashier can act on.</summary>
public static class UserMessages
{
    /// <summary>
    /// Arms are tried in order, so a server message wins over any status text. For example, a 503
    /// with no message gives the server-problem sentence, and a 404 with none gives the generic
    /// line.
    /// </summary>
    public static string ToUserMessage(this Exception ex) => ex switch
    {
        Refit.ApiException api when ServerMessage(api.Content) is { } m => m,
        Refit.ApiException { StatusCode: HttpStatusCode.Unauthorized } => "Your sign-in has ended. Sign in again.",
        Refit.ApiException { StatusCode: HttpStatusCode.Forbidden } => "You don't have permission for that.",
        Refit.ApiException api when (int)api.StatusCode >= 500 => "The server had a problem. Try again in a minute.",
        HttpRequestException => "Can't reach the server. Check the internet and try again.",
        TaskCanceledException or TimeoutException => "The server took too long to answer. Try again.",
        _ => "Something went wrong. Try again.",
    };

    private static string? ServerMessage(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        // A body that is not JSON, or that has no Message, yields null and lets the later arms
        // decide.
        try { return JsonSerializer.Deserialize<ApiResponse<object>>(body, RefitDefaults.Json)?.Message; }
        catch (JsonException) { return null; }
    }
}
