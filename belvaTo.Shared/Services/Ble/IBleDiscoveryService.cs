namespace belvaTo.Shared.Services.Ble;

/// <summary>A till asking the manager's phone to join its shop.</summary>
public sealed record IncomingPairingRequest(string RequestId, string CashierDeviceId, string DeviceName, DateTime ReceivedAt);

/// <summary>The manager's answer to a till's join request.</summary>
public sealed record PairingResult(bool Approved, string? ShopId, string? ShopName, string? CashierId, string? CashierName,
    string? OfflineToken, string? SyncKey, string? WifiPassword, string? RejectionReason);

/// <summary>A shop's admin phone seen nearby.</summary>
public sealed record NearbyShop(string DeviceId, string ShopId, string ShopName, int SignalStrength, DateTime LastSeen);

/// <summary>What a nearby admin phone says about its shop.</summary>
public sealed record NearbyShopInfo(string ShopId, string ShopName, string AdminDeviceId, string? AdminName);

/// <summary>Bluetooth discovery between a shop's admin phone and its tills.</summary>
public interface IBleDiscoveryService
{
    bool IsSupported { get; }
    string? SyncKeyToShare { get; set; }
    string? WifiPasswordToShare { get; set; }
    event Action<IncomingPairingRequest>? OnPairingRequestReceived;
    event Action<PairingResult>? OnPairingResultReceived;
    Task<bool> RequestPermissionsAsync();
    Task<bool> StartAdvertisingShopAsync(string shopId, string shopName, string adminDeviceId, string adminName, CancellationToken ct = default);
    void StopAdvertisingShop();
    Task<bool> ApprovePairingAsync(string requestId, string cashierDeviceId, string cashierId, string cashierName,
        string offlineToken, string wifiPassword, CancellationToken cancellationToken = default);
    Task<bool> RejectPairingAsync(string requestId, string cashierDeviceId, string reason, CancellationToken ct = default);
    Task<NearbyShopInfo?> ReadShopInfoAsync(string adminDeviceId, CancellationToken ct = default);
    void StartScanningShops(Action<IReadOnlyList<NearbyShop>> onChange, bool acceptNearbyPhones = false);
    void StopScanningShops();
    Task<bool> SendPairingRequestAsync(string requestId, string cashierDeviceId, string deviceName, string adminDeviceId, CancellationToken ct = default);
}
