/*
 * Changes a shop's status to suspended or cancelled with a required reason, through a MudBlazor
 * dialog built in code. The radio group and text field write into _status and _reason, which start
 * as "Suspended" and empty. The action button stays disabled until the reason has non-whitespace
 * text. Save sends ShopId, _status and _reason to the platform service in one call, shows the
 * returned message, and closes with an Ok result only on success.
 */
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Platform.Dialogs;

public class SuspendShopDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IPlatformService Platform { get; set; } = default!;

    /// <summary>
    /// ShopId selects the shop in the service call; ShopName is only displayed in the text.
    /// </summary>
    [Parameter] public string ShopId { get; set; } = "";
    [Parameter] public string ShopName { get; set; } = "";

    /// <summary>
    /// Holds one of the two radio values below; this default preselects suspension.
    /// </summary>
    private string _status = "Suspended";
    private string _reason = "";
    private bool _saving;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)DialogContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)DialogActions);
        builder.CloseComponent();
    }

    private void DialogContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudRadioGroup<string>>(0);
        b.AddComponentParameter(1, "Class", "mb-2");
        b.AddComponentParameter(2, "Value", _status);
        b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _status = v));
        b.AddAttribute(4, "ChildContent", (RenderFragment)(c =>
        {
            // These value strings are what Save sends as the new status, and the button label
            // tests for "Cancelled", so both places must stay in step.
            StatusRadio(c, 0, "Suspended", "Suspend — can be reactivated any time");
            StatusRadio(c, 1, "Cancelled", "Cancel the account");
        }));
        b.CloseComponent();

        b.OpenComponent<MudText>(10);
        b.AddComponentParameter(11, "Typo", Typo.body2);
        b.AddComponentParameter(12, "Class", "mb-3");
        b.AddAttribute(13, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, "Nobody at ");
            c.AddContent(1, ShopName);
            c.AddContent(2, " can sign in until it is reactivated. Their data is kept.");
        }));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(20);
        b.AddComponentParameter(21, "Label", "Reason");
        b.AddComponentParameter(22, "Required", true);
        b.AddComponentParameter(23, "Variant", Variant.Outlined);
        // Commits _reason on each keystroke, so the action button enables while typing instead of
        // after the field loses focus.
        b.AddComponentParameter(24, "Immediate", true);
        b.AddComponentParameter(25, "HelperText", "The owner sees this when they try to sign in, e.g. Payment for October not received");
        b.AddComponentParameter(26, "Value", _reason);
        b.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _reason = v));
        b.CloseComponent();
    }

    /// <summary>
    /// Each radio is keyed by its position in the group so the diff keeps them matched across
    /// renders.
    /// </summary>
    private static void StatusRadio(RenderTreeBuilder b, int key, string value, string text)
    {
        b.OpenComponent<MudRadio<string>>(0);
        b.SetKey(key);
        b.AddComponentParameter(1, "Value", value);
        b.AddComponentParameter(2, "Color", Color.Error);
        b.AddAttribute(3, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }

    private void DialogActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancel")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(10);
        b.AddComponentParameter(11, "Variant", Variant.Filled);
        b.AddComponentParameter(12, "Color", Color.Error);
        // An empty or spaces-only reason keeps the button disabled, e.g. "   " fails and "Unpaid"
        // passes.
        b.AddComponentParameter(13, "Disabled", _saving || string.IsNullOrWhiteSpace(_reason));
        b.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.AddAttribute(15, "ChildContent", (RenderFragment)(c =>
            c.AddContent(0, _saving ? "Saving…" : _status == "Cancelled" ? "Cancel account" : "Suspend shop")));
        b.CloseComponent();
    }

    private async Task Save()
    {
        _saving = true;
        // _reason is sent untrimmed; the whitespace check only gates the button.
        var r = await Platform.ChangeStatusAsync(ShopId, _status, _reason);
        // Cleared before the result is checked, so on failure the button re-enables for another
        // try while the error message shows.
        _saving = false;
        Snackbar.Add(r.Message, r.Ok ? Severity.Success : Severity.Error);
        if (r.Ok) MudDialog.Close(DialogResult.Ok(true));
    }
}
