/*
 * Renders the admin logo in one of three forms. The module setting TimesOnly picks a mark-and-name
 * lockup; otherwise Bar picks between the compact app-bar image and the larger nav image. The
 * component subscribes to change events from ModuleState and UserSession when it initializes,
 * repaints on each event, and detaches the handlers in Dispose.
 */
namespace belvaTo.Admin.Shared.Shared.Components.Common;

using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// The brand for both the full nav and a compressed app bar. It re-renders itself when the module state or the user session changes, so the Times
/// lockup follows the installation's setting at once.
/// </summary>
public class AdminBrand : ComponentBase, IDisposable
{
    [Parameter] public bool Bar { get; set; }
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ModuleState Modules { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // TimesOnly is checked first, so it overrides Bar, and Bar then only adds the
        // ix-brand--bar modifier class.
        if (Modules.TimesOnly)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "ix-brand " + (Bar ? "ix-brand--bar" : ""));
            builder.AddMarkupContent(2, "<img class=\"ix-brand__mark\" src=\"_content/belvaTo.Admin.Shared/images/times-mark.webp\" width=\"40\" height=\"40\" alt>\n        ");
            builder.AddMarkupContent(3, "<span class=\"ix-brand__name\">Times<b>by miveVex</b></span>");
            builder.CloseElement();
        }
        else if (Bar)
        {
            builder.AddMarkupContent(4, "<img src=\"_content/belvaTo.Admin.Shared/images/logo-admin-bar.png\" alt=\"belvaTo Admin\" class=\"appbar-logo-img\">");
        }
        else
        {
            builder.AddMarkupContent(5, "<img src=\"_content/belvaTo.Admin.Shared/images/logo-admin.png\" alt=\"belvaTo Admin Portal\" class=\"nav-logo-img\" style=\"height:92px;width:auto;max-width:260px;object-fit:contain;display:block;flex-shrink:0\">");
        }
    }

    protected override void OnInitialized()
    {
        // These handlers must be removed in Dispose, or the injected services keep a reference and
        // call Refresh on a disposed component.
        Modules.Changed += Refresh;
        Session.OnChange += Refresh;
    }

    /// <summary>
    /// Events can be raised off the renderer's context, so StateHasChanged is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Modules.Changed -= Refresh;
        Session.OnChange -= Refresh;
    }
}
