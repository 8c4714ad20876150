/*
 * Shows a MudBlazor dialog, built directly in the render tree, that asks for free-form text with
 * an optional message above the field. Cancel ends the dialog as cancelled, and the confirm button
 * closes it with the typed text as an Ok result.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.Admin.Shared.Features.Workforce.Dialogs;

/// <summary>Tiny reason prompt used to collect a free-form text.</summary>
public class ReasonDialog : ComponentBase
{
    /// <summary>
    /// Cascaded from the hosting dialog; Cancel and Close go through it, so the component must be
    /// opened as a dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public string? Message { get; set; }
    [Parameter] public string Label { get; set; } = "Reason";
    [Parameter] public bool Required { get; set; }
    [Parameter] public bool Danger { get; set; }
    [Parameter] public string Ok { get; set; } = "OK";

    /// <summary>
    /// Null until the user types; ValueChanged writes it and re-renders the component, so the
    /// confirm button's Disabled state is recomputed.
    /// </summary>
    private string? _text;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            // A null or whitespace message skips this block; the fixed sequence numbers keep
            // diffing stable either way.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                content.OpenComponent<MudText>(2);
                content.AddComponentParameter(3, "Typo", Typo.body2);
                content.AddComponentParameter(4, "Class", "mb-3");
                content.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, Message)));
                content.CloseComponent();
            }

            content.OpenComponent<MudTextField<string>>(7);
            content.AddComponentParameter(8, "Label", Label);
            content.AddComponentParameter(9, "Variant", Variant.Outlined);
            content.AddComponentParameter(10, "Lines", 3);
            content.AddComponentParameter(11, "AutoFocus", true);
            content.AddComponentParameter(12, "Value", _text);
            content.AddComponentParameter(13, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _text = value));
            content.CloseComponent();
        }));
        builder.AddAttribute(14, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(15);
            actions.AddComponentParameter(16, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(20);
            // Danger switches the confirm button to the error colour.
            actions.AddComponentParameter(21, "Color", Danger ? Color.Error : Color.Primary);
            actions.AddComponentParameter(22, "Variant", Variant.Filled);
            // Disabled only when Required is set and the text is blank, for example "  ". Without
            // Required, an empty reason can be confirmed.
            actions.AddComponentParameter(23, "Disabled", Required && string.IsNullOrWhiteSpace(_text));
            actions.AddComponentParameter(24, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(_text ?? string.Empty))));
            actions.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, Ok)));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
