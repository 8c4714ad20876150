/*
 * Reads the charge level and charging state live from MAUI's Battery on every property access, so
 * nothing is cached. The constructor subscribes to BatteryInfoChanged and Dispose unsubscribes,
 * and each platform change is re-raised as BatteryStateChangedArgs.
 */
using Microsoft.Maui.Devices;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Wraps MAUI Battery and exposes events + adaptive polling intervals.
/// </summary>
public record BatteryStateChangedArgs(
    bool IsLowBattery,
    double BatteryLevel,
    bool IsCharging);

public class BatteryAwareService : IBatteryAwareService
{
    private const double LowBatteryThreshold = 0.20; // 20%

    /// <summary>
    /// Example: a level of 0.15 while discharging gives true, but 0.15 while charging gives false,
    /// so plugging in lifts the slower heartbeat and the paused polling at once.
    /// </summary>
    public bool IsLowBattery =>
        BatteryLevel < LowBatteryThreshold && !IsCharging;

    public bool IsCharging =>
        Battery.Default.State == BatteryState.Charging
     || Battery.Default.State == BatteryState.Full;

    public double BatteryLevel =>
        Battery.Default.ChargeLevel; // live 0.0–1.0 from MAUI

    public TimeSpan SignalRHeartbeatInterval =>
        IsLowBattery ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(5);

    public TimeSpan? SyncPollInterval =>
        IsLowBattery ? null : TimeSpan.FromSeconds(15); // null = pause polling on low battery

    public event EventHandler<BatteryStateChangedArgs>? BatteryStateChanged;

    public BatteryAwareService()
    {
        Battery.Default.BatteryInfoChanged += OnBatteryInfoChanged;
    }

    /// <summary>
    /// The level comes from the event args, while IsLowBattery and IsCharging are re-read from
    /// Battery.Default.
    /// </summary>
    private void OnBatteryInfoChanged(object? sender, BatteryInfoChangedEventArgs e) =>
        BatteryStateChanged?.Invoke(this, new BatteryStateChangedArgs(
            IsLowBattery, e.ChargeLevel, IsCharging));

    public void Dispose()
    {
        Battery.Default.BatteryInfoChanged -= OnBatteryInfoChanged;
    }
}
