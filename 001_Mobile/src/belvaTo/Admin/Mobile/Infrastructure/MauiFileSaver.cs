/*
 * Writes bytes into Downloads under the user profile, creating the folder when it is absent,
 * choosing a free name, then logging the saved path.
 */
using belvaTo.Admin.Shared.Infrastructure;

namespace belvaTo.Admin.Mobile.Infrastructure;

/// <summary>Saves files into the user's Downloads folder, never overwriting one already there.</summary>
public sealed class MauiFileSaver : IFileSaver
{
    public async Task SaveAsync(string fileName, string contentType, byte[] data)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(fileName);
        var path = Path.Combine(folder, name);
        // Counts up until a name is free: with report.csv present it tries report (1).csv, then
        // report (2).csv.
        for (var i = 1; File.Exists(path); i++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        await File.WriteAllBytesAsync(path, data);
        FileLogger.Info($"[Files] saved {path}");
    }
}
