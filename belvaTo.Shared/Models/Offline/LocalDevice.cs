using SQLite;

namespace belvaTo.Shared.Models.Offline;

/// <summary>A till's request to join the shop, as held on the manager's device. The record is kept as its JSON.</summary>
public class LocalPairingRequest
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Which version of each data set this device holds. The record is kept as its JSON.</summary>
public class LocalStoreVersionManifest
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One device-to-device sync session. The record is kept as its JSON.</summary>
public class LocalPeerSyncSession
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A business event recorded on the device for analytics. The record is kept as its JSON.</summary>
public class LocalBusinessEvent
{
    [PrimaryKey] public string Id { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>This device's lasting identity and the shop it is paired to.</summary>
public class LocalDeviceIdentity
{
    [PrimaryKey] public string DeviceId { get; set; } = "";
    public string? ShopId { get; set; }
    public string? ShopName { get; set; }
    public string? DeviceName { get; set; }
    public bool IsPaired { get; set; }
    /// <summary>"Active" once a shop's admin approved this device.</summary>
    public string? Status { get; set; }
    /// <summary>The admin device that approved it, synced with afterwards.</summary>
    public string? AdminDeviceId { get; set; }
    public string? WifiPassword { get; set; }
    public DateTime CreatedAt { get; set; }
}
