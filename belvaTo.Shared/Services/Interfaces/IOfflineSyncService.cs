namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Work done offline, and bringing it in line once back online.</summary>
public interface IOfflineSyncService
{
}
