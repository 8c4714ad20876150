/*
 * Shows a MudBlazor confirmation dialog that asks for a reason before a purchase order is
 * cancelled, with the render tree built by hand. BuildRenderTree passes three render fragments to
 * a MudDialog: the title, the prompt with its text field, and the action buttons. Each keystroke
 * in the field is stored in _reason and rerenders the component, which is how the confirm button
 * switches between enabled and disabled. The confirm button closes the dialog with the reason as
 * an Ok result. "Keep order" cancels the dialog instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.PurchaseOrders.Dialogs
{
    public class CancelPurchaseOrderDialog : ComponentBase
    {
        /// <summary>
        /// SVG inner markup that MudIcon places inside its own svg element, so it has no svg
        /// wrapper of its own.
        /// </summary>
        private const string CancelIcon =
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\" opacity=\".87\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm4.3 14.3c-.39.39-1.02.39-1.41 0L12 13.41 9.11 16.3c-.39.39-1.02.39-1.41 0-.39-.39-.39-1.02 0-1.41L10.59 12 7.7 9.11c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L12 10.59l2.89-2.89c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41L13.41 12l2.89 2.89c.38.38.38 1.02 0 1.41z\"/>";

        /// <summary>
        /// Supplied by MudBlazor as a cascading value while the dialog is shown. If it were absent,
        /// both button handlers would throw on a null reference.
        /// </summary>
        [CascadingParameter]
        private IMudDialogInstance MudDialog { get; set; } = null!;

        /// <summary>
        /// Written into the prompt with AddContent, so it renders as encoded text and not as
        /// markup.
        /// </summary>
        [Parameter]
        public string OrderNumber { get; set; } = "";

        /// <summary>
        /// Starts empty, so the confirm button is disabled on first render.
        /// </summary>
        private string _reason = "";

        /// <summary>
        /// The integer arguments are sequence numbers that Blazor uses to diff renders. They must
        /// stay fixed per call site, and each nested fragment restarts its own numbering at 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, nameof(MudBlazor.MudDialog.TitleContent), (RenderFragment)RenderTitle);
            builder.AddAttribute(2, nameof(MudBlazor.MudDialog.DialogContent), (RenderFragment)RenderContent);
            builder.AddAttribute(3, nameof(MudBlazor.MudDialog.DialogActions), (RenderFragment)RenderActions);
            builder.CloseComponent();
        }

        private void RenderTitle(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-center gap-2");

            builder.OpenComponent<MudIcon>(2);
            builder.AddComponentParameter(3, nameof(MudIcon.Icon), CancelIcon);
            builder.AddComponentParameter(4, nameof(MudIcon.Color), Color.Error);
            builder.CloseComponent();

            builder.AddMarkupContent(5, "\n            ");

            builder.OpenComponent<MudText>(6);
            builder.AddComponentParameter(7, nameof(MudText.Typo), Typo.h6);
            builder.AddAttribute(8, nameof(MudText.ChildContent), (RenderFragment)(b => b.AddContent(0, "Cancel order")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void RenderContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, nameof(MudText.Typo), Typo.body2);
            builder.AddComponentParameter(2, nameof(MudText.Class), "mb-4");
            builder.AddAttribute(3, nameof(MudText.ChildContent), (RenderFragment)(b =>
            {
                // Only constant strings go through AddMarkupContent here, while the
                // caller-supplied order number goes through AddContent.
                b.AddMarkupContent(0, "\n            Are you sure you want to cancel ");
                b.OpenElement(1, "strong");
                b.AddContent(2, OrderNumber);
                b.CloseElement();
                b.AddMarkupContent(3, "? This action cannot be undone.\n        ");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(4, "\n        ");

            builder.OpenComponent<MudTextField<string>>(5);
            builder.AddComponentParameter(6, nameof(MudTextField<string>.Label), "Reason for cancelling");
            builder.AddComponentParameter(7, nameof(MudTextField<string>.AutoFocus), true);
            // Immediate makes ValueChanged fire on each input instead of on blur, so the confirm
            // button reacts while the user types.
            builder.AddComponentParameter(8, nameof(MudTextField<string>.Immediate), true);
            builder.AddComponentParameter(9, nameof(MudTextField<string>.Variant), Variant.Outlined);
            builder.AddComponentParameter(10, nameof(MudTextField<string>.Margin), Margin.Dense);
            builder.AddComponentParameter(11, nameof(MudTextField<string>.Lines), 2);
            builder.AddComponentParameter(12, nameof(MudTextField<string>.Class), "glass-input");
            builder.AddComponentParameter(13, nameof(MudTextField<string>.Placeholder), "Briefly explain why this order is being cancelled");
            builder.AddComponentParameter(14, nameof(MudTextField<string>.Value), _reason);
            // Because this component is the callback's receiver, Blazor rerenders it after _reason
            // is set. That rerender recomputes Disabled in RenderActions.
            builder.AddComponentParameter(15, nameof(MudTextField<string>.ValueChanged),
                EventCallback.Factory.Create<string>(this, value => _reason = value));
            builder.CloseComponent();
        }

        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, nameof(MudButton.OnClick),
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            builder.AddComponentParameter(2, nameof(MudButton.Variant), Variant.Text);
            builder.AddAttribute(3, nameof(MudButton.ChildContent), (RenderFragment)(b => b.AddContent(0, "Keep order")));
            builder.CloseComponent();

            builder.AddMarkupContent(4, "\n        ");

            builder.OpenComponent<MudButton>(5);
            builder.AddComponentParameter(6, nameof(MudButton.Color), Color.Error);
            builder.AddComponentParameter(7, nameof(MudButton.Variant), Variant.Filled);
            // A reason of only spaces, such as "   ", still counts as empty here and keeps the
            // button disabled.
            builder.AddComponentParameter(8, nameof(MudButton.Disabled), string.IsNullOrWhiteSpace(_reason));
            builder.AddComponentParameter(9, nameof(MudButton.OnClick),
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(_reason))));
            builder.AddAttribute(10, nameof(MudButton.ChildContent), (RenderFragment)(b => b.AddMarkupContent(0, "\n            Cancel order\n        ")));
            builder.CloseComponent();
        }
    }
}
