using SQLite;

namespace belvaTo.Shared.Models.Offline;

/// <summary>A sale made or cached on the device. The record is kept as its JSON.</summary>
public class LocalTransaction
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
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
