using SQLite;

namespace belvaTo.Shared.Models.Offline;

/// <summary>One change made on this device that still has to reach the cloud.</summary>
public class SyncQueueEntity
{
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    [Indexed] public string ShopId { get; set; } = "";
    /// <summary>What changed, e.g. "Product", "Transaction".</summary>
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    /// <summary>"Create", "Update" or "Delete".</summary>
    public string Operation { get; set; } = "";
    public string PayloadJson { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int Attempts { get; set; }
    public string? LastError { get; set; }
}
