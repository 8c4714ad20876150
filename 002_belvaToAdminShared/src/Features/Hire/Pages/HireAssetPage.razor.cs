/*
 * Loads one hire asset for the session's shop by the route Id and lets its dialogs edit it. Each
 * dialog gets the asset as currently loaded; when one closes with a saved asset, that replaces the
 * shown one with no reload.
 */
using belvaTo.Admin.Shared.Features.Hire.Dialogs;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Pages;

/// <summary>One piece of equipment (the equipment list and the sticker's scan link open it): its state, and its edit and service dialogs.</summary>
public partial class HireAssetPage : ComponentBase
{
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IHireService Hire { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    [Parameter] public string Id { get; set; } = "";

    private HireAssetDto? _asset;
    private string? _error;

    /// <summary>
    /// Runs each time the parameters are set, so moving to another Id loads that asset; a failed
    /// load keeps the error text for the view.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var r = await Hire.FindAssetAsync(Session.ShopId ?? "", Id);
        if (r.Ok) _asset = r.Data; else _error = r.Error;
    }

    private Task EditAsync() => OpenAsync<HireAssetDialog>("Edit equipment", new() { [nameof(HireAssetDialog.Asset)] = _asset });
    private Task PlanAsync() => OpenAsync<HireServicePlanDialog>("Service plan", new() { [nameof(HireServicePlanDialog.Asset)] = _asset });
    private Task ServicedAsync() => OpenAsync<HireServicedDialog>("Serviced", new() { [nameof(HireServicedDialog.Asset)] = _asset });

    private async Task OpenAsync<T>(string title, DialogParameters parameters) where T : IComponent
    {
        var dialog = await Dialogs.ShowAsync<T>(title, parameters, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Only a dialog that was not cancelled and returned a HireAssetDto changes the page; any
        // other result leaves _asset as it was.
        if (await dialog.Result is { Canceled: false, Data: HireAssetDto saved }) _asset = saved;
    }
}
