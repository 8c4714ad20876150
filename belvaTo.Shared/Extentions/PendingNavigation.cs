namespace belvaTo.Shared.Extentions;

/// <summary>
/// Where a tapped push notification wants to take the user. The tap is kept until the shell
/// is ready to take it, so a tap that launched the app is not lost.
/// </summary>
public static class PendingNavigation
{
    private static string? _target;

    /// <summary>Raised when a tap arrives; the target is read with <see cref="Consume"/>.</summary>
    public static event Action<string>? NavigationRequested;

    public static void Request(string target)
    {
        _target = target;
        NavigationRequested?.Invoke(target);
    }

    /// <summary>The waiting target, once: a second call returns null.</summary>
    public static string? Consume() => Interlocked.Exchange(ref _target, null);
}
