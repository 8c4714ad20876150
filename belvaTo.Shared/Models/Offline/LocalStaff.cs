using SQLite;

namespace belvaTo.Shared.Models.Offline;

/// <summary>A staff member known to this device. The record is kept as its JSON.</summary>
public class LocalStaffProfile
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A staff member's sign-in secret as hashed on this device for offline sign-in. The record is kept as its JSON.</summary>
public class LocalStaffCredential
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}
