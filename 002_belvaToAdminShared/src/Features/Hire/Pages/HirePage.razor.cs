/*
 * Loads the shop's open hire bookings and hire settings once, then derives the day's groups and a
 * map from them; the settings dialog can change the map's base without reloading bookings.
 */
using belvaTo.Admin.Shared.Features.Hire.Dialogs;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Pages;

/// <summary>The hire home: what goes out today, what is due back, what is overdue, and the map.</summary>
public partial class HirePage : ComponentBase
{
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IHireService Hire { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;

    private List<HireBookingDto>? _open;
    private HireSettingsDto _settings = new();
    private HireMapDto _map = new();
    private string? _error;

    /// <summary>
    /// Filters again on every enumeration against today's local date, and expects _open to be
    /// loaded. A Booked row whose start date has passed still counts as going out today; a row due
    /// back with no late days is due back, and one with any late days is overdue.
    /// </summary>
    private IEnumerable<(string Title, List<HireBookingDto> Rows)> Groups
    {
        get
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            yield return ("Going out today", _open!.Where(b => b.Status == "Booked" && b.StartDate <= today).ToList());
            yield return ("Due back", _open!.Where(b => b.DueBack && b.DaysLate == 0).ToList());
            yield return ("Overdue", _open!.Where(b => b.DaysLate > 0).ToList());
        }
    }

    protected override async Task OnInitializedAsync()
    {
        var shop = Session.ShopId ?? "";
        var open = await Hire.GetBookingsAsync(shop, status: "open", take: 200);
        // When the bookings fail, settings and map stay at their defaults and _open stays null.
        if (!open.Ok) { _error = open.Error; return; }
        _settings = (await Hire.GetSettingsAsync(shop)).Data ?? new();
        _open = open.Data?.Items ?? [];
        _map = new HireMapDto
        {
            Base = _settings.Base,
            Pins = _open.Where(b => b.Status == "Out" && b.EventLocation is not null)
                .Select(b => new HireMapPinDto { Label = b.BookingNumber, Href = "/admin/hire/bookings/" + b.Id, Location = b.EventLocation! }).ToList(),
        };
    }

    private async Task SettingsAsync()
    {
        var dialog = await Dialogs.ShowAsync<HireSettingsDialog>("Hire settings",
            new DialogParameters<HireSettingsDialog> { { d => d.Settings, _settings } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if (await dialog.Result is { Canceled: false, Data: HireSettingsDto saved })
        {
            _settings = saved;
            // A new map with the saved base and the pins already shown.
            _map = new HireMapDto { Base = saved.Base, Pins = _map.Pins };
        }
    }
}
