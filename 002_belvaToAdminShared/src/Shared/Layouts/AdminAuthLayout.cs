/*
 * A Blazor layout that renders only the routed page's Body, adding no surrounding markup.
 */
using Microsoft.AspNetCore.Components;

namespace belvaTo.Admin.Shared.Shared.Layouts;

public class AdminAuthLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddContent(0, Body);
    }
}
