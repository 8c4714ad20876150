namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>The alarm the owner hears while an approval waits.</summary>
public interface IApprovalAlertSound
{
    Task StartAsync();
    Task StopAsync();
}
