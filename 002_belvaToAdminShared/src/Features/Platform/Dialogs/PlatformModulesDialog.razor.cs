/*
 * Loads one shop's switched-on modules and module trials, then lists every catalog module, grouped
 * by its Group, each with an on/off switch. A module with a trial also gets a status chip, and an
 * Active or Ended trial also gets a keep-on button. A switch change calls ToggleAsync, which
 * builds the whole new module set locally, applies the payroll/workforce dependency and sends the
 * full list together with the note. The set the server returns then replaces the local one.
 * KeepAsync makes one trial permanent and replaces the trial list from the response. The shared
 * _saving flag disables every switch and keep button while either request runs, and _loading and
 * _error decide whether the list renders at all.
 */
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Platform.Dialogs;

/// <summary>
/// Support switches one shop's paid modules. Switching a module off or on is instant — nothing
/// is deleted when it's switched off.
/// </summary>
public class PlatformModulesDialog : ComponentBase
{
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] ISnackbar Snackbar { get; set; } = null!;
    [Inject] IPlatformApi Api { get; set; } = null!;
    [Parameter, EditorRequired] public string ShopId { get; set; } = "";
    [Parameter] public string ShopName { get; set; } = "this shop";

    /// <summary>The shop's switched-on modules.</summary>
    HashSet<string> _on = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Trial records matched to catalog modules by key, case-insensitively, during render. They are
    /// replaced on load and on keep, and on toggle only when the response carries a non-empty list.
    /// </summary>
    List<ModuleTrialDto> _trials = new();
    bool _saving;
    /// <summary>
    /// Starts true so the first render, which happens before the load call returns, shows a
    /// progress bar instead of a list built from an empty module set.
    /// </summary>
    bool _loading = true;
    /// <summary>
    /// Set only by OnInitializedAsync, so a failed load replaces the whole list with an alert;
    /// errors from later saves go to the snackbar and leave the list in place.
    /// </summary>
    string? _error;

    /// <summary>Optional note saved to the shop's change history.</summary>
    string? _reason;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)(content =>
        {
            // The return exits only the content fragment; DialogActions is still added, so Done
            // stays available while loading or after a load error.
            if (_loading)
            {
                content.OpenComponent<MudProgressLinear>(2);
                content.AddComponentParameter(3, "Indeterminate", true);
                content.AddComponentParameter(4, "Color", Color.Primary);
                content.CloseComponent();
                return;
            }
            if (_error is not null)
            {
                content.OpenComponent<MudAlert>(5);
                content.AddComponentParameter(6, "Severity", Severity.Error);
                content.AddComponentParameter(7, "Dense", true);
                content.AddComponentParameter(8, "ChildContent", (RenderFragment)(alert => alert.AddContent(9, _error)));
                content.CloseComponent();
                return;
            }

            content.OpenComponent<MudText>(10);
            content.AddComponentParameter(11, "Typo", Typo.body2);
            content.AddComponentParameter(12, "Class", "ix-muted mb-3");
            content.AddComponentParameter(13, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(14, "Basic POS is always on (except for a company on iNdex Times only). What you switch here shows in ");
                text.AddContent(15, ShopName);
                text.AddContent(16, "'s menus, tills and Times app straight away — nothing is deleted when a module is switched off. An add-on you switch on is kept on (no trial).");
            }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(18);
            content.AddComponentParameter(19, "Label", "Why (kept in the shop's audit log)");
            content.AddComponentParameter(20, "Placeholder", "e.g. Owner asked on the phone");
            content.AddComponentParameter(21, "Variant", Variant.Outlined);
            content.AddComponentParameter(22, "Margin", Margin.Dense);
            content.AddComponentParameter(23, "Class", "mb-3");
            content.AddComponentParameter(24, "Value", _reason);
            content.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _reason = v; }));
            content.CloseComponent();

            // GroupBy keeps the groups in the order each first appears in the catalog, and keeps
            // catalog order within each group.
            foreach (var group in ModuleCatalog.All.GroupBy(m => m.Group))
            {
                content.OpenElement(26, "p");
                content.AddAttribute(27, "class", "ix-section-title mt-2 mb-1");
                content.AddContent(28, group.Key);
                content.CloseElement();

                foreach (var mod in group)
                {
                    var isOn = _on.Contains(mod.Key);
                    var trial = _trials.FirstOrDefault(t => string.Equals(t.Module, mod.Key, StringComparison.OrdinalIgnoreCase));

                    content.OpenElement(29, "div");
                    content.AddAttribute(30, "class", "pm-row");

                    content.OpenComponent<MudIcon>(31);
                    content.AddComponentParameter(32, "Icon", mod.Icon);
                    content.AddComponentParameter(33, "Size", Size.Small);
                    content.AddComponentParameter(34, "Color", isOn ? Color.Primary : Color.Default);
                    content.CloseComponent();

                    content.OpenElement(36, "div");
                    content.AddAttribute(37, "class", "pm-row__text");

                    content.OpenElement(38, "div");
                    content.AddAttribute(39, "class", "pm-row__name");
                    content.AddContent(40, mod.Name);
                    if (trial is not null)
                    {
                        content.OpenComponent<MudChip<string>>(41);
                        content.AddComponentParameter(42, "Size", (Size?)Size.Small);
                        content.AddComponentParameter(43, "Variant", (Variant?)Variant.Text);
                        // Maps trial state to colour: "Ended" is warning, "Kept" is success, and
                        // any other state is info.
                        content.AddComponentParameter(44, "Color", (Color?)(trial.State == "Ended" ? Color.Warning : trial.State == "Kept" ? Color.Success : Color.Info));
                        content.AddComponentParameter(45, "ChildContent", (RenderFragment)(chip => chip.AddContent(46, trial.Label)));
                        content.CloseComponent();
                    }
                    content.CloseElement();

                    content.OpenElement(48, "div");
                    content.AddAttribute(49, "class", "pm-row__what ix-muted");
                    content.AddContent(50, mod.What);
                    content.CloseElement();

                    // A null trial fails this pattern, so modules without a trial, and trials
                    // already "Kept", get no keep-on button.
                    if (trial?.State is "Active" or "Ended")
                    {
                        content.OpenComponent<MudButton>(51);
                        content.AddComponentParameter(52, "Size", Size.Small);
                        content.AddComponentParameter(53, "Variant", Variant.Text);
                        content.AddComponentParameter(54, "Color", Color.Primary);
                        content.AddComponentParameter(55, "Disabled", _saving);
                        content.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KeepAsync(mod.Key, mod.Name)));
                        content.AddComponentParameter(57, "ChildContent", (RenderFragment)(label => label.AddContent(58, "Keep on (no end date)")));
                        content.CloseComponent();
                    }
                    content.CloseElement();

                    content.OpenComponent<MudSwitch<bool>>(60);
                    // The switch is not two-way bound: ValueChanged triggers a save, and _on
                    // changes only from the server's reply, so after a failed save the switch
                    // re-renders in its old position.
                    content.AddComponentParameter(61, "Value", isOn);
                    content.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => ToggleAsync(mod.Key, v)));
                    content.AddComponentParameter(63, "Color", Color.Primary);
                    content.AddComponentParameter(64, "Disabled", _saving);
                    // The label names the module and its current state for screen readers, because
                    // the switch itself has no visible text.
                    content.AddAttribute(65, "aria-label", mod.Name + " " + (isOn ? "on" : "off"));
                    content.CloseComponent();

                    content.CloseElement();
                }
            }
        }));
        builder.AddComponentParameter(66, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(67);
            actions.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MudDialog.Close(DialogResult.Ok(true)); }));
            actions.AddComponentParameter(69, "ChildContent", (RenderFragment)(label => label.AddContent(70, "Done")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        // Supplies the pm-row classes used by the rows above; it is emitted after the dialog on
        // every render.
        builder.AddMarkupContent(72, "<style>\n    .pm-row { display: flex; align-items: center; gap: 10px; padding: 6px 0; border-top: 1px solid var(--mud-palette-lines-default); }\n    .pm-row__text { flex: 1; min-width: 0; }\n    .pm-row__name { font-weight: 600; font-size: .9rem; }\n    .pm-row__what { font-size: .78rem; line-height: 1.35; }\n</style>");
    }

    /// <summary>
    /// Keeps a trial module on with no end date.
    /// </summary>
    async Task KeepAsync(string module, string name)
    {
        // Disables all switches and keep buttons so a toggle cannot race this request and
        // overwrite _trials.
        _saving = true;
        try
        {
            var res = await Api.KeepModuleTrialAsync(ShopId, module);
            if (res.Success && res.Data is not null)
            {
                // A reply with no trial list clears every chip and keep button, rather than
                // keeping the old ones.
                _trials = res.Data.Trials ?? new();
                Snackbar.Add(name + " is kept on for " + ShopName, Severity.Success);
            }
            else
            {
                Snackbar.Add(res.Message ?? "Couldn't keep it on", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.ToUserMessage(), Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var res = await Api.GetShopModulesAsync(ShopId);
            if (res.Success && res.Data is not null)
            {
                // Case-insensitive so catalog keys match the server's module names whatever their
                // casing.
                _on = new HashSet<string>(res.Data.Enabled, StringComparer.OrdinalIgnoreCase);
                _trials = res.Data.Trials ?? new();
            }
            else
            {
                _error = res.Message ?? "Couldn't read this shop's modules.";
            }
        }
        catch (Exception ex)
        {
            _error = ex.ToUserMessage();
        }
        finally
        {
            // Runs even when the call throws, so the alert replaces the progress bar instead of
            // the dialog loading forever.
            _loading = false;
        }
    }

    /// <summary>
    /// Switches one module and saves straight away — there's no Save button, because switching a
    /// module off doesn't delete anything, so there's nothing to save for later. Payroll needs
    /// <c>workforce</c>: switching payroll on switches workforce on, and switching workforce off
    /// switches payroll off.
    /// </summary>
    async Task ToggleAsync(string module, bool on)
    {
        // Works on a copy so _on still reflects the saved state if the request fails.
        var next = new HashSet<string>(_on, StringComparer.OrdinalIgnoreCase);
        if (on) next.Add(module); else next.Remove(module);
        // Example: from {workforce, payroll}, switching workforce off sends {}; from {}, switching
        // payroll on sends {payroll, workforce}. These two checks compare the key exactly and
        // case-sensitively.
        if (module == "payroll" && on) next.Add("workforce");
        if (module == "workforce" && !on) next.Remove("payroll");

        _saving = true;
        try
        {
            var res = await Api.SetShopModulesAsync(ShopId, new PlatformSetModulesRequest(
                next.ToList(), string.IsNullOrWhiteSpace(_reason) ? "Changed by iNdex support" : _reason));
            if (res.Success && res.Data is not null)
            {
                _on = new HashSet<string>(res.Data.Enabled, StringComparer.OrdinalIgnoreCase);
                // Trials are replaced only when the reply has at least one; a null or empty list
                // leaves the current chips in place.
                if (res.Data.Trials is { Count: > 0 } t) _trials = t;
                // Looks up the display name by exact key for the snackbar, falling back to
                // "Module" when the key isn't in the catalog.
                var name = ModuleCatalog.All.FirstOrDefault(m => m.Key == module)?.Name ?? "Module";
                Snackbar.Add($"{name} {(on ? "switched on" : "switched off")} for {ShopName}", Severity.Success);
            }
            else
            {
                Snackbar.Add(res.Message ?? "Couldn't save", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.ToUserMessage(), Severity.Error);
        }
        finally
        {
            // Reset in finally so the switches come back even if the request throws.
            _saving = false;
        }
    }
}
