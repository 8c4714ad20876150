namespace belvaTo.Shared.Sync;

public enum CloudSyncDecision { Sync, AlwaysToday, Decline }

/// <summary>A question to the user: send this many waiting records over mobile data?</summary>
public sealed class CloudSyncConsentRequest(int pendingRecords)
{
    public int PendingRecords { get; } = pendingRecords;
    public TaskCompletionSource<CloudSyncDecision> Decision { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>When the device may send its queue to the cloud.</summary>
public interface ICloudSyncPolicy
{
    /// <summary>True when an upload needs no one's say: online and not on metered data.</summary>
    bool CanUploadSilently { get; }

    /// <summary>Raised on metered data with records waiting; the handler answers through <c>Decision</c>.</summary>
    event Func<CloudSyncConsentRequest, Task>? ConsentRequested;

    Task<bool> MayUploadNowAsync(int pendingRecords);
}

/// <summary>
/// Uploads freely on unmetered networks; on metered data only with records waiting and the
/// user's yes (or their "don't ask again today"); never offline.
/// </summary>
public sealed class CloudSyncPolicy(INetworkMonitor monitor) : ICloudSyncPolicy
{
    private DateTime _allowedDay = DateTime.MinValue;

    public bool CanUploadSilently => monitor.HasInternet && !monitor.IsMetered;

    public event Func<CloudSyncConsentRequest, Task>? ConsentRequested;

    public async Task<bool> MayUploadNowAsync(int pendingRecords)
    {
        if (!monitor.HasInternet) return false;
        if (!monitor.IsMetered) return true;
        if (pendingRecords <= 0) return false;
        if (_allowedDay == DateTime.Today) return true;
        var ask = ConsentRequested;
        if (ask is null) return false;
        var request = new CloudSyncConsentRequest(pendingRecords);
        await ask(request);
        var decision = await request.Decision.Task;
        if (decision == CloudSyncDecision.AlwaysToday) _allowedDay = DateTime.Today;
        return decision != CloudSyncDecision.Decline;
    }
}
