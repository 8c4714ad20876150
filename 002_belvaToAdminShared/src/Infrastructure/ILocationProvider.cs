using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>Where the device is now; null when it can't tell (no fix, no permission).</summary>
public interface ILocationProvider
{
    Task<GeoPointDto?> GetCurrentAsync();
}
