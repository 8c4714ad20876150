/*
 * Collects a split of a fixed Total across named contributors and returns the list to the caller
 * only when the amounts balance. Every render recomputes Remaining from the live contributor rows.
 * The text and numeric fields write straight into those rows, and the resulting re-render updates
 * the Remaining card, its colour, the add button, the alert and whether Confirm is enabled. A
 * difference of 0.01 or less counts as balanced. Confirm closes the dialog with the contributor
 * list, and Cancel dismisses it with no data.
 */
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.POS.Hybrid.Shared.Dialogs;

/// <summary>
/// Stokvel/group split-payment dialog. Decides who the contributors are and
/// what each one pays. The contributor amounts must balance to the total.
/// </summary>
public class StokvelSplitDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the MudBlazor dialog host. Close and Cancel on it settle the result the opener
    /// is awaiting.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// Amount to be split. Remaining and the balance checks are all measured against it.
    /// </summary>
    [Parameter] public decimal Total { get; set; }

    /// <summary>
    /// Starts with one blank row so the form is not empty on open. Deleting every row leaves
    /// Remaining equal to Total.
    /// </summary>
    private List<Contributor> _contributors = new() { new Contributor { Name = "", Amount = 0m } };
    /// <summary>
    /// Recomputed on every read, never stored. For example, Total 300 with rows of 100 and 150
    /// gives 50. A positive value means under-allocated and a negative value means over-allocated.
    /// </summary>
    private decimal Remaining => Total - _contributors.Sum(c => c.Amount);

    /// <summary>
    /// The new row is pre-filled with what is still unallocated, so one click can balance the
    /// split. From Remaining 50, the new row gets 50 and Remaining becomes 0.
    /// </summary>
    private void AddContributor() => _contributors.Add(new Contributor { Name = "", Amount = Remaining });

    /// <summary>
    /// The dialog data is the live contributor list itself, with names and amounts as last edited.
    /// </summary>
    private void Confirm() => MudDialog.Close(DialogResult.Ok(_contributors));
    private void Cancel() => MudDialog.Cancel();

    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    /// <summary>
    /// The markup is built by hand with fixed sequence numbers. Blazor's diff relies on each number
    /// staying tied to the same place in the tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "pos-root");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(3, "div");
            title.AddAttribute(4, "class", "row gap-3");
            title.OpenElement(5, "span");
            title.AddAttribute(6, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
            title.OpenComponent<PosIcon>(7);
            title.AddComponentParameter(8, "Name", "users");
            title.AddComponentParameter(9, "Size", 18);
            title.CloseComponent();
            title.CloseElement();
            title.AddMarkupContent(11, "<span class=\"t-lg fw-700\">Stokvel / group payment</span>");
            title.CloseElement();
        }));
        builder.AddAttribute(12, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(13, "div");
            content.AddAttribute(14, "class", "grid-2 mb-4");

            content.OpenElement(15, "div");
            content.AddAttribute(16, "class", "pos-card pos-card--tight");
            content.AddMarkupContent(17, "<div class=\"t-sm muted\">Total</div>");
            content.OpenElement(18, "div");
            content.AddAttribute(19, "class", "t-lg fw-700 tnum");
            content.AddContent(20, Money.F(Total, 2));
            content.CloseElement();
            content.CloseElement();

            content.OpenElement(22, "div");
            content.AddAttribute(23, "class", "pos-card pos-card--tight");
            content.AddMarkupContent(24, "<div class=\"t-sm muted\">Remaining</div>");
            content.OpenElement(25, "div");
            // Within 0.01 either way shows as success, below zero as danger, and otherwise no
            // colour. For example, -0.005 is green, but -5 is red.
            content.AddAttribute(26, "class", "t-lg fw-700 tnum " + (Math.Abs(Remaining) <= 0.01m ? "c-success" : Remaining < 0m ? "c-danger" : ""));
            content.AddContent(27, Money.F(Remaining, 2));
            content.CloseElement();
            content.CloseElement();

            content.CloseElement();

            // Rows are emitted per render with the same sequence numbers on each pass and no key.
            // The diff therefore matches rows by their position in the list.
            foreach (var c in _contributors)
            {
                content.OpenElement(28, "div");
                content.AddAttribute(29, "class", "row gap-2 mb-2 items-start");

                content.OpenComponent<MudTextField<string>>(30);
                content.AddComponentParameter(31, "Label", "Name");
                content.AddComponentParameter(32, "Variant", Variant.Outlined);
                content.AddComponentParameter(33, "Style", "flex:1;min-width:0");
                content.AddComponentParameter(34, "Margin", Margin.Dense);
                content.AddComponentParameter(35, "Value", c.Name);
                // Writes into the row object captured for this iteration. Because the callback is
                // created with this component as receiver, the component re-renders afterwards and
                // Remaining refreshes.
                content.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { c.Name = value; }));
                content.CloseComponent();

                content.OpenComponent<MudNumericField<decimal>>(38);
                content.AddComponentParameter(39, "Variant", Variant.Outlined);
                content.AddComponentParameter(40, "Label", "Amount (" + Money.Symbol + ")");
                content.AddComponentParameter(41, "Min", 0m);
                content.AddComponentParameter(42, "Style", "width:130px");
                content.AddComponentParameter(43, "Margin", Margin.Dense);
                content.AddComponentParameter(44, "Value", c.Amount);
                // Amount edits go through the same path, so the balance display follows each typed
                // value.
                content.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal value) => { c.Amount = value; }));
                content.CloseComponent();

                content.OpenElement(47, "button");
                content.AddAttribute(48, "type", "button");
                content.AddAttribute(49, "class", "pos-iconbtn pos-iconbtn--lg shrink-0");
                content.AddAttribute(50, "style", "margin-top:6px");
                content.AddAttribute(51, "aria-label", "Remove contributor");
                content.AddAttribute(52, "title", "Remove contributor");
                // Removes this exact row object, not an index, so the row removed stays correct
                // even after earlier rows are deleted.
                content.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _contributors.Remove(c); }));
                content.OpenComponent<PosIcon>(54);
                content.AddComponentParameter(55, "Name", "trash");
                content.AddComponentParameter(56, "Size", 16);
                content.CloseComponent();
                content.CloseElement();

                content.CloseElement();
            }

            // The add button appears only while more than a cent is unallocated. Over-allocation
            // offers no add button.
            if (Remaining > 0.01m)
            {
                content.OpenElement(57, "button");
                content.AddAttribute(58, "type", "button");
                content.AddAttribute(59, "class", "pos-btn pos-btn--ghost mt-1");
                content.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddContributor));
                content.OpenComponent<PosIcon>(61);
                content.AddComponentParameter(62, "Name", "user-plus");
                content.AddComponentParameter(63, "Size", 14);
                content.CloseComponent();
                content.AddMarkupContent(64, " Add contributor");
                content.CloseElement();
            }

            // Shown whenever the split is off by more than a cent. It says how much is left to
            // allocate, or how much must be taken back, using the absolute value in the
            // over-allocated case.
            if (Math.Abs(Remaining) > 0.01m)
            {
                content.OpenElement(65, "div");
                content.AddAttribute(66, "class", "pos-alert " + (Remaining > 0m ? "pos-alert--warning" : "pos-alert--danger") + " mt-3");
                content.AddContent(67, Remaining > 0m
                    ? Money.F(Remaining, 2) + " still unallocated"
                    : Money.F(Math.Abs(Remaining), 2) + " over-allocated — adjust contributions");
                content.CloseElement();
            }
        }));
        builder.AddAttribute(68, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenElement(69, "div");
            actions.AddAttribute(70, "class", "row gap-2 w-full wrap");
            actions.AddAttribute(71, "style", "justify-content:flex-end;padding:0 8px 8px");

            actions.OpenElement(72, "button");
            actions.AddAttribute(73, "type", "button");
            actions.AddAttribute(74, "class", "pos-btn");
            actions.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddContent(76, "Cancel");
            actions.CloseElement();

            actions.OpenElement(78, "button");
            actions.AddAttribute(79, "type", "button");
            actions.AddAttribute(80, "class", "pos-btn pos-btn--primary");
            // Confirm stays disabled until the rows sum to Total within 0.01.
            actions.AddAttribute(81, "disabled", Math.Abs(Remaining) > 0.01m);
            actions.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            actions.OpenComponent<PosIcon>(83);
            actions.AddComponentParameter(84, "Name", "check");
            actions.AddComponentParameter(85, "Size", 14);
            actions.CloseComponent();
            actions.AddMarkupContent(86, " Confirm split payment");
            actions.CloseElement();

            actions.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Plain mutable fields, because the input callbacks assign to them directly.
    /// </summary>
    private class Contributor
    {
        public decimal Amount;
        public string Name = "";
    }
}
