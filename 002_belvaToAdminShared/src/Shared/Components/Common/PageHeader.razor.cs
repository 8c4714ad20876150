/*
 * Renders a page's header row: an h1 with an optional icon and inline addon, an optional subtitle
 * paragraph plus free subtitle content, and an optional actions area. A style block that lays out
 * the row follows it. BuildRenderTree builds the markup straight from the parameters. The styles
 * are emitted with every instance, after the header element. A style element's rules apply to the
 * whole document, so they style any matching ph- classes on the page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace belvaTo.Admin.Shared.Shared.Components.Common;

public class PageHeader : ComponentBase
{
    /// <summary>
    /// Layout rules for the classes emitted below. A button inside Actions that carries the
    /// ph-refresh class gets the compact round treatment on narrow screens.
    /// </summary>
    private const string Styles =
        "<style>\r\n" +
        "    .ph-row { display: flex; justify-content: space-between; align-items: flex-start; flex-wrap: wrap; gap: 12px 16px; }\r\n" +
        "    .ph-titles { flex: 1 1 280px; min-width: 0; }\r\n" +
        "    .ph-actions { display: flex; gap: 8px; flex-wrap: wrap; align-items: center; justify-content: flex-end; }\r\n" +
        "\r\n" +
        "    /* Phones: actions share one full-width row under the title */\r\n" +
        "    @media (max-width: 599px) {\r\n" +
        "        .ph-row { flex-direction: column; align-items: stretch; gap: 10px; }\r\n" +
        "        .ph-titles { flex: 0 0 auto; }   /* the desktop flex-basis would otherwise become a 280px-tall gap */\r\n" +
        "        .ph-actions { width: 100%; justify-content: stretch; }\r\n" +
        "        .ph-actions > .mud-button-root { flex: 1 1 auto; min-width: 0; }\r\n" +
        "        /* A header Refresh is a round icon button (as on the till), not a full-width row;\r\n" +
        "           alone, it sits beside the title */\r\n" +
        "        .ph-actions > .ph-refresh.mud-button-root { flex: 0 0 44px; width: 44px; min-width: 44px; padding: 0; font-size: 0; order: 9; }\r\n" +
        "        .ph-actions > .ph-refresh .mud-button-icon-start { margin: 0; }\r\n" +
        "        .ph-actions > .ph-refresh .mud-icon-root { font-size: 22px; }\r\n" +
        "        .ph-row:has(> .ph-actions > .ph-refresh:only-child) { flex-direction: row; align-items: flex-start; }\r\n" +
        "        .ph-row:has(> .ph-actions > .ph-refresh:only-child) .ph-titles { flex: 1 1 0; }\r\n" +
        "        .ph-row:has(> .ph-actions > .ph-refresh:only-child) .ph-actions { width: auto; }\r\n" +
        "    }\r\n" +
        "</style>";

    /// <summary>
    /// EditorRequired only makes the Razor compiler warn when a caller omits Title; at run time an
    /// omitted Title still renders as an empty span.
    /// </summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public string Subtitle { get; set; }
    [Parameter] public string Icon { get; set; }
    [Parameter] public RenderFragment Actions { get; set; }
    [Parameter] public RenderFragment TitleAddon { get; set; }
    [Parameter] public RenderFragment SubtitleContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "page-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ph-row");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ph-titles");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "ph-title");
        // Placing the icon inside the h1 keeps it on the title's line; a null or empty Icon leaves
        // only the span.
        if (!string.IsNullOrEmpty(Icon))
        {
            builder.OpenComponent<MudIcon>(8);
            builder.AddComponentParameter(9, "Icon", Icon);
            builder.AddComponentParameter(10, "Size", Size.Medium);
            builder.CloseComponent();
        }
        builder.OpenElement(11, "span");
        builder.AddContent(12, Title);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n                ");
        // TitleAddon sits inside the h1 after the title, so whatever is placed there is part of
        // the heading.
        builder.AddContent(14, TitleAddon);
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Subtitle))
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "ph-subtitle ma-0");
            builder.AddContent(17, Subtitle);
            builder.CloseElement();
        }
        // SubtitleContent is added whether or not Subtitle is set, after the paragraph, so both
        // can show together.
        builder.AddContent(18, SubtitleContent);
        builder.CloseElement();

        // The ph-actions wrapper is left out entirely when Actions is null, so the flex row then
        // holds only the titles block.
        if (Actions != null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "ph-actions");
            builder.AddContent(21, Actions);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n\r\n");
        builder.AddMarkupContent(23, Styles);
    }
}
