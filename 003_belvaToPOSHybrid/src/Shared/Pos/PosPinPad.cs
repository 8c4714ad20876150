/*
 * Collects a fixed-length numeric PIN through on-screen keys and hands it to the parent. Each
 * digit press appends to Pin and reports the new value through PinChanged. When AutoSubmit is on
 * and Pin reaches Length, the same press passes Pin on through OnSubmit; the submit key does this
 * by hand. Pin and the error flag live only in this component, so a parent that rejects a PIN
 * clears or flags the entry by holding a reference and calling Reset. The render draws one dot per
 * expected digit, filled up to Pin.Length, then twelve keys, all of which are disabled while Busy.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// A numeric PIN keypad with entry dots. Calls <see cref="OnSubmit"/> with
/// the typed digits when the PIN is complete (auto-submits when the length
/// is reached, or on the submit key).
/// </summary>
public class PosPinPad : ComponentBase
{
    /// <summary>
    /// Number of digits expected. It sets the dot count, the auto-submit point and the minimum Pin
    /// length that Submit accepts. With 0 or less no dots are drawn, Press adds nothing, and Submit
    /// passes on an empty Pin.
    /// </summary>
    [Parameter] public int Length { get; set; } = 4;
    /// <summary>
    /// While true, every key is disabled and the submit key gets the loading class.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>Render the smaller keypad.</summary>
    [Parameter] public bool Compact { get; set; }
    [Parameter] public string SubmitLabel { get; set; } = "Enter";
    [Parameter] public string SubmitIcon { get; set; } = "check-circle";
    /// <summary>
    /// When false, reaching Length only fills the dots, and the cashier must press the submit key.
    /// </summary>
    [Parameter] public bool AutoSubmit { get; set; } = true;
    [Parameter] public EventCallback<string> OnSubmit { get; set; }
    /// <summary>
    /// Raised after every digit is added or removed, with the new Pin; Reset does not raise it.
    /// </summary>
    [Parameter] public EventCallback<string> PinChanged { get; set; }

    /// <summary>
    /// Readable from outside so a parent holding a reference can see the entry; only Press,
    /// Backspace and Reset change it.
    /// </summary>
    public string Pin { get; private set; } = "";
    /// <summary>
    /// Set only by Reset(true) and cleared by the next digit or backspace, so the error dots stay
    /// until the cashier starts retyping.
    /// </summary>
    private bool _error;

    private async Task Press(string d)
    {
        // Presses after the PIN is full are ignored, so Pin never grows past Length, even with
        // AutoSubmit off.
        if (Pin.Length >= Length) return;
        _error = false;
        Pin += d;
        await PinChanged.InvokeAsync(Pin);
        // Uses == so only the press that completes the PIN submits. For example, with Length 4 the
        // fourth digit makes Pin "1234", and OnSubmit gets it once.
        if (AutoSubmit && Pin.Length == Length)
            await Submit();
    }

    private async Task Backspace()
    {
        // With nothing typed there is nothing to remove, and PinChanged is not raised; this guard
        // also keeps the range below from running on an empty string.
        if (Pin.Length == 0) return;
        _error = false;
        // Drops the last character, so "123" becomes "12".
        Pin = Pin[..^1];
        await PinChanged.InvokeAsync(Pin);
    }

    private async Task Submit()
    {
        // Guard for the submit key path. The button is also disabled while the PIN is short, so
        // both routes require exactly Length digits.
        if (Pin.Length < Length) return;
        await OnSubmit.InvokeAsync(Pin);
    }

    /// <summary>
    /// Call with failed: true after a rejected PIN to clear the entry and show the error dots.
    /// StateHasChanged is needed because Pin and _error are not parameters, so nothing else redraws
    /// the keypad.
    /// </summary>
    public void Reset(bool failed = false)
    {
        Pin = "";
        // Passing false returns the dots to their neutral look.
        _error = failed;
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pos-pindots " + (Compact ? "" : "mb-4"));
        __builder.AddAttribute(2, "style", Compact ? "margin-bottom:12px" : "");
        // Screen readers hear progress such as "PIN entered 2 of 4 digits" in place of the dots.
        __builder.AddAttribute(3, "aria-label", "PIN entered " + Pin.Length + " of " + Length + " digits");
        for (var i = 0; i < Length; i++)
        {
            __builder.OpenElement(4, "div");
            // Dot i is filled when i < Pin.Length; with Length 4 and Pin "12", dots 0 and 1 are
            // filled. The error class goes on every dot at once, filled or not.
            __builder.AddAttribute(5, "class", "pos-pindot " + (i < Pin.Length ? "pos-pindot--filled" : "") + " " + (_error ? "pos-pindot--error" : ""));
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\n\n");

        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "pos-keypad");
        __builder.AddAttribute(9, "style", Compact ? "gap:8px" : "");
        foreach (var d in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9" })
        {
            // The handler captures digit, so each of the nine buttons presses its own value.
            var digit = d;
            __builder.OpenElement(10, "button");
            __builder.AddAttribute(11, "type", "button");
            __builder.AddAttribute(12, "class", "pos-key " + (global::System.String)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Compact ? "" : "")));
            __builder.AddAttribute(13, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Press(digit)));
            __builder.AddAttribute(14, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Busy));
            __builder.AddAttribute(15, "aria-label", digit);
            __builder.AddContent(16, digit);
            __builder.CloseElement();
        }

        __builder.OpenElement(17, "button");
        __builder.AddAttribute(18, "type", "button");
        __builder.AddAttribute(19, "class", "pos-key pos-key--soft");
        // Backspace is disabled only by Busy; on an empty PIN the method itself does nothing.
        __builder.AddAttribute(20, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Backspace));
        __builder.AddAttribute(21, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Busy));
        __builder.AddAttribute(22, "aria-label", "Delete last digit");
        __builder.OpenComponent<global::belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(23);
        __builder.AddComponentParameter(24, "Name", "delete");
        __builder.AddComponentParameter(25, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(18));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(26, "\n    ");

        __builder.OpenElement(27, "button");
        __builder.AddAttribute(28, "type", "button");
        __builder.AddAttribute(29, "class", "pos-key");
        __builder.AddAttribute(30, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Press("0")));
        __builder.AddAttribute(31, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Busy));
        __builder.AddAttribute(32, "aria-label", "0");
        __builder.AddContent(33, "0");
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\n    ");

        __builder.OpenElement(35, "button");
        __builder.AddAttribute(36, "type", "button");
        // The loading class marks the submit key while Busy.
        __builder.AddAttribute(37, "class", "pos-key pos-key--primary " + (global::System.String)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Busy ? "pos-btn--loading" : "")));
        __builder.AddAttribute(38, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Submit));
        // Disabled until the PIN is complete, so a click reaches Submit only with Length digits.
        __builder.AddAttribute(39, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Busy || Pin.Length < Length));
        __builder.AddAttribute(40, "aria-label", SubmitLabel);
        __builder.OpenComponent<global::belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(41);
        __builder.AddComponentParameter(42, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(SubmitIcon));
        __builder.AddComponentParameter(43, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(14));
        __builder.CloseComponent();
        __builder.AddContent(44, " ");
        __builder.AddContent(45, SubmitLabel);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
