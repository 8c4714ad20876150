/*
 * Renders a MudBlazor dialog for entering a leave request (type, first and last day, working days
 * and a note) and sends it to the workforce API. Each input writes its value back to a private
 * field through its ValueChanged callback, so every render shows the current form state. Count
 * asks the API how many working days fall between the chosen dates and prefills the days field
 * with that number. Submit builds a LeaveRequestBody, sends it to the manager or self-service
 * endpoint depending on AsManager, and closes the dialog with the returned data on success. On
 * failure the dialog stays open and shows the error text, which Extract reads from the response
 * body when it can.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Refit;

namespace belvaTo.Admin.Shared.Features.Workforce.Dialogs;

/// <summary>
/// Built by hand in BuildRenderTree rather than from markup, so the render code below is the whole
/// layout.
/// </summary>
public class LeaveRequestDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the surrounding dialog host. Cancel and Close are called on it with a
    /// null-forgiving operator, so the component must be opened as a dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Parameter] public EmployeeDto? Employee { get; set; }
    /// <summary>Manager approvals flow: save and approve in one step.</summary>
    [Parameter] public bool AsManager { get; set; }

    /// <summary>
    /// Loaded in OnInitializedAsync. Its SocialSecurity value is read on every render of the
    /// unpaid-leave note.
    /// </summary>
    [Inject] private PayrollTerms Terms { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IWorkforceApi Api { get; set; } = default!;

    private LeaveType _type = LeaveType.Annual;
    /// <summary>
    /// Both dates default to tomorrow, so a one-day request can be sent without touching the
    /// pickers. Nothing here checks that _end is on or after _start.
    /// </summary>
    private DateTime? _start = DateTime.Today.AddDays(1);
    private DateTime? _end = DateTime.Today.AddDays(1);
    /// <summary>
    /// Stays null until the user types a value or Count fills it, and is sent as-is either way.
    /// </summary>
    private decimal? _days;
    /// <summary>
    /// Holds the last count from the API and feeds the helper text. It is not cleared when the
    /// dates change, only replaced by the next Count.
    /// </summary>
    private decimal? _suggested;
    private string? _reason;
    /// <summary>
    /// When non-null, an alert is shown. Submit clears it at the start of every attempt.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while Submit awaits the API. It disables the save buttons but not Cancel.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Sequence numbers are unique across both fragments: 2–72 for the content, 73 for the actions
    /// parameter and 74–90 for the actions. They must stay fixed per source position so the render
    /// diff can match nodes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(73, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        // The name and number header appears only when an employee was passed in.
        if (Employee is not null)
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.subtitle2);
            content.AddComponentParameter(4, "Class", "mb-2");
            content.AddComponentParameter(5, "ChildContent", (RenderFragment)(header =>
            {
                header.AddContent(6, Employee.DisplayName);
                header.AddMarkupContent(7, " · ");
                header.AddContent(8, Employee.EmployeeNumber);
            }));
            content.CloseComponent();
        }

        content.OpenComponent<MudSelect<LeaveType>>(9);
        content.AddComponentParameter(10, "Label", "Type");
        content.AddComponentParameter(11, "Variant", Variant.Outlined);
        content.AddComponentParameter(12, "Class", "mb-2");
        content.AddComponentParameter(13, "Value", _type);
        content.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<LeaveType>(this, value => _type = value));
        content.AddComponentParameter(15, "ChildContent", (RenderFragment)(items =>
        {
            // One item per enum value, in declaration order, so a new LeaveType member shows up
            // without changes here.
            foreach (var t in Enum.GetValues<LeaveType>())
            {
                items.OpenComponent<MudSelectItem<LeaveType>>(16);
                items.AddComponentParameter(17, "Value", t);
                items.AddComponentParameter(18, "ChildContent", (RenderFragment)(label => label.AddContent(19, Wf.Leave(t))));
                items.CloseComponent();
            }
        }));
        content.CloseComponent();
        content.AddMarkupContent(20, "\n        ");

        content.OpenElement(21, "div");
        content.AddAttribute(22, "class", "d-flex gap-2 flex-wrap");
        content.OpenComponent<MudDatePicker>(23);
        content.AddComponentParameter(24, "Label", "First day");
        content.AddComponentParameter(25, "Variant", Variant.Outlined);
        content.AddComponentParameter(26, "Date", _start);
        content.AddComponentParameter(27, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => _start = value));
        content.CloseComponent();
        content.AddMarkupContent(28, "\n            ");
        content.OpenComponent<MudDatePicker>(29);
        content.AddComponentParameter(30, "Label", "Last day");
        content.AddComponentParameter(31, "Variant", Variant.Outlined);
        content.AddComponentParameter(32, "Date", _end);
        content.AddComponentParameter(33, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => _end = value));
        content.CloseComponent();
        content.CloseElement();
        content.AddMarkupContent(34, "\n        ");

        content.OpenElement(35, "div");
        content.AddAttribute(36, "class", "d-flex gap-2 align-center flex-wrap mt-2");
        // Min and Step of 0.5 allow half days, such as 2.5.
        content.OpenComponent<MudNumericField<decimal?>>(37);
        content.AddComponentParameter(38, "Label", "Working days");
        content.AddComponentParameter(39, "Variant", Variant.Outlined);
        content.AddComponentParameter(40, "Min", (decimal?)0.5m);
        content.AddComponentParameter(41, "Step", (decimal?)0.5m);
        // For a suggestion of 3 this reads "3 working day(s) between those dates". With no
        // suggestion the helper text is empty.
        content.AddComponentParameter(42, "HelperText", _suggested.HasValue ? $"{_suggested} working day(s) between those dates" : "");
        content.AddComponentParameter(43, "Value", _days);
        content.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value => _days = value));
        content.CloseComponent();
        content.AddMarkupContent(45, "\n            ");
        content.OpenComponent<MudButton>(46);
        content.AddComponentParameter(47, "Variant", Variant.Text);
        content.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Count));
        // Matches the guard at the top of Count, which needs the employee id and both dates.
        content.AddComponentParameter(49, "Disabled", _start is null || _end is null || Employee is null);
        content.AddComponentParameter(50, "ChildContent", (RenderFragment)(label => label.AddContent(51, "Count")));
        content.CloseComponent();
        content.CloseElement();
        content.AddMarkupContent(52, "\n        ");

        content.OpenComponent<MudTextField<string>>(53);
        content.AddComponentParameter(54, "Label", "Reason / note");
        content.AddComponentParameter(55, "Variant", Variant.Outlined);
        content.AddComponentParameter(56, "Lines", 2);
        content.AddComponentParameter(57, "Class", "mt-2");
        content.AddComponentParameter(58, "Value", _reason);
        content.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _reason = value));
        content.CloseComponent();

        // The caption is shown for these three types only. Its wording describes all of them as
        // unpaid.
        if (_type is LeaveType.Unpaid or LeaveType.Maternity or LeaveType.Paternity)
        {
            content.OpenComponent<MudText>(60);
            content.AddComponentParameter(61, "Typo", Typo.caption);
            content.AddComponentParameter(62, "Class", "ix-muted d-block mt-2");
            content.AddComponentParameter(63, "ChildContent", (RenderFragment)(note =>
            {
                note.AddContent(64, "Unpaid: no pay line and no balance deducted");
                var scheme = Terms.SocialSecurity;
                // With no scheme configured, the caption reads "Unpaid: no pay line and no balance
                // deducted." and nothing is added before the final period.
                note.AddContent(65, scheme != null ? " (" + scheme + " benefits are claimed by the employee)" : "");
                note.AddContent(66, ".");
            }));
            content.CloseComponent();
        }

        if (_error != null)
        {
            content.OpenComponent<MudAlert>(67);
            content.AddComponentParameter(68, "Severity", Severity.Error);
            content.AddComponentParameter(69, "Dense", true);
            content.AddComponentParameter(70, "Class", "mt-2");
            content.AddComponentParameter(71, "ChildContent", (RenderFragment)(alert => alert.AddContent(72, _error)));
            content.CloseComponent();
        }
    }

    private void RenderActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(74);
        actions.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Cancel()));
        actions.AddComponentParameter(76, "ChildContent", (RenderFragment)(label => label.AddContent(77, "Cancel")));
        actions.CloseComponent();

        // Managers get a second save that still goes through the manager endpoint but passes
        // autoApprove as false.
        if (AsManager)
        {
            actions.OpenComponent<MudButton>(78);
            actions.AddComponentParameter(79, "Variant", Variant.Outlined);
            actions.AddComponentParameter(80, "Disabled", _busy);
            actions.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Submit(false)));
            actions.AddComponentParameter(82, "ChildContent", (RenderFragment)(label => label.AddContent(83, "Save as pending")));
            actions.CloseComponent();
        }

        actions.OpenComponent<MudButton>(84);
        actions.AddComponentParameter(85, "Variant", Variant.Filled);
        actions.AddComponentParameter(86, "Color", Color.Primary);
        // The number of days is not required here. A null _days is sent as-is.
        actions.AddComponentParameter(87, "Disabled", _busy || _start is null || _end is null);
        // For non-managers, AsManager is false, so a plain request is never auto-approved.
        actions.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Submit(AsManager)));
        actions.AddComponentParameter(89, "ChildContent", (RenderFragment)(label => label.AddContent(90, AsManager ? "Apply & approve" : "Request leave")));
        actions.CloseComponent();
    }

    /// <summary>
    /// The first render can happen before EnsureAsync finishes. The component renders again once it
    /// completes, which refreshes the caption.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Terms.EnsureAsync();

    private async Task Count()
    {
        // Repeats the button's disabled rule in case Count is reached anyway.
        if (Employee is null || _start is null || _end is null) return;
        try
        {
            // Sets both _suggested and _days, replacing any value the user typed. A response
            // without Data sets both to null.
            var res = await Api.WorkingDaysAsync(Employee.Id, Wf.Iso(_start.Value), Wf.Iso(_end.Value));
            _suggested = res.Data?.Days;
            _days = _suggested;
        }
        catch { }
    }

    private async Task Submit(bool autoApprove)
    {
        if (_start is null || _end is null) return;
        // Set before the first await, so the buttons render disabled while the call runs. The
        // finally block resets it on every path, including after Close.
        _busy = true;
        _error = null;
        try
        {
            // Employee?.Id is null when the dialog was opened without an employee.
            // DateOnly.FromDateTime drops the time of day from the picked dates.
            var body = new LeaveRequestBody(Employee?.Id, _type,
                DateOnly.FromDateTime(_start.Value),
                DateOnly.FromDateTime(_end.Value),
                _days, _reason, null, autoApprove);
            // The endpoint is chosen by AsManager, not by autoApprove, so "Save as pending" also
            // goes to CreateLeaveAsync.
            var res = AsManager ? await Api.CreateLeaveAsync(body) : await Api.RequestMyLeaveAsync(body);
            if (res.Success)
            {
                Snackbar.Add(autoApprove ? "Leave applied and approved" : "Leave request saved", Severity.Success);
                // The caller awaiting the dialog receives res.Data through DialogResult.Ok.
                MudDialog!.Close(DialogResult.Ok(res.Data));
                return;
            }
            // Used when the API reports failure without throwing. A null message falls back to
            // fixed text.
            _error = res.Message ?? "Could not save";
        }
        catch (ApiException ex)
        {
            // This catch must come before the general Exception catch, or the compiler rejects the
            // unreachable clause.
            _error = Extract(ex);
        }
        catch (Exception ex)
        {
            _error = ex.ToUserMessage();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Reads a string "message" property from an error body. For example, content of
    /// {"message":"Overlaps existing leave"} returns that text. Null content is parsed as an empty
    /// object, and both it and a non-string message fall through to ToUserMessage.
    /// </summary>
    internal static string Extract(ApiException ex)
    {
        try
        {
            // The using declaration disposes the JsonDocument. Content that is not JSON throws
            // here and is caught below.
            using var doc = JsonDocument.Parse(ex.Content ?? "{}");
            if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString()!;
        }
        catch { /* fall through */ }
        return ex.ToUserMessage();
    }
}
