/*
 * Renders one editable row for a recurring pay item, used for earnings and deductions alike. Each
 * input's ValueChanged writes directly onto the Item object the parent passed in. The parent
 * therefore sees edits through its own reference without any change callback, while only the row
 * itself re-renders. The amount's label follows IsPercentOfGross, and IsDeduction only relabels
 * the taxable checkbox. Removal is delegated: the delete button raises the parent's OnRemove, and
 * the parent does the actual removing.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Workforce.Dialogs;

public class PayItemRow : ComponentBase
{
    /// <summary>
    /// This only changes the caption of the second checkbox; the bound property is Item.Taxable
    /// either way.
    /// </summary>
    [Parameter] public bool IsDeduction { get; set; }
    /// <summary>
    /// Owned by the parent. The row never removes itself; it only raises this callback from the
    /// delete button.
    /// </summary>
    [Parameter] public EventCallback OnRemove { get; set; }
    /// <summary>
    /// Edited in place: the setters below mutate this instance, so passing a list element makes
    /// edits land in that list. The default instance keeps the bindings off null when the parent
    /// omits the parameter.
    /// </summary>
    [Parameter] public RecurringPayItemDto Item { get; set; } = new RecurringPayItemDto();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A flat card wraps a grid whose sm widths (4+2+2+3+1) fill one 12-column line. At xs the
        // widths 6/6, 6/6 and 12 wrap onto three lines: description and code, then amount and
        // flags, then the remove button aligned right.
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "glass-card pa-2 mb-2");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudGrid>(4);
            paper.AddComponentParameter(5, "Spacing", 1);
            paper.AddComponentParameter(6, "Class", "align-center");
            paper.AddComponentParameter(7, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(8);
                grid.AddComponentParameter(9, "xs", 6);
                grid.AddComponentParameter(10, "sm", 4);
                grid.AddComponentParameter(11, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudTextField<string>>(12);
                    cell.AddComponentParameter(13, "Label", "Description");
                    cell.AddComponentParameter(14, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(15, "Margin", Margin.Dense);
                    cell.AddComponentParameter(16, "Value", Item.Description);
                    // With this row as receiver, the row re-renders after the write; the parent
                    // re-renders only when it does so on its own.
                    cell.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Item.Description = value; }));
                    cell.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(18);
                grid.AddComponentParameter(19, "xs", 6);
                grid.AddComponentParameter(20, "sm", 2);
                grid.AddComponentParameter(21, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudTextField<string>>(22);
                    cell.AddComponentParameter(23, "Label", "Code");
                    cell.AddComponentParameter(24, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(25, "Margin", Margin.Dense);
                    // The input caps the code at ten characters.
                    cell.AddComponentParameter(26, "MaxLength", 10);
                    cell.AddComponentParameter(27, "Value", Item.Code);
                    cell.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Item.Code = value; }));
                    cell.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(29);
                grid.AddComponentParameter(30, "xs", 6);
                grid.AddComponentParameter(31, "sm", 2);
                grid.AddComponentParameter(32, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudNumericField<decimal>>(33);
                    // The label is recomputed on every render, so ticking percent of gross
                    // switches it from currency to percent. The stored Amount is not converted:
                    // 10.00 reads as ten currency units or as ten percent, depending on the flag.
                    cell.AddComponentParameter(34, "Label", Item.IsPercentOfGross ? "% of gross" : $"Amount ({Money.Symbol})");
                    cell.AddComponentParameter(35, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(36, "Margin", Margin.Dense);
                    cell.AddComponentParameter(37, "Format", "0.00");
                    // Min 0 limits the field to non-negative values, for deduction rows too.
                    cell.AddComponentParameter(38, "Min", 0m);
                    cell.AddComponentParameter(39, "Value", Item.Amount);
                    cell.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { Item.Amount = value; }));
                    cell.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(41);
                grid.AddComponentParameter(42, "xs", 6);
                grid.AddComponentParameter(43, "sm", 3);
                grid.AddComponentParameter(44, "Class", "d-flex flex-column");
                grid.AddComponentParameter(45, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudCheckBox<bool>>(46);
                    cell.AddComponentParameter(47, "Dense", true);
                    cell.AddComponentParameter(48, "Size", Size.Small);
                    cell.AddComponentParameter(49, "Value", Item.IsPercentOfGross);
                    // Toggling updates the flag, and the re-render that follows refreshes the
                    // amount label built above.
                    cell.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { Item.IsPercentOfGross = value; }));
                    cell.AddComponentParameter(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, "Percent of gross")));
                    cell.CloseComponent();

                    cell.OpenComponent<MudCheckBox<bool>>(53);
                    cell.AddComponentParameter(54, "Dense", true);
                    cell.AddComponentParameter(55, "Size", Size.Small);
                    cell.AddComponentParameter(56, "Value", Item.Taxable);
                    cell.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { Item.Taxable = value; }));
                    // On a deduction row, the same Taxable flag is captioned as before tax
                    // (retirement fund) instead of taxable.
                    cell.AddComponentParameter(58, "ChildContent", (RenderFragment)(text => text.AddContent(59, IsDeduction ? "Before tax (retirement fund)" : "Taxable")));
                    cell.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(60);
                grid.AddComponentParameter(61, "xs", 12);
                grid.AddComponentParameter(62, "sm", 1);
                grid.AddComponentParameter(63, "Class", "d-flex justify-end");
                grid.AddComponentParameter(64, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudTooltip>(65);
                    cell.AddComponentParameter(66, "Text", "Remove");
                    cell.AddComponentParameter(67, "ChildContent", (RenderFragment)(tooltip =>
                    {
                        tooltip.OpenComponent<MudIconButton>(68);
                        tooltip.AddComponentParameter(69, "Icon", Icons.Material.Filled.Delete);
                        tooltip.AddComponentParameter(70, "Size", Size.Small);
                        tooltip.AddComponentParameter(71, "Color", Color.Error);
                        // The label includes the item's description, so assistive tools can tell
                        // the remove buttons of different rows apart.
                        tooltip.AddComponentParameter(72, "aria-label", $"Remove {Item.Description}");
                        // Wraps the parent's callback with this row as receiver. Clicking runs the
                        // parent's handler, which decides what removal does.
                        tooltip.AddComponentParameter(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRemove));
                        tooltip.CloseComponent();
                    }));
                    cell.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
