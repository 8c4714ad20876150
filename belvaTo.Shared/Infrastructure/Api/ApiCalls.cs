using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The ways the services read an API answer: the data or why there is none, or the data or null on a refusal.</summary>
public static class ApiCalls
{
    /// <summary>The data, or the server's or the connection's reason there is none; never throws.</summary>
    public static async Task<(T? Data, string? Error)> TryAsync<T>(Func<Task<ApiResponse<T>>> call)
    {
        try
        {
            var res = await call();
            return res.Success ? (res.Data, null) : (default, res.Message);
        }
        catch (Exception ex) { return (default, ex.ToUserMessage()); }
    }

    /// <summary><see cref="TryAsync"/> as a <see cref="CreditResult{T}"/>.</summary>
    public static async Task<CreditResult<T>> ResultAsync<T>(Func<Task<ApiResponse<T>>> call)
    {
        var (data, error) = await TryAsync(call);
        return new(data, error);
    }

    /// <summary>The data, or null when the server refused the call.</summary>
    public static async Task<T?> DataOrNullAsync<T>(Func<Task<ApiResponse<T>>> call) where T : class
    {
        try { return (await call()).Data; }
        catch (Refit.ApiException) { return null; }
    }
}
