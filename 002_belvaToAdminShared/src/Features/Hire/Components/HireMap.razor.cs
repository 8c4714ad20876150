using System.Globalization;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.Admin.Shared.Features.Hire.Components;

/// <summary>The hire map: the base and the pins, and with <see cref="Pick"/> a tap that places a point.</summary>
public partial class HireMap : ComponentBase
{
    [Parameter] public HireMapDto Map { get; set; } = new();
    /// <summary>The map renderer's key; the plain stand-in needs none.</summary>
    [Parameter] public string? MapsKey { get; set; }
    [Parameter] public string Height { get; set; } = "320px";
    [Parameter] public bool Pick { get; set; }
    [Parameter] public EventCallback<(double Lat, double Lng)> OnPicked { get; set; }

    private const double Pad = 0.01;
    private double _south, _west, _north, _east;

    protected override void OnParametersSet()
    {
        var points = Map.Pins.Select(p => p.Location).Append(Map.Base).OfType<HireLocationDto>().ToList();
        if (points.Count == 0) { _south = -26.3; _north = -26.1; _west = 27.9; _east = 28.1; return; }
        _south = points.Min(p => p.Lat) - Pad; _north = points.Max(p => p.Lat) + Pad;
        _west = points.Min(p => p.Lng) - Pad; _east = points.Max(p => p.Lng) + Pad;
    }

    /// <summary>Where a point sits in the box, as CSS percentages.</summary>
    private string Place(HireLocationDto p) => string.Format(CultureInfo.InvariantCulture,
        "left:{0:0.##}%;top:{1:0.##}%", (p.Lng - _west) / (_east - _west) * 100, (_north - p.Lat) / (_north - _south) * 100);

    /// <summary>A tap in picking mode becomes a point, by its place in the box (a 320-pixel-square box is assumed).</summary>
    private async Task ClickAsync(MouseEventArgs e)
    {
        if (!Pick) return;
        double x = Math.Clamp(e.OffsetX / 320.0, 0, 1), y = Math.Clamp(e.OffsetY / 320.0, 0, 1);
        var lat = _north - y * (_north - _south);
        var lng = _west + x * (_east - _west);
        Map = new HireMapDto { Base = new HireLocationDto { Lat = lat, Lng = lng, Label = Map.Base?.Label }, Pins = Map.Pins };
        await OnPicked.InvokeAsync((lat, lng));
    }
}
