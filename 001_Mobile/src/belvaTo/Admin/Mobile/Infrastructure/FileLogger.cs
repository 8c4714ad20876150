namespace belvaTo.Admin.Mobile.Infrastructure;

/// <summary>
/// Start-up and background log: each line goes to the console and to <c>admin.log</c> in the
/// app's data folder, since a packaged app has no console to read.
/// </summary>
public static class FileLogger
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level} {message}";
        Console.WriteLine(line);
        try
        {
            lock (Gate) File.AppendAllText(Path.Combine(FileSystem.AppDataDirectory, "admin.log"), line + Environment.NewLine);
        }
        catch { /* logging must never break the app */ }
    }
}
