/*
 * Renders a placeholder block for an empty or failed view: an icon, a title, an optional message
 * and an optional row of actions. BuildRenderTree builds it straight from the parameters and keeps
 * no state of its own. IsError alone switches the icon, the ARIA role, the CSS class and the
 * button style.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Shared.Components.Common;

public class EmptyState : ComponentBase
{
    /// <summary>
    /// Icon markup that replaces Icon whenever IsError is true, so a caller's Icon is ignored in
    /// error mode.
    /// </summary>
    private const string ErrorIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M24 15c0-2.64-2.05-4.78-4.65-4.96C18.67 6.59 15.64 4 12 4c-1.33 0-2.57.36-3.65.97l1.49 1.49C10.51 6.17 11.23 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 .99-.48 1.85-1.21 2.4l1.41 1.41c1.09-.92 1.8-2.27 1.8-3.81zM3.71 4.56c-.39.39-.39 1.02 0 1.41l2.06 2.06h-.42c-3.28.35-5.76 3.34-5.29 6.79C.46 17.84 3.19 20 6.22 20h11.51l1.29 1.29c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L5.12 4.56c-.39-.39-1.02-.39-1.41 0zM6 18c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73l8 8H6z\"/>";

    /// <summary>
    /// Start icon for the button in error mode, used instead of ActionIcon.
    /// </summary>
    private const string RetryIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.65 6.35c-1.63-1.63-3.94-2.57-6.48-2.31-3.67.37-6.69 3.35-7.1 7.02C3.52 15.910 7.27 20 12 20c3.19 0 5.93-1.87 7.21-4.56.32-.67-.16-1.44-.9-1.44-.37 0-.72.2-.88.53-1.13 2.43-3.84 3.97-6.8 3.31-2.22-.49-4.010-2.3-4.48-4.52C5.31 9.44 8.26 6 12 6c1.66 0 3.14.69 4.22 1.78l-1.51 1.51c-.63.63-.19 1.71.7 1.71H19c.55 0 1-.45 1-1V6.41c0-.89-1.08-1.34-1.71-.71l-.64.65z\"/>";

    [Parameter] public string Subtitle { get; set; }
    [Parameter] public string Message { get; set; }     // preferred over Subtitle
    [Parameter] public string ActionText { get; set; }
    [Parameter] public string ActionIcon { get; set; }
    [Parameter] public EventCallback OnAction { get; set; }
    [Parameter] public RenderFragment ActionContent { get; set; }
    [Parameter] public bool IsError { get; set; }
    [Parameter] public bool Compact { get; set; }
    [Parameter] public string Icon { get; set; } =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M19,5v9h-3.56 c-0.36,0-0.68,0.19-0.86,0.5C14.06,15.4,13.11,16,12,16s-2.06-0.6-2.58-1.5C9.24,14.19,8.91,14,8.56,14H5V5H19z\"/></g>";
    [Parameter] public string Title { get; set; } = "Nothing here yet";
    [Parameter] public string Class { get; set; } = "";

    /// <summary>
    /// Sequence numbers are fixed per call site, as Blazor's diff expects, so the conditional
    /// blocks keep their own numbers whether or not they render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var message = Message ?? Subtitle;
        // The button needs both a label and a bound handler: ActionText with no OnAction gives no
        // button, though ActionContent can still fill the action row.
        var showButton = !string.IsNullOrEmpty(ActionText) && OnAction.HasDelegate;

        builder.OpenElement(0, "div");
        // Example: Compact and IsError set with Class "x" give "empty-state is-compact is-error
        // x"; unset flags only leave extra spaces between the names.
        builder.AddAttribute(1, "class", $"empty-state {(Compact ? "is-compact" : "")} {(IsError ? "is-error" : "")} {Class}");
        // alert asks assistive technology to announce the error at once; status is the polite form
        // for an ordinary empty view.
        builder.AddAttribute(2, "role", IsError ? "alert" : "status");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "es-icon");
        builder.OpenComponent<MudIcon>(5);
        builder.AddComponentParameter(6, "Icon", IsError ? ErrorIcon : Icon);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(7, "\n    ");
        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "es-title");
        builder.AddContent(10, Title);
        builder.CloseElement();

        // An empty but non-null Message hides the paragraph instead of falling back to Subtitle,
        // because ?? only replaces null.
        if (!string.IsNullOrEmpty(message))
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "es-message");
            builder.AddContent(13, message);
            builder.CloseElement();
        }

        // When both the button and ActionContent are present they share this wrapper, with the
        // button first.
        if (showButton || ActionContent != null)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "es-actions");
            if (showButton)
            {
                builder.OpenComponent<MudButton>(16);
                builder.AddComponentParameter(17, "Variant", IsError ? Variant.Outlined : Variant.Filled);
                builder.AddComponentParameter(18, "Color", Color.Primary);
                builder.AddComponentParameter(19, "StartIcon", IsError ? RetryIcon : ActionIcon);
                // Wraps the parameterless OnAction as the MouseEventArgs callback that MudButton's
                // OnClick takes.
                builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAction));
                builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, ActionText)));
                builder.CloseComponent();
            }
            builder.AddContent(23, ActionContent);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
