using belvaTo.Shared.Services.Ble;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// No-op BLE implementation used where no BLE stack is available.
///
/// Callers are guarded by IsSupported — this stub makes the injection
/// succeed without a BLE stack being present.
/// </summary>
public class BleDiscoveryStub : IBleDiscoveryService
{
    /// <summary>
    /// Always completes with null, so callers must handle a missing shop as the normal result here.
    /// </summary>
    public Task<NearbyShopInfo?> ReadShopInfoAsync(string adminDeviceId, CancellationToken ct = default)
        => Task.FromResult<NearbyShopInfo?>(null);

    /// <summary>
    /// Never raised; subscribing is harmless but no pairing callbacks will ever arrive.
    /// </summary>
    public event Action<IncomingPairingRequest>? OnPairingRequestReceived;
    public event Action<PairingResult>? OnPairingResultReceived;

    /// <summary>
    /// Stored only; nothing in this class reads these values or sends them anywhere.
    /// </summary>
    public string? SyncKeyToShare { get; set; }
    public string? WifiPasswordToShare { get; set; }

    /// <summary>
    /// Every async operation reports false rather than throwing, so the IsSupported guard is the
    /// only way to tell "unsupported" apart from "failed".
    /// </summary>
    public Task<bool> RequestPermissionsAsync()                                                    => Task.FromResult(false);
    public Task<bool> StartAdvertisingShopAsync(string a, string b, string c, string d, CancellationToken ct = default) => Task.FromResult(false);
    public void       StopAdvertisingShop()                   { }
    public Task<bool> ApprovePairingAsync(string a,string b,string c,string d,string e,string wifiPassword,CancellationToken ct=default) => Task.FromResult(false);
    public Task<bool> RejectPairingAsync(string a,string b,string c,CancellationToken ct=default)  => Task.FromResult(false);
    // Background scan stubs
    public void StartScanningShops(System.Action<System.Collections.Generic.IReadOnlyList<NearbyShop>> onChange, bool lowPower = false)
    { /* BLE not supported on this platform */ }
    public void StopScanningShops() { }
    public Task<bool> SendPairingRequestAsync(string a, string b, string c, string d, CancellationToken ct = default)
        => Task.FromResult(false);
    public bool IsSupported => false;
}
