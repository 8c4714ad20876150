/*
 * Lets a user sign in offline with a PIN or a password. Saving joins the shop id, the kind, the
 * name and the secret into one string, hashes it with PBKDF2 under a salt kept on the device, and
 * stores the profile JSON under that hash. A later try rebuilds the same string and reads the same
 * key, so a match simply means the key exists. A wrong secret gives a different key and therefore
 * null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

/// <summary>Keeps each signed-in user's profile (never their tokens) under a PBKDF2 hash of shop, name and secret.</summary>
public sealed class OfflineCredentialStore(IStorageService storage) : IOfflineCredentialStore
{
    /// <summary>
    /// Every stored key begins with this prefix, followed by the hash.
    /// </summary>
    private const string Prefix = "offline_cred:";
    private const string SaltKey = "offline_cred_salt";

    /// <summary>
    /// The username is trimmed and lower-cased, so " Admin" and "admin" reach the same key. The
    /// password is used exactly as typed.
    /// </summary>
    public Task SavePasswordAsync(string shopId, string username, string password, LoginResponse login) =>
        SaveAsync($"{shopId}|pwd|{username.Trim().ToLowerInvariant()}|{password}", login);

    public Task SavePinAsync(string shopId, string pin, LoginResponse login) => SaveAsync($"{shopId}|pin|{pin}", login);

    public Task<LoginResponse?> TryPinAsync(string shopId, string pin) => FindAsync($"{shopId}|pin|{pin}");

    public Task<LoginResponse?> TryPasswordAsync(string shopId, string username, string password) =>
        FindAsync($"{shopId}|pwd|{username.Trim().ToLowerInvariant()}|{password}");

    private async Task SaveAsync(string secret, LoginResponse login)
    {
        // Only User is copied into a new response, so nothing else the login carried is written to
        // storage.
        var profile = new LoginResponse { User = login.User };
        await storage.SetAsync(Prefix + await HashAsync(secret), JsonSerializer.Serialize(profile));
    }

    private async Task<LoginResponse?> FindAsync(string secret)
    {
        var raw = await storage.GetAsync(Prefix + await HashAsync(secret));
        // A missing or empty value, or JSON that fails to parse, returns null instead of throwing.
        try { return string.IsNullOrEmpty(raw) ? null : JsonSerializer.Deserialize<LoginResponse>(raw); }
        catch (JsonException) { return null; }
    }

    private async Task<string> HashAsync(string secret)
    {
        var salt = await storage.GetAsync(SaltKey);
        // The first hash on a device creates the salt, and every later hash reuses it. Losing the
        // salt makes every stored key unreachable.
        if (string.IsNullOrEmpty(salt))
        {
            // 16 random bytes are written as 32 hex characters.
            salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            await storage.SetAsync(SaltKey, salt);
        }
        // Runs 50,000 PBKDF2 rounds with SHA-256 to produce 24 bytes, written as 48 hex
        // characters. The salt bytes are the UTF-8 of the hex text, not the original random bytes.
        return Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(secret, Encoding.UTF8.GetBytes(salt), 50_000, HashAlgorithmName.SHA256, 24));
    }
}
