/*
 * Shows a receipt in a dialog and lets the user print it through a JavaScript call or email it
 * through the receipt service, then reports the email result in a snackbar.
 */
using MudBlazor;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace belvaTo.POS.Hybrid.Shared.Dialogs;

public partial class ReceiptPreviewDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public ReceiptDto? Receipt { get; set; }
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IReceiptService ReceiptService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Set to false after a successful send; left unchanged on failure.
    /// </summary>
    private bool _showEmail;
    private string _email = "";

    private async Task Print() =>
        await JS.InvokeVoidAsync("belvaTo.printReceipt");

    private async Task SendEmail()
    {
        // Without a receipt nothing is sent and no message appears.
        if (Receipt is null) return;
        var ok = await ReceiptService.EmailAsync(Receipt.Id, _email.Trim());
        // Four messages, chosen by success and whether the typed address was blank: a blank
        // address that succeeds refers to the customer's email.
        Snackbar.Add(ok
            ? (string.IsNullOrWhiteSpace(_email)
                ? "Receipt sent to the customer's email"
                : $"Receipt sent to {_email}")
            : (string.IsNullOrWhiteSpace(_email)
                ? "This sale has no customer email — type one"
                : "Email failed"),
            ok ? Severity.Success : Severity.Error);
        // On failure the entry stays open so the address can be corrected and resent.
        if (ok) _showEmail = false;
    }
}
