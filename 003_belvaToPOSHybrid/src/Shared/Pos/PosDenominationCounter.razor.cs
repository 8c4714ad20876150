/*
 * Shows one stepper per cash denomination with its running subtotal and reports changes to the
 * parent. Counts is a label-keyed dictionary supplied by the parent and mutated in place. After
 * each step, CountsChanged receives that same instance, and TotalChanged receives the recomputed
 * total. Denominations fall back to the active locale's when none are supplied. Static helpers
 * compute a total or a range label without a component instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Cash-denomination counter: +/- steppers per denomination with its subtotal always
/// visible. It reports the count map and total; the denominations come from the active
/// <see cref="PosLocale"/> unless overridden.
/// </summary>
public class PosDenominationCounter : ComponentBase
{
    /// <summary>(label, amount) pairs — defaults to the active locale's.</summary>
    [Parameter] public IReadOnlyList<(string Label, decimal Value)> Denominations { get; set; } = default!;

    /// <summary>Live count per label. Two-way bound via <see cref="CountsChanged"/>.</summary>
    [Parameter] public Dictionary<string, int> Counts { get; set; } = new();

    /// <summary>
    /// Invoked with the same dictionary instance that Change just mutated, not a copy.
    /// </summary>
    [Parameter] public EventCallback<Dictionary<string, int>> CountsChanged { get; set; }

    /// <summary>Current cash total, also reported via <see cref="TotalChanged"/>.</summary>
    [Parameter] public EventCallback<decimal> TotalChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pos-denom-grid");
        foreach (var den in Denominations)
        {
            var label = den.Label;
            // A label missing from Counts shows as zero.
            var qty = Counts.GetValueOrDefault(label);

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "pos-denom");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "pos-denom__head");
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "pos-denom__label");
            builder.AddContent(8, label);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "pos-denom__ctrl");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "pos-iconbtn pos-iconbtn--sm");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Change(label, -1)));
            // Minus is disabled at zero; Change also clamps, as a second guard.
            builder.AddAttribute(16, "disabled", qty == 0);
            builder.AddAttribute(17, "aria-label", "Fewer " + label);
            builder.OpenComponent<PosIcon>(18);
            builder.AddComponentParameter(19, "Name", "minus");
            builder.AddComponentParameter(20, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "pos-denom__qty");
            builder.AddContent(24, qty);
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n");
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "type", "button");
            builder.AddAttribute(28, "class", "pos-iconbtn pos-iconbtn--sm pos-iconbtn--dark");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Change(label, 1)));
            builder.AddAttribute(30, "aria-label", "More " + label);
            builder.OpenComponent<PosIcon>(31);
            builder.AddComponentParameter(32, "Name", "plus");
            builder.AddComponentParameter(33, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "pos-denom__sub");
            // Subtotal is quantity times face value. For example, 3 × 50 formats as 150.
            builder.AddContent(37, Money.F(qty * den.Value, 2));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // OnParametersSet runs before each render, so the loop above has a list. It is replaced
        // only when the parent passes null.
        Denominations ??= PosLocale.Current.Denominations;
    }

    /// <summary>Total amount counted, using the supplied denominations (or the locale's).</summary>
    public decimal Total => TotalOf(Counts, Denominations);

    /// <summary>Total number of notes/coins counted (sum of all present denominations).</summary>
    public int NotesCounted => Counts.Values.Sum();

    /// <summary>
    /// Static, so it reads the locale's list even when an instance overrides Denominations. The
    /// label is the first and last entries joined by an arrow, or empty for an empty list.
    /// </summary>
    public static string RangeLabel =>
        PosLocale.Current.Denominations is { Count: > 0 } d
            ? d[0].Label + " → " + d[^1].Label
            : "";

    private async Task Change(string label, int delta)
    {
        // Clamped at zero. Reaching zero removes the key, so Counts holds only positive counts and
        // NotesCounted sums only what was counted.
        var next = Math.Max(0, Counts.GetValueOrDefault(label) + delta);
        if (next == 0) Counts.Remove(label); else Counts[label] = next;
        // Counts are reported before the total, so a parent handling TotalChanged already has the
        // updated map.
        await CountsChanged.InvokeAsync(Counts);
        await TotalChanged.InvokeAsync(Total);
    }

    /// <summary>
    /// Labels in counts that have no matching denomination are ignored. For example, 3 × 50 plus 2
    /// × 10 totals 170.
    /// </summary>
    public static decimal TotalOf(Dictionary<string, int> counts, IReadOnlyList<(string Label, decimal Value)>? denominations = null)
        => (denominations ?? PosLocale.Current.Denominations).Sum(d => counts.GetValueOrDefault(d.Label) * d.Value);
}
