namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>The till's places: the rail and bottom bar list them, and the page in view is found by its address.</summary>
public static class PosNav
{
    /// <param name="Id">A stable key, e.g. "SELL".</param>
    /// <param name="Label">The full name.</param>
    /// <param name="Short">The bottom bar's short name.</param>
    /// <param name="Title">The tooltip.</param>
    public sealed record Item(string Id, string Label, string Short, string Title, string Icon, string Href);

    public static readonly Item Sell = new("SELL", "Sell", "Sell", "Sell (F2)", "shopping-cart", "/pos");
    public static readonly Item Orders = new("ORDERS", "Orders", "Orders", "Online orders", "inbox", "/orders");
    public static readonly Item Laundry = new("LAUNDRY", "Laundry", "Laundry", "Laundry orders", "shirt", "/laundry");
    public static readonly Item Transactions = new("TRANSACTIONS", "Transactions", "Sales", "Today's sales and refunds", "receipt", "/transactions");
    public static readonly Item Customers = new("CUSTOMERS", "Customers", "Customers", "Customers", "users", "/customers");
    public static readonly Item Manage = new("MANAGE", "Manage", "Manage", "Products and prices", "package", "/manage");
    public static readonly Item Money = new("MONEY", "Money", "Money", "Cash drawer", "wallet", "/money");
    public static readonly Item Vending = new("VENDING", "Vending", "Vending", "Airtime, data and electricity", "zap", "/vending");
    public static readonly Item Clock = new("CLOCK", "Clock in", "Clock", "Clock in and out", "clock", "/clock");

    /// <summary>The side rail, in order; ORDERS and LAUNDRY show only where the shop has them.</summary>
    public static readonly Item[] Rail = [Sell, Orders, Laundry, Transactions, Customers, Manage, Money, Vending, Clock];

    /// <summary>The bottom bar of a shop with online orders.</summary>
    public static readonly Item[] Bottom = [Sell, Orders, Transactions, Money];

    /// <summary>The place an address belongs to, or null for pages outside the nav (sign-in, shifts).</summary>
    public static Item? Resolve(string uri)
    {
        var path = Uri.TryCreate(uri, UriKind.Absolute, out var u) ? u.AbsolutePath : uri;
        return Rail.Where(i => path == i.Href || path.StartsWith(i.Href + "/", StringComparison.OrdinalIgnoreCase))
            .MaxBy(i => i.Href.Length);
    }
}
