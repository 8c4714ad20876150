using SQLite;

namespace belvaTo.Shared.Models.Offline;

/// <summary>A shift as recorded on the device. The record is kept as its JSON.</summary>
public class LocalShift
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>The till's current shift state, kept across restarts. The record is kept as its JSON.</summary>
public class LocalShiftState
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A cash drawer session as recorded on the device. The record is kept as its JSON.</summary>
public class LocalCashDrawer
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Cash paid into or out of a drawer on the device. The record is kept as its JSON.</summary>
public class LocalCashMovement
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}
