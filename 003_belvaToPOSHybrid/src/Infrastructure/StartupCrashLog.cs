namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Writes crashes to a file in the app data directory (release builds have no console).
/// Falls back to the temp directory when app data is unavailable.
/// </summary>
public static class StartupCrashLog
{
    public static string Path
    {
        get
        {
            try
            {
                // AppDataDirectory can throw when storage isn't ready early in startup, so the
                // temp directory is the fallback.
                return System.IO.Path.Combine(
                    Microsoft.Maui.Storage.FileSystem.AppDataDirectory,
                    "belvato-crash.log");
            }
            catch
            {
                return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belvato-crash.log");
            }
        }
    }

    public static void Write(string stage, Exception ex)
    {
        try
        {
            // Local time, with a blank line between entries so multiple crashes in the appended
            // file stay readable.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {stage}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}";
            File.AppendAllText(Path, line);
        }
        catch { }
    }

    /// <summary>Subscribe to unhandled exceptions app-wide so we don't miss anything.</summary>
    public static void HookUnhandled()
    {
        // ExceptionObject may not be an Exception, so it is wrapped using its text.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("UnhandledException", e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));

        // Records the exception but does not call SetObserved.
        TaskScheduler.UnobservedTaskException += (_, e) => Write("UnobservedTaskException", e.Exception);

        // Diagnostic: when BELVATO_TRACE=1 env var is set, log EVERY thrown Exception
        // with the current stack trace to belvato-trace.log in the temp directory.
        if (Environment.GetEnvironmentVariable("BELVATO_TRACE") == "1")
        {
            var tracePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belvato-trace.log");
            // Fires for every thrown exception, including caught ones, so this can be very noisy
            // and slow; it is only enabled by the variable.
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                try
                {
                    File.AppendAllText(tracePath,
                        $"[{DateTime.Now:HH:mm:ss.fff}] {e.Exception.GetType().Name}: {e.Exception.Message}{Environment.NewLine}" +
                        $"{Environment.StackTrace}{Environment.NewLine}{Environment.NewLine}");
                }
                catch { }
            };
        }
    }
}
