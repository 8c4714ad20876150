namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Work done offline, and bringing it in line once back online.</summary>
public interface IOfflineSyncService
{
    /// <summary>Sends everything this device queued for the signed-in shop; the answer says how many went.</summary>
    Task<int> SyncAllAsync();
}
