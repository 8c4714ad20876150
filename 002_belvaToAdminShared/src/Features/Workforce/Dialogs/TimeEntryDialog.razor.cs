/*
 * Edits an existing time entry, or records a manual one, inside a MudBlazor dialog whose UI is
 * built in code. OnInitialized splits the entry's clock times into local date and time picker
 * fields and totals its closed unpaid breaks. Each picker and field writes back into a private
 * field through its change callback. The In, Out and Worked properties recombine those fields on
 * every render to show the minutes worked. Submit uses the same values to build the break list and
 * call either the add or the edit endpoint, and it closes the dialog with the returned data only
 * when the API reports success.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Refit;

namespace belvaTo.Admin.Shared.Features.Workforce.Dialogs;

public class TimeEntryDialog : ComponentBase
{
    // Clock times split into local date + time for the two pickers.
    // Submit converts back to UTC via the device's local clock.
    DateTime? _inDate = DateTime.Today, _outDate = DateTime.Today;
    /// <summary>
    /// Add mode starts from today at 08:00 to 17:00; edit mode overwrites these in OnInitialized.
    /// </summary>
    TimeSpan? _inTime = new(8, 0, 0), _outTime = new(17, 0, 0);
    string? _employeeId, _shiftId, _reason;
    /// <summary>
    /// Whole minutes of unpaid break; Submit turns a positive value into one break placed in the
    /// middle of the shift.
    /// </summary>
    int _unpaidBreak;
    /// <summary>
    /// True while Submit awaits the API, so the save button renders as disabled and a second click
    /// can't send a duplicate request.
    /// </summary>
    bool _busy;

    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject] ISnackbar Snackbar { get; set; } = null!;
    [Inject] UserSession Session { get; set; } = null!;
    [Inject] IWorkforceApi Api { get; set; } = null!;

    /// <summary>Non-null → EDIT this entry. Null → ADD a manual one.</summary>
    [Parameter] public TimeEntryDto? Entry { get; set; }
    /// <summary>The employees for the dropdown when adding.</summary>
    [Parameter] public List<EmployeeDto> Employees { get; set; } = [];
    /// <summary>
    /// Supplies the shift templates for the Shift dropdown; when null, the dropdown has no items.
    /// </summary>
    [Parameter] public WorkforceSettingsDto? Settings { get; set; }
    /// <summary>
    /// Copied into _employeeId only once, in OnInitialized, so later changes to this parameter
    /// don't move the dropdown selection.
    /// </summary>
    [Parameter] public string? EmployeeId { get; set; }

    protected override void OnInitialized()
    {
        _employeeId = EmployeeId;
        if (Entry is null)
        {
            // Add mode keeps the field defaults and an empty shift and break.
            return;
        }

        // Clock times are shown in the device's zone; the pickers hold only the local date and the
        // time of day.
        var inL = Entry.ClockIn.ToLocalTime();
        _inDate = inL.Date;
        _inTime = inL.TimeOfDay;
        if (Entry.ClockOut is { } o)
        {
            var outL = o.ToLocalTime();
            _outDate = outL.Date;
            _outTime = outL.TimeOfDay;
        }
        else
        {
            // An entry that is still open keeps its clock-in date and has no clock-out time, so
            // Out is null and Worked shows 0 until a time is chosen.
            _outDate = inL.Date;
            _outTime = null;
        }
        _shiftId = Entry.ShiftTemplateId;
        // Counts only closed unpaid breaks, truncating each to whole minutes; breaks of 30 and
        // 15.5 minutes give 45. Paid and open breaks are left out here and are carried over
        // separately in Submit.
        _unpaidBreak = Entry.Breaks.Where(b => b.End is not null && !b.Paid).Sum(b => (int)(b.End!.Value - b.Start).TotalMinutes);
    }

    /// <summary>
    /// MudDialog receives two render fragments: the form body and the action buttons.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(108, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    void RenderContent(RenderTreeBuilder b)
    {
        // Only a new entry needs an employee picked; an existing entry shows its employee and work
        // date as fixed text instead.
        if (Entry is null)
        {
            b.OpenComponent<MudSelect<string>>(2);
            b.AddComponentParameter(3, "Label", "Employee");
            b.AddComponentParameter(4, "Required", true);
            b.AddComponentParameter(5, "Variant", Variant.Outlined);
            b.AddComponentParameter(6, "Class", "mb-2");
            b.AddComponentParameter(7, "Value", _employeeId);
            b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _employeeId = v));
            b.AddComponentParameter(9, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var e in Employees)
                {
                    items.OpenComponent<MudSelectItem<string>>(10);
                    items.AddComponentParameter(11, "Value", e.Id);
                    items.AddComponentParameter(12, "ChildContent", (RenderFragment)(c =>
                    {
                        c.AddContent(13, e.DisplayName);
                        c.AddContent(14, " (");
                        c.AddContent(15, e.EmployeeNumber);
                        c.AddContent(16, ")");
                    }));
                    items.CloseComponent();
                }
            }));
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudText>(17);
            b.AddComponentParameter(18, "Typo", Typo.subtitle2);
            b.AddComponentParameter(19, "Class", "mb-1");
            b.AddComponentParameter(20, "ChildContent", (RenderFragment)(c =>
            {
                c.AddContent(21, Entry.EmployeeName);
                c.AddMarkupContent(22, " · ");
                c.AddContent(23, Wf.D(Entry.WorkDate));
            }));
            b.CloseComponent();

            // Each exception not yet resolved is shown as a warning above the clock fields.
            foreach (var x in Entry.Exceptions.Where(c => c.ResolvedAt is null))
            {
                b.OpenComponent<MudAlert>(24);
                b.AddComponentParameter(25, "Severity", Severity.Warning);
                b.AddComponentParameter(26, "Dense", true);
                b.AddComponentParameter(27, "Class", "mb-1");
                b.AddComponentParameter(28, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenElement(29, "b");
                    c.AddContent(30, Wf.Exception(x.Type));
                    c.CloseElement();
                    c.AddMarkupContent(31, " — ");
                    c.AddContent(32, x.Detail);
                }));
                b.CloseComponent();
            }
        }

        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "d-flex gap-2 flex-wrap");
        b.OpenComponent<MudDatePicker>(35);
        b.AddComponentParameter(36, "Label", "Clock-in date");
        b.AddComponentParameter(37, "Variant", Variant.Outlined);
        b.AddComponentParameter(38, "Date", _inDate);
        b.AddComponentParameter(39, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _inDate = v));
        b.CloseComponent();
        b.OpenComponent<MudTimePicker>(41);
        b.AddComponentParameter(42, "Label", "Clock-in");
        b.AddComponentParameter(43, "Variant", Variant.Outlined);
        b.AddComponentParameter(44, "TimeFormat", "HH:mm");
        b.AddComponentParameter(45, "Time", _inTime);
        b.AddComponentParameter(46, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, v => _inTime = v));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(48, "div");
        b.AddAttribute(49, "class", "d-flex gap-2 flex-wrap mt-2");
        b.OpenComponent<MudDatePicker>(50);
        b.AddComponentParameter(51, "Label", "Clock-out date");
        b.AddComponentParameter(52, "Variant", Variant.Outlined);
        b.AddComponentParameter(53, "Date", _outDate);
        b.AddComponentParameter(54, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _outDate = v));
        b.CloseComponent();
        b.OpenComponent<MudTimePicker>(56);
        b.AddComponentParameter(57, "Label", "Clock-out");
        b.AddComponentParameter(58, "Variant", Variant.Outlined);
        b.AddComponentParameter(59, "TimeFormat", "HH:mm");
        // Clearing the clock-out time saves the entry without a clock-out.
        b.AddComponentParameter(60, "Clearable", true);
        b.AddComponentParameter(61, "Time", _outTime);
        b.AddComponentParameter(62, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, v => _outTime = v));
        b.CloseComponent();
        b.CloseElement();

        b.OpenComponent<MudSelect<string>>(64);
        b.AddComponentParameter(65, "Label", "Shift");
        b.AddComponentParameter(66, "Variant", Variant.Outlined);
        b.AddComponentParameter(67, "Class", "mt-2");
        b.AddComponentParameter(68, "Clearable", true);
        b.AddComponentParameter(69, "Value", _shiftId);
        b.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _shiftId = v));
        b.AddComponentParameter(71, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var t in Settings?.ShiftTemplates ?? new List<ShiftTemplateDto>())
            {
                items.OpenComponent<MudSelectItem<string>>(72);
                items.AddComponentParameter(73, "Value", t.Id);
                items.AddComponentParameter(74, "ChildContent", (RenderFragment)(c =>
                {
                    c.AddContent(75, t.Label);
                    c.AddContent(76, " (unpaid break ");
                    c.AddContent(77, t.UnpaidBreakMinutes);
                    c.AddContent(78, " min)");
                }));
                items.CloseComponent();
            }
        }));
        b.CloseComponent();

        b.OpenComponent<MudNumericField<int>>(80);
        b.AddComponentParameter(81, "Label", "Unpaid break taken (min)");
        b.AddComponentParameter(82, "Variant", Variant.Outlined);
        b.AddComponentParameter(83, "Min", 0);
        // Limits the break to between 0 and 240 minutes.
        b.AddComponentParameter(84, "Max", 240);
        b.AddComponentParameter(85, "Class", "mt-2");
        b.AddComponentParameter(86, "HelperText", "Leave 0 to use the shift's default break");
        b.AddComponentParameter(87, "Value", _unpaidBreak);
        b.AddComponentParameter(88, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _unpaidBreak = v));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(90);
        b.AddComponentParameter(91, "Label", "Reason");
        b.AddComponentParameter(92, "Required", true);
        b.AddComponentParameter(93, "Variant", Variant.Outlined);
        b.AddComponentParameter(94, "Lines", 2);
        b.AddComponentParameter(95, "Class", "mt-2");
        b.AddComponentParameter(96, "HelperText", "Kept on the entry with your name — auditors and the employee can see it");
        b.AddComponentParameter(97, "Value", _reason);
        b.AddComponentParameter(98, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _reason = v));
        b.CloseComponent();

        b.OpenComponent<MudText>(100);
        b.AddComponentParameter(101, "Typo", Typo.caption);
        b.AddComponentParameter(102, "Class", "ix-muted mt-1 d-block");
        b.AddComponentParameter(103, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(104, "Worked: ");
            c.OpenElement(105, "b");
            // Worked is recomputed on every render, so the total follows each picker change.
            c.AddContent(106, Wf.H(Worked));
            c.CloseElement();
            c.AddContent(107, " (times are in this device's time zone)");
        }));
        b.CloseComponent();
    }

    void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(109);
        b.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddComponentParameter(111, "ChildContent", (RenderFragment)(c => c.AddContent(112, "Cancel")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(114);
        b.AddComponentParameter(115, "Variant", Variant.Filled);
        b.AddComponentParameter(116, "Color", Color.Primary);
        // Clock-out is optional, so the button only requires a reason, a clock-in date and time,
        // and an employee when adding. Submit checks the order of the two times.
        b.AddComponentParameter(117, "Disabled",
            _busy
            || string.IsNullOrWhiteSpace(_reason)
            || (Entry is null && string.IsNullOrEmpty(_employeeId))
            || _inDate is null
            || _inTime is null);
        b.AddComponentParameter(118, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        b.AddComponentParameter(119, "ChildContent", (RenderFragment)(c => c.AddContent(120, Entry is null ? "Add entry" : "Save & approve")));
        b.CloseComponent();
    }

    /// <summary>
    /// Adds the picked time of day to the picked date, marks the result as local and converts it to
    /// UTC. It is null if either picker is empty.
    /// </summary>
    DateTime? In => _inDate is not null && _inTime is not null
        ? DateTime.SpecifyKind(_inDate.Value.Date + _inTime.Value, DateTimeKind.Local).ToUniversalTime()
        : null;

    DateTime? Out => _outDate is not null && _outTime is not null
        ? DateTime.SpecifyKind(_outDate.Value.Date + _outTime.Value, DateTimeKind.Local).ToUniversalTime()
        : null;

    /// <summary>
    /// Subtracts the unpaid break from the span and floors the result at zero. For example, 08:00
    /// to 17:00 is 540 minutes, and a 30-minute break leaves 510. A break longer than the span
    /// gives 0, not a negative number.
    /// </summary>
    int Worked => In is { } i && Out is { } o ? Math.Max(0, (int)(o - i).TotalMinutes - _unpaidBreak) : 0;

    async Task Submit()
    {
        // Returns quietly when clock-in is incomplete; the disabled button normally keeps this
        // case from arriving here.
        if (In is null)
        {
            return;
        }

        // Equal times are rejected too, so a saved clock-out is always strictly later than
        // clock-in.
        if (Out is not null && Out <= In)
        {
            Snackbar.Add("Clock-out must be after clock-in", Severity.Warning);
            return;
        }

        _busy = true;
        try
        {
            // The unpaid break is centered on the shift — the only
            // reasonable default when the device doesn't know when lunch
            // actually happened. The entry's paid breaks and a break still open are kept as they
            // are; with no clock-out yet, its breaks are all kept.
            var kept = Entry?.Breaks.Where(b => b.Paid || b.End is null).ToList() ?? [];
            // With a positive break and a clock-out, the list is the kept breaks plus one new
            // unpaid break. Otherwise an add sends no list at all. An edit with no clock-out sends
            // every existing break unchanged, and an edit with a clock-out sends only the kept
            // paid and open breaks.
            List<BreakPeriodDto>? breaks = _unpaidBreak > 0 && Out is not null
                ? new List<BreakPeriodDto>(kept)
                {
                    new()
                    {
                        // The break is centred on the shift. For 08:00 to 17:00 with 30 minutes,
                        // it starts (540-30)/2 = 255 minutes in, at 12:15, and ends (540+30)/2 =
                        // 285 minutes in, at 12:45.
                        Start = In.Value.AddMinutes(((Out.Value - In.Value).TotalMinutes - _unpaidBreak) / 2d),
                        End = In.Value.AddMinutes(((Out.Value - In.Value).TotalMinutes + _unpaidBreak) / 2d),
                        Paid = false,
                    },
                }
                : Entry is null ? null : Out is null ? Entry.Breaks : kept;

            // The button's Disabled condition requires the reason, and the employee when adding,
            // so the null-forgiving operators are backed by the UI state.
            var r = Entry is null
                ? await Api.AddManualEntryAsync(new ManualEntryRequest(Session.ShopId ?? "", _employeeId!, In.Value, Out, _shiftId, null, _reason!, breaks))
                : await Api.EditEntryAsync(Entry.Id, new EditEntryRequest(In, Out, breaks, _shiftId, _reason!));
            if (r.Success)
            {
                Snackbar.Add("Saved", Severity.Success);
                // The caller receives the saved entry returned by the API as the dialog result.
                MudDialog.Close(DialogResult.Ok(r.Data));
            }
            else
            {
                // A handled failure keeps the dialog open with the user's input so it can be
                // corrected and resent.
                Snackbar.Add(r.Message ?? "Failed", Severity.Error);
            }
        }
        catch (ApiException ex)
        {
            // Refit raises ApiException for a non-success HTTP response, and that case gets its
            // own message extraction.
            Snackbar.Add(LeaveRequestDialog.Extract(ex), Severity.Error);
        }
        catch (Exception ex)
        {
            Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error);
        }
        finally
        {
            // Runs on success, failure and exception alike, so the save button enables again
            // whenever the dialog stays open.
            _busy = false;
        }
    }
}
