/*
 * Renders a yes/no confirmation inside a MudBlazor dialog: a title row with an icon, a message
 * with optional extra content, and Cancel and Confirm buttons whose labels and colours come from
 * parameters. The caller opens it through the dialog service and reads the outcome from the dialog
 * instance: Confirm closes with an Ok result carrying true, and Cancel closes it as cancelled.
 * Every parameter has a default, so the component can be shown with none of them set.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Shared.Dialogs;

public class ConfirmDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the surrounding MudBlazor dialog. When the component is rendered outside a
    /// dialog it stays null, and both buttons then do nothing because of the null-conditional
    /// calls.
    /// </summary>
    [CascadingParameter]
    private MudBlazor.IMudDialogInstance? MudDialog { get; set; }

    /// <summary>
    /// Rendered under the message, so callers can add extra markup without replacing the default
    /// text. A null value renders nothing.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string Title { get; set; } = "Confirm";

    [Parameter]
    public string Message { get; set; } = "Are you sure?";

    /// <summary>
    /// SVG path markup handed to MudIcon as its Icon value. A replacement must be in a form MudIcon
    /// accepts, such as one of the Icons.Material constants.
    /// </summary>
    [Parameter]
    public string Icon { get; set; } = "<path d=\"M4.47 21h15.06c1.54 0 2.5-1.67 1.73-3L13.73 4.99c-.77-1.33-2.69-1.33-3.46 0L2.74 18c-.77 1.33.19 3 1.73 3zM12 14c-.55 0-1-.45-1-1v-2c0-.55.45-1 1-1s1 .45 1 1v2c0 .55-.45 1-1 1zm1 4h-2v-2h2v2z\"/>";

    [Parameter]
    public Color IconColor { get; set; } = Color.Warning;

    [Parameter]
    public string ConfirmText { get; set; } = "Confirm";

    [Parameter]
    public string CancelText { get; set; } = "Cancel";

    [Parameter]
    public Color ConfirmColor { get; set; } = Color.Primary;

    /// <summary>
    /// An awaiting caller receives a non-cancelled result whose Data is true.
    /// </summary>
    private void Confirm()
    {
        MudDialog?.Close(DialogResult.Ok(true));
    }

    /// <summary>
    /// Produces a cancelled result with no data, which is how a caller tells it apart from Confirm.
    /// </summary>
    private void Cancel()
    {
        MudDialog?.Cancel();
    }

    /// <summary>
    /// Builds the MudDialog with three slots: TitleContent, DialogContent and DialogActions. The
    /// fixed sequence numbers let Blazor's diff match frames between renders, so each one must stay
    /// unique within this method.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudDialog>(0);
        __builder.AddAttribute(1, "TitleContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(2, "div");
            __builder2.AddAttribute(3, "class", "d-flex align-center gap-2");
            __builder2.OpenComponent<MudBlazor.MudIcon>(4);
            __builder2.AddComponentParameter(5, "Icon", (global::System.Object)(Icon));
            __builder2.AddComponentParameter(6, "Color", (global::System.Object)(IconColor));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(7, "\n            ");
            __builder2.OpenComponent<MudBlazor.MudText>(8);
            __builder2.AddComponentParameter(9, "Typo", (global::System.Object)(Typo.h6));
            __builder2.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(11, Title);
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(12, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudText>(13);
            __builder2.AddComponentParameter(14, "Typo", (global::System.Object)(Typo.body1));
            __builder2.AddAttribute(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(16, Message);
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(17, "\n        ");
            __builder2.AddContent(18, ChildContent);
        }));
        // Cancel comes first as a plain text button and Confirm second as a filled button in
        // ConfirmColor, so the confirming action is the visually stronger one.
        __builder.AddAttribute(19, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudButton>(20);
            __builder2.AddComponentParameter(21, "OnClick", (global::System.Object)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel)));
            __builder2.AddComponentParameter(22, "Variant", (global::System.Object)(Variant.Text));
            __builder2.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(24, CancelText);
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(25, "\n        ");
            __builder2.OpenComponent<MudBlazor.MudButton>(26);
            __builder2.AddComponentParameter(27, "Color", (global::System.Object)(ConfirmColor));
            __builder2.AddComponentParameter(28, "Variant", (global::System.Object)(Variant.Filled));
            __builder2.AddComponentParameter(29, "OnClick", (global::System.Object)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Confirm)));
            __builder2.AddAttribute(30, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(31, ConfirmText);
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
