/*
 * Lets a user choose whether one hire asset follows the shop-wide service schedule or has its own
 * day and hire intervals, then saves that choice. OnInitialized seeds the switch and both number
 * fields from the asset. The render tree binds each control back into a private field through a
 * ValueChanged callback, and each change re-renders the dialog. SaveAsync sends either both
 * intervals or two nulls to the hire service, then closes with the returned data or shows the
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

/// <summary>
/// Sets one kit's service plan: follow the shop's setting, or give it its
/// own.
/// </summary>
public class HireServicePlanDialog : ComponentBase
{
    /// <summary>
    /// The plan starts as the item's current one: its own when it has either interval, else the
    /// shop default with both intervals at zero.
    /// </summary>
    private bool _own;
    /// <summary>
    /// Intervals in days and in hires for an own plan; the helper text tells the user that 0 means
    /// no reminder by that measure. They keep their values while the switch is off, so turning it
    /// back on restores them.
    /// </summary>
    private int _days;
    private int _hires;
    /// <summary>
    /// True while SaveAsync awaits the service; it disables Save and changes its label.
    /// </summary>
    private bool _busy;
    private string? _error;

    /// <summary>
    /// MudBlazor supplies this when the component is opened through its dialog service; Cancel and
    /// SaveAsync dereference it without a check.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Parameter] public HireAssetDto Asset { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IHireService Hire { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Example: an asset with ServiceEveryDays 90 and ServiceEveryHires null starts with _own
        // true, _days 90 and _hires 0, so saving it unchanged sends (90, 0).
        _own = Asset.ServiceEveryDays is not null || Asset.ServiceEveryHires is not null;
        (_days, _hires) = (Asset.ServiceEveryDays ?? 0, Asset.ServiceEveryHires ?? 0);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudSwitch<bool>>(2);
            content.AddComponentParameter(3, "Color", Color.Primary);
            content.AddComponentParameter(4, "Label", "Its own service plan");
            // Value feeds the switch and ValueChanged writes back into _own; the callback
            // re-renders, which shows or hides the interval fields and swaps the helper text.
            content.AddComponentParameter(5, "Value", _own);
            content.AddComponentParameter(6, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, v => _own = v));
            content.CloseComponent();

            content.OpenComponent<MudText>(8);
            content.AddComponentParameter(9, "Typo", Typo.body2);
            content.AddComponentParameter(10, "Class", "ix-muted mb-2");
            content.AddComponentParameter(11, "ChildContent", (RenderFragment)(b => b.AddContent(12,
                _own ? "Remind me after whichever comes first. 0 = not by that."
                     : "It follows the shop's setting (Hire → settings).")));
            content.CloseComponent();

            // Hiding the fields does not reset _days or _hires.
            if (_own)
            {
                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "d-flex gap-2");

                content.OpenComponent<MudNumericField<int>>(15);
                content.AddComponentParameter(16, "Label", "Every");
                content.AddComponentParameter(17, "Adornment", Adornment.End);
                content.AddComponentParameter(18, "AdornmentText", "days");
                content.AddComponentParameter(19, "Min", 0);
                content.AddComponentParameter(20, "Max", 3650);
                content.AddComponentParameter(21, "Variant", Variant.Outlined);
                content.AddComponentParameter(22, "Margin", Margin.Dense);
                content.AddComponentParameter(23, "Value", _days);
                content.AddComponentParameter(24, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, v => _days = v));
                content.CloseComponent();

                content.OpenComponent<MudNumericField<int>>(26);
                content.AddComponentParameter(27, "Label", "Or every");
                content.AddComponentParameter(28, "Adornment", Adornment.End);
                content.AddComponentParameter(29, "AdornmentText", "hires");
                content.AddComponentParameter(30, "Min", 0);
                content.AddComponentParameter(31, "Max", 10000);
                content.AddComponentParameter(32, "Variant", Variant.Outlined);
                content.AddComponentParameter(33, "Margin", Margin.Dense);
                content.AddComponentParameter(34, "Value", _hires);
                content.AddComponentParameter(35, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, v => _hires = v));
                content.CloseComponent();

                content.CloseElement();
            }

            if (_error != null)
            {
                content.OpenComponent<MudAlert>(36);
                content.AddComponentParameter(37, "Severity", Severity.Error);
                content.AddComponentParameter(38, "Dense", true);
                content.AddComponentParameter(39, "Class", "mt-3");
                content.AddComponentParameter(40, "ChildContent", (RenderFragment)(b => b.AddContent(41, _error)));
                content.CloseComponent();
            }
        }));
        builder.AddAttribute(42, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(43);
            actions.AddComponentParameter(44, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Cancel()));
            actions.AddComponentParameter(45, "ChildContent", (RenderFragment)(b => b.AddContent(46, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(48);
            actions.AddComponentParameter(49, "Variant", Variant.Filled);
            actions.AddComponentParameter(50, "Color", Color.Primary);
            actions.AddComponentParameter(51, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // _busy is set before the call awaits, and Blazor re-renders when the handler first
            // yields, so Save is disabled and reads Saving… while the request runs.
            actions.AddComponentParameter(52, "Disabled", _busy);
            actions.AddComponentParameter(53, "ChildContent",
                (RenderFragment)(b => b.AddContent(54, _busy ? "Saving…" : "Save")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private async Task SaveAsync()
    {
        _busy = true; _error = null;

        // With the switch off, both intervals go as null so the asset follows the shop setting
        // again, whatever the fields still hold. A missing shop id falls back to an empty string.
        var r = await Hire.SetServicePlanAsync(Session.ShopId ?? "", Asset.Id,
            _own ? new HireServicePlanInput(_days, _hires)
                 : new HireServicePlanInput(null, null));
        _busy = false;

        // A failed result, or one with no data, keeps the dialog open with the service's error;
        // success hands the returned data to the code awaiting the dialog's result.
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        MudDialog!.Close(DialogResult.Ok(r.Data));
    }
}
