/*
 * Blazor admin page code that sends notices to a shop's tills and lists recent ones. On init it
 * loads up to 100 recent notices for the session's shop. Sending posts a new notice, clears the
 * title and body on success, then reloads the list. Deleting asks for confirmation, calls the API
 * and removes the item locally. Any thrown error becomes an error snackbar, and the loading and
 * sending flags are reset in finally blocks.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Severity = MudBlazor.Severity;

namespace belvaTo.Admin.Shared.Features.Notices.Pages;

public partial class NoticesPage : ComponentBase
{
    [Inject] private IDialogService Dialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private AppState AppState { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private INoticeApi Api { get; set; } = null!;

    private string _title = "";
    private string _body = "";
    private string _priority = "info";
    /// <summary>
    /// Zero or negative means the notice never expires; otherwise 24 gives an expiry of UtcNow plus
    /// 24 hours.
    /// </summary>
    private int _expiryHours = 24;
    private bool _sending;

    private bool _loading = true;
    private List<NoticeDto> _items = [];

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var r = await Api.GetRecentAsync(Session.ShopId ?? "", 100, true);
            // A null Data leaves an empty list rather than null.
            _items = r.Data ?? [];
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _loading = false; }
    }

    private async Task Send()
    {
        _sending = true;
        try
        {
            // Title and body are trimmed before sending, and the priority is passed as stored.
            var resp = await Api.CreateAsync(new(
                Session.ShopId ?? "", _title.Trim(), _body.Trim(), _priority,
                ExpiresAt: _expiryHours <= 0 ? null : DateTime.UtcNow.AddHours(_expiryHours)));
            if (resp.Success)
            {
                Snackbar.Add("Sent to all tills", Severity.Success);
                _title = "";
                _body = "";
                // Reloading from the server shows the new notice in the list.
                await LoadAsync();
            }
            else Snackbar.Add(resp.Message ?? "Could not send", Severity.Error);
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _sending = false; }
    }

    private async Task Delete(NoticeDto n)
    {
        var ok = await Dialog.ShowMessageBoxAsync(
            "Remove notice?", "Tills that already received it keep it until they dismiss it.",
            "Remove", cancelText: "Cancel");
        // The result is a nullable bool, so Cancel or closing the box both return here.
        if (ok != true) return;
        // The local list changes only once DeleteAsync completes without throwing.
        try { await Api.DeleteAsync(n.Id); _items.Remove(n); }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
    }
}
