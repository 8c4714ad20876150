/*
 * Records a finished service on one hire asset: a required note of what was done, a cost of zero
 * or more, and, only for an asset whose status is Workshop, whether it is ready to hire again. The
 * render tree binds each control to a private field through ValueChanged callbacks. The Save
 * button stays disabled until the note has non-whitespace text. SaveAsync trims the note and sends
 * the three values to the hire service. It then closes with the returned data, or shows the error
 * and stays open.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Dialogs;

/// <summary>
/// Serviced the kit - what was done, what it cost, and (when it has
/// come in from the workshop broken) whether it's fixed and ready to
/// go again.
/// </summary>
public class HireServicedDialog : ComponentBase
{
    private string _note = "";
    private decimal _cost;
    /// <summary>
    /// Defaults to true, so a Workshop asset is sent as ready unless the switch is turned off; for
    /// any other status SaveAsync sends false regardless.
    /// </summary>
    private bool _ready = true;
    private bool _busy;
    /// <summary>
    /// Message from the last failed save, shown in an alert; cleared when a new save starts.
    /// </summary>
    private string? _error;

    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Parameter] public HireAssetDto Asset { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IHireService Hire { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(2);
            // Immediate pushes each keystroke into _note, so Save's disabled check follows the
            // typing rather than waiting for the field to lose focus.
            content.AddComponentParameter(3, "Immediate", true);
            content.AddComponentParameter(4, "Label", "What was done");
            content.AddComponentParameter(5, "Placeholder", "e.g. new cloth, rubbers checked, coin box cleaned");
            content.AddComponentParameter(6, "Variant", Variant.Outlined);
            content.AddComponentParameter(7, "Margin", Margin.Dense);
            content.AddComponentParameter(8, "Lines", 2);
            content.AddComponentParameter(9, "MaxLength", 300);
            content.AddComponentParameter(10, "Value", _note);
            content.AddComponentParameter(11, "ValueChanged",
                EventCallback.Factory.Create<string>(this, v => _note = v));
            content.CloseComponent();

            content.OpenComponent<MudNumericField<decimal>>(13);
            content.AddComponentParameter(14, "Immediate", true);
            content.AddComponentParameter(15, "Label", "What it cost");
            content.AddComponentParameter(16, "Adornment", Adornment.Start);
            // The currency symbol comes from the current locale, not from the asset.
            content.AddComponentParameter(17, "AdornmentText", PosLocale.Current.CurrencySymbol);
            // The field keeps the cost at 0 or above; it starts at 0 when left untouched.
            content.AddComponentParameter(18, "Min", 0m);
            content.AddComponentParameter(19, "HideSpinButtons", true);
            content.AddComponentParameter(20, "Variant", Variant.Outlined);
            content.AddComponentParameter(21, "Margin", Margin.Dense);
            content.AddComponentParameter(22, "Class", "mt-2");
            content.AddComponentParameter(23, "Value", _cost);
            content.AddComponentParameter(24, "ValueChanged",
                EventCallback.Factory.Create<decimal>(this, v => _cost = v));
            content.CloseComponent();

            // This is an exact, case-sensitive string match; SaveAsync repeats the same test when
            // it builds the ready flag.
            if (Asset.Status == "Workshop")
            {
                content.OpenComponent<MudSwitch<bool>>(25);
                content.AddComponentParameter(26, "Color", Color.Success);
                content.AddComponentParameter(27, "Label", "Fixed — ready to hire");
                content.AddComponentParameter(28, "Class", "mt-2");
                content.AddComponentParameter(29, "Value", _ready);
                content.AddComponentParameter(30, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, v => _ready = v));
                content.CloseComponent();
            }

            if (_error != null)
            {
                content.OpenComponent<MudAlert>(31);
                content.AddComponentParameter(32, "Severity", Severity.Error);
                content.AddComponentParameter(33, "Dense", true);
                content.AddComponentParameter(34, "Class", "mt-3");
                content.AddComponentParameter(35, "ChildContent", (RenderFragment)(b => b.AddContent(36, _error)));
                content.CloseComponent();
            }
        }));
        builder.AddAttribute(37, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(38);
            actions.AddComponentParameter(39, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Cancel()));
            actions.AddComponentParameter(40, "ChildContent", (RenderFragment)(b => b.AddContent(41, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(43);
            actions.AddComponentParameter(44, "Variant", Variant.Filled);
            actions.AddComponentParameter(45, "Color", Color.Primary);
            actions.AddComponentParameter(46, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // Save needs a non-blank note and no save in progress; a note of only spaces leaves it
            // disabled.
            actions.AddComponentParameter(47, "Disabled", _busy || string.IsNullOrWhiteSpace(_note));
            actions.AddComponentParameter(48, "ChildContent",
                (RenderFragment)(b => b.AddContent(49, _busy ? "Saving…" : "Save")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private async Task SaveAsync()
    {
        _busy = true; _error = null;
        // The note is trimmed before sending, so "  cloth " goes as "cloth". The ready flag is
        // true only when the status is Workshop and the switch is on, so for any other status it
        // is sent as false.
        var r = await Hire.MarkServicedAsync(Session.ShopId ?? "", Asset.Id,
            new HireServicedInput(_note.Trim(), _cost,
                Asset.Status == "Workshop" && _ready));
        // _busy is reset before the result is checked, so after a failure Save is usable again for
        // a retry.
        _busy = false;

        // The new error replaces any earlier one and the entered values stay for another attempt;
        // on success the service's data becomes the dialog's Ok result.
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        MudDialog!.Close(DialogResult.Ok(r.Data));
    }
}
