/*
 * Renders a card as a hand-built render tree: an outer div with the caller's classes and inline
 * style, an optional header row, a padded content area, and then an inline style block. The header
 * row appears only when Title is non-empty, and HeaderActions render only inside that header, so
 * actions passed without a title never show. The style block is added after the card on every
 * render, so each card instance puts its own copy on the page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;


namespace belvaTo.Admin.Shared.Shared.Components.Cards
{
    public class GlassCard : ComponentBase
    {
        /// <summary>
        /// Added verbatim as markup after the card. It lays out the header, actions and content
        /// classes but does not style the glass-card class itself.
        /// </summary>
        private const string Styles = "<style>\r\n    .glass-card-header { display:flex; justify-content:space-between; align-items:center; padding:20px 20px 0; }\r\n    .glass-card-actions { display:flex; align-items:center; gap:8px; }\r\n    .glass-card-content { padding:16px 20px 20px; }\r\n</style>";

        [Parameter] public RenderFragment? HeaderActions { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter] public string Class { get; set; } = "";
        [Parameter] public string Style { get; set; } = "";
        [Parameter] public string Title { get; set; } = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Class is appended after a space, so the default empty string gives "glass-card "
            // with a trailing space, which has no effect on matching.
            builder.AddAttribute(1, "class", "glass-card " + Class);
            builder.AddAttribute(2, "style", Style);

            // Sequence numbers are fixed per position in the source, so the diff can match nodes
            // across renders whether or not this branch runs.
            if (!string.IsNullOrEmpty(Title))
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "glass-card-header");

                builder.OpenComponent<MudText>(5);
                builder.AddComponentParameter(6, "Typo", Typo.h6);
                builder.AddComponentParameter(7, "Style", "font-weight:700");
                // MudText takes its text as ChildContent, so Title is wrapped in a fragment;
                // sequence 9 belongs to that fragment's own builder.
                builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, Title)));
                builder.CloseComponent();

                if (HeaderActions != null)
                {
                    builder.OpenElement(10, "div");
                    builder.AddAttribute(11, "class", "glass-card-actions");
                    builder.AddContent(12, HeaderActions);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "glass-card-content");
            // The content div is emitted even when ChildContent is null, which keeps the padded
            // area in place.
            builder.AddContent(15, ChildContent);
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(16, "\r\n\r\n");
            builder.AddMarkupContent(17, Styles);
        }
    }
}
