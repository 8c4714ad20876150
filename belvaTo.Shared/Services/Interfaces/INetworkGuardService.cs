namespace belvaTo.Shared.Services.Interfaces;

public enum NetworkType { Offline, Wifi, Wifi3, Cellular, Ethernet }

/// <summary>The kind of network the device is on, and whether cloud sync may run quietly on it.</summary>
public interface INetworkGuardService : IDisposable
{
    NetworkType CurrentNetworkType { get; }
    bool IsOnline { get; }
    bool IsOnWifi { get; }
    bool CanCloudSync { get; }
    event Action<NetworkType>? OnNetworkChanged;
    void StartMonitoring();
    void StopMonitoring();
}
