/*
 * Shows a load-shedding warning with the stage and an optional end time when the backend reports
 * an active status for the session's shop, and renders nothing otherwise. On init it returns at
 * once unless the country feature check for "loadshedding" passes. Otherwise it polls once, then
 * starts a timer that re-polls every five minutes on the component's dispatcher and re-renders.
 * The three display fields are written only by PollAsync, and Dispose sets _disposed and stops the
 * timer.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace belvaTo.POS.Hybrid.Shared.Components;

/// <summary>
/// Warning banner for load shedding. Polls the backend on mount and every
/// five minutes; renders nothing while the country doesn't run shedding or no
/// alert is active. The banner is informational — sales keep working offline.
/// </summary>
public class LoadSheddingBanner : ComponentBase, IDisposable
{
    [Inject] private UserSession State { get; set; } = default!;
    [Inject] private ILoadSheddingApi LoadApi { get; set; } = default!;

    private bool _isActive;
    private int _stage;
    private string _endTime = "";
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Read by the timer callback so a tick arriving after Dispose skips polling.
    /// </summary>
    private bool _disposed;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_isActive)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "pos-alert pos-alert--warning row gap-2");
            __builder.AddAttribute(2, "role", "status");
            __builder.AddAttribute(3, "style", "border-radius:0;border-left:0;border-right:0;margin-bottom:0;padding:10px 16px");
            __builder.OpenComponent<belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(4);
            __builder.AddComponentParameter(5, "Name", "zap");
            __builder.AddComponentParameter(6, "Size", 16);
            __builder.AddComponentParameter(7, "Class", "shrink-0");
            __builder.CloseComponent();
            __builder.AddMarkupContent(8, "\n        ");
            __builder.OpenElement(9, "span");
            __builder.OpenElement(10, "strong");
            __builder.AddMarkupContent(11, "Load shedding — stage ");
            __builder.AddContent(12, _stage);
            __builder.CloseElement();
            // The end-time clause is omitted when _endTime is empty, as it is when no status entry
            // came back.
            __builder.AddContent(13, string.IsNullOrEmpty(_endTime) ? "" : ", ends " + _endTime);
            __builder.AddContent(14, ". Battery backup recommended; the till keeps selling offline.");
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Without the feature no poll runs and no timer is created, so Dispose has nothing to
        // stop.
        if (!CountryFeatures.For(State, "loadshedding")) return;

        await PollSafeAsync();

        // The first tick fires five minutes after start, then every five minutes. The callback
        // runs on a thread-pool thread, so polling and re-rendering are moved onto the component's
        // dispatcher with InvokeAsync.
        _timer = new System.Threading.Timer(async _ =>
        {
            if (_disposed) return;
            try
            {
                await InvokeAsync(async () =>
                {
                    await PollSafeAsync();
                    StateHasChanged();
                });
            }
            catch
            {
                // the component may already be gone
            }
        }, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    private async Task PollSafeAsync()
    {
        // Any failure leaves the fields at their previous values, so the banner keeps showing the
        // last known status.
        try { await PollAsync(); }
        catch { /* status probe — never let a failure surface to the cashier */ }
    }

    private async Task PollAsync()
    {
        // A missing shop id is sent as an empty string.
        var r = await LoadApi.GetCurrentStatusAsync(State.CurrentShopId ?? "");
        // Only the first status entry is read. A null response, null Data or an empty list yields
        // inactive, stage 0 and an empty end time. "HH:mm" is 24-hour, so an end of 6:30 pm shows
        // as "18:30".
        _isActive = r?.Data?.FirstOrDefault()?.IsActive ?? false;
        _stage    = r?.Data?.FirstOrDefault()?.Stage ?? 0;
        _endTime  = r?.Data?.FirstOrDefault()?.EndsAt.ToString("HH:mm") ?? "";
    }

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
    }
}
