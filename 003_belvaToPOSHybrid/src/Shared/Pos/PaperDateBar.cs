using belvaTo.Shared.Infrastructure.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The "Paper sale · dated" row — one component in the merged library so every
/// composition shows it: its markup used to be copied into the web layout and the
/// solitary till's half a mile apart, and the two copies drifted (the native till's
/// copy never gained the [Back to today] button or the locked state).
/// </summary>
public class PaperDateBar : ComponentBase
{
    [Inject] private CartState Cart { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Renders nothing at all when no paper date is set, so the bar vanishes after Back to
        // today.
        if (Cart.PaperSaleDate is not { } d) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pos-saledate pos-saledate--paper");
        b.AddAttribute(2, "role", "status");
        // A kept (locked) date shows a lock icon, otherwise a calendar, matching the Unlock versus
        // Back to today wording below.
        b.OpenComponent<PosIcon>(3);
        b.AddComponentParameter(4, nameof(PosIcon.Name),
            Cart.PaperSaleDateKept ? "lock" : "calendar");
        b.AddComponentParameter(5, nameof(PosIcon.Size), 14);
        b.CloseComponent();
        // The markup whitespace keeps the spacing between icon, text and button the same as
        // hand-written markup would.
        b.AddMarkupContent(6, "\n        ");
        b.OpenElement(7, "span");
        b.AddMarkupContent(8, "<b>Paper sale</b> · ");
        // Day shown as short weekday, day and month, without a year.
        b.AddContent(9, d.ToString("ddd d MMM"));
        b.AddContent(10, " ");
        b.OpenElement(11, "span"); b.AddAttribute(12, "class", "muted");
        b.AddMarkupContent(13, "· ");
        b.AddContent(14, Cart.PaperSaleDateKept ? "kept for every sale" : "not in today's cash-up");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(15, "\n        ");
        // Sequence numbers are fixed constants per element so Blazor's diff matches the same nodes
        // across renders.
        b.OpenElement(16, "button");
        b.AddAttribute(17, "type", "button");
        b.AddAttribute(18, "class", "pos-btn pos-btn--ghost pos-btn--xs");
        b.AddAttribute(19, "style", "margin-left:auto;white-space:nowrap");
        b.AddAttribute(20, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, BackToToday));
        b.AddAttribute(21, "aria-label",
            Cart.PaperSaleDateKept ? "Unlock the date and go back to today" : "Back to today");
        b.AddContent(22, Cart.PaperSaleDateKept ? "Unlock" : "Back to today");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Clearing the date also drops a kept date, so one button both unlocks and returns to today.
    /// </summary>
    private void BackToToday() => Cart.SetPaperSaleDate(null);
}
