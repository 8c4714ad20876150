/*
 * Builds a dialog in hand-written render-tree code that lists the shop's suppliers as rows. The
 * user can tick a row and give it an amount and a reference, then send every ticked row with a
 * positive amount as one payout request. OnInitializedAsync fills _rows from the supplier API and
 * clears _loading. BuildRenderTree reads _rows, _loading, _busy and _note on each render, and the
 * input callbacks write straight back into the Row objects. Create reads those same rows and, on a
 * successful reply, closes the dialog with the returned data as its result; on failure the dialog
 * stays open and shows a snackbar.
 */
using belvaTo.Admin.Shared.Features.Workforce.Dialogs;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Refit;
using static belvaTo.Admin.Shared.Features.Workforce.Wf;

namespace belvaTo.Admin.Shared.Features.Payroll.Dialogs;

/// <summary>
/// Batch supplier payments: tick suppliers, enter an amount for each and create
/// one payout batch.
/// </summary>
public class SupplierPayoutDialog : ComponentBase
{
    /// <summary>
    /// Cascaded dialog instance, used by the Cancel button and by Create to close the dialog with a
    /// result.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ISupplierApi Suppliers { get; set; } = default!;
    [Inject] private IPayrollApi Api { get; set; } = default!;

    /// <summary>
    /// SVG markup handed to EmptyState's Icon parameter when the supplier list is empty.
    /// </summary>
    private const string SupplierIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.5 8H17V6c0-1.1-.9-2-2-2H3c-1.1 0-2 .9-2 2v9c0 1.1.9 2 2 2 0 1.66 1.34 3 3 3s3-1.34 3-3h6c0 1.66 1.34 3 3 3s3-1.34 3-3h1c.55 0 1-.45 1-1v-3.33c0-.43-.14-.85-.4-1.2L20.3 8.4c-.19-.25-.49-.4-.8-.4zM6 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm13.5-8.5l1.96 2.5H17V9.5h2.5zM18 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1z\"/>";

    /// <summary>
    /// Mutable state for one supplier line. The input callbacks write its fields, and the total,
    /// the Create button's Disabled check and Create all read them. Supplier starts as an empty
    /// DTO, so it is never null.
    /// </summary>
    private sealed class Row
    {
        public bool Selected;
        public decimal Amount;
        public string? Reference;
        public SupplierDto Supplier = new();
    }

    /// <summary>
    /// Starts empty, so after a failed load the row loop renders nothing and the empty state shows
    /// instead.
    /// </summary>
    private List<Row> _rows = new();
    /// <summary>
    /// _loading stays true until OnInitializedAsync finishes, whether the load succeeded or not.
    /// _busy is true only while Create awaits the API, and it keeps the Create button disabled.
    /// </summary>
    private bool _loading = true, _busy;
    private string? _note;

    /// <summary>
    /// Sequence numbers belong to source positions, not to rows: the loop reuses the same numbers
    /// on every pass, as the render-tree diff expects for repeated content. Keep them constant and
    /// unique per position when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.body2);
            content.AddComponentParameter(4, "Class", "ix-muted mb-2");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(6, "Tick the suppliers to pay and enter each amount. Suppliers without bank details on file are skipped — add them under Suppliers first.")));
            content.CloseComponent();

            // While loading, _rows is still empty, so the loop below adds nothing and only the bar
            // shows.
            if (_loading)
            {
                content.OpenComponent<MudProgressLinear>(7);
                content.AddComponentParameter(8, "Indeterminate", true);
                content.AddComponentParameter(9, "Color", Color.Primary);
                content.CloseComponent();
            }
            else if (_rows.Count == 0)
            {
                content.OpenComponent<EmptyState>(10);
                content.AddComponentParameter(11, "Compact", true);
                content.AddComponentParameter(12, "Icon", SupplierIcon);
                content.AddComponentParameter(13, "Title", "No suppliers yet");
                content.AddComponentParameter(14, "Message", "Add suppliers with their bank details under Suppliers, then pay them here.");
                content.CloseComponent();
            }

            // Each lambda captures its own row, because a foreach variable is fresh on every
            // iteration. Ticking one box therefore changes only that supplier.
            foreach (var row in _rows)
            {
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "d-flex align-center gap-2 flex-wrap mb-2");

                content.OpenComponent<MudCheckBox<bool>>(17);
                content.AddComponentParameter(18, "Dense", true);
                content.AddComponentParameter(19, "Color", Color.Primary);
                content.AddComponentParameter(20, "AriaLabel", "Pay " + row.Supplier.Name);
                content.AddComponentParameter(21, "Value", row.Selected);
                // Created with this as the receiver, so the component re-renders after each
                // change, and the Disabled flags, total and button state follow.
                content.AddComponentParameter(22, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, (bool value) => row.Selected = value));
                content.CloseComponent();

                content.OpenElement(24, "div");
                content.AddAttribute(25, "style", "flex:1;min-width:0");
                content.OpenElement(26, "div");
                content.AddAttribute(27, "style", "font-weight:600");
                content.AddContent(28, row.Supplier.Name);
                content.CloseElement();
                content.OpenElement(29, "div");
                content.AddAttribute(30, "class", "ix-muted");
                content.AddAttribute(31, "style", "font-size:.75rem");
                content.AddContent(32, row.Supplier.TradingAs ?? "");
                content.AddMarkupContent(33, " · terms ");
                content.AddContent(34, row.Supplier.PaymentTermsDays);
                content.AddContent(35, " days");
                content.CloseElement();
                content.CloseElement();

                content.OpenComponent<MudNumericField<decimal>>(37);
                content.AddComponentParameter(38, "Label", "Amount");
                content.AddComponentParameter(39, "Variant", Variant.Outlined);
                content.AddComponentParameter(40, "Margin", Margin.Dense);
                content.AddComponentParameter(41, "Format", "0.00");
                content.AddComponentParameter(42, "Min", 0m);
                content.AddComponentParameter(43, "Style", "max-width:150px");
                // Unticking disables the field but keeps the typed amount. Create ignores that
                // amount because it filters on Selected.
                content.AddComponentParameter(44, "Disabled", !row.Selected);
                content.AddComponentParameter(45, "Value", row.Amount);
                content.AddComponentParameter(46, "ValueChanged",
                    EventCallback.Factory.Create<decimal>(this, (decimal value) => row.Amount = value));
                content.CloseComponent();

                content.OpenComponent<MudTextField<string>>(48);
                content.AddComponentParameter(49, "Label", "Their reference");
                content.AddComponentParameter(50, "Variant", Variant.Outlined);
                content.AddComponentParameter(51, "Margin", Margin.Dense);
                content.AddComponentParameter(52, "MaxLength", 20);
                content.AddComponentParameter(53, "Style", "max-width:170px");
                content.AddComponentParameter(54, "Disabled", !row.Selected);
                content.AddComponentParameter(55, "Value", row.Reference);
                content.AddComponentParameter(56, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => row.Reference = value));
                content.CloseComponent();

                content.CloseElement();
            }

            content.OpenComponent<MudTextField<string>>(57);
            content.AddComponentParameter(58, "Label", "Batch note");
            content.AddComponentParameter(59, "Variant", Variant.Outlined);
            content.AddComponentParameter(60, "Class", "mt-2");
            content.AddComponentParameter(61, "Value", _note);
            content.AddComponentParameter(62, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string value) => _note = value));
            content.CloseComponent();

            content.OpenComponent<MudText>(64);
            content.AddComponentParameter(65, "Typo", Typo.subtitle1);
            content.AddComponentParameter(66, "Class", "mt-3 ix-num");
            content.AddComponentParameter(67, "Style", "font-weight:700");
            content.AddAttribute(68, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(69, "Total: ");
                // Sums every ticked row, zero amounts included, and passes the sum to R. For
                // example, ticked rows of 120.50 and 0 plus an unticked 40 give 120.50.
                text.AddContent(70, R(_rows.Where(r => r.Selected).Sum(r => r.Amount)));
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(71, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(72);
            actions.AddComponentParameter(73, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(74, "ChildContent", (RenderFragment)(text => text.AddContent(75, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(77);
            actions.AddComponentParameter(78, "Variant", Variant.Filled);
            actions.AddComponentParameter(79, "Color", Color.Primary);
            // Enabled only when at least one ticked row has an amount above zero and no request is
            // running. In the example above, the 120.50 row enables it.
            actions.AddComponentParameter(80, "Disabled", _busy || !_rows.Any(r => r.Selected && r.Amount > 0));
            actions.AddComponentParameter(81, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Create));
            actions.AddAttribute(82, "ChildContent", (RenderFragment)(text => text.AddContent(83, "Create batch")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads the suppliers for the session's shop, passing an empty string when ShopId is null. A
    /// null Data yields no rows. Any exception becomes an error snackbar, and the dialog then shows
    /// its empty state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var list = await Suppliers.GetListByShopAsync(Session.ShopId ?? "", null);
            _rows = (list.Data?.Suppliers ?? new()).Select(s => new Row { Supplier = s }).ToList();
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Sends one request holding the batch note and one line for each ticked row with a positive
    /// amount; in the earlier example only the 120.50 row is sent. Setting _busy disables the
    /// button against a second click until the call ends, since the finally block clears it.
    /// </summary>
    private async Task Create()
    {
        _busy = true;
        try
        {
            var lines = _rows.Where(r => r.Selected && r.Amount > 0)
                .Select(r => new SupplierPayoutLine(r.Supplier.Id, r.Amount, r.Reference, null)).ToList();
            var res = await Api.CreateSupplierPayoutAsync(new SupplierPayoutRequest(Session.ShopId ?? "", lines, _note));
            // Closes only when the reply reports success and carries data. Otherwise the dialog
            // stays open and shows the server message, or Failed when there is none.
            if (res.Success && res.Data is not null) MudDialog.Close(DialogResult.Ok(res.Data));
            else Snackbar.Add(res.Message ?? "Failed", Severity.Error);
        }
        catch (ApiException ex) { Snackbar.Add(LeaveRequestDialog.Extract(ex), Severity.Error); }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _busy = false; }
    }
}
