/*
 * Hand-builds a dialog that edits a placement's venue name, contact, phone, deal kind, deal amount
 * and collection interval. OnInitialized copies the values from Placement into private fields
 * before the first render. The rendered inputs write edits back into those fields, and SaveAsync
 * packs them into a HirePlacementInput for UpdateVenueAsync. The kind toggle decides which deal
 * inputs appear and which amount is sent: the share for "CoinShare", the rent for "Rent", with the
 * other amount zeroed. On success the dialog closes with the returned data; on failure it shows
 * the error and stays open.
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
/// Edit the venue and the deal once the placement is placed.
/// </summary>
public class HireVenueDealDialog : ComponentBase
{
    private string _venue = "";
    private string _contact = "";
    private string _phone = "";
    /// <summary>
    /// Must match the toggle item values "CoinShare" and "Rent" and the string checks in
    /// RenderContent and SaveAsync. Any other value renders the rent inputs but sends 0 for both
    /// amounts.
    /// </summary>
    private string _kind = "CoinShare";
    /// <summary>
    /// Rent period; the select offers only "Month" and "Week". It is sent whatever the kind, even
    /// when the rent inputs are hidden.
    /// </summary>
    private string _every = "Month";
    private decimal _share;
    private decimal _rent;
    /// <summary>
    /// These defaults are replaced by the placement's values in OnInitialized before anything
    /// renders.
    /// </summary>
    private int _collectEvery = 7;

    private bool _busy;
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
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", "Venue name");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", Margin.Dense);
        b.AddComponentParameter(4, "MaxLength", 80);
        b.AddComponentParameter(5, "Value", _venue);
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _venue = v; }));
        b.CloseComponent();

        // Wraps contact and phone so they sit side by side.
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "d-flex gap-2 mt-2");

        b.OpenComponent<MudTextField<string>>(9);
        b.AddComponentParameter(10, "Label", "Contact");
        b.AddComponentParameter(11, "Variant", Variant.Outlined);
        b.AddComponentParameter(12, "Margin", Margin.Dense);
        b.AddComponentParameter(13, "MaxLength", 80);
        b.AddComponentParameter(14, "Value", _contact);
        b.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _contact = v; }));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(16);
        b.AddComponentParameter(17, "Label", "Phone");
        b.AddComponentParameter(18, "Variant", Variant.Outlined);
        b.AddComponentParameter(19, "Margin", Margin.Dense);
        b.AddComponentParameter(20, "InputType", InputType.Telephone);
        b.AddComponentParameter(21, "MaxLength", 30);
        b.AddComponentParameter(22, "Value", _phone);
        b.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _phone = v; }));
        b.CloseComponent();

        b.CloseElement();

        // Picking a kind writes _kind and re-renders, which swaps the deal inputs below. The
        // hidden amount keeps its value in its field, so switching back restores it.
        b.OpenComponent<MudToggleGroup<string>>(24);
        b.AddComponentParameter(25, "Color", Color.Primary);
        b.AddComponentParameter(26, "FixedContent", true);
        b.AddComponentParameter(27, "Class", "my-3");
        b.AddComponentParameter(28, "Style", "width:100%");
        b.AddComponentParameter(29, "Value", _kind);
        b.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _kind = v; }));
        b.AddComponentParameter(31, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenComponent<MudToggleItem<string>>(0);
            c.AddComponentParameter(1, "Value", "CoinShare");
            c.AddComponentParameter(2, "Text", "Share the coins");
            c.CloseComponent();

            c.OpenComponent<MudToggleItem<string>>(3);
            c.AddComponentParameter(4, "Value", "Rent");
            c.AddComponentParameter(5, "Text", "Fixed rent");
            c.CloseComponent();
        }));
        b.CloseComponent();

        // Share mode shows only the percentage field. For example, a 30 percent share is sent as
        // 30, and rent is sent as 0 however it was set before.
        if (_kind == "CoinShare")
        {
            b.OpenComponent<MudNumericField<decimal>>(32);
            b.AddComponentParameter(33, "Immediate", true);
            b.AddComponentParameter(34, "Label", "Your share");
            b.AddComponentParameter(35, "Adornment", Adornment.End);
            b.AddComponentParameter(36, "AdornmentText", "%");
            // The field limits entry to 1–100 percent. The value loaded from Placement is shown as
            // it is, without being checked here.
            b.AddComponentParameter(37, "Min", 1m);
            b.AddComponentParameter(38, "Max", 100m);
            b.AddComponentParameter(39, "HideSpinButtons", true);
            b.AddComponentParameter(40, "Variant", Variant.Outlined);
            b.AddComponentParameter(41, "Margin", Margin.Dense);
            b.AddComponentParameter(42, "Value", _share);
            b.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => { _share = v; }));
            b.CloseComponent();
        }
        else
        {
            // Rent mode pairs the amount with its period on one row.
            b.OpenElement(44, "div");
            b.AddAttribute(45, "class", "d-flex gap-2");

            b.OpenComponent<MudNumericField<decimal>>(46);
            b.AddComponentParameter(47, "Immediate", true);
            b.AddComponentParameter(48, "Label", "Rent");
            b.AddComponentParameter(49, "Adornment", Adornment.Start);
            // The currency symbol is read on every render from the current PosLocale setting.
            b.AddComponentParameter(50, "AdornmentText", PosLocale.Current.CurrencySymbol);
            b.AddComponentParameter(51, "Min", 0m);
            b.AddComponentParameter(52, "HideSpinButtons", true);
            b.AddComponentParameter(53, "Variant", Variant.Outlined);
            b.AddComponentParameter(54, "Margin", Margin.Dense);
            b.AddComponentParameter(55, "Value", _rent);
            b.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => { _rent = v; }));
            b.CloseComponent();

            b.OpenComponent<MudSelect<string>>(57);
            b.AddComponentParameter(58, "Label", "Every");
            b.AddComponentParameter(59, "Variant", Variant.Outlined);
            b.AddComponentParameter(60, "Margin", Margin.Dense);
            b.AddComponentParameter(61, "Value", _every);
            b.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _every = v; }));
            b.AddComponentParameter(63, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenComponent<MudSelectItem<string>>(0);
                c.AddComponentParameter(1, "Value", "Month");
                c.AddComponentParameter(2, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Month")));
                c.CloseComponent();

                c.OpenComponent<MudSelectItem<string>>(3);
                c.AddComponentParameter(4, "Value", "Week");
                c.AddComponentParameter(5, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Week")));
                c.CloseComponent();
            }));
            b.CloseComponent();

            b.CloseElement();
        }

        // Collection interval in days, limited in the field to 1–92. This field is shown for both
        // deal kinds.
        b.OpenComponent<MudNumericField<int>>(64);
        b.AddComponentParameter(65, "Label", "Collect every");
        b.AddComponentParameter(66, "Adornment", Adornment.End);
        b.AddComponentParameter(67, "AdornmentText", "days");
        b.AddComponentParameter(68, "Min", 1);
        b.AddComponentParameter(69, "Max", 92);
        b.AddComponentParameter(70, "Variant", Variant.Outlined);
        b.AddComponentParameter(71, "Margin", Margin.Dense);
        b.AddComponentParameter(72, "Class", "mt-2");
        b.AddComponentParameter(73, "Value", _collectEvery);
        b.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<int>(this, v => { _collectEvery = v; }));
        b.CloseComponent();

        // Shows the message from the last failed save until the next save attempt clears it.
        if (_error != null)
        {
            b.OpenComponent<MudAlert>(75);
            b.AddComponentParameter(76, "Severity", Severity.Error);
            b.AddComponentParameter(77, "Dense", true);
            b.AddComponentParameter(78, "Class", "mt-3");
            b.AddComponentParameter(79, "ChildContent", (RenderFragment)(c => c.AddContent(0, _error)));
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
        // Only the in-flight flag disables Save; no field is checked here, so a blank venue is
        // sent as an empty string after trimming.
        b.AddComponentParameter(7, "Disabled", _busy);
        b.AddComponentParameter(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, _busy ? "Saving…" : "Save")));
        b.CloseComponent();
    }

    /// <summary>
    /// Runs once per dialog instance, so the fields start from the placement's current values. A
    /// later change to the Placement parameter does not reload them. A null contact or phone
    /// becomes an empty string so the text fields always receive a string.
    /// </summary>
    protected override void OnInitialized()
    {
        var p = Placement;
        _venue = p.VenueName;
        _contact = p.ContactName ?? "";
        _phone = p.ContactPhone ?? "";
        _kind = p.Kind;
        _every = p.RentEvery;
        _share = p.OurSharePercent;
        _rent = p.RentAmount;
        _collectEvery = p.CollectEveryDays;
    }

    /// <summary>
    /// Sets the busy state before the await, so the pending re-render shows "Saving…" and a
    /// disabled button.
    /// </summary>
    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;

        // The null arguments fill input slots this dialog does not edit. Address and Notes are
        // passed through from Placement unchanged. With kind "Rent", rent 50 and a leftover share
        // of 30, the call carries share 0 and rent 50. Blank contact or phone becomes null; other
        // text is trimmed.
        var r = await Hire.UpdateVenueAsync(Session.ShopId ?? "", Placement.Id,
            new HirePlacementInput(
                null,
                _venue.Trim(),
                string.IsNullOrWhiteSpace(_contact) ? null : _contact.Trim(),
                string.IsNullOrWhiteSpace(_phone) ? null : _phone.Trim(),
                Placement.Address,
                null,
                _kind,
                _kind == "CoinShare" ? _share : 0m,
                _kind == "Rent" ? _rent : 0m,
                _every,
                _collectEvery,
                null,
                null,
                Placement.Notes));

        _busy = false;
        // A failure or a missing payload keeps the dialog open with the error, and every field
        // keeps its edited value for a retry.
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        MudDialog.Close(MudBlazor.DialogResult.Ok(r.Data));
    }
}
