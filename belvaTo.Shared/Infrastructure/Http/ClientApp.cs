namespace belvaTo.Shared.Infrastructure.Http;

/// <summary>Which app this is (sent to the server with every call) and whether the current call is background work.</summary>
public static class ClientApp
{
    private static readonly AsyncLocal<bool> _background = new();

    /// <summary>The app's name as the server knows it, e.g. "pos" or "admin-app".</summary>
    public static string Name { get; set; } = "";

    /// <summary>True inside a <see cref="Background"/> scope.</summary>
    public static bool InBackground => _background.Value;

    /// <summary>
    /// Marks the calls made until the returned scope is disposed as background work: a failed
    /// token refresh there does not sign the user out.
    /// </summary>
    public static IDisposable Background()
    {
        var previous = _background.Value;
        _background.Value = true;
        return new Scope(() => _background.Value = previous);
    }

    private sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}
