/*
 * Lets a cashier compute a discount for one tab, either as a percent of the tab total or as a flat
 * amount, and apply it with a manager PIN. Every input change funnels through Recalc, which turns
 * the raw entry into a rounded or capped discount. That discount value drives the preview, the
 * Apply button label and its disabled state. Apply sends the discount to the tab service. On
 * success it shows a snackbar and closes the dialog with the service's result. On failure it
 * leaves the dialog open with an error message.
 */
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.POS.Hybrid.Shared.Dialogs;

/// <summary>
/// Table discount dialog. Cashier enters an amount or percent and confirms with
/// their manager PIN. Wraps TabService.ApplyDiscountAsync.
/// </summary>
public class TabDiscountDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// Identifies the tab passed to the service when applying.
    /// </summary>
    [Parameter] public string TabId { get; set; } = "";
    /// <summary>
    /// Base for percent calculations, the cap for flat amounts and the new-total preview.
    /// </summary>
    [Parameter] public decimal TabTotal { get; set; }

    /// <summary>
    /// Percent is the initial mode, so the quick-percentage chips show on open.
    /// </summary>
    private bool _isPercent = true;
    /// <summary>
    /// Raw entry, held as a double because the input is bound as a double field. Whether it means a
    /// percent or a currency amount depends on _isPercent.
    /// </summary>
    private double _amount;
    private string _managerPin = "";
    /// <summary>
    /// Derived from _amount by Recalc. This is the value previewed, shown on the button and sent to
    /// the service.
    /// </summary>
    private decimal _discountAmount;
    private string? _error;
    /// <summary>
    /// Set for the duration of the service call. It disables both action buttons and changes the
    /// Apply label.
    /// </summary>
    private bool _applying;

    /// <summary>
    /// Must run after any change to _amount or _isPercent, because _discountAmount is never derived
    /// anywhere else. A zero or negative entry yields no discount.
    /// </summary>
    private void Recalc()
    {
        if (_amount <= 0) { _discountAmount = 0; return; }
        // In percent mode, 12.5 on a tab of 80.00 gives 80 × 12.5 / 100 = 10.00, rounded to 2
        // places. In amount mode the entry is capped at the tab total, so 120 on a tab of 80 gives
        // 80.
        _discountAmount = _isPercent
            ? Math.Round(TabTotal * (decimal)_amount / 100m, 2)
            : Math.Min((decimal)_amount, TabTotal);
    }

    /// <summary>
    /// Runs the same checks that disable the Apply button, then calls the service once. The outcome
    /// decides whether the dialog closes or stays open with an error.
    /// </summary>
    private async Task Apply()
    {
        if (string.IsNullOrWhiteSpace(_managerPin)) { _error = "Manager PIN is required"; return; }
        if (_discountAmount <= 0) { _error = "Enter a valid discount amount"; return; }

        // Set before the await and cleared only on failure. On success the dialog closes instead.
        _applying = true;
        _error = null;

        // The service reports success with a non-null result and failure with an optional message.
        var (result, error) = await TabService.ApplyDiscountAsync(TabId, _discountAmount, false, _managerPin);

        if (result is not null)
        {
            Snackbar.Add($"Discount applied — {Money.F(_discountAmount)} off", Severity.Success);
            // Hands the service's result back to whoever opened the dialog.
            MudDialog.Close(DialogResult.Ok(result));
        }
        else
        {
            // Falls back to a generic message when the service gives none. Re-enabling the buttons
            // lets the cashier correct the PIN or amount and retry.
            _error = error ?? "Failed to apply discount";
            _applying = false;
        }
    }

    private void Cancel() => MudDialog.Cancel();

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ITabService TabService { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "pos-root");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(3, "div");
            title.AddAttribute(4, "class", "row gap-3");
            title.OpenElement(5, "span");
            title.AddAttribute(6, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
            title.OpenComponent<PosIcon>(7);
            title.AddComponentParameter(8, "Name", "percent");
            title.AddComponentParameter(9, "Size", 18);
            title.CloseComponent();
            title.CloseElement();
            title.AddMarkupContent(11, "<span class=\"t-lg fw-700\">Apply discount</span>");
            title.CloseElement();
        }));
        builder.AddAttribute(12, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(13, "div");
            content.AddAttribute(14, "class", "row between pos-card pos-card--tight mb-4");
            content.AddMarkupContent(15, "<span class=\"t-sm muted\">Tab total</span>");
            content.OpenElement(16, "span");
            content.AddAttribute(17, "class", "t-lg fw-700 tnum");
            content.AddContent(18, Money.F(TabTotal, 2));
            content.CloseElement();
            content.CloseElement();

            content.OpenElement(20, "div");
            content.AddAttribute(21, "class", "pos-seg pos-seg--grow pos-seg--lg mb-4");
            content.AddAttribute(22, "role", "radiogroup");
            content.AddAttribute(23, "aria-label", "Discount type");

            content.OpenElement(24, "button");
            content.AddAttribute(25, "type", "button");
            content.AddAttribute(26, "role", "radio");
            content.AddAttribute(27, "aria-checked", !_isPercent ? "true" : "false");
            content.AddAttribute(28, "class", "pos-seg__btn " + (!_isPercent ? "pos-seg__btn--active" : ""));
            // Switching mode keeps _amount and only reinterprets it. For example, 10 meant as 10%
            // becomes a flat 10 in the currency, so Recalc must run again.
            content.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isPercent = false; Recalc(); }));
            content.AddContent(30, "Amount (");
            content.AddContent(31, Money.Symbol);
            content.AddContent(32, ")");
            content.CloseElement();

            content.OpenElement(34, "button");
            content.AddAttribute(35, "type", "button");
            content.AddAttribute(36, "role", "radio");
            content.AddAttribute(37, "aria-checked", _isPercent ? "true" : "false");
            content.AddAttribute(38, "class", "pos-seg__btn " + (_isPercent ? "pos-seg__btn--active" : ""));
            content.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isPercent = true; Recalc(); }));
            content.AddContent(40, "Percent (%)");
            content.CloseElement();

            content.CloseElement();

            content.OpenComponent<MudTextField<double>>(42);
            content.AddComponentParameter(43, "Label", _isPercent ? "Discount %" : "Discount amount (" + Money.Symbol + ")");
            content.AddComponentParameter(44, "Variant", Variant.Outlined);
            content.AddComponentParameter(45, "InputType", InputType.Number);
            content.AddComponentParameter(46, "Adornment", Adornment.Start);
            content.AddComponentParameter(47, "AdornmentText", _isPercent ? "%" : Money.Symbol);
            content.AddAttribute(48, "min", "0");
            // The upper bound follows the mode: 100 in percent mode, the tab total in amount mode.
            content.AddAttribute(49, "max", _isPercent ? 100d : (double)TabTotal);
            content.AddComponentParameter(50, "Class", "mb-3");
            content.AddComponentParameter(51, "Value", _amount);
            // Each typed value updates the raw entry and re-derives the discount before the
            // re-render.
            content.AddComponentParameter(52, "ValueChanged", EventCallback.Factory.Create<double>(this, (double value) => { _amount = value; Recalc(); }));
            content.CloseComponent();

            if (_isPercent)
            {
                content.OpenElement(53, "div");
                content.AddAttribute(54, "class", "row gap-2 mb-3 wrap");
                content.AddAttribute(55, "role", "group");
                content.AddAttribute(56, "aria-label", "Quick percentages");
                // These chips render only in percent mode. Each click sets the entry to that
                // percent and recalculates.
                foreach (var p in new[] { 5, 10, 15, 20, 25, 50 })
                {
                    content.OpenElement(57, "button");
                    content.AddAttribute(58, "type", "button");
                    // A chip is highlighted only when the entry equals its percent exactly. A
                    // typed 10.5 lights no chip.
                    content.AddAttribute(59, "class", "pos-chip pos-chip--lg " + (_amount == p ? "pos-chip--active" : ""));
                    content.AddAttribute(60, "style", "min-height:44px;min-width:56px");
                    content.AddAttribute(61, "aria-pressed", _amount == p ? "true" : "false");
                    content.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _amount = p; Recalc(); }));
                    content.AddContent(63, p);
                    content.AddContent(64, "%");
                    content.CloseElement();
                }
                content.CloseElement();
            }

            // The preview appears only once a positive discount exists. It shows the tab total
            // minus the discount, plus the saving.
            if (_discountAmount > 0m)
            {
                content.OpenElement(65, "div");
                content.AddAttribute(66, "class", "pos-alert pos-alert--success row between gap-2");
                content.AddMarkupContent(67, "<span>New total</span>");
                content.OpenElement(68, "span");
                content.AddAttribute(69, "class", "t-lg fw-800 tnum");
                content.AddContent(70, Money.F(TabTotal - _discountAmount, 2));
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(72, "div");
                content.AddAttribute(73, "class", "t-sm muted mt-1");
                content.AddContent(74, "Saving: ");
                content.AddContent(75, Money.F(_discountAmount, 2));
                content.CloseElement();
            }

            content.AddMarkupContent(76, "<div class=\"divider mt-3 mb-3\"></div>");

            content.OpenComponent<MudTextField<string>>(77);
            content.AddComponentParameter(78, "Label", "Manager PIN");
            content.AddComponentParameter(79, "Variant", Variant.Outlined);
            content.AddComponentParameter(80, "InputType", InputType.Password);
            content.AddComponentParameter(81, "Adornment", Adornment.Start);
            content.AddComponentParameter(82, "AdornmentIcon", "<g fill=\"none\"><path d=\"M0 0h24v24H0V0z\"/><path d=\"M0 0h24v24H0V0z\" opacity=\".87\"/></g><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM9 8V6c0-1.66 1.34-3 3-3s3 1.34 3 3v2H9z\"/>");
            content.AddComponentParameter(83, "HelperText", "Required for all discounts");
            content.AddComponentParameter(84, "Class", "mb-1");
            content.AddComponentParameter(85, "Value", _managerPin);
            content.AddComponentParameter(86, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _managerPin = value; }));
            content.CloseComponent();

            // Holds either a validation message from Apply or the service's failure text. The
            // alert role lets assistive tech announce it.
            if (!string.IsNullOrEmpty(_error))
            {
                content.OpenElement(87, "div");
                content.AddAttribute(88, "class", "pos-alert pos-alert--danger mt-2");
                content.AddAttribute(89, "role", "alert");
                content.AddContent(90, _error);
                content.CloseElement();
            }
        }));
        builder.AddAttribute(91, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenElement(92, "div");
            actions.AddAttribute(93, "class", "row gap-2 w-full wrap");
            actions.AddAttribute(94, "style", "justify-content:flex-end;padding:0 8px 8px");

            actions.OpenElement(95, "button");
            actions.AddAttribute(96, "type", "button");
            actions.AddAttribute(97, "class", "pos-btn");
            actions.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            // Cancel is blocked mid-call so the dialog is not dismissed while the service request
            // is still pending.
            actions.AddAttribute(99, "disabled", _applying);
            actions.AddContent(100, "Cancel");
            actions.CloseElement();

            actions.OpenElement(102, "button");
            actions.AddAttribute(103, "type", "button");
            actions.AddAttribute(104, "class", "pos-btn pos-btn--primary");
            actions.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
            // Mirrors the checks at the top of Apply and adds the in-flight guard, which blocks a
            // second submit while one is pending.
            actions.AddAttribute(106, "disabled", _applying || _discountAmount <= 0m || string.IsNullOrWhiteSpace(_managerPin));
            actions.OpenComponent<PosIcon>(107);
            actions.AddComponentParameter(108, "Name", "percent");
            actions.AddComponentParameter(109, "Size", 14);
            actions.CloseComponent();
            actions.AddContent(110, " ");
            // While idle, the label previews the exact discount, for example "Apply −10.00".
            actions.AddContent(111, _applying ? "Applying…" : "Apply −" + Money.F(_discountAmount, 2));
            actions.CloseElement();

            actions.CloseElement();
        }));
        builder.CloseComponent();
    }
}
