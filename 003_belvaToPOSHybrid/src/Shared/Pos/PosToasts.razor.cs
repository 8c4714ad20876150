/*
 * Draws the toasts currently held by PosUiService as a stack of coloured rows, each with an icon
 * and text, and redraws whenever the service raises OnChange. It subscribes when initialised and
 * unsubscribes on dispose, so the service's event is the only link between them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The toast stack. Subscribes to <see cref="PosUiService.OnChange"/> and re-renders on it. Mount once per
/// page that can raise toasts.
/// </summary>
public class PosToasts : ComponentBase, IDisposable
{
    [Inject] private PosUiService Ui { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // With no toasts, nothing at all is rendered, not even the container.
        if (Ui.Toasts.Count > 0)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "pos-root pos-toasts");
            b.AddAttribute(2, "aria-live", "polite");
            foreach (var t in Ui.Toasts)
            {
                // Any kind without a case here gets no modifier class and shows as a plain toast.
                var kind = t.Kind switch
                {
                    PosToastKind.Success => "pos-toast--success",
                    PosToastKind.Danger  => "pos-toast--danger",
                    PosToastKind.Warning => "pos-toast--warning",
                    _ => ""
                };
                b.OpenElement(3, "div");
                b.AddAttribute(4, "class", "pos-toast " + kind);
                // Keying by the toast's Id lets the diff keep each row matched to its own toast as
                // others are added or removed.
                b.SetKey(t.Id);
                b.OpenComponent<PosIcon>(5);
                b.AddComponentParameter(6, "Name", t.Icon);
                b.AddComponentParameter(7, "Size", 14);
                b.CloseComponent();
                b.OpenElement(9, "span");
                b.AddAttribute(10, "class", "grow");
                b.AddContent(11, t.Text);
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
    }

    protected override void OnInitialized() => Ui.OnChange += Refresh;

    /// <summary>
    /// OnChange can be raised from outside the renderer's context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose() => Ui.OnChange -= Refresh;
}
