/*
 * Shows a refund slip inside a MudBlazor dialog, with the slip itself and the send controls in the
 * content area and Close and Print in the action area. Refund and SaleNumber pass unchanged into
 * both child components. The shop name comes from the current session with an empty-string
 * fallback, the same fallback RefundSlipSend uses when it builds the slip text, so what is
 * displayed matches what is sent.
 */
using belvaTo.Shared.Components;
using belvaTo.Shared.Infrastructure.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Transactions.Components;

/// <summary>Dialog that displays the refund slip for a refund, with controls to send or print it.</summary>
public class RefundSlipDialog : ComponentBase
{
    private const string PrintIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>";

    /// <summary>
    /// Supplied by the MudBlazor dialog host as a cascading value; the Close button uses it to
    /// dismiss this dialog without returning a result.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public belvaTo.Shared.Models.DTOs.TransactionRefundDto Refund { get; set; } = new();
    [Parameter] public string SaleNumber { get; set; } = "";
    /// <summary>The customer's cell/phone number, if known.</summary>
    [Parameter] public string? Phone { get; set; }
    /// <summary>The customer's email address, if known.</summary>
    [Parameter] public string? Email { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private UserSession Session { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            // The visible slip is given the shop name as a parameter, whereas RefundSlipSend reads
            // the shop name from the session itself.
            content.OpenComponent<RefundSlip>(2);
            content.AddComponentParameter(3, "Refund", Refund);
            content.AddComponentParameter(4, "ShopName", Session.ShopName ?? "");
            content.AddComponentParameter(5, "SaleNumber", SaleNumber);
            content.CloseComponent();

            // Phone and Email are forwarded as they are; RefundSlipSend copies them into its own
            // editable fields only while those fields are still empty.
            content.OpenComponent<RefundSlipSend>(7);
            content.AddComponentParameter(8, "Refund", Refund);
            content.AddComponentParameter(9, "SaleNumber", SaleNumber);
            content.AddComponentParameter(10, "Phone", Phone);
            content.AddComponentParameter(11, "Email", Email);
            content.CloseComponent();
        }));
        builder.AddAttribute(12, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(13);
            actions.AddComponentParameter(14, "Variant", Variant.Text);
            actions.AddComponentParameter(15, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
            actions.AddAttribute(16, "ChildContent", (RenderFragment)(b => b.AddContent(17, "Close")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(19);
            actions.AddComponentParameter(20, "Variant", Variant.Filled);
            actions.AddComponentParameter(21, "Color", Color.Primary);
            actions.AddComponentParameter(22, "StartIcon", PrintIcon);
            // Print is wrapped as an EventCallback bound to this component, so the dialog
            // re-renders once the awaited interop call finishes.
            actions.AddComponentParameter(23, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Print));
            actions.AddAttribute(24, "ChildContent", (RenderFragment)(b => b.AddContent(25, "Print")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Calls the browser's global print function through JS interop, which prints the current page
    /// as a whole.
    /// </summary>
    private async Task Print()
    {
        try { await JS.InvokeVoidAsync("print"); } catch { /* ignore if unsupported */ }
    }
}
