/*
 * Code-behind for an approval alert that redraws whenever Center raises Changed, starts Center
 * after the first render, and sends approve or decline decisions through it, reporting each
 * outcome in a snackbar.
 */
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Approvals.Components;

public partial class ApprovalAlert : IDisposable
{
    private string? _declining;
    private bool _busy;

    protected override void OnInitialized() => Center.Changed += Refresh;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await Center.StartAsync();
    }

    /// <summary>
    /// InvokeAsync marshals the redraw onto the renderer, since Changed may fire from another
    /// thread.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    private async Task Decide(ApprovalDto a, bool approve)
    {
        _busy = true;
        // Only declines send a reason, trimmed; approvals pass null.
        var (ok, error) = await Center.DecideAsync(a.Id, approve, approve ? null : _reason.Trim());
        _busy = false;
        _declining = null;

        Snackbar.Add(ok
            ? (approve ? $"Approved — {a.RequestedByName} can carry on" : "Declined — the till has been told")
            : (error ?? "That didn't go through."),
            ok ? Severity.Success : Severity.Warning);
    }

    private static string Ago(DateTime at)
    {
        var seconds = (int)(DateTime.UtcNow - at).TotalSeconds;
        // For example, 125 seconds shows "2 min ago", and a future timestamp clamps to "0s ago".
        return seconds >= 60 ? $"{seconds / 60} min ago" : $"{Math.Max(0, seconds)}s ago";
    }

    private static string Left(ApprovalDto a)
    {
        var seconds = (int)Math.Max(0, (a.ExpiresAt - DateTime.UtcNow).TotalSeconds);
        // For example, 75 seconds left gives "1:15", and an expired approval shows "0:00".
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>
    /// Unsubscribing stops Center from calling Refresh on a removed component.
    /// </summary>
    public void Dispose() => Center.Changed -= Refresh;
}
