namespace belvaTo.Admin.Shared.Shared.Components.Common;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// The "Built for Africa" mark with the continent behind it and the promise that the app works offline.
/// </summary>
public class BrandTag : ComponentBase
{
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // A null Class concatenates as empty, leaving only a trailing space.
        builder.AddAttribute(1, "class", "ix-brandtag " + Class);
        // The empty alt with aria-hidden keeps the map decorative. The text beside it carries the
        // message.
        builder.AddMarkupContent(2, "<img src=\"_content/belvaTo.Admin.Shared/images/africa.png\" alt aria-hidden=\"true\">\n    ");
        builder.AddMarkupContent(3, "<div><div class=\"ix-brandtag__title\">Built for Africa</div>\n        <div class=\"ix-brandtag__sub\">Works offline. Always reliable.</div></div>");
        builder.CloseElement();
    }
}
