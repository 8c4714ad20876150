/*
 * Wraps child content in an error boundary. While no exception is held it renders ChildContent
 * unchanged; once a descendant throws, it renders a fallback in its place instead. The fallback is
 * either a one-line compact notice or a full card with retry and dashboard buttons. The base
 * ErrorBoundary stores the caught exception in CurrentException, which picks the branch here, and
 * calls OnErrorAsync, which logs it. Both retry buttons call the inherited Recover, which clears
 * the stored exception and re-renders, so ChildContent is tried again and returns to the fallback
 * if it throws again.
 */
using System;
using MudBlazor;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace belvaTo.Admin.Shared.Shared.Components.Common
{
    // One screen failing must not take the business with it. When part of a page
    // throws, the rest keeps working and this shows a plain card in its place
    // instead of a blank screen or Blazor's uncaught-error banner.
    public class SafeArea : ErrorBoundary
    {
        /// <summary>
        /// Icon for the full card only; the compact notice shows text alone.
        /// </summary>
        private const string WarningIcon = "<path d=\"M12 7c.55 0 1 .45 1 1v4c0 .55-.45 1-1 1s-1-.45-1-1V8c0-.55.45-1 1-1zm-.01-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm1-3h-2v-2h2v2z\"/>";

        /// <summary>
        /// Added after whichever branch renders. It holds the rules for both the full card and the
        /// compact line.
        /// </summary>
        private const string Styles = "<style>\n    .safe-area { text-align: center; padding: 40px 16px; border: 1px solid var(--mud-palette-lines-default); border-radius: 14px; background: var(--mud-palette-surface); }\n    .safe-area__title { font-weight: 700; font-size: 1.05rem; margin-top: 8px; }\n    .safe-area__text { color: var(--mud-palette-text-secondary); font-size: .9rem; max-width: 460px; margin: 6px auto 0; }\n    .safe-area--compact { padding: 12px 16px; font-size: .85rem; color: var(--mud-palette-text-secondary); display: flex; gap: 8px; align-items: center; flex-wrap: wrap; }\n    .safe-area__retry { background: none; border: 0; color: var(--mud-palette-primary); font-weight: 700; cursor: pointer; padding: 0; }\n</style>";

        /// <summary>
        /// Receives each contained exception, with its stack trace, through OnErrorAsync. The user
        /// sees only fixed text.
        /// </summary>
        [Inject] private ILogger<SafeArea> Log { get; set; } = default!;

        // Compact: a single line for tucking ONE section of a page. Wrapping every
        // chart and panel in the full card resized them, so a fault in a header or
        // a driver panel produced big cards that then re-appeared once per driver
        // for what is always ONE underlying problem.
        [Parameter] public bool Compact { get; set; }

        /// <summary>
        /// This replaces ErrorBoundary's own rendering, so an ErrorContent passed by a caller is
        /// not used. The fallback is always one of the two built here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // CurrentException stays set until Recover runs. Until then, every render shows the
            // fallback rather than retrying the children.
            if (CurrentException == null)
            {
                // With no error, the boundary adds no wrapper element, so the children lay out
                // exactly as they would unwrapped.
                builder.AddContent(0, ChildContent);
            }
            else if (Compact)
            {
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", "safe-area safe-area--compact");
                builder.AddAttribute(3, "role", "alert");
                builder.AddMarkupContent(4, "<span>This menu couldn't load.</span>\n        ");
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "type", "button");
                builder.AddAttribute(7, "class", "safe-area__retry");
                // A plain button keeps the notice to a single text line. Its onclick calls Recover
                // just as the full card's button does.
                builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Recover));
                builder.AddContent(9, "Try again");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "safe-area");
                builder.AddAttribute(12, "role", "alert");

                builder.OpenComponent<MudIcon>(13);
                builder.AddComponentParameter(14, "Icon", WarningIcon);
                builder.AddComponentParameter(15, "Color", Color.Warning);
                builder.AddComponentParameter(16, "Size", Size.Large);
                builder.CloseComponent();

                builder.AddMarkupContent(17, "\n        ");
                builder.AddMarkupContent(18, "<div class=\"safe-area__title\">This page hit a problem</div>\n        ");
                // The message is fixed and shows no exception details; those go only to the log.
                builder.AddMarkupContent(19, "<div class=\"safe-area__text\">Nothing was lost. Try again — if it keeps happening, go back to the dashboard and tell Lumora support which page it was.</div>\n        ");

                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "d-flex gap-2 justify-center mt-3");

                builder.OpenComponent<MudButton>(22);
                builder.AddComponentParameter(23, "Variant", Variant.Filled);
                builder.AddComponentParameter(24, "Color", Color.Primary);
                builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Recover));
                builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(content => content.AddContent(27, "Try again")));
                builder.CloseComponent();

                builder.AddMarkupContent(28, "\n            ");

                builder.OpenComponent<MudButton>(29);
                builder.AddComponentParameter(30, "Variant", Variant.Outlined);
                // Giving MudButton an Href makes it a link to the site root, so this leaves the
                // page instead of retrying.
                builder.AddComponentParameter(31, "Href", "/");
                builder.AddComponentParameter(32, "ChildContent", (RenderFragment)(content => content.AddContent(33, "Dashboard")));
                builder.CloseComponent();

                builder.CloseElement();
                builder.CloseElement();
            }

            // This sits outside the branches with its own sequence number, so the style block is
            // also present in the normal pass-through state.
            builder.AddMarkupContent(34, Styles);
        }

        /// <summary>
        /// The base calls this for each exception it catches. It only logs and then completes at
        /// once, which lets the boundary go on to render the fallback.
        /// </summary>
        protected override Task OnErrorAsync(Exception exception)
        {
            Log.LogError(exception, "Screen part failed and was contained");
            return Task.CompletedTask;
        }
    }
}
