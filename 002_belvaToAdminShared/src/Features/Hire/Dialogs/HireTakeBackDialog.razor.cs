/*
 * Hand-builds a MudBlazor dialog for taking assets back from a placement. It shows one checkbox
 * per entry in Placement.Here, a workshop switch and a reason field, each bound to a private
 * field. Ticked asset ids collect in a set that both render methods read, so the button count and
 * the "ends this placement" hint follow each tick. Saving sends the picked ids, the workshop flag
 * and the note to the hire service. On success the dialog closes with the returned data; otherwise
 * it shows the error and stays open.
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
/// Take kit back. Checking every table back off ends the placement; checking some
/// of them leaves it running.
/// </summary>
public class HireTakeBackDialog : ComponentBase
{
    /// <summary>
    /// Asset ids currently ticked. A set means toggling the same box twice cannot add a duplicate
    /// id. Its Count drives the button label, the disabled state and the full-return hint.
    /// </summary>
    private readonly HashSet<string> _picked = [];

    private bool _workshop;
    private string _note = "";
    /// <summary>
    /// True while the save call is awaited; it disables the save button so a second click cannot
    /// send a second take-back.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Error text from the last failed save, shown as an alert; SaveAsync clears it before each
    /// attempt.
    /// </summary>
    private string? _error;

    [CascadingParameter] private MudBlazor.IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public HirePlacementDto Placement { get; set; } = null!;

    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IHireService Hire { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        // Each checkbox reads its tick from _picked rather than holding its own state, so ticks
        // survive re-renders. The callback captures this iteration's item, so each box toggles
        // only its own asset id.
        foreach (var item in Placement.Here)
        {
            b.OpenComponent<MudCheckBox<bool>>(0);
            b.AddComponentParameter(1, "Value", _picked.Contains(item.AssetId));
            b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, v =>
            {
                if (v) _picked.Add(item.AssetId);
                else _picked.Remove(item.AssetId);
            }));
            b.AddComponentParameter(3, "Label", item.AssetNumber + " " + item.Name);
            b.AddComponentParameter(4, "Color", Color.Primary);
            b.AddComponentParameter(5, "Dense", true);
            b.CloseComponent();
        }

        b.OpenComponent<MudSwitch<bool>>(6);
        b.AddComponentParameter(7, "Color", Color.Warning);
        b.AddComponentParameter(8, "Label", "Into the workshop (needs fixing)");
        b.AddComponentParameter(9, "Class", "mt-2");
        b.AddComponentParameter(10, "Value", _workshop);
        b.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => { _workshop = v; }));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(12);
        b.AddComponentParameter(13, "Label", "Why");
        b.AddComponentParameter(14, "Placeholder", "e.g. too quiet here, moving to a busier spot");
        b.AddComponentParameter(15, "Variant", Variant.Outlined);
        b.AddComponentParameter(16, "Margin", Margin.Dense);
        b.AddComponentParameter(17, "Class", "mt-2");
        b.AddComponentParameter(18, "MaxLength", 200);
        b.AddComponentParameter(19, "Value", _note);
        b.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _note = v; }));
        b.CloseComponent();

        // The hint shows only when every listed asset is ticked: with 3 tables, 3 ticked shows it
        // and 2 ticked hides it. If Here is empty, 0 equals 0 and the hint shows, while the save
        // button stays disabled.
        if (_picked.Count == Placement.Here.Count())
        {
            b.OpenComponent<MudText>(21);
            b.AddComponentParameter(22, "Typo", Typo.caption);
            b.AddComponentParameter(23, "Class", "ix-muted d-block mt-2");
            b.AddComponentParameter(24, "ChildContent",
                (RenderFragment)(c => c.AddContent(0, "Taking every table back ends this placement.")));
            b.CloseComponent();
        }

        if (_error != null)
        {
            b.OpenComponent<MudAlert>(25);
            b.AddComponentParameter(26, "Severity", Severity.Error);
            b.AddComponentParameter(27, "Dense", true);
            b.AddComponentParameter(28, "Class", "mt-3");
            b.AddComponentParameter(29, "ChildContent", (RenderFragment)(c => c.AddContent(0, _error)));
            b.CloseComponent();
        }
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancel")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddComponentParameter(4, "Variant", Variant.Filled);
        b.AddComponentParameter(5, "Color", Color.Primary);
        b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Disabled with nothing picked, so this dialog never sends an empty id list.
        b.AddComponentParameter(7, "Disabled", _busy || _picked.Count == 0);
        b.AddComponentParameter(8, "ChildContent",
            (RenderFragment)(c => c.AddContent(0, _busy ? "Saving…" : $"Take back {_picked.Count}")));
        b.CloseComponent();
    }

    /// <summary>
    /// _busy is set before the await, so the re-render that runs while the call is pending shows
    /// "Saving…" and a disabled button.
    /// </summary>
    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;

        // A missing shop id is sent as an empty string. A blank or whitespace-only note becomes
        // null; any other note is trimmed.
        var r = await Hire.TakeBackAsync(Session.ShopId ?? "", Placement.Id,
            new HireTakeBackInput(_picked.ToList(), _workshop,
                string.IsNullOrWhiteSpace(_note) ? null : _note.Trim()));

        _busy = false;
        // A failure or a missing payload keeps the dialog open with the error and leaves the ticks
        // in place, so the user can retry.
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        MudDialog.Close(MudBlazor.DialogResult.Ok(r.Data));
    }
}
