using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The shop's enabled upgrades for the solitary till's section limiting (BIZ-T52).
/// Cached so a permissions round trip never blanks the till, and <see cref="Known"/>
/// is false until the platform has ever answered.
/// Per-device opinion, like <see cref="ReceiptPrinting"/>: the chosen modules ride
/// the same Preferences KV alongside the receipt printer.
/// </summary>
public sealed class TillModules
{
    private const string Key = "till.modules";

    private readonly IModulesApi _api;
    private readonly UserSession _session;
    private readonly AppState _appState;

    /// <summary>
    /// Cache tagged with the shop it came from, so a shop switch on this device cannot read another
    /// shop's modules.
    /// </summary>
    private (string Shop, HashSet<string> Enabled)? _saved;

    public TillModules(IModulesApi api, UserSession session, AppState appState)
    {
        _api = api; _session = session; _appState = appState; _saved = Load();
    }

    /// <summary>
    /// Null when nothing is cached or the cache belongs to a different shop; this is what makes
    /// Known false after a shop change.
    /// </summary>
    private HashSet<string>? _on => _saved is { } s && s.Shop == _session.ShopId ? s.Enabled : null;

    /// <summary>Raised when the set changes (a refresh that added or dropped one).</summary>
    public event Action? Changed;

    /// <summary>False until the shop has ever answered — limiting then defers to trade alone.</summary>
    public bool Known => _on is not null;

    /// <summary>
    /// Module names compare ignoring case.
    /// </summary>
    public bool Has(string module) => _on?.Contains(module) ?? false;

    // The one rule: OFF hides the till tab too, and before any answer everything that
    // already worked keeps working (old servers, offline) — only NEW untested sections
    // are gated by their module.
    public bool Till => !Known || Has("pos");

    // Before any answer, tables and kitchen follow the trade.
    public bool Tables => Known ? Has("dining") : _session.IsHospitality || _session.EnableTabs;

    public bool Kitchen => Known ? Has("kitchen") : _session.IsHospitality || _session.EnableTabs;

    public bool Laundry => Has("laundry");

    // No trade fallback: shown until the shop has answered, then only with the module.
    public bool Vending => !Known || Has("vending");

    // The Orders tab's Township + Dine-in feeds need the till to be online.
    public bool OnlineOrders => _appState.IsOnline && (!Known || Has("township") || Has("dining"));

    /// <summary>
    /// Pull the shop's modules; a failure keeps the cache, so a shop without the
    /// feature or a momentarily unreachable server changes nothing. Done
    /// once the store has resolved and again when the user lands on the till — a
    /// change made on another device shows up on this one's next visit.
    /// </summary>
    public async Task RefreshAsync()
    {
        var shop = _session.ShopId;
        // With no shop or offline it returns without touching the cache or raising Changed.
        if (string.IsNullOrEmpty(shop) || !_appState.IsOnline) return;
        try
        {
            // An 8-second cap; a timeout throws and is swallowed below, keeping the old set.
            var r = await _api.GetAsync(shop).WaitAsync(TimeSpan.FromSeconds(8));
            if (r.Success && r.Data != null)
            {
                // A successful reply replaces the set even if unchanged, and Changed is raised
                // every time.
                _saved = (shop, new HashSet<string>(r.Data.Enabled, StringComparer.OrdinalIgnoreCase));
                // Stored as "shop|a,b,c"; Load splits on the first '|', so shop ids must not
                // contain '|'.
                TillPlatform.SetPref(Key, $"{shop}|{string.Join(",", r.Data.Enabled)}");
                Changed?.Invoke();
            }
        }
        catch { }
    }

    private static (string Shop, HashSet<string> Enabled)? Load()
    {
        try
        {
            var v = TillPlatform.GetPref(Key) ?? "";
            var i = v.IndexOf('|');
            // No '|' or a '|' at position 0 (empty shop) reads as no cache.
            return i <= 0 ? null
                : (v[..i], new HashSet<string>(
                    v[(i + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries),
                    StringComparer.OrdinalIgnoreCase));
        }
        catch { return null; }
    }
}
