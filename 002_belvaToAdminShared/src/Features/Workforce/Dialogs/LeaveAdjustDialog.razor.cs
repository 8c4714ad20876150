/*
 * Lets an admin add or remove leave days for one employee by choosing a leave type, a signed day
 * count and a note, then posting the adjustment. Each form control writes straight into a private
 * field through its ValueChanged callback. The Adjust button reads those same fields to decide
 * whether it is enabled, and Submit reads them to build the request. A successful response closes
 * the dialog with a true result, while a failed response or exception keeps it open and shows an
 * error snackbar.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Workforce.Dialogs;

#pragma warning disable 219, 612, 618
#nullable disable

public class LeaveAdjustDialog : global::Microsoft.AspNetCore.Components.ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
    /// <summary>
    /// Defaults to an empty DTO, so Submit can read Employee.Id even if the caller passes no
    /// employee.
    /// </summary>
    [Parameter] public EmployeeDto Employee { get; set; } = new EmployeeDto();

    [global::Microsoft.AspNetCore.Components.InjectAttribute] private ISnackbar Snackbar { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private IWorkforceApi Api { get; set; }
    /// <summary>
    /// Starts at default(LeaveType), which is the value the select shows until the user changes it.
    /// </summary>
    private LeaveType _type;
    /// <summary>
    /// A signed count, where negative values take days away. While it is zero the Adjust button
    /// stays disabled.
    /// </summary>
    private decimal _days;
    private string _note = "";
    /// <summary>
    /// True while a request is in flight. It disables Adjust so a second click cannot post the same
    /// adjustment twice.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(0);
            content.AddComponentParameter(1, "Typo", Typo.body2);
            content.AddComponentParameter(2, "Class", "ix-muted mb-2");
            content.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
                b.AddContent(0, "Add days (opening balance from a previous system, a bonus day) or take days away (negative). Every adjustment is kept in the ledger with your note.")));
            content.CloseComponent();

            content.OpenComponent<MudSelect<LeaveType>>(4);
            content.AddComponentParameter(5, "Label", "Type");
            content.AddComponentParameter(6, "Variant", Variant.Outlined);
            content.AddComponentParameter(7, "Class", "mb-2");
            content.AddComponentParameter(8, "Value", _type);
            // The callback is created with this component as receiver, so each change re-renders
            // the dialog and the Adjust button's enabled state is re-evaluated.
            content.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<LeaveType>(this, v => _type = v));
            content.AddComponentParameter(10, "ChildContent", (RenderFragment)(items =>
            {
                RenderItem(items, 0, LeaveType.Annual, "Annual");
                RenderItem(items, 1, LeaveType.Sick, "Sick");
                RenderItem(items, 2, LeaveType.FamilyResponsibility, "Family responsibility");
            }));
            content.CloseComponent();

            content.OpenComponent<MudNumericField<decimal>>(11);
            content.AddComponentParameter(12, "Label", "Days (+ / −)");
            content.AddComponentParameter(13, "Variant", Variant.Outlined);
            // Half-day steps. For example, stepping up from 1 gives 1.5, and stepping down from 0
            // gives -0.5.
            content.AddComponentParameter(14, "Step", 0.5m);
            content.AddComponentParameter(15, "Class", "mb-2");
            content.AddComponentParameter(16, "Value", _days);
            content.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _days = v));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(18);
            content.AddComponentParameter(19, "Label", "Note");
            // Immediate updates the note on every keystroke, so Adjust enables as soon as the text
            // is non-blank instead of waiting for the field to lose focus.
            content.AddComponentParameter(20, "Immediate", true);
            content.AddComponentParameter(21, "HelperText", "Why the balance changes — kept in the ledger");
            content.AddComponentParameter(22, "Variant", Variant.Outlined);
            content.AddComponentParameter(23, "Lines", 2);
            content.AddComponentParameter(24, "Value", _note);
            content.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _note = v));
            content.CloseComponent();
        }));
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            // Cancel, unlike Close, gives the caller a canceled result, which it can tell apart
            // from the Ok(true) that Submit returns.
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(3);
            actions.AddComponentParameter(4, "Variant", Variant.Filled);
            actions.AddComponentParameter(5, "Color", Color.Primary);
            // Enabled only when idle, with a non-zero day count and a note that has non-whitespace
            // text. For example, -1.5 days with a note enables it, but 0 days or a note of only
            // spaces does not.
            actions.AddComponentParameter(6, "Disabled", _busy || _days == 0m || string.IsNullOrWhiteSpace(_note));
            actions.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            actions.AddComponentParameter(8, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Adjust")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The region restarts sequence numbers for each item, so the three calls need only the
    /// distinct outer numbers 0, 1 and 2.
    /// </summary>
    private static void RenderItem(RenderTreeBuilder builder, int sequence, LeaveType value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<LeaveType>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private async Task Submit()
    {
        _busy = true;
        try
        {
            // The request is built from whatever the fields hold at click time, with the day
            // count's sign kept as entered.
            var r = await Api.AdjustLeaveAsync(new LeaveAdjustRequest(Employee.Id, _type, _days, _note));
            if (r.Success)
            {
                Snackbar.Add("Balance adjusted", Severity.Success);
                // Closing with Ok(true) lets the opener distinguish a saved adjustment from a
                // cancel, for example to reload balances.
                MudDialog.Close(DialogResult.Ok(true));
            }
            else Snackbar.Add(r.Message ?? "Failed", Severity.Error);
        }
        catch (Exception x) { Snackbar.Add(UserMessages.ToUserMessage(x), Severity.Error); }
        finally { _busy = false; }
    }
}
