/*
 * Renders a dialog where support picks how many days to add to one shop's trial and can write an
 * optional note. The days come from quick-choice buttons or a numeric field, and the note from a
 * text field; both write straight into the component's fields. Each render reads those fields to
 * show the projected end date and the label on the confirm button. Save sends the shop id, day
 * count and note to the platform service and shows the service's message in a snackbar. It closes
 * the dialog with an Ok result only when the service reports success.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Platform.Dialogs;

/// <summary>
/// Support extends a shop's trial by a number of days. The optional note is kept in the shop's
/// change history, so support can write down why they did it.
/// </summary>
public class ExtendTrialDialog : ComponentBase
{
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public PlatformShopRowDto Shop { get; set; } = null!;
    [Inject] ISnackbar Snackbar { get; set; } = null!;
    [Inject] IPlatformService Platform { get; set; } = null!;

    /// <summary>
    /// Starts at 30 so that quick choice renders filled on open; valid values run from 1 to 365,
    /// enforced by the numeric field's Min/Max and again by the confirm button's Disabled check.
    /// </summary>
    int _days = 30;
    string _reason = "";
    /// <summary>
    /// True while the extend request is in flight; it disables the confirm button and swaps its
    /// label to "Saving…".
    /// </summary>
    bool _saving;

    /// <summary>End of trial if we extend: out from today once the trial has lapsed, on from the old date otherwise.</summary>
    DateTime NewEnd => (Shop.TrialEndsAt is { } e && e > DateTime.UtcNow ? e : DateTime.UtcNow).AddDays(_days);

    /// <summary>
    /// Builds the markup by hand, so each sequence number is a fixed literal that Blazor uses to
    /// diff renders. The quick-choice loop reuses the same numbers for every button, which Blazor
    /// accepts for repeated siblings.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.body2);
            content.AddComponentParameter(4, "Class", "mb-3");
            // Uses the same "ends in the future" test as NewEnd, so this sentence always agrees
            // with the projected date in the helper text.
            content.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(6,
                Shop.TrialEndsAt is { } end && end > DateTime.UtcNow
                    ? $"The trial ends on {end.ToLocalTime():dd MMM yyyy}. Days are added to that date."
                    : "The trial has run out. Days count from today and the shop can sign in again straight away.")));
            content.CloseComponent();

            content.OpenElement(8, "div");
            content.AddAttribute(9, "class", "d-flex gap-2 flex-wrap mb-3");
            content.AddAttribute(10, "role", "group");
            content.AddAttribute(11, "aria-label", "Quick choices");
            foreach (var days in new[] { 7, 14, 30, 60 })
            {
                content.OpenComponent<MudButton>(12);
                content.AddComponentParameter(13, "Variant", _days == days ? Variant.Filled : Variant.Outlined);
                content.AddComponentParameter(14, "Color", Color.Primary);
                content.AddComponentParameter(15, "Size", Size.Small);
                // The lambda captures the foreach variable, which C# gives a fresh copy on each
                // pass, so each button sets its own value; the filled variant then moves to the
                // clicked button on re-render.
                content.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _days = days; }));
                content.AddComponentParameter(17, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddContent(18, days);
                    label.AddContent(19, " days");
                }));
                content.CloseComponent();
            }
            content.CloseElement();

            content.OpenComponent<MudNumericField<int>>(21);
            content.AddComponentParameter(22, "Label", "Days to add");
            content.AddComponentParameter(23, "Min", 1);
            content.AddComponentParameter(24, "Max", 365);
            content.AddComponentParameter(25, "Variant", Variant.Outlined);
            // Worked example: a trial ending 10 days from now plus 30 days shows a date 40 days
            // out; a trial that lapsed 5 days ago plus 30 shows a date 30 days from today. The UTC
            // value is converted to local time only for display.
            content.AddComponentParameter(26, "HelperText", $"New end date: {NewEnd.ToLocalTime():dd MMM yyyy}");
            content.AddComponentParameter(27, "Class", "mb-3");
            content.AddComponentParameter(28, "Value", _days);
            // The callback is bound to this component, so after it runs the dialog re-renders and
            // the helper date and button label follow the new count.
            content.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<int>(this, v => { _days = v; }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(31);
            content.AddComponentParameter(32, "Label", "Note (optional)");
            content.AddComponentParameter(33, "Variant", Variant.Outlined);
            content.AddComponentParameter(34, "HelperText", "Kept in the shop's change history, e.g. Asked for more time to load stock");
            content.AddComponentParameter(35, "Value", _reason);
            content.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _reason = v; }));
            content.CloseComponent();
        }));
        builder.AddComponentParameter(37, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(38);
            // Cancel closes the dialog without an Ok result, so the caller can tell nothing was
            // saved.
            actions.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MudDialog.Cancel(); }));
            actions.AddComponentParameter(40, "ChildContent", (RenderFragment)(label => label.AddContent(41, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(43);
            actions.AddComponentParameter(44, "Variant", Variant.Filled);
            actions.AddComponentParameter(45, "Color", Color.Primary);
            // Also blocks the request if the field ever holds a value outside 1–365, and stops a
            // second click while a save is running.
            actions.AddComponentParameter(46, "Disabled", _saving || _days < 1 || _days > 365);
            actions.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            actions.AddComponentParameter(48, "ChildContent", (RenderFragment)(label => label.AddContent(49, _saving ? "Saving…" : $"Add {_days} days")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    async Task Save()
    {
        // Because this runs as an event callback, the component re-renders when the await yields,
        // so the button shows "Saving…" and is disabled during the call.
        _saving = true;
        var res = await Platform.ExtendTrialAsync(Shop.Id, _days, _reason);
        _saving = false;
        Snackbar.Add(res.Message, res.Ok ? Severity.Success : Severity.Error);
        // On failure the dialog stays open with the chosen days and note intact, so support can
        // retry after reading the error snackbar.
        if (res.Ok) MudDialog.Close(DialogResult.Ok(true));
    }
}
