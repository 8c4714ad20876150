/*
 * Looks up a scanned asset number in the current shop's equipment and redirects to the matching
 * record. Each time parameters are set, the route number goes through HireQty.NumberFrom, falling
 * back to the raw value, and is passed with the session's shop id to the hire service. On success
 * the page replaces its own history entry with the equipment page. On failure it stores a message
 * in _error, and the render method then shows an error state with a link to the equipment list
 * instead of the loading skeleton.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using belvaTo.Admin.Shared.Shared.Components.Common;

namespace belvaTo.Admin.Shared.Features.Hire.Pages;

/// <summary>The durable QR target for a piece of equipment's serial / asset number:
/// <c>/admin/hire/a/{number}</c>. Scan → if it belongs to this device's shop, open that
/// asset; otherwise show a not-found with a way back.</summary>
[Route("/admin/hire/a/{Number}")]
public class HireScanPage : ComponentBase
{
    private const string QrIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><path d=\"M15,21h-2v-2h2V21z M13,14h-2v5h2V14z M21,12h-2v4h2V12z M19,10h-2v2h2V10z M7,12H5v2h2V12z M5,10H3v2h2V10z M12,5h2V3h-2V5 z M4.5,4.5v3h3v-3H4.5z M8,9H4C3.45,9,3,8.55,3,8V4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C9,8.55,8.55,9,8,9z M4.5,16.5v3h3v-3 H4.5z M8,21H4c-0.55,0-1-0.45-1-1v-4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C9,20.55,8.55,21,8,21z M16.5,4.5v3h3v-3H16.5z M20,9 h-4c-0.55,0-1-0.45-1-1V4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C21,8.55,20.55,9,20,9z M19,19v-3l-4,0v2h2v3h4v-2H19z M17,12 l-4,0v2h4V12z M13,10H7v2h2v2h2v-2h2V10z M14,9V7h-2V5h-2v4L14,9z M6.75,5.25h-1.5v1.5h1.5V5.25z M6.75,17.25h-1.5v1.5h1.5V17.25z M18.75,5.25h-1.5v1.5h1.5V5.25z\"/>";

    /// <summary>
    /// Null means the lookup is still running or has succeeded. Any non-null value switches
    /// rendering from the skeleton to the error state.
    /// </summary>
    private string? _error;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IHireService Hire { get; set; } = null!;

    [Parameter] public string Number { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Number);
            title.AddMarkupContent(3, " — iNdex Admin");
        }));
        builder.CloseComponent();

        // Returning here keeps the skeleton from drawing underneath the error state.
        if (_error != null)
        {
            builder.OpenComponent<EmptyState>(4);
            builder.AddComponentParameter(5, "IsError", true);
            builder.AddComponentParameter(6, "Icon", QrIcon);
            builder.AddComponentParameter(7, "Title", "Couldn't open " + Number);
            builder.AddComponentParameter(8, "Message", _error);
            builder.AddComponentParameter(9, "ActionText", "Equipment");
            builder.AddComponentParameter(10, "OnAction",
                EventCallback.Factory.Create(this, () => Nav.NavigateTo("/admin/hire/equipment")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<DataTableSkeleton>(11);
        builder.AddComponentParameter(12, "Rows", 4);
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter change, so a new Number starts a fresh lookup. A null shop id in the
    /// session is sent as an empty string.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Bare-number normalisation lives in HireQty.
        var r = await Hire.FindAssetAsync(Session.ShopId ?? "", HireQty.NumberFrom(Number) ?? Number);
        // A failed result and a successful one with no data both count as not found. The default
        // text is used only when the service gives no error.
        if (!r.Ok || r.Data is null) { _error = r.Error ?? "Not found in this shop's equipment."; return; }
        // With replace: true the scan URL leaves history, so Back skips this redirect page.
        Nav.NavigateTo($"/admin/hire/equipment/{r.Data.Id}", forceLoad: false, replace: true);
    }
}
