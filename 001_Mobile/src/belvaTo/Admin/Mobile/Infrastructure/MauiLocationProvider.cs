/*
 * Asks the platform's location service for one best-accuracy fix, waiting up to ten seconds, and
 * returns it as a GeoPointDto with its accuracy, or null.
 */
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Admin.Mobile.Infrastructure;

/// <summary>The device's position from the platform's location service; null without a fix or permission.</summary>
public sealed class MauiLocationProvider : ILocationProvider
{
    public async Task<GeoPointDto?> GetCurrentAsync()
    {
        try
        {
            var fix = await Geolocation.Default.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10)));
            return fix is null ? null : new GeoPointDto(fix.Latitude, fix.Longitude, fix.Accuracy);
        }
        catch (Exception ex)
        {
            // Any failure is logged and answered with null, so callers handle it the same way as
            // having no fix.
            FileLogger.Error("[Location] " + ex.Message);
            return null;
        }
    }
}
