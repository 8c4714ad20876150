/*
 * Builds a dialog for creating a pay run, drawing the whole form in code through the render tree
 * builder rather than markup. On start it loads the shop's employees, takes the most common pay
 * frequency as the default, and asks the payroll API for a suggested period, which pre-fills the
 * three date pickers. Changing the frequency asks for a new suggestion. Users may limit the run to
 * chosen employees. Create sends the request and closes the dialog with the new run, or keeps it
 * open and shows an error.
 */
using belvaTo.Admin.Shared.Features.Workforce;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Payroll.Dialogs;

/// <summary>Create a pay run: frequency → suggested period (editable) → optional person picker → create (which calculates).</summary>
public class NewPayRunDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the dialog host. Cancel and Close end the dialog, and Close hands the created
    /// run back to whoever opened it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IWorkforceApi Workforce { get; set; } = null!;
    [Inject] private IPayrollApi Api { get; set; } = null!;

    /// <summary>
    /// Monthly is used only if no employees load. Otherwise OnInitializedAsync replaces it before
    /// the first suggestion is requested.
    /// </summary>
    private PayFrequency _freq = PayFrequency.Monthly;
    private List<EmployeeDto> _employees = new();
    /// <summary>
    /// These are nullable because pickers can be cleared. The create button stays disabled until
    /// all three hold a value, and Create relies on that.
    /// </summary>
    private DateTime? _start, _end, _payDate;
    /// <summary>
    /// Holds the last period suggestion. When it is not null, a caption is shown under the date
    /// pickers.
    /// </summary>
    private PeriodSuggestionDto? _suggestion;
    private bool _pick;
    /// <summary>
    /// Used only when _pick is on. Employee ids from the multi-select end up here.
    /// </summary>
    private IReadOnlyCollection<string> _selected = Array.Empty<string>();
    /// <summary>
    /// Set for the duration of Create. It disables the create button and changes its label.
    /// </summary>
    private bool _busy;
    private string? _note, _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants so Blazor can match frames between renders.
        // Gaps in the numbering are harmless, but each call site needs its own unchanging number.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudSelect<PayFrequency>>(2);
            content.AddComponentParameter(3, "Value", _freq);
            // Binding the handler to this makes the component re-render after OnFrequency runs, so
            // the new suggestion and dates appear without calling StateHasChanged.
            content.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<PayFrequency>(this, OnFrequency));
            content.AddComponentParameter(5, "Label", "Who gets paid");
            content.AddComponentParameter(6, "Variant", Variant.Outlined);
            content.AddComponentParameter(7, "Class", "mb-2");
            content.AddAttribute(8, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<MudSelectItem<PayFrequency>>(9);
                items.AddComponentParameter(10, "Value", PayFrequency.Weekly);
                items.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, "Weekly-paid staff")));
                items.CloseComponent();
                items.OpenComponent<MudSelectItem<PayFrequency>>(13);
                items.AddComponentParameter(14, "Value", PayFrequency.Fortnightly);
                items.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, "Fortnightly-paid staff")));
                items.CloseComponent();
                items.OpenComponent<MudSelectItem<PayFrequency>>(17);
                items.AddComponentParameter(18, "Value", PayFrequency.Monthly);
                items.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, "Monthly-paid staff")));
                items.CloseComponent();
            }));
            content.CloseComponent();

            content.OpenElement(22, "div");
            content.AddAttribute(23, "class", "d-flex gap-2 flex-wrap");
            content.OpenComponent<MudDatePicker>(24);
            content.AddComponentParameter(25, "Label", "Period from");
            content.AddComponentParameter(26, "Variant", Variant.Outlined);
            content.AddComponentParameter(27, "Date", _start);
            // Date edits only overwrite the field. They do not clear or refresh _suggestion, so
            // the caption can show different dates from the pickers.
            content.AddComponentParameter(28, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _start = v));
            content.CloseComponent();
            content.OpenComponent<MudDatePicker>(30);
            content.AddComponentParameter(31, "Label", "Period to");
            content.AddComponentParameter(32, "Variant", Variant.Outlined);
            content.AddComponentParameter(33, "Date", _end);
            content.AddComponentParameter(34, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _end = v));
            content.CloseComponent();
            content.OpenComponent<MudDatePicker>(36);
            content.AddComponentParameter(37, "Label", "Pay date");
            content.AddComponentParameter(38, "Variant", Variant.Outlined);
            content.AddComponentParameter(39, "Date", _payDate);
            content.AddComponentParameter(40, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _payDate = v));
            content.CloseComponent();
            content.CloseElement();

            if (_suggestion != null)
            {
                content.OpenComponent<MudText>(41);
                content.AddComponentParameter(42, "Typo", Typo.caption);
                content.AddComponentParameter(43, "Class", "ix-muted mt-1 d-block");
                content.AddAttribute(44, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(45, "Suggested: ");
                    text.AddContent(46, Wf.DShort(Wf.Iso(_suggestion.PeriodStart)));
                    text.AddContent(47, " – ");
                    text.AddContent(48, Wf.DShort(Wf.Iso(_suggestion.PeriodEnd)));
                    text.AddContent(49, " · ");
                    text.AddContent(50, _suggestion.EmployeeCount);
                    text.AddContent(51, " employee(s) paid ");
                    // The caption reuses the enum name in lower case, e.g. Fortnightly becomes
                    // "fortnightly".
                    text.AddContent(52, _freq.ToString().ToLowerInvariant());
                }));
                content.CloseComponent();
            }

            content.OpenComponent<MudSwitch<bool>>(53);
            content.AddComponentParameter(54, "Color", Color.Primary);
            content.AddComponentParameter(55, "Class", "mt-2");
            content.AddComponentParameter(56, "Label", "Choose specific people");
            content.AddComponentParameter(57, "Value", _pick);
            content.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _pick = v));
            content.CloseComponent();

            if (_pick)
            {
                content.OpenComponent<MudSelect<string>>(59);
                content.AddComponentParameter(60, "MultiSelection", true);
                content.AddComponentParameter(61, "Label", "Employees");
                content.AddComponentParameter(62, "Variant", Variant.Outlined);
                content.AddComponentParameter(63, "SelectedValues", _selected);
                content.AddComponentParameter(64, "SelectedValuesChanged", EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, v => _selected = v));
                content.AddAttribute(65, "ChildContent", (RenderFragment)(items =>
                {
                    // Every loaded employee is listed whatever their frequency. The employee's own
                    // frequency is shown beside the name, so a mismatch with the run's frequency
                    // is visible.
                    foreach (var e in _employees)
                    {
                        items.OpenComponent<MudSelectItem<string>>(66);
                        items.AddComponentParameter(67, "Value", e.Id);
                        items.AddAttribute(68, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(69, e.DisplayName);
                            text.AddContent(70, " (");
                            text.AddContent(71, e.Pay.Frequency);
                            text.AddContent(72, ")");
                        }));
                        items.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }

            content.OpenComponent<MudTextField<string>>(73);
            content.AddComponentParameter(74, "Label", "Note");
            content.AddComponentParameter(75, "Variant", Variant.Outlined);
            content.AddComponentParameter(76, "Class", "mt-2");
            content.AddComponentParameter(77, "Value", _note);
            content.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _note = v));
            content.CloseComponent();

            if (_error != null)
            {
                content.OpenComponent<MudAlert>(79);
                content.AddComponentParameter(80, "Severity", Severity.Error);
                content.AddComponentParameter(81, "Dense", true);
                content.AddComponentParameter(82, "Class", "mt-2");
                content.AddAttribute(83, "ChildContent", (RenderFragment)(text => text.AddContent(84, _error)));
                content.CloseComponent();
            }
        }));
        builder.AddAttribute(85, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(86);
            actions.AddComponentParameter(87, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(88, "ChildContent", (RenderFragment)(text => text.AddContent(89, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(91);
            actions.AddComponentParameter(92, "Variant", Variant.Filled);
            actions.AddComponentParameter(93, "Color", Color.Primary);
            // The three date checks are what make the null-forgiving .Value calls in Create hold.
            // _busy blocks a second click while a request is in flight.
            actions.AddComponentParameter(94, "Disabled", _busy || _start is null || _end is null || _payDate is null);
            actions.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
            actions.AddAttribute(96, "ChildContent", (RenderFragment)(text => text.AddContent(97, _busy ? "Calculating…" : "Create & calculate")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // When the session has no shop id, an empty string is passed.
            var res = await Workforce.GetEmployeesAsync(Session.ShopId ?? "");
            // A response without data leaves an empty list, so the picker shows no options and the
            // default frequency stays Monthly.
            _employees = res.Data ?? new List<EmployeeDto>();
        }
        catch
        {
            // Picker is optional
        }

        // The default is the most common employee frequency. For example, with 3 monthly and 2
        // weekly employees it is Monthly. On a tie, GroupBy keeps first-appearance order and
        // OrderByDescending is stable, so the frequency of the earliest-listed employee wins.
        if (_employees.Count > 0)
        {
            _freq = _employees.GroupBy(e => e.Pay.Frequency)
                              .OrderByDescending(g => g.Count())
                              .First().Key;
        }

        // This runs whether or not employees loaded, so the dates are pre-filled for the default
        // frequency as well.
        await OnFrequency(_freq);
    }

    private async Task OnFrequency(PayFrequency f)
    {
        // _freq is set before the await, so the select shows the new choice even if the suggestion
        // call fails.
        _freq = f;
        try
        {
            var res = await Api.SuggestAsync(Session.ShopId ?? "", f);
            // A null result hides the caption but leaves the existing dates in place.
            _suggestion = res.Data;
            if (_suggestion != null)
            {
                // DateOnly values become midnight DateTimes because the pickers work with
                // DateTime.
                _start = _suggestion.PeriodStart.ToDateTime(TimeOnly.MinValue);
                _end = _suggestion.PeriodEnd.ToDateTime(TimeOnly.MinValue);
                _payDate = _suggestion.PayDate.ToDateTime(TimeOnly.MinValue);
            }
        }
        catch
        {
            // Leave as chosen; dates can still be entered manually
        }
    }

    private async Task Create()
    {
        // Clearing _error first means a retry does not keep showing the last failure.
        _busy = true; _error = null;
        try
        {
            // With the switch off, a null person list is sent. With it on and no one chosen, an
            // empty list is sent instead, which is not the same value. The pickers' time of day is
            // dropped when dates are converted back to DateOnly.
            var req = new CreatePayRunRequest(
                Session.ShopId ?? "", _freq,
                DateOnly.FromDateTime(_start!.Value), DateOnly.FromDateTime(_end!.Value), DateOnly.FromDateTime(_payDate!.Value),
                _pick ? _selected.ToList() : null, _note);
            var res = await Api.CreateRunAsync(req);
            // A failed or empty response shows the server message, or a fallback text, and leaves
            // the dialog open so the user can adjust and retry.
            if (!res.Success || res.Data is null) { _error = res.Message ?? "Could not create the run"; return; }
            // The created run is passed back as the dialog result.
            MudDialog.Close(DialogResult.Ok(res.Data));
        }
        catch (Refit.ApiException ex) { _error = belvaTo.Admin.Shared.Features.Workforce.Dialogs.LeaveRequestDialog.Extract(ex); }
        catch (Exception ex) { _error = belvaTo.Shared.Infrastructure.UserMessages.ToUserMessage(ex); }
        finally { _busy = false; }
    }
}
