using SQLite;

namespace belvaTo.Shared.Models.Offline;

/// <summary>A dine-in order as cached on the device. The record is kept as its JSON.</summary>
public class LocalDineOrder
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>The shop's dine menu as cached on the device. The record is kept as its JSON.</summary>
public class LocalDineMenuCache
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}
