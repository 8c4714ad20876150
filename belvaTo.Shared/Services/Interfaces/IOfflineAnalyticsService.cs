namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Sales figures worked out from the device's own tables while offline.</summary>
public interface IOfflineAnalyticsService
{
}
