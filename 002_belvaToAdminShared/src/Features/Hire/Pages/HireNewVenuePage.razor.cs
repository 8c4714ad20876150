using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Pages;

/// <summary>
/// Place tables at a venue — the admin side of the "tables on a site" model (there is
/// no booking here; tables sit at the venue and earn rent or a share of its coins).
///
/// **Flow:** 1 the venue (name, who to chat, where — address search or "I'm at the
/// venue now" to pin its location) · 2 which tables · 3 the deal (a share of the coins
/// the venue earns, or open rent + billing cycle) · placed.
/// </summary>
public partial class HireNewVenuePage : ComponentBase
{
    /// <summary>
    /// Optional — when a card's "Place it" passes an asset id, that table comes
    /// pre-ticked. The rest of the register is there to be filled in.
    /// </summary>
    [SupplyParameterFromQuery]
    public string? Asset { get; set; }

    [Inject] private ILocationProvider Location { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IHireService Hire { get; set; } = null!;

    // The tables the venue takes.
    private readonly HashSet<string> _picked = new();
    private List<HireAssetDto>? _assets;

    // The venue
    private string _venue = "";
    private string _contact = "";
    private string _phone = "";
    private string _address = "";
    private double? _lat, _lng;

    // The deal
    private string _kind = "CoinShare";
    private decimal _share = 60m;
    private decimal _rent;
    private string _every = "Month";
    private int _collectEvery = 7;
    private DateTime? _start = DateTime.Today;
    private string? _notes = "";

    private bool _saving, _locating;
    private string? _error;

    /// <summary>
    /// Sent with the request so a retried Place returns the same rows instead of
    /// creating a second venue.
    /// </summary>
    private readonly string _op = Guid.NewGuid().ToString("N");

    private string ShopId => Session.ShopId ?? "";

    protected override async Task OnInitializedAsync()
    {
        // The forecourt = what's at base, waiting.
        var assets = await Hire.GetAssetsAsync(ShopId, availableOnly: false);
        // Every asset is fetched and filtered here to Status "Available"; a null Data gives an
        // empty list, which shows the "nothing at the base" message rather than the skeleton.
        _assets = (assets.Data ?? []).Where(a => a.Status == "Available").ToList();
        // The query asset is ticked only if it is among the available tables, so an unknown or
        // placed id is ignored.
        if (!string.IsNullOrEmpty(Asset) && _assets.Any(a => a.Id == Asset))
            _picked.Add(Asset);
    }

    private void Toggle(string id)
    {
        // Remove returns false when the id was not picked, so one call toggles either way.
        if (!_picked.Remove(id)) _picked.Add(id);
    }

    /// <summary>
    /// Pins the venue's location from where the device is now.
    /// </summary>
    private async Task HereAsync()
    {
        _locating = true;
        _error = null;
        var p = await Location.GetCurrentAsync();
        _locating = false;
        // A null fix leaves any earlier pin in place; only the error is shown.
        if (p is null) { _error = "Couldn't get your location. Allow location for iNdex and try again."; return; }
        _lat = p.Latitude; _lng = p.Longitude;
    }

    private void Found(PlaceFoundDto p) { _lat = p.Lat; _lng = p.Lng; _error = null; }

    private async Task SaveAsync()
    {
        _error = null;
        _saving = true;

        // _op is made once per page instance, so pressing Place again after a failure sends the
        // same key; a fresh page visit gets a new key.
        var res = await Hire.PlaceAsync(ShopId, new HirePlacementInput(
            _op,
            _venue.Trim(),
            Clean(_contact),
            Clean(_phone),
            Clean(_address),
            _lat is { } la && _lng is { } lo ? new HireLocationInput(la, lo, Clean(_address) ?? _venue.Trim()) : null,
            _kind,
            _kind == "CoinShare" ? _share : 0,
            _kind == "Rent" ? _rent : decimal.Zero,
            _every,
            _collectEvery,
            _start is { } st ? DateOnly.FromDateTime(st) : null,
            _picked.ToList(),
            Clean(_notes)));

        _saving = false;

        // A reply marked Ok but without data still counts as a failure.
        if (!res.Ok || res.Data is null) { _error = res.Error ?? "Not saved."; return; }

        Snackbar.Add($"{res.Data.PlacementNumber}: {res.Data.Items.Count} placed at {res.Data.VenueName}", Severity.Success);
        Nav.NavigateTo($"/admin/hire/venues/{res.Data.Id}");
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, so the server never sees empty strings.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
