/*
 * Holds one product list with a five-minute expiry and one shop's tab list. Writers lock and
 * replace whole lists, while readers read the volatile fields without locking, so a reader sees
 * either the old list or the new one. Asking for the tabs of another shop yields an empty list.
 */
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// In-memory tab and product cache — singleton lifetime.
/// Running Tabs and Menu Editor share the same data so they're always in sync.
/// </summary>
public sealed class TabCacheService
{
    private volatile List<ProductDto> _products = new();
    private volatile List<TabDto>     _tabs     = new();
    private volatile string           _tabsShopId = "";
    /// <summary>
    /// Expiry instant in UTC. MinValue keeps ProductsLoaded false until the first SetProducts.
    /// </summary>
    private DateTime _productsTtl = DateTime.MinValue;
    private readonly object _sync = new();
    private readonly TimeSpan _productTtl = TimeSpan.FromMinutes(5);

    // ── Products ──────────────────────────────────────────────────────────────

    public bool ProductsLoaded => _products.Count > 0 && DateTime.UtcNow < _productsTtl;
    public List<ProductDto> Products => _products;

    public void SetProducts(List<ProductDto> products)
    {
        lock (_sync)
        {
            _products    = products;
            _productsTtl = DateTime.UtcNow.Add(_productTtl);
        }
    }

    // ── Tabs ──────────────────────────────────────────────────────────────────

    public bool HasTabs(string shopId) => _tabsShopId == shopId && _tabs.Count > 0;

    /// <summary>
    /// When the shop matches, this returns the cached list itself, not a copy.
    /// </summary>
    public List<TabDto> GetTabs(string shopId) =>
        _tabsShopId == shopId ? _tabs : new List<TabDto>();

    public void SetTabs(string shopId, List<TabDto> tabs)
    {
        lock (_sync)
        {
            _tabs       = tabs;
            _tabsShopId = shopId;
        }
    }

    /// <summary>
    /// Example: tabs [A,B] updated with B' give [A,B'], while an unknown C gives [C,A,B].
    /// </summary>
    public void UpdateTab(TabDto updated)
    {
        lock (_sync)
        {
            var updated2 = _tabs; // local snapshot
            var next = new List<TabDto>(updated2.Count + 1);
            bool found = false;
            foreach (var t in updated2)
            {
                if (t.Id == updated.Id) { next.Add(updated); found = true; }
                else next.Add(t);
            }
            if (!found) next.Insert(0, updated);
            _tabs = next; // atomic swap
        }
    }

    public void Invalidate()
    {
        // Only the tabs are cleared; _tabsShopId and the products stay as they were.
        lock (_sync) { _tabs = new(); }
    }
}
