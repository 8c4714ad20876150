/*
 * Shows a dialog that records the physical count for one stocktake item and saves it to a session.
 * The render tree is built by hand and shows three figures: the system quantity, the counted
 * quantity and the variance between them. Each edit in the numeric field updates the counted
 * quantity, and the next render recomputes the variance. A reason field appears only while the
 * count differs from the system quantity. Saving sends the product id, the count and any non-blank
 * reason to the stocktake service. On success the dialog closes with an Ok(true) result; on
 * failure it shows an error snackbar and stays open.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Stocktake.Dialogs;

public class RecordCountDialog : ComponentBase
{
    /// <summary>
    /// Inline SVG markup strings, handed to the MudBlazor icon parameters (Icon, AdornmentIcon,
    /// StartIcon), which take raw SVG content.
    /// </summary>
    private const string ArrowIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M5 13h11.17l-4.88 4.88c-.39.39-.39 1.03 0 1.42.39.39 1.02.39 1.41 0l6.59-6.59c.39-.39.39-1.02 0-1.41l-6.58-6.6c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41L16.17 11H5c-.55 0-1 .45-1 1s.45 1 1 1z\"/>";
    private const string CountIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M5,5h2v1c0,1.1,0.9,2,2,2h6c1.1,0,2-0.9,2-2V5h2v5h2V5c0-1.1-0.9-2-2-2h-4.18C14.4,1.84,13.3,1,12,1S9.6,1.84,9.18,3H5 C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h6v-2H5V5z M12,3c0.55,0,1,0.45,1,1s-0.45,1-1,1s-1-0.45-1-1S11.45,3,12,3z\"/><path d=\"M21.75,12.25c-0.41-0.41-1.09-0.41-1.5,0L15.51,17l-2.26-2.25c-0.41-0.41-1.08-0.41-1.5,0l0,0c-0.41,0.41-0.41,1.09,0,1.5 l3.05,3.04c0.39,0.39,1.02,0.39,1.41,0l5.53-5.54C22.16,13.34,22.16,12.66,21.75,12.25z\"/></g></g>";
    private const string SaveIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.59 3.59c-.38-.38-.89-.59-1.42-.59H5c-1.11 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V7.83c0-.53-.21-1.04-.59-1.41l-2.82-2.83zM12 19c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm1-10H7c-1.1 0-2-.9-2-2s.9-2 2-2h6c1.1 0 2 .9 2 2s-.9 2-2 2z\"/>";

    /// <summary>
    /// Cascaded by MudBlazor's dialog host; the Cancel button and a successful save use it to end
    /// the dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IStocktakeService StocktakeService { get; set; } = default!;

    /// <summary>
    /// Passed unchanged to RecordCountAsync to say which session the count belongs to.
    /// </summary>
    [Parameter] public string SessionId { get; set; } = "";
    /// <summary>
    /// Must be supplied by the caller, since OnInitialized and every render dereference it without
    /// a null check.
    /// </summary>
    [Parameter] public StocktakeItemDto Item { get; set; } = default!;

    /// <summary>
    /// Stays set even if the count is edited back to the system quantity. The field is then hidden,
    /// but SaveAsync still sends any non-blank text.
    /// </summary>
    private string _varianceReason = "";
    private int _countedQty;
    /// <summary>
    /// True while the save request is pending; it disables the save button and shows a spinner
    /// inside it.
    /// </summary>
    private bool _saving;

    protected override void OnInitialized()
    {
        // Starts from a previously recorded count if there is one, otherwise from the system
        // quantity. For example, with CountedQty null and SystemQty 12 the dialog opens at 12, the
        // variance shows 0 and the reason field is hidden.
        _countedQty = Item.CountedQty ?? Item.SystemQty;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to source positions, so the diff can match
        // frames between renders. Keep them unique and increasing when adding or moving parts.
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddComponentParameter(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, Item.ProductName)));
            title.CloseComponent();

            // The SKU caption is omitted when the SKU is null or empty, leaving only the product
            // name.
            if (!string.IsNullOrEmpty(Item.SKU))
            {
                title.OpenComponent<MudText>(6);
                title.AddComponentParameter(7, "Typo", Typo.caption);
                title.AddComponentParameter(8, "Class", "ix-mono ix-muted");
                title.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, Item.SKU)));
                title.CloseComponent();
            }
        }));

        builder.AddComponentParameter(11, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(12, "div");
            content.AddAttribute(13, "class", "d-flex justify-space-between align-center flex-wrap gap-2 mb-4 pa-3");
            content.AddAttribute(14, "style", "background:var(--ix-neutral-soft);border-radius:8px");

            content.OpenElement(15, "div");
            content.AddAttribute(16, "class", "text-center");
            content.OpenComponent<MudText>(17);
            content.AddComponentParameter(18, "Typo", Typo.caption);
            content.AddComponentParameter(19, "Class", "ix-muted");
            content.AddComponentParameter(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "System qty")));
            content.CloseComponent();
            content.OpenComponent<MudText>(22);
            content.AddComponentParameter(23, "Typo", Typo.h5);
            content.AddComponentParameter(24, "Style", "font-weight:800");
            content.AddComponentParameter(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, Item.SystemQty)));
            content.CloseComponent();
            content.CloseElement();

            content.OpenComponent<MudIcon>(27);
            content.AddComponentParameter(28, "Icon", ArrowIcon);
            content.AddComponentParameter(29, "Style", "color:var(--mud-palette-text-secondary)");
            content.AddComponentParameter(30, "aria-hidden", "true");
            content.CloseComponent();

            content.OpenElement(31, "div");
            content.AddAttribute(32, "class", "text-center");
            content.OpenComponent<MudText>(33);
            content.AddComponentParameter(34, "Typo", Typo.caption);
            content.AddComponentParameter(35, "Class", "ix-muted");
            content.AddComponentParameter(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, "Counted qty")));
            content.CloseComponent();
            content.OpenComponent<MudText>(38);
            content.AddComponentParameter(39, "Typo", Typo.h5);
            content.AddComponentParameter(40, "Style", "font-weight:800");
            content.AddComponentParameter(41, "Color", Color.Primary);
            content.AddComponentParameter(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, _countedQty)));
            content.CloseComponent();
            content.CloseElement();

            content.OpenComponent<MudDivider>(44);
            content.AddComponentParameter(45, "Vertical", true);
            content.AddComponentParameter(46, "FlexItem", true);
            content.AddComponentParameter(47, "Class", "mx-2");
            content.CloseComponent();

            content.OpenElement(48, "div");
            content.AddAttribute(49, "class", "text-center");
            content.OpenComponent<MudText>(50);
            content.AddComponentParameter(51, "Typo", Typo.caption);
            content.AddComponentParameter(52, "Class", "ix-muted");
            content.AddComponentParameter(53, "ChildContent", (RenderFragment)(text => text.AddContent(54, "Variance")));
            content.CloseComponent();

            // Recomputed on every render from the current input. With SystemQty 10, a count of 7
            // gives -3 in the error colour, 12 gives +2 in the warning colour, and 10 gives 0 in
            // the success colour.
            var variance = _countedQty - Item.SystemQty;
            var varianceColor = variance == 0 ? Color.Success : variance < 0 ? Color.Error : Color.Warning;
            // Only positive values get an explicit plus. Negative ints already carry a minus sign
            // when rendered as content.
            var sign = variance > 0 ? "+" : "";

            content.OpenComponent<MudText>(55);
            content.AddComponentParameter(56, "Typo", Typo.h5);
            content.AddComponentParameter(57, "Style", "font-weight:800");
            content.AddComponentParameter(58, "Color", varianceColor);
            content.AddComponentParameter(59, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(60, sign);
                text.AddContent(61, variance);
            }));
            content.CloseComponent();
            content.CloseElement();
            content.CloseElement();

            // A required integer field with a lower bound of 0. Its value comes from _countedQty,
            // and each change writes back through ValueChanged.
            content.OpenComponent<MudNumericField<int>>(62);
            content.AddComponentParameter(63, "Label", "Physical count");
            content.AddComponentParameter(64, "Required", true);
            content.AddComponentParameter(65, "Variant", Variant.Outlined);
            content.AddComponentParameter(66, "Margin", Margin.Dense);
            content.AddComponentParameter(67, "Min", 0);
            content.AddComponentParameter(68, "Class", "glass-input mb-3");
            content.AddComponentParameter(69, "AdornmentIcon", CountIcon);
            content.AddComponentParameter(70, "Adornment", Adornment.Start);
            content.AddComponentParameter(71, "Value", _countedQty);
            // Creating the callback with this as receiver makes the component re-render after each
            // change. That is what refreshes the counted figure, the variance and the visibility
            // of the reason field.
            content.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _countedQty = value));
            content.CloseComponent();

            // The reason input exists only while there is a variance, so an exact count shows just
            // the number field.
            if (_countedQty != Item.SystemQty)
            {
                content.OpenComponent<MudTextField<string>>(73);
                content.AddComponentParameter(74, "Label", "Reason for variance");
                content.AddComponentParameter(75, "Variant", Variant.Outlined);
                content.AddComponentParameter(76, "Margin", Margin.Dense);
                content.AddComponentParameter(77, "Class", "glass-input");
                content.AddComponentParameter(78, "Placeholder", "e.g. damaged, theft, miscounting…");
                content.AddComponentParameter(79, "HelperText", "Optional — helps explain the difference later");
                content.AddComponentParameter(80, "Value", _varianceReason);
                content.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _varianceReason = value));
                content.CloseComponent();
            }
        }));

        builder.AddComponentParameter(82, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(83);
            // Cancels the dialog without calling the service, so nothing is saved.
            actions.AddComponentParameter(84, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddComponentParameter(85, "Variant", Variant.Text);
            actions.AddComponentParameter(86, "ChildContent", (RenderFragment)(text => text.AddContent(87, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(88);
            actions.AddComponentParameter(89, "Color", Color.Primary);
            actions.AddComponentParameter(90, "Variant", Variant.Filled);
            // Blazor re-renders when SaveAsync first yields at its await and again when it
            // finishes. The spinner and disabled state set in SaveAsync therefore become visible
            // while the request runs.
            actions.AddComponentParameter(91, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // Disabling the button while saving keeps a second click from sending a duplicate
            // request.
            actions.AddComponentParameter(92, "Disabled", _saving);
            actions.AddComponentParameter(93, "StartIcon", SaveIcon);
            actions.AddComponentParameter(94, "ChildContent", (RenderFragment)(text =>
            {
                if (_saving)
                {
                    text.OpenComponent<MudProgressCircular>(95);
                    text.AddComponentParameter(96, "Size", Size.Small);
                    text.AddComponentParameter(97, "Indeterminate", true);
                    text.AddComponentParameter(98, "Class", "mr-1");
                    text.CloseComponent();
                }
                // The label stays visible during saving, with the spinner placed before it.
                text.AddContent(99, "Save count");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private async Task SaveAsync()
    {
        // Must be set before the await so the render at the yield point shows the busy state.
        _saving = true;
        // A reason that is empty or whitespace is sent as null rather than as blank text.
        var request = new RecordCountRequest(
            Item.ProductId,
            _countedQty,
            string.IsNullOrWhiteSpace(_varianceReason) ? null : _varianceReason);

        // A null result counts as failure, and any non-null result counts as success.
        var result = await StocktakeService.RecordCountAsync(SessionId, request);
        // Cleared before the result is checked, so the button is enabled again in both outcomes.
        _saving = false;

        if (result is not null)
        {
            Snackbar.Add($"{Item.ProductName} counted", MudBlazor.Severity.Success);
            // Returns true to whoever opened the dialog, which can then refresh its item list.
            MudDialog.Close(DialogResult.Ok(true));
        }
        else
        {
            // The dialog stays open with the entered count and reason kept, so the user can retry
            // or cancel.
            Snackbar.Add("Failed to record count", MudBlazor.Severity.Error);
        }
    }
}
