/*
 * Draws a sales chart by passing each point's label and its amount, converted to double, plus
 * Money.Symbol to the JavaScript function renderApexChart, aimed at a div whose id is unique to
 * this component instance. The first draw is tried after a render, once the div exists in the
 * page. Once a draw has succeeded, each later parameter set redraws the same chart id.
 */
using belvaTo.Shared.Infrastructure.State;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace belvaTo.Admin.Shared.Features.Dashboard.Components;

public class SalesChart : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter] public List<belvaTo.Shared.Models.DTOs.SalesDataPoint>? Data { get; set; }
    /// <summary>
    /// The Guid formatted with N has no hyphens, so the id is a single token, and two charts on one
    /// page never share an element.
    /// </summary>
    private string _chartId = $"sales-chart-{Guid.NewGuid():N}";
    private bool _rendered;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_rendered && Data is not null && Data.Any())
        {
            await RenderAsync();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Parameter updates redraw only after one draw has succeeded. Before that, the
        // after-render path handles drawing.
        if (_rendered && Data is not null && Data.Any())
        {
            await RenderAsync();
        }
    }

    private async Task RenderAsync()
    {
        try
        {
            var labels = Data!.Select(d => d.Label).ToArray();
            var amounts = Data!.Select(d => (double)d.Amount).ToArray();
            await JS.InvokeVoidAsync("renderApexChart", _chartId, labels, amounts, Money.Symbol);
            // Set only after the JavaScript call returns, so a failed call leaves the flag false
            // and the next render tries again.
            _rendered = true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"SalesChart render error: {ex.Message}");
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", _chartId);
        __builder.AddAttribute(2, "style", "width:100%;height:370px;position:relative;");
        __builder.CloseElement();
    }
}
