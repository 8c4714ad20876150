/*
 * Shows a sticky warning strip with the rounded battery percentage while the injected battery
 * service reports low battery, and renders nothing otherwise. OnInitialized seeds the two fields
 * from the service's current values and then subscribes to its state-change event. Each event
 * overwrites the same two fields and queues a re-render on the component's dispatcher. Dispose
 * removes the handler so the service stops calling back into this instance.
 */
using belvaTo.POS.Hybrid.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace belvaTo.POS.Hybrid.Shared.Components;

/// <summary>
/// Sticky battery warning. Shows while the battery service reports low battery.
/// Subscribes to IBatteryAwareService.BatteryStateChanged so it updates as soon
/// as the battery state changes.
/// </summary>
public class BatteryStatusBanner : ComponentBase, IDisposable
{
    [Inject] private IBatteryAwareService Battery { get; set; } = default!;

    private bool   _isLowBattery;
    /// <summary>
    /// Percent on a 0–100 scale, already rounded: the service's level is multiplied by 100, so a
    /// level of 0.153 is stored as 15.
    /// </summary>
    private double _batteryPct = 100;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_isLowBattery)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "pos-alert pos-alert--warning row gap-2 battery-banner");
            __builder.AddAttribute(2, "role", "status");
            __builder.AddAttribute(3, "style", "border-radius:0;border-left:0;border-right:0;position:sticky;top:0;z-index:100;padding:10px 16px");
            __builder.OpenComponent<belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(4);
            __builder.AddComponentParameter(5, "Name", "battery");
            __builder.AddComponentParameter(6, "Size", 16);
            __builder.AddComponentParameter(7, "Class", "shrink-0");
            __builder.CloseComponent();
            __builder.AddMarkupContent(8, "\n        ");
            __builder.OpenElement(9, "span");
            __builder.OpenElement(10, "strong");
            __builder.AddContent(11, "Low battery (");
            __builder.AddContent(12,(Math.Round(_batteryPct)));
            __builder.AddMarkupContent(13, "%) — power-saving mode is on.");
            __builder.CloseElement();
            __builder.AddContent(14, " Background sync is paused. Connect to power when you can.");
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        // Seeding from the current values before subscribing lets the first render show the right
        // state without waiting for a change event.
        _isLowBattery = Battery.IsLowBattery;
        _batteryPct   = Math.Round(Battery.BatteryLevel * 100);
        Battery.BatteryStateChanged += OnBatteryChanged;
    }

    private void OnBatteryChanged(object? sender, BatteryStateChangedArgs e)
    {
        _isLowBattery = e.IsLowBattery;
        _batteryPct   = Math.Round(e.BatteryLevel * 100);
        // The event can arrive outside the renderer's synchronization context, so the re-render is
        // queued through InvokeAsync instead of calling StateHasChanged directly.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
        => Battery.BatteryStateChanged -= OnBatteryChanged;
}
