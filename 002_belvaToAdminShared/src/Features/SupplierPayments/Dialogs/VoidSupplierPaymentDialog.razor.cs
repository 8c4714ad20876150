/*
 * A MudBlazor dialog that asks why a supplier payment should be voided, then voids it through the
 * inventory service. The render tree is built by hand. The content shows a summary of the payment,
 * a note on what voiding means, a warning for till-cash payments and a reason field bound to
 * _reason. The action buttons either cancel or call Void. Success closes the dialog with an Ok
 * result, while failure shows an error and leaves the dialog open for a retry.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.SupplierPayments.Dialogs;

public class VoidSupplierPaymentDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the dialog host; Cancel and Close on it end the dialog with different results.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public SupplierPaymentDto Payment { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IInventoryService Inv { get; set; } = null!;

    /// <summary>
    /// Starts empty, so the Void button stays disabled until something other than whitespace is
    /// typed.
    /// </summary>
    private string _reason = "";
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildContent);
        // Each sequence number is a fixed literal that Blazor's diffing uses to match positions
        // between renders, so this one continues past those used inside BuildContent (2 to 34).
        builder.AddAttribute(35, "DialogActions", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.body2);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(5, Payment.Number);
            content.AddMarkupContent(6, " · ");
            content.AddContent(7, Money.F(Payment.Amount, 2));
            content.AddContent(8, " to ");
            content.AddContent(9, Payment.SupplierName);
            content.AddContent(10, " on ");
            // Converted to local time first; the format gives the day without a leading zero, a
            // short month name and a four-digit year.
            content.AddContent(11, Payment.PaidAt.ToLocalTime().ToString("d MMM yyyy"));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\n        ");

        builder.OpenComponent<MudText>(13);
        builder.AddComponentParameter(14, "Typo", Typo.caption);
        builder.AddComponentParameter(15, "Class", "ix-muted d-block mt-1");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(content =>
            content.AddContent(17, "The deliveries it paid are owed again. Nothing is deleted: the payment stays in the list as voided.")));
        builder.CloseComponent();

        // An exact, case-sensitive match on the method string; any other method gets no warning.
        if (Payment.Method == "TillCash")
        {
            builder.OpenComponent<MudAlert>(18);
            builder.AddComponentParameter(19, "Severity", Severity.Warning);
            builder.AddComponentParameter(20, "Dense", true);
            builder.AddComponentParameter(21, "Class", "mt-2");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(23, "This was cash from ");
                // A null register number falls back to generic wording rather than an empty gap.
                content.AddContent(24, Payment.RegisterNumber ?? "a till");
                content.AddContent(25, ". If the money came back, record a Cash In on that till.");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTextField<string>>(26);
        builder.AddComponentParameter(27, "Label", "Why?");
        builder.AddComponentParameter(28, "Placeholder", "e.g. Paid the wrong supplier");
        builder.AddComponentParameter(29, "Variant", Variant.Outlined);
        builder.AddComponentParameter(30, "Class", "mt-3");
        builder.AddComponentParameter(31, "MaxLength", 200);
        // Immediate pushes each keystroke into _reason, so the Void button's disabled state
        // updates while typing, not only on blur.
        builder.AddComponentParameter(32, "Immediate", true);
        builder.AddComponentParameter(33, "Value", _reason);
        builder.AddComponentParameter(34, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _reason = value));
        builder.CloseComponent();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(36);
        builder.AddComponentParameter(37, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        builder.AddAttribute(38, "ChildContent", (RenderFragment)(content => content.AddContent(39, "Keep it")));
        builder.CloseComponent();
        builder.AddMarkupContent(40, "\n        ");

        builder.OpenComponent<MudButton>(41);
        builder.AddComponentParameter(42, "Variant", Variant.Filled);
        builder.AddComponentParameter(43, "Color", Color.Error);
        // Blocks double submission while a request is running, and blocks empty or whitespace-only
        // reasons.
        builder.AddComponentParameter(44, "Disabled", _busy || string.IsNullOrWhiteSpace(_reason));
        builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Void));
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(content => content.AddContent(47, "Void payment")));
        builder.CloseComponent();
    }

    private async Task Void()
    {
        // Blazor re-renders when the handler first awaits, so the button shows as disabled during
        // the service call.
        _busy = true;
        var (voided, error) = await Inv.VoidSupplierPaymentAsync(Session.ShopId ?? "", Payment.Id, _reason.Trim());
        // Cleared before the result is checked, so a failed attempt re-enables the button for
        // another try.
        _busy = false;

        // A null voided payment means failure; the service's error text is shown if given,
        // otherwise a generic message.
        if (voided is null)
        {
            Snackbar.Add(error ?? "Could not void it.", Severity.Error);
            return;
        }

        Snackbar.Add($"{Payment.Number} voided", Severity.Info);
        // Closing with Ok(true) tells the opener the void succeeded, whereas "Keep it" ends the
        // dialog as cancelled.
        MudDialog.Close(DialogResult.Ok(true));
    }
}
