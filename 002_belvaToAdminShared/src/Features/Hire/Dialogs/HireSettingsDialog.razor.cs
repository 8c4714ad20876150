/*
 * Backs a dialog for editing a shop's hire settings: waiver percent, service intervals and an
 * optional base location. OnInitialized copies the incoming Settings into private fields. The map
 * tap, address search and device-location handlers each set the coordinates, and the last two also
 * rebuild _mapData to recentre the map. SaveAsync sends the fields to the hire service, then
 * either closes the dialog with the saved settings or shows the error and stays open.
 */
using belvaTo.Admin.Shared.Features.Hire.Components;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Dialogs;

public partial class HireSettingsDialog
{
    #region cascading parameters

    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    #endregion

    #region parameters

    /// <summary>The hire settings in effect — the dialog opens on these.</summary>
    [Parameter]
    public HireSettingsDto Settings { get; set; } = new();

    #endregion

    #region services

    [Inject]
    private ILocationProvider Location { get; set; } = default!;

    [Inject]
    private UserSession Session { get; set; } = default!;

    [Inject]
    private IHireService Hire { get; set; } = default!;

    #endregion

    #region fields

    private double? _lat;
    private double? _lng;
    private string _address = "";
    private decimal _waiver;
    private int _serviceDays;
    private int _serviceHires;
    private HireMapDto _mapData = new();
    private HireMap? _map;
    private string _label = "";
    private bool _busy;
    private bool _locating;
    private string? _error;

    #endregion

    protected override void OnInitialized()
    {
        _waiver = Settings.WaiverPercent;
        // Missing intervals become 0 here, so a save sends 0 rather than null for them.
        _serviceDays = Settings.ServiceEveryDays.GetValueOrDefault();
        _serviceHires = Settings.ServiceEveryHires.GetValueOrDefault();

        HireLocationDto? b = Settings.Base;
        if (b != null)
        {
            _lat = b.Lat;
            _lng = b.Lng;
            _label = b.Label ?? "";

            // Anchor the map on the saved point.
            _mapData = new HireMapDto { Base = b };
        }
    }

    /// <summary>The owner tapped the map — pin there.</summary>
    private void Picked((double Lat, double Lng) p)
    {
        _lat = p.Lat;
        _lng = p.Lng;
        // Leaves _mapData unchanged, so only the pinned coordinates move, not the map's base.
        StateHasChanged();
    }

    /// <summary>They picked an address — centre there.</summary>
    private void Found(PlaceFoundDto p)
    {
        _lat = p.Lat;
        _lng = p.Lng;
        if (string.IsNullOrWhiteSpace(_label))
        {
            // Fills the label only when it is blank, using the first comma-separated part: "12
            // High St, Leeds" gives "12 High St"; an address without commas is used whole.
            _label = p.Address.Split(',')[0].Trim();
        }

        _mapData = new HireMapDto { Base = new HireLocationDto { Lat = p.Lat, Lng = p.Lng, Label = _label } };
    }

    /// <summary>
    /// Use where they are. The location provider reads the device's position.
    /// </summary>
    private async Task HereAsync()
    {
        _locating = true;
        _error = null;
        GeoPointDto? p = await Location.GetCurrentAsync();
        // Cleared before the null check so the failure path also ends the locating state.
        _locating = false;

        if (p == null)
        {
            _error = "Couldn't get your location. Allow location for iNdex, or tap the map instead.";
            return;
        }

        _lat = p.Latitude;
        _lng = p.Longitude;
        _mapData = new HireMapDto { Base = new HireLocationDto { Lat = p.Latitude, Lng = p.Longitude, Label = _label } };
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;

        CreditResult<HireSettingsDto> r = await Hire.SaveSettingsAsync(
            Session.ShopId ?? "",
            new HireSettingsInput(
                _waiver,
                _lat is { } lat && _lng is { } lng ? new HireLocationInput(lat, lng, string.IsNullOrWhiteSpace(_label) ? null : _label.Trim()) : null,
                _serviceDays,
                _serviceHires));

        // Reset before checking the result so a failed save leaves the form usable again.
        _busy = false;

        if (!r.Ok || r.Data == null)
        {
            _error = r.Error;
            return;
        }

        // Keep the current maps key when the saved settings come back without one.
        r.Data.MapsKey ??= Settings.MapsKey;

        // The caller receives the saved settings as the dialog result.
        MudDialog.Close(DialogResult.Ok(r.Data));
    }
}
