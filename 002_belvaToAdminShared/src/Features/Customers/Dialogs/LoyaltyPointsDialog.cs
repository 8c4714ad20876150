/*
 * A staff dialog that changes a customer's loyalty points balance. The user picks add or remove,
 * enters an amount and a reason, and watches a live preview of the new balance. Submit turns the
 * choice into a signed delta and sends it to the loyalty service. On success the dialog shows a
 * snackbar and closes with the new balance as its result. On failure it stays open and shows the
 * service's error message.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;
namespace belvaTo.Admin.Shared.Features.Customers.Dialogs;

/// <summary>
/// Staff award/deduct loyalty points. Always a positive amount with a reason.
/// Remove is capped at the current balance.
/// </summary>
public class LoyaltyPointsDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing dialog host. It is used only to close the dialog with a result or
    /// to cancel it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ILoyaltyService Loyalty { get; set; } = default!;

    /// <summary>
    /// Set by the caller. Customer supplies the shop id and customer id for the request and the
    /// first name for the messages. Balance is the balance before the change, used for the preview
    /// and the remove cap.
    /// </summary>
    [Parameter] public CustomerDto Customer { get; set; } = default!;
    [Parameter] public int Balance { get; set; }
    /// <summary>
    /// Optional label shown after the balance in the header. It is hidden when null or empty.
    /// </summary>
    [Parameter] public string? Tier { get; set; }

    /// <summary>
    /// Holds "add" or "remove" and is bound to the radio group. Delta treats any value other than
    /// "add" as a removal.
    /// </summary>
    private string _action = "add";
    private int _points;
    private string _reason = "";
    /// <summary>
    /// True while the request is in flight. It disables the Save button and changes its label.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Message from a failed request. It is cleared at the start of each Submit and shown in a red
    /// alert while it is non-null.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Signed change sent to the service. For example, removing 50 points gives -50.
    /// </summary>
    private int Delta => _action == "add" ? _points : -_points;
    /// <summary>
    /// Preview balance, recomputed on every render. With Balance 200 and removing 50 it is 150. It
    /// is also the fallback when the response carries no new balance.
    /// </summary>
    private int After => Balance + Delta;

    private async Task Submit()
    {
        // Clears any earlier error so a retry starts clean.
        _saving = true; _error = null;
        // The reason is trimmed before sending. The Save button already blocks reasons that are
        // only whitespace.
        var result = await Loyalty.AdjustPointsAsync(Customer.ShopId,
            new AdjustPointsRequest(Customer.Id, Delta, _reason.Trim()));
        // Reset before the result is checked, so the button is enabled again after an error and
        // the user can retry.
        _saving = false;

        // On failure the dialog stays open with the user's inputs kept, and the error is shown
        // above the buttons.
        if (!result.Ok)
        {
            _error = result.Error;
            return;
        }

        // Prefers the balance returned by the service and falls back to the local preview when
        // Data or NewBalance is null.
        Snackbar.Add($"{Customer.FirstName} now has {result.Data?.NewBalance ?? After:N0} points", Severity.Success);
        // The caller receives the new balance as the dialog's result data.
        MudDialog.Close(DialogResult.Ok(result.Data?.NewBalance ?? After));
    }

    /// <summary>
    /// Builds the dialog in two parts, the content and the action buttons. It reads the same fields
    /// that Submit and the bound callbacks change.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::MudBlazor.MudDialog>(0);
        __builder.AddAttribute(1, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudAlert>(2);
            __builder2.AddComponentParameter(3, "Severity", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Severity>(global::MudBlazor.Severity.Info));
            __builder2.AddComponentParameter(4, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentParameter(5, "Class", "mb-4");
            __builder2.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                // Header line, for example "Anna has 1,200 points · Gold", with the balance shown
                // with thousands separators.
                __builder3.AddContent(7, Customer.FirstName);
                __builder3.AddContent(8, " has ");
                __builder3.OpenElement(9, "strong");
                __builder3.AddContent(10, Balance.ToString("N0"));
                __builder3.CloseElement();
                __builder3.AddMarkupContent(11, " points\n");
                if (string.IsNullOrEmpty(Tier) == false)
                {
                    __builder3.AddMarkupContent(12, " · ");
                    __builder3.AddContent(13, Tier);
                } }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(14, "\n\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudRadioGroup<string>>(15);
            __builder2.AddComponentParameter(16, "Class", (string?)"mb-4");
            __builder2.AddComponentParameter(17, "aria-label", (string?)"Add or remove");
            __builder2.AddComponentParameter(18, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_action));
            // Switching to remove clamps the entered amount to the balance, with a floor of zero.
            // With Balance 30 and 100 entered, the amount becomes 30. With a negative balance it
            // becomes 0. Switching back to add keeps the clamped value.
            __builder2.AddComponentParameter(19, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => { _action = __value; if (_action == "remove") _points = Math.Min(_points, Math.Max(0, Balance)); }, _action))));
            __builder2.AddAttribute(20, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __Blazor.belvaTo.Admin.Shared.Features.Customers.Dialogs.LoyaltyPointsDialog.TypeInference.CreateMudRadio_0<string>(__builder3, 21, 22, "add", 23, global::MudBlazor.Color.Primary, 24, (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddContent(25, "Add points");
                }));
                __builder3.AddMarkupContent(26, "\n            ");
                __Blazor.belvaTo.Admin.Shared.Features.Customers.Dialogs.LoyaltyPointsDialog.TypeInference.CreateMudRadio_1<string>(__builder3, 27, 28, "remove", 29, global::MudBlazor.Color.Primary, 30, (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddContent(31, "Remove points");
                })); }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(32, "\n\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudNumericField<int>>(33);
            // The label follows the selected action.
            __builder2.AddComponentParameter(34, "Label", (string?)(_action == "add" ? "Points to add" : "Points to remove"));
            __builder2.AddComponentParameter(35, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
            __builder2.AddComponentParameter(36, "Min", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(0));
            // The upper limit depends on the action: the balance, floored at zero, for remove, and
            // 1,000,000 for add. The lower limit is 0, which matches the rule that the entered
            // amount is never negative.
            __builder2.AddComponentParameter(37, "Max", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_action == "remove" ? Math.Max(0, Balance) : 1_000_000));
            __builder2.AddComponentParameter(38, "HideSpinButtons", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentParameter(39, "Class", "mb-3");
            // Live preview based on After, so it updates as the amount or the action changes.
            __builder2.AddComponentParameter(40, "HelperText", (string?)($"New balance: {After:N0} points"));
            __builder2.AddComponentParameter(41, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_points));
            // Writes the typed amount straight into _points, which Delta, After and the Save
            // button's disabled state all read.
            __builder2.AddComponentParameter(42, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<int>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Int32>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _points = __value, _points))));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(43, "\n        ");
            // Reason input bound two-way to _reason. Save stays disabled while it is blank.
            __Blazor.belvaTo.Admin.Shared.Features.Customers.Dialogs.LoyaltyPointsDialog.TypeInference.CreateMudTextField_2<string>(__builder2, 44, 45, "Reason", 46, "e.g. Goodwill for a late order", 47, global::MudBlazor.Variant.Outlined, 48, true, 49, 120, 50, _reason, 51, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _reason = __value, _reason)));
            // Shown only after a failed Submit, and removed on the next attempt.
            if (_error != null)
            {
                __builder2.OpenComponent<global::MudBlazor.MudAlert>(52);
                __builder2.AddComponentParameter(53, "Severity", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Severity>(global::MudBlazor.Severity.Error));
                __builder2.AddComponentParameter(54, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.AddComponentParameter(55, "Class", "mt-3");
                __builder2.AddAttribute(56, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(57, _error);
                }
                ));
                __builder2.CloseComponent();
            }
        }
        ));
        __builder.AddAttribute(58, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudButton>(59);
            // Cancel closes the dialog without a result and makes no service call.
            __builder2.AddComponentParameter(60, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MudDialog.Cancel())));
            __builder2.AddAttribute(61, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(62, "Cancel");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(63, "\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudButton>(64);
            __builder2.AddComponentParameter(65, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
            __builder2.AddComponentParameter(66, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Filled));
            __builder2.AddComponentParameter(67, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Submit)));
            // Save is disabled while a request is running, when the amount is 0 or less, or when
            // the reason is blank. For example, 25 points with a reason of only spaces keeps it
            // disabled.
            __builder2.AddComponentParameter(68, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_saving || _points <= 0 || string.IsNullOrWhiteSpace(_reason)));
            __builder2.AddAttribute(69, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                // The label shows progress while _saving is true.
                __builder3.AddContent(70, _saving ? "Saving…" : "Save");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
