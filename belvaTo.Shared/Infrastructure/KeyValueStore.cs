namespace belvaTo.Shared.Infrastructure;

/// <summary>A key/value store given as four delegates, so platform stores plug in without a dependency.</summary>
public sealed class KeyValueStore(
    Func<string, Task<string?>> get,
    Func<string, string, Task> set,
    Action<string> remove,
    Action removeAll)
{
    public Task<string?> GetAsync(string key) => get(key);
    public Task SetAsync(string key, string value) => set(key, value);
    public void Remove(string key) => remove(key);
    public void RemoveAll() => removeAll();
}

/// <summary>
/// The platform secure store, backed by a fallback store for devices whose secure storage
/// misbehaves: a failed read or write goes to the fallback, and a value found only there is
/// still returned.
/// </summary>
public sealed class ResilientSecureStore(KeyValueStore primary, KeyValueStore fallback, KeyValueStore? mirror, Action<string> log)
{
    public async Task<string?> GetAsync(string key)
    {
        try
        {
            var v = await primary.GetAsync(key);
            if (v is not null) return v;
        }
        catch (Exception ex) { log($"secure read {key}: {ex.Message}"); }
        try { return await fallback.GetAsync(key); }
        catch (Exception ex) { log($"fallback read {key}: {ex.Message}"); return null; }
    }

    public async Task SetAsync(string key, string value)
    {
        try
        {
            await primary.SetAsync(key, value);
            if (mirror is not null) await mirror.SetAsync(key, value);
            return;
        }
        catch (Exception ex) { log($"secure write {key}: {ex.Message}"); }
        await fallback.SetAsync(key, value);
    }

    public void Remove(string key)
    {
        foreach (var s in new[] { primary, fallback, mirror })
        {
            try { s?.Remove(key); } catch (Exception ex) { log($"remove {key}: {ex.Message}"); }
        }
    }

    public void RemoveAll()
    {
        foreach (var s in new[] { primary, fallback, mirror })
        {
            try { s?.RemoveAll(); } catch (Exception ex) { log($"clear: {ex.Message}"); }
        }
    }
}
