/*
 * Draws the payment dialog for a hire booking: a header with booking number and customer, the
 * balance owing, quick-amount chips, an amount field, a payment-method select, a reference field,
 * and Cancel and Take buttons. Each input writes straight back into the dialog's fields, and each
 * event re-renders the tree, so chip highlighting, the closing note and the Take button's label
 * and enabled state follow the current amount. Take calls SubmitAsync, while Cancel dismisses the
 * dialog without a result. Styles for the header, balance and chip row are emitted after the
 * dialog.
 */
using belvaTo.Shared.Infrastructure.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;

namespace belvaTo.Admin.Shared.Features.Hire.Dialogs
{
    public partial class HirePayDialog
    {
        /// <summary>
        /// Each sequence number is a fixed literal so the renderer can match frames between
        /// renders; the same numbers are reused inside loops and conditionals, which lets the Half
        /// chip, the closing note and the error alert appear or vanish without disturbing their
        /// neighbours.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudDialog>(0);
            __builder.AddAttribute(1, "DialogContent", (RenderFragment)(body =>
            {
                body.OpenElement(2, "div");
                body.AddAttribute(3, "class", "ix-muted hp-small");
                body.AddContent(4, Booking.BookingNumber);
                body.AddMarkupContent(5, " · ");
                body.AddContent(6, Booking.CustomerName);
                body.CloseElement();
                body.AddMarkupContent(7, "\r\n        ");

                body.OpenElement(8, "div");
                body.AddAttribute(9, "class", "hp-owe");
                body.AddContent(10, Money.F(Booking.Balance, 2));
                body.AddContent(11, " owing");
                body.CloseElement();
                body.AddMarkupContent(12, "\r\n        ");

                body.OpenElement(13, "div");
                body.AddAttribute(14, "class", "hp-quick mt-2");
                body.OpenComponent<MudChip<string>>(15);
                // Filled only while the amount equals the whole balance exactly, as it does when
                // the dialog first opens.
                body.AddComponentParameter(16, "Variant", _amount == Booking.Balance ? Variant.Filled : Variant.Outlined);
                // Clicking sets the amount; because the callback targets this component, the
                // dialog re-renders and the chip styles and Take label update.
                body.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _amount = Booking.Balance; }));
                body.AddAttribute(18, "ChildContent", (RenderFragment)(chip =>
                {
                    chip.AddMarkupContent(19, "All · ");
                    chip.AddContent(20, Money.F(Booking.Balance, 2));
                }));
                body.CloseComponent();
                // The Half chip appears only for balances of at least 2, so its value is never
                // below 1.
                if (Booking.Balance >= 2m)
                {
                    // Rounded to two places with the default midpoint-to-even rule: a balance of
                    // 25.35 gives 12.675, which becomes 12.68, and a balance of 30 gives 15.
                    var half = Math.Round(Booking.Balance / 2m, 2);
                    body.OpenComponent<MudChip<string>>(21);
                    body.AddComponentParameter(22, "Variant", _amount == half ? Variant.Filled : Variant.Outlined);
                    body.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _amount = half; }));
                    body.AddAttribute(24, "ChildContent", (RenderFragment)(chip =>
                    {
                        chip.AddMarkupContent(25, "Half · ");
                        chip.AddContent(26, Money.F(half, 2));
                    }));
                    body.CloseComponent();
                }
                body.CloseElement();
                body.AddMarkupContent(27, "\r\n        ");

                body.OpenElement(28, "div");
                body.AddAttribute(29, "class", "d-flex gap-2 mt-2");
                // Immediate pushes every keystroke into _amount, so the Take button's enabled
                // state follows typing; Min and Max bound the field between 0.01 and the balance.
                body.OpenComponent<MudNumericField<decimal>>(30);
                body.AddComponentParameter(31, "Immediate", true);
                body.AddComponentParameter(32, "Label", "Amount");
                body.AddComponentParameter(33, "Adornment", Adornment.Start);
                body.AddComponentParameter(34, "AdornmentText", PosLocale.Current.CurrencySymbol);
                body.AddComponentParameter(35, "Min", 0.01m);
                body.AddComponentParameter(36, "Max", Booking.Balance);
                body.AddComponentParameter(37, "HideSpinButtons", true);
                body.AddComponentParameter(38, "Variant", Variant.Outlined);
                body.AddComponentParameter(39, "Margin", Margin.Dense);
                body.AddComponentParameter(40, "Value", _amount);
                body.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { _amount = value; }));
                body.CloseComponent();
                body.AddMarkupContent(42, "\r\n            ");
                body.OpenComponent<MudSelect<string>>(43);
                body.AddComponentParameter(44, "Label", "Paid by");
                body.AddComponentParameter(45, "Variant", Variant.Outlined);
                body.AddComponentParameter(46, "Margin", Margin.Dense);
                body.AddComponentParameter(47, "Value", _method);
                body.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _method = value; }));
                body.AddAttribute(49, "ChildContent", (RenderFragment)(items =>
                {
                    // Options come from Methods on each render, so the list is the current
                    // locale's payment methods minus on-account ones, and the chosen name is
                    // stored in _method.
                    foreach (var m in Methods)
                    {
                        items.OpenComponent<MudSelectItem<string>>(50);
                        items.AddComponentParameter(51, "Value", m.Name);
                        items.AddAttribute(52, "ChildContent", (RenderFragment)(item => item.AddContent(53, m.Name)));
                        items.CloseComponent();
                    }
                }));
                body.CloseComponent();
                body.CloseElement();
                body.AddMarkupContent(54, "\r\n        ");

                // Free text; SubmitAsync drops it when blank and trims it otherwise.
                body.OpenComponent<MudTextField<string>>(55);
                body.AddComponentParameter(56, "Label", "Reference (card slip, transfer…)");
                body.AddComponentParameter(57, "Variant", Variant.Outlined);
                body.AddComponentParameter(58, "Margin", Margin.Dense);
                body.AddComponentParameter(59, "Class", "mt-2");
                body.AddComponentParameter(60, "Value", _reference);
                body.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _reference = value; }));
                body.CloseComponent();

                // Shown only for a booking whose status is "Returned" while the full balance is
                // being paid; any partial amount hides it.
                if (Booking.Status == "Returned" && _amount == Booking.Balance)
                {
                    body.OpenComponent<MudText>(62);
                    body.AddComponentParameter(63, "Typo", Typo.caption);
                    body.AddComponentParameter(64, "Class", "ix-muted d-block mt-2");
                    body.AddAttribute(65, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(66, "Paid in full closes the booking and records the sale.")));
                    body.CloseComponent();
                }
                // Holds the error from the last failed submit; SubmitAsync clears it as soon as a
                // new submit starts.
                if (_error is not null)
                {
                    body.OpenComponent<MudAlert>(67);
                    body.AddComponentParameter(68, "Severity", Severity.Error);
                    body.AddComponentParameter(69, "Dense", true);
                    body.AddComponentParameter(70, "Class", "mt-3");
                    body.AddAttribute(71, "ChildContent", (RenderFragment)(alert => alert.AddContent(72, _error)));
                    body.CloseComponent();
                }
            }));
            __builder.AddAttribute(73, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(74);
                // Cancel closes without a result, so the caller receives no payment data.
                actions.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
                actions.AddAttribute(76, "ChildContent", (RenderFragment)(label => label.AddContent(77, "Cancel")));
                actions.CloseComponent();
                actions.AddMarkupContent(78, "\r\n        ");
                actions.OpenComponent<MudButton>(79);
                actions.AddComponentParameter(80, "Variant", Variant.Filled);
                actions.AddComponentParameter(81, "Color", Color.Primary);
                actions.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
                // Disabled while a submit is running, so a second click cannot start another
                // payment, and whenever the amount is zero or less or above the balance, e.g.
                // balance 40 with amount 40.01.
                actions.AddComponentParameter(83, "Disabled", _busy || _amount <= 0 || _amount > Booking.Balance);
                actions.AddAttribute(84, "ChildContent", (RenderFragment)(label =>
                    label.AddContent(85, _busy ? "Saving…" : $"Take {Money.F(_amount, 2)}")));
                actions.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(86, "\r\n\r\n");
            // Raw style markup for the header, balance and chip-row classes used above.
            __builder.AddMarkupContent(87, @"<style>
    .hp-small { font-size: .8rem; }
    .hp-owe { font-size: 1.6rem; font-weight: 800; }
    .hp-quick { display: flex; gap: 6px; flex-wrap: wrap; }
</style>");
        }
    }
}
