/*
 * Manages who can use the platform console: on start it loads the team for platform admins, then
 * lets the user create an account, give an existing account access by email, or remove a member.
 * Each change goes through IPlatformService and reports its outcome in a snackbar. After any
 * change succeeds, LoadAsync runs again so _team shows the fresh list. The form fields and the
 * _busy, _creating and _created flags are state shared by these handlers.
 */
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Platform.Pages;

/// <summary>
/// The platform team — who can use the platform console.
///
/// Visible to every platform admin; only the owner can change it. An account created here
/// gets a one-time password, shown to the owner exactly once — and the person must choose
/// their own password the first time they sign in.
/// </summary>
public partial class PlatformTeamPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IPlatformService Platform { get; set; } = default!;

    private bool _loading = true;
    private PlatformTeamDto? _team;
    private CreatedTeamMemberDto? _created;

    private bool _creating;
    private string _first = "";
    private string _last = "";
    private string _email = "";
    private string _phone = "";
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        // For a non-admin nothing is fetched, so _loading stays true and _team stays null.
        if (Session.IsPlatformAdmin) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // _loading is set again on each reload, because every successful change calls this method
        // too.
        _loading = true;
        _team = await Platform.GetTeamAsync();
        _loading = false;
    }

    private async Task Create()
    {
        _busy = true;
        // Names and email are trimmed, and a blank phone is sent as null rather than an empty
        // string.
        var (created, message) = await Platform.CreateTeamMemberAsync(new CreateTeamMemberRequest(
            _first.Trim(), _last.Trim(), _email.Trim(),
            string.IsNullOrWhiteSpace(_phone) ? null : _phone.Trim()));
        _busy = false;

        if (created is null)
        {
            // The form and its values are kept on failure, so the user can correct the input and
            // retry.
            Snackbar.Add(message ?? "Couldn't create the account.", Severity.Error);
            return;
        }

        // The created member is kept after the form closes and its fields are cleared.
        _created = created;
        _creating = false;
        _first = _last = _email = _phone = "";
        await LoadAsync();
    }

    private async Task AddExisting()
    {
        // The dialog's Reason value carries the typed email.
        var dialog = await Dialogs.ShowAsync<Features.Credit.Dialogs.CreditReasonDialog>(
            "Add an existing account",
            new DialogParameters<Features.Credit.Dialogs.CreditReasonDialog>
            {
                { x => x.Message, "Type the email of the account that should get access to the platform console. They see it after signing in again." },
                { x => x.ConfirmText, "Give access" }
            }, new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true, CloseOnEscapeKey = true });

        var result = await dialog.Result;
        if (result is null || result.Canceled) return;
        // Any other result type is ignored silently.
        if (result.Data is not Features.Credit.Dialogs.CreditReasonDialog.Result chosen) return;

        var response = await Platform.AddTeamMemberAsync(chosen.Reason);
        Snackbar.Add(response.Message, response.Ok ? Severity.Success : Severity.Error);
        if (response.Ok) await LoadAsync();
    }

    private async Task Remove(PlatformTeamMemberDto member)
    {
        var confirmed = await Dialogs.ShowMessageBoxAsync(
            "Remove access", $"Remove {member.Name}'s access to the platform console? Their own account stays.",
            "Remove", cancelText: "Cancel");
        // The message box result can be null when it is dismissed, so only an explicit true goes
        // on.
        if (confirmed != true) return;

        var response = await Platform.RemoveTeamMemberAsync(member.Id);
        Snackbar.Add(response.Message, response.Ok ? Severity.Success : Severity.Error);
        if (response.Ok) await LoadAsync();
    }
}
