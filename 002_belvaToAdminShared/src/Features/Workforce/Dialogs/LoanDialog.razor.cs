/*
 * Renders a loan form inside a MudBlazor dialog with an amount, a repayment count picked from
 * fixed options, an optional reason, and a live per-run estimate. Each field edit writes straight
 * into a private field. The re-render that follows refreshes the estimate and the submit button's
 * enabled state. Submit sends one body either to the employee request endpoint or to the manager
 * create endpoint, depending on AsEmployee. On success it closes the dialog with the returned
 * data; otherwise it keeps the dialog open and shows an error snackbar.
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

public class LoanDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the hosting dialog. Cancel and Close use it with the null-forgiving operator, so
    /// this component has to be rendered inside a MudBlazor dialog that supplies it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    /// <summary>
    /// Optional. When it is null, the name header is skipped and the request body carries a null
    /// id.
    /// </summary>
    [Parameter] public EmployeeDto? Employee { get; set; }
    /// <summary>Employee on their own device — request it, the manager decides.</summary>
    [Parameter] public bool AsEmployee { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IWorkforceApi Api { get; set; } = default!;

    /// <summary>
    /// Pairs of repayment count and label for the select. The count is what goes into the request
    /// body and what divides the amount for the estimate.
    /// </summary>
    private static readonly (int Value, string Text)[] InstalmentOptions =
    {
        (1, "Next pay run (advance)"),
        (2, "2 pay runs"),
        (3, "3 pay runs"),
        (4, "4 pay runs"),
        (6, "6 pay runs"),
        (12, "12 pay runs"),
    };

    /// <summary>
    /// The form opens at 500 in one instalment, so it starts valid and the submit button starts
    /// enabled.
    /// </summary>
    private decimal _amount = 500;
    private int _instalments = 1;
    private string? _reason;
    /// <summary>
    /// True while Submit awaits the API. It disables the submit button so a second click can't send
    /// a second request.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal constants per call site so Blazor's diff can match frames
        // between renders. The option loop reuses 22 to 25 for every item, which is the expected
        // pattern for loops.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)(content =>
        {
            if (Employee is { } employee)
            {
                content.OpenComponent<MudText>(2);
                content.AddComponentParameter(3, "Typo", Typo.subtitle1);
                content.AddComponentParameter(4, "Class", "mb-2");
                content.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, employee.DisplayName)));
                content.CloseComponent();
            }

            content.OpenComponent<MudNumericField<decimal>>(7);
            content.AddComponentParameter(8, "Label", $"Amount ({Money.Symbol})");
            content.AddComponentParameter(9, "Variant", Variant.Outlined);
            content.AddComponentParameter(10, "Format", "0.00");
            content.AddComponentParameter(11, "Step", 1m);
            content.AddComponentParameter(12, "Class", "mb-2");
            content.AddComponentParameter(13, "Value", _amount);
            // The callback is created with this component as receiver, so each change re-renders
            // the dialog, and the caption and the Disabled check see the new amount.
            content.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { _amount = value; }));
            content.CloseComponent();

            content.OpenComponent<MudSelect<int>>(15);
            content.AddComponentParameter(16, "Label", "Repay over");
            content.AddComponentParameter(17, "Variant", Variant.Outlined);
            content.AddComponentParameter(18, "Class", "mb-2");
            content.AddComponentParameter(19, "Value", _instalments);
            content.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { _instalments = value; }));
            content.AddComponentParameter(21, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var option in InstalmentOptions)
                {
                    items.OpenComponent<MudSelectItem<int>>(22);
                    items.AddComponentParameter(23, "Value", option.Value);
                    items.AddComponentParameter(24, "ChildContent", (RenderFragment)(label => label.AddContent(25, option.Text)));
                    items.CloseComponent();
                }
            }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(26);
            content.AddComponentParameter(27, "Label", "Reason");
            content.AddComponentParameter(28, "Variant", Variant.Outlined);
            content.AddComponentParameter(29, "Lines", 2);
            content.AddComponentParameter(30, "Value", _reason);
            content.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _reason = value; }));
            content.CloseComponent();

            content.OpenComponent<MudText>(32);
            content.AddComponentParameter(33, "Typo", Typo.caption);
            content.AddComponentParameter(34, "Class", "ix-muted mt-2 d-block");
            content.AddComponentParameter(35, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(36, "About ");
                // The estimate is the amount divided by the instalment count, rounded to 2 places
                // with Math.Round's default to-even midpoint rule. For example, 500 over 6 gives
                // 83.33 and 500 over 12 gives 41.67. The zero guard avoids dividing by zero.
                text.AddContent(37, Wf.R(_instalments == 0 ? 0m : Math.Round(_amount / _instalments, 2)));
                text.AddContent(38, " per pay run, deducted after tax. Pay it out with the next payout batch or by hand.");
            }));
            content.CloseComponent();
        }));
        builder.AddComponentParameter(39, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(40);
            actions.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Cancel()));
            actions.AddComponentParameter(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(44);
            actions.AddComponentParameter(45, "Variant", Variant.Filled);
            actions.AddComponentParameter(46, "Color", Color.Primary);
            // The button stays disabled for zero or negative amounts and while a submit is in
            // flight.
            actions.AddComponentParameter(47, "Disabled", _busy || _amount <= 0);
            actions.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            actions.AddComponentParameter(49, "ChildContent", (RenderFragment)(text => text.AddContent(50, AsEmployee ? "Request" : "Give loan")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private async Task Submit()
    {
        // The flag is set before the first await. ComponentBase re-renders after the synchronous
        // part of the handler, so the button is disabled during the call. It renders again when
        // the task ends, after finally has cleared the flag.
        _busy = true;
        try
        {
            var body = new LoanRequestBody(Employee?.Id, _amount, _instalments, _reason);
            // Both paths send the same body; AsEmployee only chooses the endpoint and the wording.
            var result = AsEmployee ? await Api.RequestMyLoanAsync(body) : await Api.CreateLoanAsync(body);
            if (result.Success)
            {
                Snackbar.Add(AsEmployee ? "Loan requested — your manager will decide" : "Loan recorded", Severity.Success);
                // The caller receives result.Data as the dialog result. On any failure path the
                // dialog stays open and the entered values stay as they were.
                MudDialog!.Close(DialogResult.Ok(result.Data));
            }
            else Snackbar.Add(result.Message ?? "Failed", Severity.Error);
        }
        catch (ApiException ex) { Snackbar.Add(LeaveRequestDialog.Extract(ex), Severity.Error); }
        catch (Exception ex) { Snackbar.Add(ex.ToUserMessage(), Severity.Error); }
        finally { _busy = false; }
    }
}
