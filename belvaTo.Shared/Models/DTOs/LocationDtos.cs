namespace belvaTo.Shared.Models.DTOs;

/// <summary>A point on the map, with how sure the fix is.</summary>
public record GeoPointDto(double Latitude, double Longitude, double? AccuracyMetres = null);
