/*
 * Reports the device as always online and never raises the connectivity-changed event.
 */
namespace belvaTo.Admin.Hybrid.Infrastructure;

public class AdminConnectivityService : belvaTo.Shared.Services.Interfaces.IConnectivityService
{
    public bool IsOnline => true;
    public event Action<bool>? OnConnectivityChanged;
}
