namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's staff as known on this device.</summary>
public interface IStaffDirectory
{
    /// <summary>Brings the device's staff list in line with the cloud's.</summary>
    Task SyncWithCloudAsync(string shopId);
}
