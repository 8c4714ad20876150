/*
 * Loads a customer's credit account from the credit service, and then the statement for the chosen
 * date range when an account exists. Each change to the account goes through a dialog followed by
 * a service call. OnInitializedAsync starts the permissions and shop-settings requests before
 * loading the account and awaits them afterwards, so the three calls overlap. Every dialog-driven
 * action returns early when its dialog is cancelled and shows the service result in a snackbar.
 * `_from` and `_to` hold the statement range shared by loading, sending, downloading and printing,
 * and the end is always passed as the day after `_to` so that the whole last day is included.
 */
using belvaTo.Admin.Shared.Features.Credit.Dialogs;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Credit.Components;

/// <summary>
/// The credit account on a customer's page: the limit, what's owed and — when it's
/// overdue — why the customer can't buy on account right now, with the
/// invoices behind the balance, the statement and a print/download button.
/// </summary>
public partial class CustomerCreditSection
{
    [Parameter] public string ShopId { get; set; } = "";
    [Parameter] public string CustomerId { get; set; } = "";

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IFileSaver Files { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private IShopService Shops { get; set; } = null!;
    [Inject] private ICreditService Credit { get; set; } = null!;

    /// <summary>
    /// Starts as an empty settings object so the account dialog has default limit and terms to read
    /// before settings arrive, or when the shop returns none.
    /// </summary>
    private CreditSettingsDto _shopCredit = new();
    /// <summary>
    /// Stays empty until the permission request finishes, so Can returns false for every permission
    /// during the first render.
    /// </summary>
    private HashSet<string> _permissions = [];

    /// <summary>True when the current user may do <paramref name="permission"/> in this shop.</summary>
    private bool Can(string permission) => _permissions.Contains(permission);
    /// <summary>
    /// Null while nothing has loaded; after a failed request `_error` carries the service message.
    /// </summary>
    private CreditAccountDetailDto? _detail;
    private CreditStatementDto? _statement;
    private bool _loading = true;
    private string? _error;
    private int _tab;
    /// <summary>
    /// Statement range chosen by the user; a null bound is passed to the service as null.
    /// </summary>
    private DateTime? _from, _to;

    protected override async Task OnInitializedAsync()
    {
        // These two requests are started here but awaited only after LoadAsync, so they run while
        // the account loads.
        var permsTask = Credit.GetPermissionsAsync(ShopId);
        var settingsTask = Shops.GetSettingsAsync(ShopId);
        await LoadAsync();
        var perms = await permsTask;
        // A null permission list becomes an empty set.
        _permissions = [.. perms.Data ?? []];
        var settings = await settingsTask;
        // Falls back to a fresh CreditSettingsDto when either the settings or their Credit part is
        // null.
        _shopCredit = settings?.Credit ?? new CreditSettingsDto();
    }

    private async Task LoadAsync()
    {
        // Clearing `_error` first means a successful reload hides an earlier failure message.
        _loading = true; _error = null;
        var res = await Credit.GetAccountAsync(ShopId, CustomerId);
        _detail = res.Data; _error = res.Error;
        _loading = false;
        // The statement is fetched only for an existing account; otherwise `_statement` keeps
        // whatever it held before.
        if (_detail?.Summary.HasAccount == true) await LoadStatementAsync();
    }

    private async Task LoadStatementAsync()
    {
        // The end is moved to midnight after the chosen day, so a `_to` of the 10th is sent as the
        // 11th at 00:00 and includes all of the 10th.
        var res = await Credit.GetStatementAsync(ShopId, CustomerId,
            start: _from, end: _to?.Date.AddDays(1));
        // On failure the error is shown, and `_statement` is still replaced with the result's
        // Data.
        if (!res.Ok) Snackbar.Add(res.Error!, Severity.Error);
        _statement = res.Data;
    }

    // -- dialogs ---------------------------------------------------------

    private async Task<bool> Show<T>(string title, DialogParameters<T> p, MaxWidth width = MaxWidth.Small)
        where T : IComponent
    {
        // Opens a dialog of type T and returns true only when it closed with a non-cancelled
        // result; a null result counts as cancelled.
        var result = await Dialogs.ShowAsync<T>(title, p, new DialogOptions
        {
            MaxWidth = width, FullWidth = true, CloseOnEscapeKey = true,
        });
        var r = await result.Result;
        return r is not null && !r.Canceled;
    }

    private Task EditAccount() => OpenAccountDialog(false);
    private Task TurnCreditOn() => OpenAccountDialog(true);

    /// <summary>
    /// `turnOn` separates enabling credit from editing it; both pass the shop defaults so the
    /// dialog can prefill them, and Summary is null if the account never loaded.
    /// </summary>
    private async Task OpenAccountDialog(bool turnOn)
    {
        var ok = await Show<CreditAccountDialog>(
            title: "Customer credit",
            p: new()
            {
                { d => d.ShopId, ShopId },
                { d => d.CustomerId, CustomerId },
                { d => d.Summary, _detail?.Summary },
                { d => d.DefaultLimit, _shopCredit.DefaultCreditLimit },
                { d => d.DefaultTerms, _shopCredit.DefaultTermsDays },
                {
                    d => d.TurnOn, turnOn }
            },
            width: MaxWidth.Medium);
        if (ok) await LoadAsync();
    }

    /// <summary>
    /// Overload for a general payment; the other overload lets an invoice row preselect itself in
    /// the dialog.
    /// </summary>
    private async Task RecordPayment() => await RecordPayment(null);

    private async Task RecordPayment(string? invoiceId)
    {
        // The dialog needs the loaded summary and invoices, so nothing opens before the account
        // has loaded.
        if (_detail is null) return;
        var ok = await Show<RecordCreditPaymentDialog>(
            title: "Record payment",
            p: new()
            {
                { d => d.ShopId, ShopId },
                { d => d.Summary, _detail.Summary },
                { d => d.Invoices, _detail.Invoices },
                { d => d.PreselectInvoiceId, invoiceId },
            });
        if (ok) await LoadAsync();
    }

    // -- account actions --------------------------------------------------

    private async Task<CreditReasonDialog.Result?> AskAsync(string title,
        DialogParameters<CreditReasonDialog> p)
    {
        var result = await Dialogs.ShowAsync<CreditReasonDialog>(title, p, new DialogOptions
        {
            MaxWidth = MaxWidth.Small, FullWidth = true, CloseOnEscapeKey = true,
        });
        var r = await result.Result;
        // Like Show, but returns the dialog's data; data that isn't a CreditReasonDialog.Result
        // turns into null and is treated as cancelled.
        return r is not null && !r.Canceled ? r.Data as CreditReasonDialog.Result : null;
    }

    private async Task ChangeStatus()
    {
        var s = _detail!.Summary;
        // Only an Active account gets the suspend/block dialog. Any other status gets the
        // reinstate dialog: for example, a Blocked account sees "Reinstate credit" with Active,
        // Suspended and Blocked offered and Active preselected.
        var suspend = s.Status == "Active";
        var res = await AskAsync(suspend ? "Suspend or block credit" : "Reinstate credit",
            new()
            {
                {
                    x => x.Statuses,
                    suspend ? ["Suspended", "Blocked"] : ["Active", "Suspended", "Blocked"] },
                { x => x.InitialStatus, suspend ? "Suspended" : "Active" },
                {
                    x => x.Message,
                    "They can still buy with cash or card. The change and the reason are kept in the audit trail." },
                { x => x.ConfirmText, "Save" }
            });
        if (res is null) return;
        var r = await Credit.SetStatusAsync(ShopId, CustomerId, res.Status, res.Reason);
        // The chosen status is lower-cased for the message, so "Suspended" shows "Credit is now
        // suspended".
        Snackbar.Add(r.Ok ? $"Credit is now {res.Status.ToLowerInvariant()}" : r.Error!,
                     r.Ok ? Severity.Success : Severity.Error);
        if (r.Ok) await LoadAsync();
    }

    private async Task Adjust()
    {
        // ShowAmount makes the dialog collect `res.Amount`, which goes to AdjustAsync together
        // with the reason.
        var res = await AskAsync("Adjust balance", new()
        {
            { x => x.ShowAmount, true },
            {
                x => x.Message,
                "Corrects the balance with an audited entry — use Record payment for money received." },
            { x => x.ConfirmText, "Adjust" },
            { x => x.Danger, true }
        });
        if (res is null) return;
        var r = await Credit.AdjustAsync(ShopId, CustomerId, res.Amount, res.Reason);
        Snackbar.Add(r.Ok ? "Balance adjusted" : r.Error!, r.Ok ? Severity.Success : Severity.Error);
        if (r.Ok) await LoadAsync();
    }

    private async Task CancelInvoice(CreditInvoiceDto inv)
    {
        // The message quotes the amount still owed on the invoice, not counting credits. With
        // Amount 100, AmountCredited 20 and AmountPaid 30, it says 80 comes off and that 30 stays
        // as credit; with nothing paid, the middle sentence is dropped.
        var res = await AskAsync($"Cancel {inv.Number}", new()
        {
            {
                x => x.Message,
                $"Takes {Money.F(inv.Amount - inv.AmountCredited, 2)} off the account." +
                (inv.AmountPaid > 0 ? $" The {Money.F(inv.AmountPaid, 2)} already paid stays on the account as credit." : "") +
                " To undo a till sale completely, void the sale instead."
            },
            { x => x.ConfirmText, "Cancel invoice" },
            { x => x.Danger, true }
        });
        if (res is null) return;
        // Cancelling is keyed by the invoice id alone, not the customer.
        var r = await Credit.CancelInvoiceAsync(ShopId, inv.Id, res.Reason);
        Snackbar.Add(r.Ok ? $"{inv.Number} cancelled" : r.Error!, r.Ok ? Severity.Success : Severity.Error);
        if (r.Ok) await LoadAsync();
    }

    private async Task ReversePayment(CreditEntryDto e)
    {
        // `e.Credit` is the payment amount that reversal puts back on the balance.
        var res = await AskAsync($"Reverse payment {e.Reference}", new()
        {
            {
                x => x.Message,
                $"Puts {Money.F(e.Credit, 2)} back on the account (e.g. a bounced cheque or a payment recorded against the wrong customer)."
            },
            { x => x.ConfirmText, "Reverse payment" },
            { x => x.Danger, true }
        });
        if (res is null) return;
        var r = await Credit.ReversePaymentAsync(ShopId, e.Id, res.Reason);
        Snackbar.Add(r.Ok ? $"Payment {e.Reference} reversed" : r.Error!,
                     r.Ok ? Severity.Success : Severity.Error);
        if (r.Ok) await LoadAsync();
    }

    /// <summary>
    /// Ask which channel to send on. Returns the chosen channel, "" for no
    /// particular channel, or null if the user backed out.
    /// </summary>
    private async Task<string?> ChooseChannelAsync(string title, string message)
    {
        var result = await Dialogs.ShowAsync<CreditSendDialog>(title, new DialogParameters<CreditSendDialog>
        {
            { x => x.Summary, _detail!.Summary },
            { x => x.Message, message },
        }, new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true, CloseOnEscapeKey = true });
        var r = await result.Result;
        // Non-string data becomes null and counts as backing out; callers turn the empty string
        // into a null channel.
        return r is not null && !r.Canceled ? r.Data as string : null;
    }

    private void Report(CreditResult<List<CreditNotificationDto>> r, string what)
    {
        // A failed result shows only its error and stops.
        if (!r.Ok) { Snackbar.Add(r.Error!, Severity.Error); return; }
        var sent = r.Data ?? [];
        // An empty list is reported to the user as a send that already happened just now.
        if (sent.Count == 0)
        {
            Snackbar.Add($"{what} was already sent just now.", Severity.Info);
            return;
        }
        // One snackbar per notification: channel "whatsapp" shows as WhatsApp and any other as
        // email. Sent and Delivered are success, Skipped is a warning, anything else is an error,
        // so "Failed" with error "bad number" shows "Reminder by email: Failed — bad number" in
        // red.
        foreach (var n in sent)
            Snackbar.Add(
                $"{what} by {(n.Channel == "whatsapp" ? "WhatsApp" : "email")}" +
                $": {n.Status}{(n.Error is null ? "" : " — " + n.Error)}",
                n.Status is "Sent" or "Delivered" ? Severity.Success
                : n.Status == "Skipped" ? Severity.Warning : Severity.Error);
    }

    private async Task SendStatement()
    {
        var channel = await ChooseChannelAsync("Send statement",
            "The statement for the period shown on the Statement tab goes as a PDF.");
        if (channel is null) return;
        var res = await Credit.SendStatementAsync(ShopId, CustomerId,
            channel: channel.Length == 0 ? null : channel, start: _from, end: _to?.Date.AddDays(1));
        Report(res, "Statement");
        // Reloads even when sending failed, unlike the dialog actions, which reload only on
        // success.
        await LoadAsync();
    }

    private async Task SendReminder()
    {
        var channel = await ChooseChannelAsync("Send payment reminder",
            $"Reminds {_detail!.Summary.CustomerName} of the {Money.F(_detail.Summary.Outstanding, 2)} owed.");
        if (channel is null) return;
        // Reminders take no date range; only the channel is passed.
        var res = await Credit.SendReminderAsync(ShopId, CustomerId,
            channel.Length == 0 ? null : channel);
        Report(res, "Reminder");
        await LoadAsync();
    }

    private async Task Download(bool csv)
    {
        var res = await Credit.DownloadStatementAsync(ShopId, CustomerId,
            start: _from, end: _to?.Date.AddDays(1), csv: csv);
        // A successful result with null Data is treated as a failure and uses the fallback
        // message.
        if (!res.Ok || res.Data is null)
        {
            Snackbar.Add(res.Error ?? "Couldn't download the statement.", Severity.Error);
            return;
        }
        // Spaces in the customer name become hyphens and the local date is added as yyyyMMdd; if
        // `_detail` is null the name part is empty, leaving two hyphens together.
        var name = $"Statement-{_detail?.Summary.CustomerName.Replace(' ', '-')}-{DateTime.Now:yyyyMMdd}.{(csv ? "csv" : "pdf")}";
        await Files.SaveAsync(name, csv ? "text/csv" : "application/pdf", res.Data);
    }

    private async Task Print()
    {
        var res = await Credit.DownloadStatementAsync(ShopId, CustomerId,
            start: _from, end: _to?.Date.AddDays(1), csv: false);
        if (!res.Ok || res.Data is null)
        {
            Snackbar.Add(res.Error ?? "Couldn't load the statement.", Severity.Error);
            return;
        }
        // Open the PDF in a new tab and let the browser's own print dialog have
        // it; if the tab is blocked, download it instead.
        var b64 = Convert.ToBase64String(res.Data);
        // The script decodes the Base64 back into a byte array, wraps it in a PDF blob URL and
        // opens it. If window.open returns null, it clicks a temporary link that downloads the
        // file as statement.pdf.
        var script =
            "(function(){var b=atob('" + b64 + "');var a=new Uint8Array(b.length);for(var i=0;i<b.length;i++)a[i]=b.charCodeAt(i);" +
            "var u=URL.createObjectURL(new Blob([a],{type:'application/pdf'}));var w=window.open(u);" +
            "if(!w){var l=document.createElement('a');l.href=u;l.download='statement.pdf';l.click();}})()";
        // A blocked tab is handled inside the script; this catch covers the interop call itself
        // throwing, and then saves the PDF through IFileSaver instead.
        try { await JS.InvokeVoidAsync("eval", script); }
        catch { await Files.SaveAsync("statement.pdf", "application/pdf", res.Data); }
    }
}
