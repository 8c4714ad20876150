/*
 * Renders a password field by building its render tree by hand: an icon span, the input, and a
 * trailing show/hide button. Typed text goes out through ValueChanged and is not stored, so the
 * parent owns Value and must pass it back. The private _show flag, flipped by the button, switches
 * the input type and the button's icon and label on the next render.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// Password input with a leading icon and a right-aligned show/hide toggle. Key presses are forwarded via OnKeyDown.
public class PosPasswordInput : ComponentBase
{
    [Parameter] public string Id { get; set; }
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public EventCallback<KeyboardEventArgs> OnKeyDown { get; set; }
    [Parameter] public string Placeholder { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? InputClass { get; set; }
    [Parameter] public string Autocomplete { get; set; } = "current-password";
    [Parameter] public string Icon { get; set; } = "lock";

    /// <summary>
    /// Not a parameter, so parent re-renders leave it unchanged; the field starts hidden each time
    /// the component is created.
    /// </summary>
    private bool _show;

    private const int IconSize = 16;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pos-field");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "pos-field__icon");
        // AddIcon takes sequence numbers 4 to 6, so the next number used here is 7.
        AddIcon(builder, 4, Icon);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n    ");

        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "id", Id);
        // A null InputClass still yields "pos-input " with a trailing space.
        builder.AddAttribute(10, "class", "pos-input " + InputClass);
        builder.AddAttribute(11, "type", _show ? "text" : "password");
        builder.AddAttribute(12, "placeholder", Placeholder);
        builder.AddAttribute(13, "value", Value);
        builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
        builder.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(16, "autocomplete", Autocomplete);
        // Blazor leaves out a boolean attribute whose value is false, so the disabled attribute
        // appears only when Disabled is true.
        builder.AddAttribute(17, "disabled", Disabled);
        builder.AddAttribute(18, "aria-label", AriaLabel);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n    ");

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "pos-field__trail");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "pos-iconbtn pos-iconbtn--sm pos-iconbtn--muted");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShow));
        builder.AddAttribute(26, "aria-label", _show ? "Hide password" : "Show password");
        // Keeps the toggle out of the tab order, so Tab moves from the input past the button.
        builder.AddAttribute(27, "tabindex", "-1");
        AddIcon(builder, 28, _show ? "eye-off" : "eye");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Uses three numbers in a row starting at sequence. For example, 28 uses 28, 29 and 30, so
    /// callers must leave sequence+1 and sequence+2 unused.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<PosIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", IconSize);
        builder.CloseComponent();
    }

    private Task HandleInput(ChangeEventArgs e)
    {
        // Runs on every input event; a null value becomes an empty string, so ValueChanged never
        // receives null.
        return ValueChanged.InvokeAsync(e.Value?.ToString() ?? string.Empty);
    }

    private void ToggleShow()
    {
        // No explicit re-render call is needed, because a Blazor event callback created with this
        // as receiver re-renders the component after the handler runs.
        _show = !_show;
    }
}
