/*
 * Lets an operator change one staff member's role and sign-in email within a shop, or remove the
 * account, through a MudBlazor dialog built in code instead of markup. OnInitialized copies the
 * role and email from Staff into _role and _email, and the select and text field write back into
 * these fields. EmailChanged and Changed compare those fields with Staff to decide whether Save is
 * enabled. Save calls the platform service for the email first and then the role, stopping at the
 * first failure, while Remove asks for confirmation before removing. Both actions share _saving to
 * disable buttons during a call, and a successful action closes the dialog with an Ok result.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Platform.Dialogs;

public class StaffEditDialog : ComponentBase
{
    /// <summary>
    /// Inner SVG markup passed as the remove button's StartIcon, in the string form MudBlazor icons
    /// take.
    /// </summary>
    private const string RemoveIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M14,8c0-2.21-1.79-4-4-4S6,5.79,6,8s1.79,4,4,4S14,10.21,14,8z M2,18v1c0,0.55,0.45,1,1,1h14c0.55,0,1-0.45,1-1v-1 c0-2.66-5.33-4-8-4S2,15.34,2,18z M18,10h4c0.55,0,1,0.45,1,1v0c0,0.55-0.45,1-1,1h-4c-0.55,0-1-0.45-1-1v0 C17,10.45,17.45,10,18,10z\"/></g>";

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IPlatformService Platform { get; set; } = default!;

    /// <summary>
    /// Read on every render and in both actions, and dereferenced in OnInitialized, so it must be
    /// supplied when the dialog is opened.
    /// </summary>
    [Parameter] public PlatformUserDto Staff { get; set; } = default!;
    /// <summary>
    /// Passed unchanged to every service call to pick the shop the user belongs to.
    /// </summary>
    [Parameter] public string ShopId { get; set; } = "";

    private string _role = "";
    private string _email = "";
    private bool _saving;
    private bool EmailChanged => !string.Equals(_email.Trim(), Staff.Email ?? "", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Role comparison is exact and case-sensitive, unlike the email check.
    /// </summary>
    private bool Changed => _role != Staff.Role || EmailChanged;

    /// <summary>
    /// Sequence numbers are fixed literals per position so the renderer can diff one render against
    /// the next, and each nested RenderFragment numbers its own frames from 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)DialogContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)DialogActions);
        builder.CloseComponent();
    }

    private void DialogContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.body2);
        b.AddComponentParameter(2, "Class", "ix-muted mb-3");
        b.AddAttribute(3, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, "Username ");
            c.OpenElement(1, "span");
            c.AddAttribute(2, "class", "ix-mono");
            c.AddContent(3, Staff.Username ?? "—");
            c.CloseElement();
            c.AddContent(4, " stays the same. They can sign in with the username or the email, on the website and the till.");
        }));
        b.CloseComponent();

        b.OpenComponent<MudSelect<string>>(10);
        b.AddComponentParameter(11, "Label", "Role");
        b.AddComponentParameter(12, "Variant", Variant.Outlined);
        b.AddComponentParameter(13, "Class", "mb-1");
        b.AddComponentParameter(14, "Value", _role);
        // The component re-renders after the callback, which re-evaluates Changed and so the Save
        // button's Disabled state.
        b.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _role = v));
        b.AddAttribute(16, "ChildContent", (RenderFragment)(c =>
        {
            // These value strings are compared with Staff.Role in Changed and sent as-is by Save,
            // so they must match the stored role names; a stored role outside this list counts as
            // unchanged until another is picked.
            RoleItem(c, 0, "Admin", "Owner (Admin) — everything");
            RoleItem(c, 1, "Manager", "Manager — back office and till, approves discounts and refunds");
            RoleItem(c, 2, "Cashier", "Cashier — till only");
            RoleItem(c, 3, "Inventory", "Stock controller — products and stock");
        }));
        b.CloseComponent();

        b.OpenComponent<MudText>(20);
        b.AddComponentParameter(21, "Typo", Typo.caption);
        b.AddComponentParameter(22, "Class", "ix-muted d-block mb-3");
        b.AddAttribute(23, "ChildContent", (RenderFragment)(c => c.AddContent(0, "A new role takes effect the next time they sign in.")));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(30);
        b.AddComponentParameter(31, "Label", "Sign-in email");
        b.AddComponentParameter(32, "Variant", Variant.Outlined);
        b.AddComponentParameter(33, "InputType", InputType.Email);
        b.AddComponentParameter(34, "HelperText", "One email per person. Leave empty for a private address (they then sign in with the username).");
        b.AddComponentParameter(35, "Value", _email);
        // Without Immediate, MudTextField commits the value when the field loses focus or Enter is
        // pressed, so Save enables only after that.
        b.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _email = v));
        b.CloseComponent();

        b.OpenComponent<MudDivider>(40);
        b.AddComponentParameter(41, "Class", "my-4");
        b.CloseComponent();

        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "d-flex align-center justify-space-between gap-3 flex-wrap");

        b.OpenComponent<MudText>(52);
        b.AddComponentParameter(53, "Typo", Typo.body2);
        b.AddComponentParameter(54, "Class", "ix-muted");
        b.AddComponentParameter(55, "Style", "flex:1;min-width:200px");
        b.AddAttribute(56, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Remove this account if it was made by mistake or the person left. Their past sales keep their name.")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(60);
        b.AddComponentParameter(61, "Variant", Variant.Outlined);
        b.AddComponentParameter(62, "Color", Color.Error);
        b.AddComponentParameter(63, "StartIcon", RemoveIcon);
        // Disabled while either Save or Remove is running, since both set _saving.
        b.AddComponentParameter(64, "Disabled", _saving);
        b.AddComponentParameter(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
        b.AddAttribute(66, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Remove account")));
        b.CloseComponent();

        b.CloseElement();
    }

    /// <summary>
    /// SetKey makes the diff match each item by its key instead of its position; keys only need to
    /// be unique within this one select.
    /// </summary>
    private static void RoleItem(RenderTreeBuilder b, int key, string value, string text)
    {
        b.OpenComponent<MudSelectItem<string>>(0);
        b.SetKey(key);
        b.AddComponentParameter(1, "Value", value);
        b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }

    private void DialogActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancel")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(10);
        b.AddComponentParameter(11, "Variant", Variant.Filled);
        b.AddComponentParameter(12, "Color", Color.Primary);
        // With role and email both as loaded, Changed is false and Save stays disabled.
        b.AddComponentParameter(13, "Disabled", _saving || !Changed);
        b.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.AddAttribute(15, "ChildContent", (RenderFragment)(c => c.AddContent(0, _saving ? "Saving…" : "Save")));
        b.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _role = Staff.Role;
        // Addresses ending in @cashier.belvato.local are shown as an empty field, so the operator
        // sees "no email" rather than a generated address. Changed then compares "" with that
        // stored address and reports a change from the start.
        _email = Staff.Email?.EndsWith("@cashier.belvato.local", StringComparison.OrdinalIgnoreCase) == true
            ? "" : Staff.Email ?? "";
    }


    /// <summary>
    /// Sends only the parts that differ, email before role; each failure shows the service message
    /// and returns with the dialog still open, and only a full success closes it.
    /// </summary>
    private async Task Save()
    {
        _saving = true;
        try
        {
            // An empty field for a user whose stored email is a @cashier.belvato.local address is
            // skipped, so leaving the field as shown does not call the service. Any typed address,
            // or clearing a real address, is sent.
            if (EmailChanged && (!string.IsNullOrWhiteSpace(_email) ||
                Staff.Email?.EndsWith("@cashier.belvato.local", StringComparison.OrdinalIgnoreCase) != true))
            {
                var e = await Platform.SetUserEmailAsync(ShopId, Staff.Id,
                    string.IsNullOrWhiteSpace(_email) ? null : _email.Trim());
                // Returning here skips the role call, and the finally still clears _saving.
                if (!e.Ok) { Snackbar.Add(e.Message, Severity.Error); return; }
            }
            if (_role != Staff.Role)
            {
                // Reached only when the email step succeeded or was skipped; a failure here leaves
                // an already accepted email change in place.
                var r = await Platform.SetUserRoleAsync(ShopId, Staff.Id, _role);
                if (!r.Ok) { Snackbar.Add(r.Message, Severity.Error); return; }
            }
            Snackbar.Add($"{Staff.Name} updated", Severity.Success);
            // Closes with Ok(true), as opposed to Cancel, which closes the dialog as cancelled.
            MudDialog.Close(DialogResult.Ok(true));
        }
        finally { _saving = false; }
    }

    /// <summary>
    /// Confirms first, then removes through the service and closes only on success.
    /// </summary>
    private async Task Remove()
    {
        var sure = await Dialogs.ShowMessageBoxAsync(
            $"Remove {Staff.Name}?",
            $"The {Staff.Role} account '{Staff.Username}' is removed and can't sign in any more. " +
            "Its email and username become free.",
            yesText: "Remove account", cancelText: "Keep it");
        // The message box yields a nullable bool: true for the yes button, false for the cancel
        // button and null when dismissed, so only an explicit yes continues.
        if (sure != true) return;

        _saving = true;
        var r = await Platform.RemoveUserAsync(ShopId, Staff.Id);
        // Reset before the result is checked, so the buttons re-enable whether or not the removal
        // worked; the service message is shown in both cases.
        _saving = false;
        Snackbar.Add(r.Message, r.Ok ? Severity.Success : Severity.Error);
        if (r.Ok) MudDialog.Close(DialogResult.Ok(true));
    }
}
