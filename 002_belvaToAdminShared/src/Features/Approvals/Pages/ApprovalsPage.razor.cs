/*
 * Shows the current shop's approval requests and keeps the list current. On start it subscribes to
 * the approval center's change event, then loads the list through the approvals API. Each change
 * event reloads the list on the component's dispatcher and re-renders, and disposal unsubscribes.
 */
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Approvals.Pages;

public partial class ApprovalsPage : IDisposable
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ApprovalCenter Center { get; set; } = default!;
    [Inject] private IApprovalsApi Api { get; set; } = default!;

    /// <summary>
    /// Null until the first load ends; after that, success and failure both assign a list.
    /// </summary>
    private List<ApprovalDto>? _items;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before loading means a change raised during the first load still triggers a
        // reload.
        Center.Changed += Reload;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // A missing shop id is sent as an empty string.
            var r = await Api.ListAsync(Session.ShopId ?? "", false);
            _items = r.Data ?? new();
        }
        catch (Exception ex)
        {
            _items = new();
            Snackbar.Add(ex.ToUserMessage(), Severity.Error);
        }
    }

    /// <summary>
    /// The event may fire outside the render context, so InvokeAsync dispatches it. LoadAsync
    /// catches its own errors.
    /// </summary>
    private void Reload() => _ = InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    /// <summary>
    /// A "Pending" item whose IsPending is false, or any unknown status, shows "Nobody answered".
    /// </summary>
    private static string StatusText(ApprovalDto a) => a.Status switch
    {
        "Approved" => "Approved by " + a.DecidedByName,
        "Declined" => "Declined by " + a.DecidedByName,
        "Pending" when a.IsPending => "Waiting",
        "Cancelled" => "Cancelled at the till",
        _ => "Nobody answered"
    };

    private static Color StatusColor(ApprovalDto a) => a.Status switch
    {
        "Approved" => Color.Success,
        "Declined" => Color.Error,
        "Pending" when a.IsPending => Color.Warning,
        _ => Color.Default
    };

    /// <summary>
    /// Unsubscribing stops the center from keeping this page alive after it is removed.
    /// </summary>
    public void Dispose() => Center.Changed -= Reload;
}
