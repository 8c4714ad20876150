/*
 * Adapts Blazored local storage to the shared storage interface, passing string values through
 * unchanged and swallowing every exception from the underlying calls.
 */
using Blazored.LocalStorage;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Hybrid.Infrastructure.Storage;

public class BlazorLocalStorageService : IStorageService
{
    private readonly ILocalStorageService _ls;
    public BlazorLocalStorageService(ILocalStorageService ls) => _ls = ls;

    /// <summary>
    /// Any exception yields null, so callers cannot tell an error from a missing key.
    /// </summary>
    public async Task<string?> GetAsync(string key)
    { try { return await _ls.GetItemAsStringAsync(key); } catch { return null; } }

    /// <summary>
    /// Write failures are silently ignored, as are remove and clear failures below, so callers get
    /// no signal that a change did not persist.
    /// </summary>
    public async Task SetAsync(string key, string value)
    { try { await _ls.SetItemAsStringAsync(key, value); } catch { } }

    public async Task RemoveAsync(string key)
    { try { await _ls.RemoveItemAsync(key); } catch { } }

    public async Task ClearAllAsync()
    { try { await _ls.ClearAsync(); } catch { } }
}
