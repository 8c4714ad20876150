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
    /// <summary>The cloud's id for the drawer, once it has one.</summary>
    [Indexed] public string? ServerId { get; set; }
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
    /// <summary>The closing count has reached the cloud.</summary>
    public bool IsCloseSynced { get; set; }
}

/// <summary>Cash paid into or out of a drawer on the device.</summary>
public class LocalCashMovement
{
    [PrimaryKey] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [Indexed] public string ShopId { get; set; } = "";
    [Indexed] public string DrawerId { get; set; } = "";
    /// <summary>"CashIn", "CashOut", "PettyCash" or "CashDrop" (to the safe).</summary>
    public string MovementType { get; set; } = "";
    public decimal Amount { get; set; }
    public bool IsOutflow { get; set; }
    public string? Reason { get; set; }
    public string? ByName { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public bool IsSynced { get; set; }
}
