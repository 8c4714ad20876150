using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Result of an authorisation that the supervised till uses. Carries whether the
/// PIN was verified live or matched a local cache — downstream (the approvals
/// queue) needs that distinction; a till that has seen no network must not
/// silently claim a server-verified manager approval (bible Rule 1, no hidden
/// correctness).
/// </summary>
public sealed record ManagerAuthOutcome(
    ManagerAuthResult Manager,
    string EnteredPin,
    bool ServerVerified)
{
    /// <summary>Stamped on rows pushed through the approvals queue.</summary>
    public string Source => ServerVerified ? "online" : "cache";
    /// <summary>The PIN as entered, sent with the request it approves.</summary>
    public string Pin => EnteredPin;
}

/// <summary>
/// The POS's manager-authorisation gate (back-office item 21): the supervised
/// till's per-action override PIN.
///
/// Online — PIN verified against the back-office; the Manager/Admin role is the
/// trust anchor. Each verified PIN's result is cached locally keyed by a salted
/// hash of the PIN.
///
/// Offline — a PIN that matches a cached hash authorises; one that was never
/// verified on this till returns a message explaining that it must be verified
/// online first.
///
/// SECURITY: the cache is a ManagerAuthResult (Id / Name / Role) keyed only by a
/// salted PBKDF2 hash — the raw PIN is never persisted.
/// </summary>
public sealed class ManagerAuthService
{
    private readonly IAuthService auth;
    private readonly IStorageService storage;

    private const string SaltKey = "pos_mgr_salt";
    private const string Prefix = "pos_mgr_";

    public ManagerAuthService(IAuthService auth, IStorageService storage)
    {
        this.auth = auth;
        this.storage = storage;
    }

    /// <summary>
    /// Verify a manager/admin PIN — server first, else the offline cache.
    /// Returns the outcome (carrying the ServerVerified/Source distinction), or
    /// a message when the PIN cannot be verified.
    /// </summary>
    public async Task<(ManagerAuthOutcome? Outcome, string? Message)> VerifyAsync(string pin)
    {
        // Online verification always runs first, so a reachable server always outranks the cache,
        // and every success refreshes the cached identity.
        var (manager, message) = await auth.VerifyManagerPinAsync(pin);
        if (manager is not null)
        {
            await CacheAsync(pin, manager);
            return (new ManagerAuthOutcome(manager, pin, ServerVerified: true), null);
        }

        // Only the exact "OFFLINE" message falls back to the cache; a server rejection is returned
        // as is, so a PIN the server refuses is never honoured locally.
        if (message == "OFFLINE")
        {
            var cached = await LookupAsync(pin);
            if (cached is not null)
            {
                // Cache matches are marked not server-verified so the approvals queue stamps them
                // "cache".
                return (new ManagerAuthOutcome(cached, pin, ServerVerified: false), null);
            }

            return (null,
                "Offline — this PIN has not been verified on this till before. " +
                "Connect to verify, or use a manager who has authorised here previously.");
        }

        return (null, message ?? "PIN not recognised as a manager or admin.");
    }

    private async Task CacheAsync(string pin, ManagerAuthResult manager)
    {
        try
        {
            // The key is derived from the PIN, so each distinct verified PIN gets its own entry
            // and re-verifying a PIN overwrites it.
            var key = Prefix + await HashAsync(pin);
            // Plain identity only — the PIN itself never leaves this method.
            await storage.SetAsync(key, JsonSerializer.Serialize(manager));
        }
        catch { /* cache write must never block a verified sale */ }
    }

    private async Task<ManagerAuthResult?> LookupAsync(string pin)
    {
        try
        {
            // Any storage or JSON failure is treated as no match, so a damaged cache refuses
            // offline approval instead of throwing.
            var raw = await storage.GetAsync(Prefix + await HashAsync(pin));
            return string.IsNullOrEmpty(raw) ? null : JsonSerializer.Deserialize<ManagerAuthResult>(raw);
        }
        catch { return null; }
    }

    private async Task<string> HashAsync(string pin)
    {
        // One salt per till, made on first use. If it is ever lost a new one is created, every
        // earlier cache key stops matching, and offline approval needs fresh online verification.
        var salt = await storage.GetAsync(SaltKey);
        if (string.IsNullOrEmpty(salt))
        {
            salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            await storage.SetAsync(SaltKey, salt);
        }
        // 50,000 PBKDF2-SHA256 rounds producing 24 bytes, hex-encoded to a 48-character key
        // suffix.
        return Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(
            pin, Encoding.UTF8.GetBytes(salt), 50_000, HashAlgorithmName.SHA256, 24));
    }
}
