/*
 * Serves the root route and picks the home surface from ModuleState. On initialisation it
 * subscribes to Changed and awaits the module load; until that finishes, only a progress bar
 * renders. After that it shows the Times, Laundry or Hire home, or DashboardPage by default, and
 * re-renders on each Changed event.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Admin.Shared.Features.Hire.Pages;
using belvaTo.Admin.Shared.Features.Laundry.Pages;
using belvaTo.Admin.Shared.Features.Workforce.Components;

namespace belvaTo.Admin.Shared.Features.Dashboard.Pages;

[Route("/")]
public class HomePage : ComponentBase, IDisposable
{
    [Inject] private ModuleState Modules { get; set; } = null!;

    // Until the first module load pass has finished, a progress bar is shown
    // instead of the default sales dashboard, so that the dashboard does not
    // flash up before the module-specific home surface replaces it.
    private bool _ready;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_ready)
        {
            builder.OpenComponent<MudProgressLinear>(0);
            builder.AddComponentParameter(1, "Indeterminate", true);
            builder.AddComponentParameter(2, "Color", Color.Primary);
            builder.AddComponentParameter(3, "Class", "mt-2");
            builder.CloseComponent();
            return;
        }

        // Times replaces the dashboard with no link back. Laundry and Hire add a Sales dashboard
        // link below their page, and any other value falls to DashboardPage.
        switch (Modules.Home)
        {
            case ModuleState.HomeKind.Times:
                builder.OpenComponent<TimesHome>(4);
                builder.CloseComponent();
                break;
            case ModuleState.HomeKind.Laundry:
                builder.OpenComponent<LaundryPage>(5);
                builder.CloseComponent();
                AddSalesDashboardLink(builder, 6);
                break;
            case ModuleState.HomeKind.Hire:
                builder.OpenComponent<HirePage>(7);
                builder.CloseComponent();
                AddSalesDashboardLink(builder, 8);
                break;
            default:
                builder.OpenComponent<DashboardPage>(9);
                builder.CloseComponent();
                break;
        }
    }

    private static void AddSalesDashboardLink(RenderTreeBuilder builder, int sequence)
    {
        // The region gives the helper its own sequence numbers, so its 0 to 8 never clash with the
        // caller's numbers, whether it is placed at 6 or at 8.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-end mt-2");
        builder.OpenComponent<MudButton>(2);
        builder.AddComponentParameter(3, "Variant", Variant.Text);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.AddComponentParameter(5, "EndIcon", """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M9.29 6.71c-.39.39-.39 1.02 0 1.41L13.17 12l-3.88 3.88c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0l4.59-4.59c.39-.39.39-1.02 0-1.41L10.7 6.7c-.38-.38-1.02-.38-1.41.01z"/>""");
        builder.AddComponentParameter(6, "Href", "/dashboard");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(8, "Sales dashboard")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the await means a Changed event raised during loading still triggers
        // a re-render.
        Modules.Changed += OnChanged;
        // A load failure is swallowed, so _ready is still set and the page shows whatever
        // Modules.Home then holds instead of spinning forever.
        try { await Modules.EnsureLoadedAsync(false); } catch { }
        _ready = true;
    }

    /// <summary>
    /// InvokeAsync moves StateHasChanged onto the renderer's context in case Changed is raised
    /// outside it.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Modules.Changed -= OnChanged;
}
