namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The two ways the services read an API answer: the data or why there is none, or the data or null on a refusal.</summary>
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

    /// <summary>The data, or null when the server refused the call.</summary>
    public static async Task<T?> DataOrNullAsync<T>(Func<Task<ApiResponse<T>>> call) where T : class
    {
        try { return (await call()).Data; }
        catch (Refit.ApiException) { return null; }
    }
}
