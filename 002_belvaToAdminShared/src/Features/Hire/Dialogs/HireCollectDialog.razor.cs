/*
 * Records one hire collection for a placement in a hand-built Blazor dialog, in one of two modes
 * chosen by Placement.IsCoinShare: a single rent amount, or a gross count per box with a computed
 * split between the venue and us. The private fields hold what the user enters. The render
 * callbacks write to those fields and trigger a re-render, so totals and the Save label stay
 * current. SaveAsync reads the same fields, sends them with the session's shop and drawer to
 * IHireService.CollectAsync, and either closes the dialog with the returned data or shows the
 * error and stays open.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Dialogs;

/// <summary>Take rent, or — for a coin-share placement — count each box.</summary>
public class HireCollectDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the hosting MudBlazor dialog and used to cancel or close. It is dereferenced
    /// with "!", so opening this component outside a dialog would throw on Cancel or Save.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    /// <summary>
    /// Must be set by the caller. Its IsCoinShare flag picks the mode for both rendering and
    /// saving.
    /// </summary>
    [Parameter] public HirePlacementDto Placement { get; set; } = null!;

    [Inject] private IHireService Hire { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;

    /// <summary>
    /// Gross per box, keyed by AssetId. A key appears only after its field is edited, so every read
    /// uses TryGetValue and falls back to 0. If two items shared an AssetId, they would share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, decimal> _gross = new();
    /// <summary>
    /// Used only in rent mode. OnInitialized prefills it; in coin-share mode it stays 0 and is
    /// never sent.
    /// </summary>
    private decimal _amount;
    private string _method = "Cash";
    private string _note = "";
    /// <summary>
    /// Defaults to today. It is nullable because the date picker can clear it, and a null date is
    /// passed to the service as a null DateOnly.
    /// </summary>
    private DateTime? _on = DateTime.Today;
    /// <summary>
    /// Created once per dialog instance and sent with every save. A retry after an error therefore
    /// carries the same value as the first attempt.
    /// </summary>
    private readonly string _op = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Set only for the duration of CollectAsync. It disables the Save button and changes its label
    /// to "Saving…".
    /// </summary>
    private bool _busy;
    private string? _error;

    /// <summary>
    /// Payment methods with the "OnAccount" category are excluded. The filter is re-evaluated on
    /// every access, both in rendering and in OnInitialized.
    /// </summary>
    private IEnumerable<PaymentMethodDto> Methods =>
        PosLocale.Current.PaymentMethodsOrDefault.Where(m => m.Category != "OnAccount");
    private decimal Gross => _gross.Values.Sum();
    /// <summary>
    /// The share is rounded per box and then summed, not rounded on the total. Example at 50%:
    /// boxes of 10.05 and 10.05 give 5.025 → 5.03 each, so Ours is 10.06. Rounding the 20.10 total
    /// would give 10.05.
    /// </summary>
    private decimal Ours => _gross.Values.Sum(g =>
        Math.Round(g * Placement.OurSharePercent / 100m, 2, MidpointRounding.AwayFromZero));

    /// <summary>
    /// The method defaults to the first allowed one, or "Cash" if none exist. In rent mode the
    /// amount prefills with what is owing when that is positive; otherwise it uses the regular
    /// rent. For example, owing 0 with rent 50 gives 50, and owing 80 gives 80.
    /// </summary>
    protected override void OnInitialized()
    {
        _method = Methods.FirstOrDefault()?.Name ?? "Cash";
        if (!Placement.IsCoinShare)
            _amount = Placement.RentOwing > 0 ? Placement.RentOwing : Placement.RentAmount;
    }

    /// <summary>
    /// Sequence numbers are fixed constants per source position, which Blazor's diffing relies on.
    /// Elements emitted in loops repeat the same number on each iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "ix-muted hc-small");
            content.AddContent(4, Placement.PlacementNumber);
            content.AddMarkupContent(5, " · ");
            content.AddContent(6, Placement.VenueName);
            content.CloseElement();

            if (Placement.IsCoinShare)
            {
                content.OpenComponent<MudText>(7);
                content.AddComponentParameter(8, "Typo", Typo.body2);
                content.AddComponentParameter(9, "Class", "ix-muted mt-1 mb-2");
                content.AddAttribute(10, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(11, "Count each box. 0 for an empty box.")));
                content.CloseComponent();

                // One numeric field per box in Placement.Here. The foreach variable is fresh on
                // each iteration, so each ValueChanged lambda writes to its own asset's entry.
                // Immediate makes each keystroke update _gross, and the EventCallback re-renders
                // this component so the totals below refresh.
                foreach (var item in Placement.Here)
                {
                    content.OpenComponent<MudNumericField<decimal>>(12);
                    content.AddComponentParameter(13, "Value", _gross.TryGetValue(item.AssetId, out var d) ? d : 0m);
                    content.AddComponentParameter(14, "ValueChanged",
                        EventCallback.Factory.Create<decimal>(this, v => _gross[item.AssetId] = v));
                    content.AddComponentParameter(15, "Immediate", true);
                    content.AddComponentParameter(16, "Label", item.AssetNumber + " " + item.Name);
                    content.AddComponentParameter(17, "Adornment", Adornment.Start);
                    content.AddComponentParameter(18, "AdornmentText", PosLocale.Current.CurrencySymbol);
                    content.AddComponentParameter(19, "Min", 0m);
                    content.AddComponentParameter(20, "HideSpinButtons", true);
                    content.AddComponentParameter(21, "Variant", Variant.Outlined);
                    content.AddComponentParameter(22, "Margin", Margin.Dense);
                    content.AddComponentParameter(23, "Class", "mb-2");
                    content.CloseComponent();
                }

                content.OpenElement(24, "div");
                content.AddAttribute(25, "class", "hc-split");

                content.OpenElement(26, "div");
                content.AddAttribute(27, "class", "hc-line");
                content.AddMarkupContent(28, "<span>In the boxes</span>");
                content.OpenElement(29, "strong");
                content.AddAttribute(30, "class", "ix-num");
                content.AddContent(31, Money.F(Gross, 2));
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(32, "\n                ");

                content.OpenElement(33, "div");
                content.AddAttribute(34, "class", "hc-line");
                content.OpenElement(35, "span");
                content.AddContent(36, "Venue keeps ");
                // The venue's percentage is the complement of ours; for example, OurSharePercent
                // 30 shows "Venue keeps 70%".
                content.AddContent(37, 100m - Placement.OurSharePercent);
                content.AddContent(38, "%");
                content.CloseElement();
                content.OpenElement(39, "span");
                content.AddAttribute(40, "class", "ix-num");
                // Computed as Gross minus Ours rather than rounded on its own. This way the venue
                // and our lines always add up to the displayed box total despite per-box rounding
                // (20.10 − 10.06 = 10.04 in the example above).
                content.AddContent(41, Money.F(Gross - Ours, 2));
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(42, "\n                ");

                content.OpenElement(43, "div");
                content.AddAttribute(44, "class", "hc-line hc-ours");
                content.OpenElement(45, "span");
                content.AddContent(46, "Yours (");
                content.AddContent(47, Placement.OurSharePercent);
                content.AddContent(48, "%)");
                content.CloseElement();
                content.OpenElement(49, "span");
                content.AddAttribute(50, "class", "ix-num");
                content.AddContent(51, Money.F(Ours, 2));
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();
            }
            else
            {
                // Rent-mode amount field. Its helper text appears only when RentOwing is positive.
                content.OpenComponent<MudNumericField<decimal>>(52);
                content.AddComponentParameter(53, "Immediate", true);
                content.AddComponentParameter(54, "Label", "Rent paid");
                content.AddComponentParameter(55, "Adornment", Adornment.Start);
                content.AddComponentParameter(56, "AdornmentText", PosLocale.Current.CurrencySymbol);
                content.AddComponentParameter(57, "Min", 0m);
                content.AddComponentParameter(58, "HideSpinButtons", true);
                content.AddComponentParameter(59, "Variant", Variant.Outlined);
                content.AddComponentParameter(60, "Margin", Margin.Dense);
                content.AddComponentParameter(61, "Class", "mt-2");
                content.AddComponentParameter(62, "HelperText",
                    Placement.RentOwing > 0 ? Money.F(Placement.RentOwing, 2) + " owing now" : null);
                content.AddComponentParameter(63, "Value", _amount);
                content.AddComponentParameter(64, "ValueChanged",
                    EventCallback.Factory.Create<decimal>(this, v => _amount = v));
                content.CloseComponent();
            }

            content.OpenElement(65, "div");
            content.AddAttribute(66, "class", "d-flex gap-2 mt-2");

            // The option list is rebuilt from Methods on each render, so it matches the OnAccount
            // filtering used for the default.
            content.OpenComponent<MudSelect<string>>(67);
            content.AddComponentParameter(68, "Label", "Paid by");
            content.AddComponentParameter(69, "Variant", Variant.Outlined);
            content.AddComponentParameter(70, "Margin", Margin.Dense);
            content.AddComponentParameter(71, "Value", _method);
            content.AddComponentParameter(72, "ValueChanged",
                EventCallback.Factory.Create<string>(this, v => _method = v));
            content.AddAttribute(73, "ChildContent", (RenderFragment)(select =>
            {
                foreach (var m in Methods)
                {
                    select.OpenComponent<MudSelectItem<string>>(74);
                    select.AddComponentParameter(75, "Value", m.Name);
                    select.AddAttribute(76, "ChildContent", (RenderFragment)(option => option.AddContent(77, m.Name)));
                    select.CloseComponent();
                }
            }));
            content.CloseComponent();
            content.AddMarkupContent(78, "\n            ");

            content.OpenComponent<MudDatePicker>(79);
            content.AddComponentParameter(80, "Label", "Collected on");
            content.AddComponentParameter(81, "Variant", Variant.Outlined);
            content.AddComponentParameter(82, "Margin", Margin.Dense);
            // Limits the picker to today or earlier.
            content.AddComponentParameter(83, "MaxDate", (DateTime?)DateTime.Today);
            content.AddComponentParameter(84, "DateFormat", "d MMM");
            content.AddComponentParameter(85, "Date", _on);
            content.AddComponentParameter(86, "DateChanged",
                EventCallback.Factory.Create<DateTime?>(this, v => _on = v));
            content.CloseComponent();

            content.CloseElement();
            content.AddMarkupContent(87, "\n        ");

            content.OpenComponent<MudTextField<string>>(88);
            content.AddComponentParameter(89, "Label", "Note");
            content.AddComponentParameter(90, "Variant", Variant.Outlined);
            content.AddComponentParameter(91, "Margin", Margin.Dense);
            content.AddComponentParameter(92, "Class", "mt-2");
            content.AddComponentParameter(93, "MaxLength", 300);
            content.AddComponentParameter(94, "Value", _note);
            content.AddComponentParameter(95, "ValueChanged",
                EventCallback.Factory.Create<string>(this, v => _note = v));
            content.CloseComponent();

            // Filled by a failed SaveAsync and cleared at the start of the next attempt.
            if (_error != null)
            {
                content.OpenComponent<MudAlert>(96);
                content.AddComponentParameter(97, "Severity", Severity.Error);
                content.AddComponentParameter(98, "Dense", true);
                content.AddComponentParameter(99, "Class", "mt-3");
                content.AddAttribute(100, "ChildContent", (RenderFragment)(alert => alert.AddContent(101, _error)));
                content.CloseComponent();
            }
        }));
        builder.AddAttribute(102, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(103);
            // Closes the dialog without a result. Nothing is saved.
            actions.AddComponentParameter(104, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Cancel()));
            actions.AddAttribute(105, "ChildContent", (RenderFragment)(button => button.AddContent(106, "Cancel")));
            actions.CloseComponent();
            actions.AddMarkupContent(107, "\n        ");

            actions.OpenComponent<MudButton>(108);
            actions.AddComponentParameter(109, "Variant", Variant.Filled);
            actions.AddComponentParameter(110, "Color", Color.Primary);
            actions.AddComponentParameter(111, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // "&&" binds tighter than "||", so Save is disabled while busy, or in rent mode when
            // the amount is zero or less. In coin-share mode an all-zero count can still be saved,
            // matching the "0 for an empty box" instruction.
            actions.AddComponentParameter(112, "Disabled", _busy || !Placement.IsCoinShare && _amount <= 0);
            // In coin-share mode the label shows our rounded share; in rent mode it shows the
            // amount that will be taken.
            actions.AddAttribute(113, "ChildContent", (RenderFragment)(button => button.AddContent(114,
                _busy ? "Saving…"
                : Placement.IsCoinShare ? "Save · " + Money.F(Ours, 2) + " ours"
                : "Take " + Money.F(_amount, 2))));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(115, "\n\n");
        // The stylesheet for the hc-* classes used above is emitted as a sibling of the dialog on
        // every render.
        builder.AddMarkupContent(116, "<style>\n    .hc-small { font-size: .8rem; }\n    .hc-split { border-top: 1px solid var(--mud-palette-lines-default); margin-top: 6px; padding-top: 6px; }\n    .hc-line { display: flex; justify-content: space-between; padding: 4px 0; }\n    .hc-ours { font-size: 1.2rem; font-weight: 800; }\n</style>");
    }

    /// <summary>
    /// Both branches build HireCollectInput in the same argument order, so they differ only in the
    /// lines and amount. Coin-share sends one line for every box in Placement.Here, using 0 for
    /// unedited boxes, with amount 0. Rent mode sends null lines and the entered amount. A blank
    /// note becomes null; otherwise it is trimmed. A missing ShopId is sent as an empty string.
    /// </summary>
    private async Task SaveAsync()
    {
        _busy = true; _error = null;

        var input = Placement.IsCoinShare
            ? new HireCollectInput(_op, _on is { } o ? DateOnly.FromDateTime(o) : null,
                Placement.Here.Select(i => new HireCollectLineInput(i.AssetId, _gross.TryGetValue(i.AssetId, out var v) ? v : 0)).ToList(),
                0m, _method, string.IsNullOrWhiteSpace(_note) ? null : _note.Trim(), Session.ActiveDrawerId)
            : new HireCollectInput(_op, _on is { } p ? DateOnly.FromDateTime(p) : null, null,
                _amount, _method, string.IsNullOrWhiteSpace(_note) ? null : _note.Trim(), Session.ActiveDrawerId);

        var result = await Hire.CollectAsync(Session.ShopId ?? "", Placement.Id, input);
        _busy = false;
        // A result with Ok set but no Data is handled like a failure: the error is stored and the
        // dialog stays open. Because SaveAsync runs through an EventCallback, the component
        // re-renders when it returns, which shows the alert and re-enables Save.
        if (!result.Ok || result.Data is null) { _error = result.Error; return; }
        // The saved data is returned to whoever opened the dialog through the dialog result.
        MudDialog!.Close(DialogResult.Ok(result.Data));
    }
}
