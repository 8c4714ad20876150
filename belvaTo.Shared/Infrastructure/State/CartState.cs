using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.State;

/// <summary>One line of the till's cart.</summary>
public class CartItem
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? SKU { get; set; }
    public string? ImageUrl { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>The discount on each unit.</summary>
    public decimal DiscountAmount { get; set; }
    /// <summary>The tax rate, in percent, inside the price.</summary>
    public decimal TaxRate { get; set; }
    public string? TaxCategory { get; set; }
    /// <summary>The price before a manager changed it, when one did.</summary>
    public decimal? OriginalPrice { get; set; }
    /// <summary>Who approved a changed price.</summary>
    public string? PriceApproval { get; set; }
    /// <summary>The special that gives the line its price, and the price without it.</summary>
    public string? SpecialName { get; set; }
    public decimal? NormalPrice { get; set; }
    public decimal LineTotal => (UnitPrice - DiscountAmount) * Quantity;
}

/// <summary>
/// The sale being rung up at the till: its lines, customer and totals. Prices include tax, so
/// the tax is the part of each line's total that the line's rate makes up.
/// </summary>
public sealed class CartState(belvaTo.Shared.Specials.SpecialPriceService? specials = null)
{
    private readonly List<CartItem> _items = [];

    /// <summary>The specials that price what is added.</summary>
    public belvaTo.Shared.Specials.SpecialPriceService Specials { get; } = specials ?? new();
    /// <summary>The attached customer's points and tier as they were when picked.</summary>
    public int? CustomerPoints { get; private set; }
    public string? CustomerTier { get; private set; }
    /// <summary>The manager approval for the cart's discounts.</summary>
    public SaleApproval? DiscountApproval { get; set; }
    /// <summary>The quote being rung up, when the sale comes from one.</summary>
    public string? QuoteId { get; set; }

    public IReadOnlyList<CartItem> Items => _items;
    public string? CustomerId { get; private set; }
    public string? CustomerName { get; private set; }
    /// <summary>Whether a line may take more than the stock on hand (the shop's setting).</summary>
    public bool AllowOverselling { get; set; }

    /// <summary>The earlier day a paper-book sale is being entered for; null for today.</summary>
    public DateTime? PaperSaleDate { get; private set; }
    /// <summary>True when the paper day stays for every sale until unlocked, not just the next one.</summary>
    public bool PaperSaleDateKept { get; private set; }
    /// <summary>The manager approval for entering sales on an earlier day.</summary>
    public string? PaperSaleApproval { get; private set; }

    public bool IsEmpty => _items.Count == 0;
    public int ItemCount => (int)Math.Ceiling(_items.Sum(i => i.Quantity));
    public decimal Subtotal => _items.Sum(i => i.UnitPrice * i.Quantity);
    public decimal DiscountAmount => _items.Sum(i => i.DiscountAmount * i.Quantity);
    public decimal Total => Subtotal - DiscountAmount;
    public decimal TaxAmount => Math.Round(_items.Sum(i => i.TaxRate <= 0 ? 0 : i.LineTotal * i.TaxRate / (100 + i.TaxRate)), 2);

    /// <summary>Raised on every change to the lines or the customer.</summary>
    public event Action? OnChange;
    /// <summary>A line ran into the stock on hand; the text says so.</summary>
    public event Action<string>? StockNotice;
    /// <summary>A price changed under the cashier (a special started or ended); the text says so.</summary>
    public event Action<string>? PriceNotice;

    /// <summary>Adds the product, or more of it to its line at the same price.</summary>
    public void AddProduct(ProductDto product, decimal quantity = 1)
    {
        var quote = Specials.For(product);
        var line = _items.FirstOrDefault(i => i.ProductId == product.Id && i.UnitPrice == quote.Price);
        if (line is null)
            _items.Add(new CartItem
            {
                ProductId = product.Id, ProductName = product.Name, SKU = product.SKU, ImageUrl = product.ImageUrl,
                UnitPrice = quote.Price, Quantity = quantity, SpecialName = quote.SpecialName, NormalPrice = quote.OnSpecial ? quote.NormalPrice : null,
                TaxRate = PosLocale.Current.TaxRegistered ? PosLocale.Current.TaxRate : 0, TaxCategory = product.TaxCategory,
            });
        else line.Quantity += quantity;
        OnChange?.Invoke();
    }

    /// <summary>Sets a line's discount on each unit, never more than the unit's price.</summary>
    public void ApplyDiscount(string productId, decimal amount)
    {
        var line = _items.FirstOrDefault(i => i.ProductId == productId);
        if (line is null) return;
        line.DiscountAmount = Math.Clamp(amount, 0, line.UnitPrice);
        OnChange?.Invoke();
    }

    public void SetCustomer(string? id, string? name, int? points = null, string? tier = null)
    {
        CustomerId = id;
        CustomerName = name;
        CustomerPoints = points;
        CustomerTier = tier;
        OnChange?.Invoke();
    }

    /// <summary>Sets a line's quantity; zero or less takes the line off.</summary>
    public void SetQuantity(string productId, decimal quantity)
    {
        var line = _items.FirstOrDefault(i => i.ProductId == productId);
        if (line is null) return;
        if (quantity <= 0) _items.Remove(line);
        else line.Quantity = quantity;
        OnChange?.Invoke();
    }

    /// <summary>Prices the lines again from fresh products (unless a manager set the price); true when a price moved.</summary>
    public bool Reprice(IEnumerable<ProductDto> fresh)
    {
        var changed = false;
        foreach (var product in fresh)
            foreach (var line in _items.Where(i => i.ProductId == product.Id && i.OriginalPrice is null))
            {
                var quote = Specials.For(product);
                if (line.UnitPrice == quote.Price) continue;
                line.UnitPrice = quote.Price;
                line.SpecialName = quote.SpecialName;
                line.NormalPrice = quote.OnSpecial ? quote.NormalPrice : null;
                changed = true;
            }
        if (changed)
        {
            PriceNotice?.Invoke("Prices were updated.");
            OnChange?.Invoke();
        }
        return changed;
    }

    /// <summary>Sets (or, with null, clears) the day the sales being entered belong to.</summary>
    public void SetPaperSaleDate(DateTime? date, bool keep = false, string? approval = null)
    {
        PaperSaleDate = date?.Date;
        PaperSaleDateKept = date is not null && keep;
        PaperSaleApproval = date is null ? null : approval;
        OnChange?.Invoke();
    }

    /// <summary>Empties the cart and drops the customer; a paper day stays only when kept.</summary>
    public void Clear()
    {
        _items.Clear();
        CustomerId = CustomerName = CustomerTier = QuoteId = null;
        CustomerPoints = null;
        DiscountApproval = null;
        if (!PaperSaleDateKept) PaperSaleDate = null;
        OnChange?.Invoke();
    }

    /// <summary>Empties the cart and forgets the paper day as well, as at the end of a shift.</summary>
    public void ClearAll()
    {
        PaperSaleDate = null;
        PaperSaleDateKept = false;
        PaperSaleApproval = null;
        Clear();
    }
}
