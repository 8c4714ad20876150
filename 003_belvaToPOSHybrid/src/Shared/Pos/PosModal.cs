/*
 * Renders a dialog overlay: a backdrop plus a panel whose classes come from the size and style
 * parameters, with ChildContent inside. After the first render it registers the panel element and
 * a .NET reference with posInterop.bindModal, so script can call EscapePressed and EnterPressed. A
 * backdrop click closes only when CloseOnBackdrop is set. Disposal unbinds the element before
 * releasing the .NET reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>Fullscreen overlay (bottom sheet on mobile). Esc key (hardware keyboard / external display) calls OnClose.</summary>
public class PosModal : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool Top { get; set; }
    [Parameter] public bool White { get; set; }
    [Parameter] public bool Flush { get; set; }
    [Parameter] public string Size { get; set; } = "sm";
    [Parameter] public bool SheetOnMobile { get; set; } = true;
    [Parameter] public bool CloseOnBackdrop { get; set; } = true;
    [Parameter] public bool LightBackdrop { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public int ZIndex { get; set; } = 1000;
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnEnter { get; set; }             // fires on Enter keydown
    [Parameter] public string AriaLabel { get; set; } = "Dialog";

    private ElementReference _el;
    private DotNetObjectReference<PosModal>? _ref;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // Flags that are off leave empty slots in the class string, which only produces extra
        // spaces.
        __builder.AddAttribute(1, "class", $"pos-root pos-overlay {(Top ? "pos-overlay--top" : "")} {(SheetOnMobile ? "pos-overlay--sheet-on-mobile" : "")}");
        __builder.AddAttribute(2, "style", $"z-index:{ZIndex}");
        __builder.AddAttribute(3, "role", "dialog");
        __builder.AddAttribute(4, "aria-modal", "true");
        __builder.AddAttribute(5, "aria-label", AriaLabel);
    __builder.OpenElement(6, "div");
    __builder.AddAttribute(7, "class", $"pos-overlay__backdrop {(LightBackdrop ? "pos-overlay__backdrop--light" : "")}");
    // The backdrop is a sibling of the panel, so clicks inside the panel do not reach OnBackdrop.
    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(8, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<Task>(OnBackdrop)));
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n    ");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", $"pos-modal pos-modal--{Size} {(White ? "pos-modal--white" : "")} {(Flush ? "pos-modal--flush" : "")} {(SheetOnMobile ? "pos-modal--sheet-on-mobile" : "")} {Class}");
        __builder.AddAttribute(12, "tabindex", "-1");
        // The captured panel element is what bindModal and unbindModal receive.
        __builder.AddElementReferenceCapture(13, __value => { _el = __value; });
        __builder.AddContent(14, ChildContent);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Binding happens once; later renders reuse the same element and reference.
        if (!first) return;
        _ref = DotNetObjectReference.Create(this);
        try { await JS.InvokeVoidAsync("posInterop.bindModal", _el, _ref); }
        catch { /* JS interop may fail in test host */ }
    }

    /// <summary>
    /// Escape always raises OnClose, even when CloseOnBackdrop is false.
    /// </summary>
    [JSInvokable] public Task EscapePressed() => OnClose.InvokeAsync();
    /// <summary>
    /// Enter is ignored when no OnEnter handler is attached.
    /// </summary>
    [JSInvokable] public Task EnterPressed() => OnEnter.HasDelegate ? OnEnter.InvokeAsync() : Task.CompletedTask;
    private Task OnBackdrop() => CloseOnBackdrop ? OnClose.InvokeAsync() : Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // Unbind failures are swallowed so the .NET reference is still disposed.
        try { await JS.InvokeVoidAsync("posInterop.unbindModal", _el); } catch { }
        _ref?.Dispose();
    }
}
