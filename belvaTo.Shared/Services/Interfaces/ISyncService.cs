namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The queue of changes made on this device that still have to reach the cloud.</summary>
public interface ISyncService
{
    Task<int> GetPendingCountAsync();

    /// <summary>Sends the queued rows for a shop; the answer says how many went.</summary>
    Task<int> SyncAsync(string? shopId);
}
