using belvaTo.Admin.Shared.Shared.Layouts;

namespace belvaTo.Admin.Shared.Shared.Layouts
{
    /// <summary>
    /// Empty layout used for pages that do not use the main admin shell.
    /// </summary>
    public class EmptyLayout : Microsoft.AspNetCore.Components.LayoutComponentBase
    {
        /// <summary>
        /// Renders nothing but the page body, so pages using this layout get no admin navigation or
        /// chrome around them.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.AddContent(0, Body);
        }
    }
}
