namespace belvaTo.Admin.Mobile.Infrastructure.Ble;

/// <summary>The admin app's BLE discovery: the till's no-BLE implementation, where no BLE stack is available.</summary>
public sealed class BleDiscoveryStub : belvaTo.POS.Hybrid.Infrastructure.BleDiscoveryStub;
