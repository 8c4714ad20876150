using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using SQLite;
using SQLitePCL;

namespace belvaTo.Shared.Infrastructure;

/// <summary>The device's SQLite database, encrypted at rest with a key kept in the secure store.</summary>
public static class EncryptedDatabase
{
    public const string KeyName = "db_encryption_key";

    /// <summary>
    /// Sets the encrypting SQLite provider. sqlite-net sets its own provider when its connection
    /// type first loads, so that load is forced first and this provider then replaces it.
    /// </summary>
    public static void UseProvider(ISQLite3Provider provider)
    {
        RuntimeHelpers.RunClassConstructor(typeof(SQLiteConnection).TypeHandle);
        raw.SetProvider(provider);
    }

    /// <summary>The key saved under <see cref="KeyName"/>, or a new random one saved there.</summary>
    public static string GetOrCreateKey(Func<string, string?> get, Action<string, string> set)
    {
        var key = get(KeyName);
        if (!string.IsNullOrEmpty(key)) return key;
        key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        set(KeyName, key);
        return key;
    }

    /// <summary>
    /// Opens the database at <paramref name="path"/> with <paramref name="key"/>. A file that the
    /// key can't read (its key was lost) is moved aside and a new one started: the device's data
    /// comes back from the cloud.
    /// </summary>
    public static SQLiteAsyncConnection Open(string path, string key, Action<string> log)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex;
        try
        {
            using var probe = new SQLiteConnection(new SQLiteConnectionString(path, flags, true, key));
            probe.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master");
        }
        catch (SQLiteException ex)
        {
            log($"database unreadable with this key ({ex.Message}); starting a new one");
            File.Move(path, path + $".unreadable-{DateTime.UtcNow:yyyyMMddHHmmss}", true);
        }
        return new SQLiteAsyncConnection(new SQLiteConnectionString(path, flags, true, key));
    }
}
