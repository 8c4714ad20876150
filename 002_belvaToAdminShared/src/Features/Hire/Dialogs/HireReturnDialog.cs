/*
 * Lets staff book a hire job back in piece by piece. Each returned line is marked good or damaged,
 * and damage and late-return charges can be added before the result goes to the hire service.
 * OnInitialized turns the booking's lines into mutable Item rows. The render tree binds toggles,
 * notes and fee fields to those rows and to the late-return fields, and Extra recomputes the added
 * cost on every render to show the new total and balance. SubmitAsync turns the same state into
 * item and charge inputs, and closes the dialog with the service's data only on success.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Dialogs;

/// <summary>Receives the pieces of a coming-back hire job and adds any damage / late-return charges.</summary>
public class HireReturnDialog : ComponentBase
{
    /// <summary>
    /// Editable state for one returned piece. Line is fixed at creation, while Damaged, Charge and
    /// Note are written by the bound inputs in BuildRenderTree.
    /// </summary>
    private sealed class Item
    {
        public required HireBookingLineDto Line { get; init; }
        public bool   Damaged { get; set; }
        /// <summary>
        /// Kept even when the piece is switched back to Good. Extra and SubmitAsync count it only
        /// while Damaged is true, so a leftover amount is ignored rather than lost.
        /// </summary>
        public decimal Charge { get; set; }
        public string  Note   { get; set; } = "";
    }

    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog and used either to close with the saved data or
    /// to cancel.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private UserSession     Session { get; set; } = default!;
    [Inject] private IHireService    Hire    { get; set; } = default!;
    [Parameter] public HireBookingDto Booking { get; set; } = default!;

    /// <summary>
    /// Replaced in OnInitialized with one row per booking line, in the booking's order. That is
    /// also the order sent to the service.
    /// </summary>
    private List<Item> _items = new();
    private bool _late;
    private bool _busy;
    /// <summary>
    /// Counted only while _late is set. Unticking the box keeps the typed fee but drops it from
    /// Extra and from the submitted charges.
    /// </summary>
    private decimal _lateFee;
    private string? _error;

    /// <summary>
    /// Negative amounts are clamped to zero. Example: damaged pieces at 15 and -3, plus a late fee
    /// of 10 with _late set, give 15 + 0 + 10 = 25.
    /// </summary>
    private decimal Extra => _items.Where(i => i.Damaged).Sum(i => Math.Max(0m, i.Charge))
                           + (_late ? Math.Max(0m, _lateFee) : 0m);

    /// <summary>
    /// Every row starts as good, with no charge and an empty note. This runs once, so a later
    /// change to Booking does not rebuild the rows.
    /// </summary>
    protected override void OnInitialized() =>
        _items = Booking.Lines.Select(l => new Item { Line = l }).ToList();

    private async Task SubmitAsync()
    {
        // _busy disables the submit button and swaps its label while the call is pending. The
        // previous error is cleared so a retry does not show a stale message.
        _busy = true; _error = null;

        // Only damaged pieces with a positive charge become charges, each labelled with its
        // trimmed note and tagged with the piece's asset number. A damaged piece with charge 0 is
        // still reported in the item list but costs nothing.
        var charges = _items.Where(i => i.Damaged && i.Charge > 0)
            .Select(i => new HireChargeInput($"Damage: {i.Note.Trim()}", i.Charge, i.Line.AssetNumber)).ToList();
        // The late fee is a booking-level charge, so it carries no asset number.
        if (_late && _lateFee > 0) charges.Add(new HireChargeInput("Late return", _lateFee, null));

        // Every row is sent, good or damaged, and whitespace-only notes are sent as null. The shop
        // id falls back to an empty string when the session has none.
        var result = await Hire.ReturnAsync(Session.ShopId ?? "", Booking.Id, new HireReturnInput(
            _items.Select(i => new HireReturnItemInput(i.Line.AssetId, i.Damaged,
                string.IsNullOrWhiteSpace(i.Note) ? null : i.Note.Trim())).ToList(),
            charges, null));

        // Cleared before the result is inspected, so the button is usable again after a failure.
        _busy = false;
        // A success flag without data is treated as a failure too. The dialog stays open showing
        // result.Error so the user can correct the entries and retry.
        if (!result.Ok || result.Data is null) { _error = result.Error; return; }
        MudDialog.Close(DialogResult.Ok(result.Data));
    }

    /// <summary>
    /// Builds the dialog by hand with fixed sequence numbers, which Blazor's diff uses to match
    /// output between renders. Rows in the loop reuse the same numbers and are therefore matched by
    /// position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        // Renders, in order: the header line, one card per piece, the manager-only late fee, the
        // running totals and any error.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "ix-muted hr-small");
            content.AddContent(4, Booking.BookingNumber);
            content.AddMarkupContent(5, " · ");
            content.AddContent(6, Booking.CustomerName);
            content.AddMarkupContent(7, " · ");
            content.AddContent(8, Booking.DatesText);
            content.CloseElement();
            content.AddMarkupContent(10, "<h3 class=\"hr-sub\">How did each piece come back?</h3>");

            foreach (var item in _items)
            {
                content.OpenElement(11, "div");
                // Damaged rows get the error-coloured border from the hr-bad rule in the style
                // block below.
                content.AddAttribute(12, "class", "hr-item " + (item.Damaged ? "hr-bad" : ""));
                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "hr-top");
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "hr-name");
                content.OpenElement(17, "span");
                content.AddAttribute(18, "class", "hr-num");
                content.AddContent(19, item.Line.AssetNumber);
                content.CloseElement();
                content.AddContent(20, " ");
                content.AddContent(21, item.Line.Name);
                content.CloseElement();

                content.OpenComponent<MudToggleGroup<bool>>(23);
                content.AddComponentParameter(24, "Size", Size.Small);
                content.AddComponentParameter(25, "Color", item.Damaged ? Color.Error : Color.Success);
                content.AddComponentParameter(26, "Outlined", true);
                content.AddComponentParameter(27, "Value", item.Damaged);
                // Created with this component as receiver, so each toggle re-renders the dialog.
                // That shows or hides the note and charge fields and re-evaluates the submit
                // button.
                content.AddComponentParameter(28, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, v => item.Damaged = v));
                content.AddAttribute(29, "ChildContent", (RenderFragment)(toggles =>
                {
                    toggles.OpenComponent<MudToggleItem<bool>>(30);
                    toggles.AddComponentParameter(31, "Value", false);
                    toggles.AddComponentParameter(32, "Text", "Good");
                    toggles.CloseComponent();
                    toggles.OpenComponent<MudToggleItem<bool>>(34);
                    toggles.AddComponentParameter(35, "Value", true);
                    toggles.AddComponentParameter(36, "Text", "Damaged");
                    toggles.CloseComponent();
                }));
                content.CloseComponent();
                content.CloseElement();

                if (item.Damaged)
                {
                    content.OpenComponent<MudTextField<string>>(37);
                    content.AddComponentParameter(38, "Label", "What is wrong?");
                    content.AddComponentParameter(39, "Placeholder", "e.g. torn cloth near the middle pocket");
                    content.AddComponentParameter(40, "Variant", Variant.Outlined);
                    content.AddComponentParameter(41, "Margin", Margin.Dense);
                    // Immediate pushes every keystroke into item.Note, so the submit button
                    // enables as soon as the note is non-blank rather than on blur.
                    content.AddComponentParameter(42, "Immediate", true);
                    content.AddComponentParameter(43, "MaxLength", 200);
                    content.AddComponentParameter(44, "Class", "mt-1");
                    content.AddComponentParameter(45, "Value", item.Note);
                    content.AddComponentParameter(46, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, v => item.Note = v));
                    content.CloseComponent();

                    // Non-managers can mark damage and write a note but cannot set an amount, so
                    // their damaged rows add no charge.
                    if (Session.IsManager)
                    {
                        content.OpenComponent<MudNumericField<decimal>>(47);
                        content.AddComponentParameter(48, "Immediate", true);
                        content.AddComponentParameter(49, "Label", "Charge the customer (optional)");
                        content.AddComponentParameter(50, "Adornment", Adornment.Start);
                        content.AddComponentParameter(51, "AdornmentText", PosLocale.Current.CurrencySymbol);
                        content.AddComponentParameter(52, "Min", 0m);
                        content.AddComponentParameter(53, "HideSpinButtons", true);
                        content.AddComponentParameter(54, "Variant", Variant.Outlined);
                        content.AddComponentParameter(55, "Margin", Margin.Dense);
                        content.AddComponentParameter(56, "Class", "mt-1");
                        content.AddComponentParameter(57, "Value", item.Charge);
                        content.AddComponentParameter(58, "ValueChanged",
                            EventCallback.Factory.Create<decimal>(this, v => item.Charge = v));
                        content.CloseComponent();
                    }
                }
                content.CloseElement();
            }

            // The late-fee option is likewise manager-only, and its fee field appears only after
            // the box is ticked.
            if (Session.IsManager)
            {
                content.OpenComponent<MudCheckBox<bool>>(59);
                content.AddComponentParameter(60, "Label", "Charge for a late return");
                content.AddComponentParameter(61, "Color", Color.Primary);
                content.AddComponentParameter(62, "Dense", true);
                content.AddComponentParameter(63, "Class", "mt-2");
                content.AddComponentParameter(64, "Value", _late);
                content.AddComponentParameter(65, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, v => _late = v));
                content.CloseComponent();

                if (_late)
                {
                    content.OpenComponent<MudNumericField<decimal>>(66);
                    content.AddComponentParameter(67, "Immediate", true);
                    content.AddComponentParameter(68, "Label", "Late return charge");
                    content.AddComponentParameter(69, "Adornment", Adornment.Start);
                    content.AddComponentParameter(70, "AdornmentText", PosLocale.Current.CurrencySymbol);
                    content.AddComponentParameter(71, "Min", 0m);
                    content.AddComponentParameter(72, "HideSpinButtons", true);
                    content.AddComponentParameter(73, "Variant", Variant.Outlined);
                    content.AddComponentParameter(74, "Margin", Margin.Dense);
                    content.AddComponentParameter(75, "Value", _lateFee);
                    content.AddComponentParameter(76, "ValueChanged",
                        EventCallback.Factory.Create<decimal>(this, v => _lateFee = v));
                    content.CloseComponent();
                }
            }

            content.OpenElement(77, "div");
            content.AddAttribute(78, "class", "hr-total mt-3");
            content.OpenElement(79, "span");
            // The new-total prefix shows only when something was added. Example: a total of 100
            // plus Extra of 25 reads New total followed by 125.
            content.AddContent(80, Extra > 0m ? "New total " + Money.F(Booking.Total + Extra, 2) + " · " : "");
            content.AddContent(81, "Still to pay");
            content.CloseElement();
            content.OpenElement(83, "strong");
            content.AddAttribute(84, "class", "ix-num");
            // Shows Balance plus Extra, floored at zero. A balance of 40 with Extra of 25 shows
            // 65, while a balance of -30 with Extra of 10 shows 0 instead of -20.
            content.AddContent(85, Money.F(Math.Max(0m, Booking.Balance + Extra), 2));
            content.CloseElement();
            content.CloseElement();

            // Set only by a failed SubmitAsync and cleared at the start of the next attempt.
            if (_error != null)
            {
                content.OpenComponent<MudAlert>(86);
                content.AddComponentParameter(87, "Severity", Severity.Error);
                content.AddComponentParameter(88, "Dense", true);
                content.AddComponentParameter(89, "Class", "mt-3");
                content.AddAttribute(90, "ChildContent", (RenderFragment)(alert => alert.AddContent(91, _error)));
                content.CloseComponent();
            }
        }));
        builder.AddAttribute(92, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(93);
            actions.AddComponentParameter(94, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(95, "ChildContent", (RenderFragment)(b => b.AddContent(96, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(98);
            actions.AddComponentParameter(99, "Variant", Variant.Filled);
            actions.AddComponentParameter(100, "Color", Color.Primary);
            actions.AddComponentParameter(101, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
            // Blocked while saving and while any damaged piece lacks a non-blank note. This means
            // every submitted damage charge label has text after "Damage: ".
            actions.AddComponentParameter(102, "Disabled",
                _busy || _items.Any(i => i.Damaged && string.IsNullOrWhiteSpace(i.Note)));
            actions.AddAttribute(103, "ChildContent",
                (RenderFragment)(b => b.AddContent(104, _busy ? "Saving…" : "Book it back in")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        // Styles for the hr- classes used above, emitted beside the dialog component rather than
        // inside it.
        builder.AddMarkupContent(106, "<style>\r\n    .hr-small { font-size: .8rem; }\r\n    .hr-sub { font-size: .78rem; font-weight: 700; letter-spacing: .04em; text-transform: uppercase; color: var(--mud-palette-text-secondary); margin: 14px 0 6px; }\r\n    .hr-item { padding: 10px; border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; margin-bottom: 8px; }\r\n    .hr-bad { border-color: var(--mud-palette-error); }\r\n    .hr-top { display: flex; align-items: center; gap: 8px; justify-content: space-between; flex-wrap: wrap; }\r\n    .hr-name { font-weight: 600; min-width: 0; }\r\n    .hr-num { font-family: var(--ix-font-mono, monospace); font-weight: 700; }\r\n    .hr-total { display: flex; justify-content: space-between; gap: 12px; font-size: 1.1rem; border-top: 1px solid var(--mud-palette-lines-default); padding-top: 10px; }\r\n</style>");
    }
}
