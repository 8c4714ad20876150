/*
 * Loads a shop's laundry message settings, lets the manager toggle notification stages and edit
 * the WhatsApp template, then saves them. Apply copies each server reply, from load or save, into
 * the form state, so Dirty always compares against the last saved values.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Laundry.Components;

/// <summary>
/// Manager control: which lifecycle stages send the customer a message, and the approved WhatsApp
/// template. Without a template, those updates still reach the customer by email.
/// </summary>
public partial class LaundryMessagesCard : ComponentBase
{
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ILaundryService Laundry { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private LaundryMessagesDto? _m;
    /// <summary>
    /// Case-insensitive, so "ready" and "Ready" count as one stage.
    /// </summary>
    private HashSet<string> _on = new(StringComparer.OrdinalIgnoreCase);
    private string? _template;
    private string? _error;
    private bool _saving;

    /// <summary>Whether the form differs from what was loaded — to enable Save.</summary>
    private bool Dirty => _m is not null
                          && (!_on.SetEquals(_m.NotifyOn) || (_template ?? "") != (_m.WhatsAppTemplate ?? ""));

    protected override async Task OnInitializedAsync()
    {
        var r = await Laundry.GetMessagesAsync(Session.ShopId ?? "");
        // On failure _m stays null, which keeps Dirty false.
        if (r is { Ok: true, Data: not null }) Apply(r.Data);
        else _error = r.Error ?? "Couldn't load the message settings.";
    }

    private void Apply(LaundryMessagesDto m)
    {
        _m = m;
        // A fresh copy, so toggling never alters _m.NotifyOn, the baseline Dirty compares against.
        _on = new HashSet<string>(m.NotifyOn, StringComparer.OrdinalIgnoreCase);
        _template = m.WhatsAppTemplate;
    }

    private void Toggle(string key)
    {
        // Remove returns false when the key is absent, so one call flips membership.
        if (!_on.Remove(key)) _on.Add(key);
    }

    private async Task SaveAsync()
    {
        _saving = true;
        var r = await Laundry.SaveMessagesAsync(Session.ShopId ?? "",
            new LaundryMessagesInput(_on.ToList(),
                string.IsNullOrWhiteSpace(_template) ? null : _template.Trim()));
        _saving = false;

        if (r is { Ok: true, Data: not null })
        {
            Apply(r.Data);
            // The count comes from the server's saved list: 1 gives "1 stage", 3 gives "3 stages".
            Snackbar.Add(_on.Count == 0
                ? "Saved — customers won't get stage messages"
                : $"Saved — customers hear from you at {_on.Count} stage{(_on.Count == 1 ? "" : "s")}",
                Severity.Success);
        }
        else Snackbar.Add(r.Error ?? "Couldn't save", Severity.Error);
    }
}
