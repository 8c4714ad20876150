using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using SQLite;
using System.Text.Json;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Held carts — local resilience per bible Rule 3. A busy till can park a cart
/// in seconds instead of leaking state into another sale; recall is one tap.
///
/// Local-only by design: a held cart is in-progress till state, not shop master
/// data. A future item can sync it without changing this surface.
/// </summary>
public sealed class HeldCartService
{
    private readonly SQLiteAsyncConnection db;
    private readonly UserSession session;
    private readonly CartState cart;

    // UI binds to this instead of listening to the static CartState.OnChange —
    // that static delegate has no unsubscribe API and leaks a subscription per
    // page visit. A scoped service fires with the service's lifetime.
    public event Action? OnChange;

    public HeldCartService(SQLiteAsyncConnection db, UserSession session, CartState cart)
    {
        this.db = db;
        this.session = session;
        this.cart = cart;
    }

    public async Task<List<LocalHeldCart>> ListAsync()
    {
        // A session without a shop reads and writes under the empty shop id, so such holds only
        // list for another shop-less session.
        var shopId = session.ShopId ?? "";
        var all = await db.Table<LocalHeldCart>().Where(h => h.ShopId == shopId).ToListAsync();
        // Sorted in memory, newest first, so the most recently parked cart is at the top.
        return all.OrderByDescending(h => h.HeldAt).ToList();
    }

    /// <summary>Park the current cart. A blank label is auto-generated from the first line.</summary>
    public async Task<LocalHeldCart?> HoldCurrentAsync(string? label = null)
    {
        // An empty cart is never parked; the caller gets null and nothing is written. This also
        // keeps GenerateLabel from indexing an empty list.
        if (cart.IsEmpty) return null;

        // Lines are copied into plain CartItem records so the serialised snapshot does not depend
        // on the live cart objects that Clear discards.
        var items = cart.Items.Select(i => new CartItem
        {
            ProductId = i.ProductId, ProductName = i.ProductName, SKU = i.SKU,
            ImageUrl = i.ImageUrl, UnitPrice = i.UnitPrice, Quantity = i.Quantity,
            DiscountAmount = i.DiscountAmount, TaxRate = i.TaxRate, TaxCategory = i.TaxCategory,
            OriginalPrice = i.OriginalPrice, PriceApproval = i.PriceApproval
        }).ToList();

        var held = new LocalHeldCart
        {
            ShopId = session.ShopId ?? "",
            CashierId = session.UserId ?? "",
            Label = string.IsNullOrWhiteSpace(label) ? GenerateLabel(items) : label,
            CustomerId = cart.CustomerId,
            CustomerName = cart.CustomerName,
            ItemsJson = JsonSerializer.Serialize(items),
            Total = cart.Total,
            ItemCount = cart.ItemCount
        };

        // The cart is cleared only after the insert, so a failed write leaves the sale in progress
        // rather than losing it.
        await db.InsertAsync(held);
        cart.Clear();
        OnChange?.Invoke();
        return held;
    }

    /// <summary>Recall into the (assumed empty) active cart and remove it from the hold list.</summary>
    public async Task<bool> RecallAsync(string id)
    {
        var held = await db.Table<LocalHeldCart>().Where(h => h.Id == id).FirstOrDefaultAsync();
        if (held is null) return false;

        // Recall rebuilds lines from name, SKU, price and image only; tax fields, original price
        // and price approval saved with the hold are not passed back into the cart.
        var items = JsonSerializer.Deserialize<List<CartItem>>(held.ItemsJson) ?? new();
        // Any lines already in the active cart are dropped before the held lines are added.
        cart.Clear();
        foreach (var i in items)
        {
            cart.AddProduct(new ProductDto
            {
                Id = i.ProductId, Name = i.ProductName, SKU = i.SKU, Price = i.UnitPrice, ImageUrl = i.ImageUrl
            }, i.Quantity);

            // Re-apply line discounts so manager-approved discounts survive a park/recall.
            if (i.DiscountAmount > 0) { cart.ApplyDiscount(i.ProductId, i.DiscountAmount); }
        }
        // The customer is restored only when one was attached when parking.
        if (!string.IsNullOrEmpty(held.CustomerId)) { cart.SetCustomer(held.CustomerId, held.CustomerName); }

        // The row is deleted after the cart is rebuilt, so a failure during rebuild leaves the
        // hold available to recall again.
        await db.DeleteAsync(held);
        OnChange?.Invoke();
        return true;
    }

    public async Task DiscardAsync(string id)
    {
        await db.DeleteAsync<LocalHeldCart>(id);
        OnChange?.Invoke();
    }

    /// <summary>
    /// Example: three lines with the first "Bread" gives the label "Bread +2".
    /// </summary>
    private static string GenerateLabel(List<CartItem> items) =>
        items[0].ProductName + (items.Count > 1 ? $" +{items.Count - 1}" : "");
}
