namespace belvaTo.Shared.Sync;

public enum NetworkKind { Offline, Wifi3, Wifi3Metered, Cellular, Ethernet, Other }

/// <summary>The network the device is on, in platform-free terms.</summary>
public interface INetworkMonitor
{
    NetworkKind Kind { get; }
    bool IsMetered { get; }
    bool HasInternet { get; }
    event Action<NetworkKind>? Changed;
    void Refresh();
}

/// <summary>
/// Turns a platform probe (internet reachable, on Wi-Fi, on cellular) into a
/// <see cref="NetworkKind"/>, and raises <see cref="Changed"/> when a refresh finds another kind.
/// </summary>
public sealed class ConnectivityNetworkMonitor(Func<(bool Internet, bool Wifi, bool Cellular)> probe) : INetworkMonitor
{
    public NetworkKind Kind { get; private set; } = NetworkKind.Offline;
    public bool IsMetered => Kind is NetworkKind.Cellular or NetworkKind.Wifi3Metered;
    public bool HasInternet { get; private set; }
    public event Action<NetworkKind>? Changed;

    public void Refresh()
    {
        NetworkKind kind;
        bool internet;
        try
        {
            var (i, wifi, cellular) = probe();
            internet = i;
            kind = !i ? NetworkKind.Offline
                : wifi ? NetworkKind.Wifi3
                : cellular ? NetworkKind.Cellular
                : NetworkKind.Ethernet;
        }
        catch
        {
            internet = false;
            kind = NetworkKind.Offline;
        }
        HasInternet = internet;
        if (kind == Kind) return;
        Kind = kind;
        Changed?.Invoke(kind);
    }
}
