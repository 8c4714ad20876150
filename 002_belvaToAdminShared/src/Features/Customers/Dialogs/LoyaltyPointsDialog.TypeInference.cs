// The generic-component helpers the Razor compiler writes beside a view; LoyaltyPointsDialog's compiled view calls them.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace __Blazor.belvaTo.Admin.Shared.Features.Customers.Dialogs.LoyaltyPointsDialog;

/// <summary>
/// Generic helpers that open a MudBlazor component in a render tree with its type argument T taken
/// from the value passed, so the caller never names T. Each seq argument is the sequence number
/// that attribute gets in the tree; Blazor diffs renders by these numbers, so a caller must pass
/// the same ones on every render.
/// </summary>
internal static class TypeInference
{
    /// <summary>
    /// This and CreateMudRadio_1 share one signature and both forward to Radio unchanged.
    /// </summary>
    public static void CreateMudRadio_0<T>(RenderTreeBuilder builder, int seq, int seqValue, T value, int seqColor, global::MudBlazor.Color color,
        int seqContent, RenderFragment content) => Radio(builder, seq, seqValue, value, seqColor, color, seqContent, content);

    public static void CreateMudRadio_1<T>(RenderTreeBuilder builder, int seq, int seqValue, T value, int seqColor, global::MudBlazor.Color color,
        int seqContent, RenderFragment content) => Radio(builder, seq, seqValue, value, seqColor, color, seqContent, content);

    /// <summary>
    /// Opens a MudTextField&lt;T&gt;, sets its seven parameters in the order given and closes it;
    /// ValueChanged receives the edited value as T.
    /// </summary>
    public static void CreateMudTextField_2<T>(RenderTreeBuilder builder, int seq, int seqLabel, string label, int seqPlaceholder, string placeholder,
        int seqVariant, global::MudBlazor.Variant variant, int seqImmediate, bool immediate, int seqMaxLength, int maxLength,
        int seqValue, T value, int seqChanged, EventCallback<T> changed)
    {
        builder.OpenComponent<global::MudBlazor.MudTextField<T>>(seq);
        builder.AddComponentParameter(seqLabel, "Label", label);
        builder.AddComponentParameter(seqPlaceholder, "Placeholder", placeholder);
        builder.AddComponentParameter(seqVariant, "Variant", variant);
        builder.AddComponentParameter(seqImmediate, "Immediate", immediate);
        builder.AddComponentParameter(seqMaxLength, "MaxLength", maxLength);
        builder.AddComponentParameter(seqValue, "Value", value);
        builder.AddComponentParameter(seqChanged, "ValueChanged", changed);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared body of both radio helpers: a MudRadio&lt;T&gt; with its value, colour and child
    /// content, opened and closed as one pair.
    /// </summary>
    private static void Radio<T>(RenderTreeBuilder builder, int seq, int seqValue, T value, int seqColor, global::MudBlazor.Color color, int seqContent, RenderFragment content)
    {
        builder.OpenComponent<global::MudBlazor.MudRadio<T>>(seq);
        builder.AddComponentParameter(seqValue, "Value", value);
        builder.AddComponentParameter(seqColor, "Color", color);
        builder.AddComponentParameter(seqContent, "ChildContent", content);
        builder.CloseComponent();
    }
}
