namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>What a spoken command asks the till to do.</summary>
public enum VoiceIntentType
{
    AddItem, RemoveItem, RemoveLastItem, SearchProduct, AssignCustomer, Checkout, Cancel, OpenDrawer, NewTransaction,
}

/// <summary>Listens for one spoken command and reads what it asks.</summary>
public interface IVoiceCommandService
{
    string CurrentLocale { get; }
    bool IsListening { get; }
    void SetLocale(string locale);
    Task<VoiceIntent?> ListenOnceAsync(string? preferredLocale = null, CancellationToken ct = default);
}

/// <summary>Voice commands routed online or on the device, by connectivity and the offline setting.</summary>
public interface IHybridVoiceCommandService : IVoiceCommandService
{
    void SetOfflineMode(bool offline);
}

/// <summary>The battery's state, and how often background work should run on it.</summary>
public interface IBatteryAwareService : IDisposable
{
    bool IsLowBattery { get; }
    bool IsCharging { get; }
    double BatteryLevel { get; }
    TimeSpan SignalRHeartbeatInterval { get; }
    TimeSpan? SyncPollInterval { get; }
    event EventHandler<BatteryStateChangedArgs>? BatteryStateChanged;
}
