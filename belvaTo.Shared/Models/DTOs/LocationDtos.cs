namespace belvaTo.Shared.Models.DTOs;

/// <summary>A point on the map, with how sure the fix is.</summary>
public record GeoPointDto(double Latitude, double Longitude, double? AccuracyMetres = null)
{
    /// <summary>The selfie sent with a clocking from here.</summary>
    public string? PhotoId { get; init; }
    public double? DistanceToSiteMetres { get; init; }
}
