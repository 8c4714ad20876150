using SQLite;

namespace belvaTo.Shared.Models.Offline;

/// <summary>A sale made or cached on the device; the sale itself is kept as its JSON.</summary>
public class LocalTransaction
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    [Indexed] public DateTime TransactionDate { get; set; }
    public string Json { get; set; } = "";
    public bool IsSynced { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One line of a sale made or cached on the device. The record is kept as its JSON.</summary>
public class LocalTransactionItem
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A line in the till's open cart, kept across restarts. The record is kept as its JSON.</summary>
public class LocalCartItem
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A customer as cached on the device. The record is kept as its JSON.</summary>
public class LocalCustomer
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>An open tab (bar or table bill) as cached on the device. The record is kept as its JSON.</summary>
public class LocalTab
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A cart parked at the till to serve someone else, to be recalled later.</summary>
public class LocalHeldCart
{
    [PrimaryKey] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [Indexed] public string ShopId { get; set; } = "";
    public string CashierId { get; set; } = "";
    public string Label { get; set; } = "";
    public string? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    /// <summary>The lines, as JSON.</summary>
    public string ItemsJson { get; set; } = "[]";
    public decimal Total { get; set; }
    public int ItemCount { get; set; }
    public DateTime HeldAt { get; set; } = DateTime.UtcNow;
}
