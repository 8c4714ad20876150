/*
 * Collects the details of a goods delivery against one purchase order and records them through the
 * goods-received-note service, building its dialog markup by hand with a RenderTreeBuilder instead
 * of Razor markup. OnInitialized seeds one editable line per order item into _lines and may move
 * the default receipt date back. The header fields write straight into private fields, while table
 * edits go through UpdateLine, which replaces whole line records. ConfirmAsync turns those fields
 * into a single create request, then confirms the created note, shows a snackbar and closes the
 * dialog with that note. PurchaseOrder must be set before OnInitialized runs, because both
 * initialisation and rendering read it without a null check.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.PurchaseOrders.Dialogs;

public class ReceiveGoodsDialog : ComponentBase
{
    /// <summary>
    /// Raw SVG inner markup, passed as the Icon parameter of the title's MudIcon.
    /// </summary>
    private const string TitleIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M5,5h2v1c0,1.1,0.9,2,2,2h6c1.1,0,2-0.9,2-2V5h2v5h2V5c0-1.1-0.9-2-2-2h-4.18C14.4,1.84,13.3,1,12,1S9.6,1.84,9.18,3H5 C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h6v-2H5V5z M12,3c0.55,0,1,0.45,1,1s-0.45,1-1,1s-1-0.45-1-1S11.45,3,12,3z\"/><path d=\"M21.75,12.25c-0.41-0.41-1.09-0.41-1.5,0L15.51,17l-2.26-2.25c-0.41-0.41-1.08-0.41-1.5,0l0,0c-0.41,0.41-0.41,1.09,0,1.5 l3.05,3.04c0.39,0.39,1.02,0.39,1.41,0l5.53-5.54C22.16,13.34,22.16,12.66,21.75,12.25z\"/></g></g>";
    /// <summary>
    /// Raw SVG inner markup, passed as the StartIcon of the confirm button.
    /// </summary>
    private const string ConfirmIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM9.29 16.29 5.7 12.7c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L10 14.17l6.88-6.88c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41l-7.59 7.59c-.38.39-1.02.39-1.41 0z\"/>";

    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IGoodsReceivedNoteService GrnService { get; set; } = null!;
    
    /// <summary>
    /// Supplied by the enclosing dialog service; Close and Cancel on it end the dialog and hand the
    /// result back to whoever opened it.
    /// </summary>
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public PurchaseOrderDto PurchaseOrder { get; set; } = null!;

    /// <summary>
    /// Defaults to today, but OnInitialized may replace it with the expected delivery date. It
    /// becomes null if the picker is cleared, and the request then carries a null date.
    /// </summary>
    private DateTime? _receivedAt = DateTime.Today;
    private string _deliveryNoteNumber = "";
    private string _supplierInvoiceNumber = "";
    /// <summary>
    /// Left null unless the operator types an amount; it is sent to the service unchanged, null
    /// included.
    /// </summary>
    private decimal? _invoicedAmount;
    private string _notes = "";
    /// <summary>
    /// True while ConfirmAsync is awaiting the service; it disables the confirm button and shows
    /// its spinner so the receipt cannot be submitted twice.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Holds one request per purchase order item, in the same order as PurchaseOrder.Items.
    /// BuildRow depends on that order to pair each row with its ordered quantity.
    /// </summary>
    private List<GrnLineItemRequest> _lines = new();

    // Earliest receipt date the operator may backfill (today minus PaperSalesMaxDays).
    private DateTime EarliestDay => DateTime.Today.AddDays(-Math.Max(0, Session.PaperSalesMaxDays));

    /// <summary>
    /// The integer passed to every builder call is a fixed sequence number that Blazor uses to
    /// match frames between renders. Each must stay a constant literal, so keep the existing values
    /// when inserting calls and pick numbers that are not already used.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // The title is a flex row holding the icon and the heading, followed by a caption that
        // joins the order number and supplier name with a middle dot.
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(2, "div");
            title.AddAttribute(3, "class", "d-flex align-center gap-2");
            title.OpenComponent<MudIcon>(4);
            title.AddComponentParameter(5, "Icon", TitleIcon);
            title.AddComponentParameter(6, "Color", Color.Primary);
            title.CloseComponent();
            title.OpenComponent<MudText>(8);
            title.AddComponentParameter(9, "Typo", Typo.h6);
            title.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, "Receive goods")));
            title.CloseComponent();
            title.CloseElement();
            title.OpenComponent<MudText>(13);
            title.AddComponentParameter(14, "Typo", Typo.caption);
            title.AddComponentParameter(15, "Class", "mt-1 ix-muted");
            title.AddAttribute(16, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(17, PurchaseOrder.OrderNumber);
                text.AddMarkupContent(18, " · ");
                text.AddContent(19, PurchaseOrder.SupplierName);
            }));
            title.CloseComponent();
        }));
        // Content and actions are delegated to method groups, so each re-render rebuilds them from
        // the current field values.
        builder.AddAttribute(20, "DialogContent", (RenderFragment)BuildContent);
        builder.AddAttribute(173, "DialogActions", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out a grid of four header inputs, then a divider, the item table and a notes field.
    /// Each input pushes its value back to a field through a ValueChanged callback created against
    /// this component, so editing re-renders the dialog.
    /// </summary>
    private void BuildContent(RenderTreeBuilder content)
    {
        content.OpenComponent<MudGrid>(21);
        content.AddComponentParameter(22, "Spacing", 2);
        content.AddAttribute(23, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(24);
            grid.AddComponentParameter(25, "xs", 12);
            grid.AddComponentParameter(26, "sm", 6);
            grid.AddAttribute(27, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudDatePicker>(28);
                item.AddComponentParameter(29, "Label", "Received date");
                item.AddComponentParameter(30, "Variant", Variant.Outlined);
                item.AddComponentParameter(31, "Margin", Margin.Dense);
                item.AddComponentParameter(32, "Class", "glass-input");
                // The picker allows dates from EarliestDay to today. For example, with
                // PaperSalesMaxDays at 7 and today the 10th, only the 3rd to the 10th can be
                // chosen; a negative setting is clamped so only today remains.
                item.AddComponentParameter(33, "MinDate", (DateTime?)EarliestDay);
                item.AddComponentParameter(34, "MaxDate", (DateTime?)DateTime.Today);
                // The hint appears only when the chosen day is before today and names the locale's
                // tax label. A null value, including the case where the date is cleared, hides the
                // hint.
                item.AddComponentParameter(35, "HelperText",
                    _receivedAt?.Date < DateTime.Today
                        ? "Captured late: stock reports and " + PosLocale.Current.TaxName + " use this day."
                        : null);
                item.AddComponentParameter(36, "Date", _receivedAt);
                item.AddComponentParameter(37, "DateChanged",
                    EventCallback.Factory.Create<DateTime?>(this, (DateTime? value) => _receivedAt = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(39);
            grid.AddComponentParameter(40, "xs", 12);
            grid.AddComponentParameter(41, "sm", 6);
            grid.AddAttribute(42, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(43);
                item.AddComponentParameter(44, "Label", "Delivery note number");
                item.AddComponentParameter(45, "Variant", Variant.Outlined);
                item.AddComponentParameter(46, "Margin", Margin.Dense);
                item.AddComponentParameter(47, "Class", "glass-input");
                item.AddComponentParameter(48, "Value", _deliveryNoteNumber);
                item.AddComponentParameter(49, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => _deliveryNoteNumber = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(51);
            grid.AddComponentParameter(52, "xs", 12);
            grid.AddComponentParameter(53, "sm", 6);
            grid.AddAttribute(54, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(55);
                item.AddComponentParameter(56, "Label", "Supplier invoice number");
                item.AddComponentParameter(57, "Variant", Variant.Outlined);
                item.AddComponentParameter(58, "Margin", Margin.Dense);
                item.AddComponentParameter(59, "Class", "glass-input");
                item.AddComponentParameter(60, "Value", _supplierInvoiceNumber);
                item.AddComponentParameter(61, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => _supplierInvoiceNumber = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(63);
            grid.AddComponentParameter(64, "xs", 12);
            grid.AddComponentParameter(65, "sm", 6);
            grid.AddAttribute(66, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudNumericField<decimal?>>(67);
                item.AddComponentParameter(68, "Label", "Invoiced amount");
                item.AddComponentParameter(69, "Variant", Variant.Outlined);
                item.AddComponentParameter(70, "Margin", Margin.Dense);
                item.AddComponentParameter(71, "Adornment", Adornment.Start);
                // The currency symbol is shown as a leading adornment, and the N2 format displays
                // the amount with two decimals.
                item.AddComponentParameter(72, "AdornmentText", Money.Symbol);
                item.AddComponentParameter(73, "Class", "glass-input");
                item.AddComponentParameter(74, "Format", "N2");
                item.AddComponentParameter(75, "Value", _invoicedAmount);
                item.AddComponentParameter(76, "ValueChanged",
                    EventCallback.Factory.Create<decimal?>(this, (decimal? value) => _invoicedAmount = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        content.CloseComponent();

        content.OpenComponent<MudDivider>(78);
        content.AddComponentParameter(79, "Class", "my-4");
        content.CloseComponent();

        content.AddMarkupContent(81, "<h3 class=\"ix-section-title\">Items received</h3>\n\n        ");

        content.OpenComponent<MudTable<GrnLineItemRequest>>(82);
        // The table is bound to the same list instance that UpdateLine edits in place, so replaced
        // records show up on the next render.
        content.AddComponentParameter(83, "Items", (IEnumerable<GrnLineItemRequest>)_lines);
        content.AddComponentParameter(84, "Dense", true);
        content.AddComponentParameter(85, "Hover", true);
        content.AddComponentParameter(86, "Breakpoint", Breakpoint.Sm);
        content.AddComponentParameter(87, "Class", "transparent-table");
        content.AddComponentParameter(88, "Elevation", 0);
        content.AddAttribute(89, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(90);
            header.AddAttribute(91, "ChildContent", (RenderFragment)(cell => cell.AddContent(92, "Product")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(94);
            header.AddAttribute(95, "ChildContent", (RenderFragment)(cell => cell.AddContent(96, "Ordered")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(98);
            header.AddAttribute(99, "ChildContent", (RenderFragment)(cell => cell.AddContent(100, "Received qty")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(102);
            header.AddAttribute(103, "ChildContent", (RenderFragment)(cell => cell.AddContent(104, "Condition")));
            header.CloseComponent();
        }));
        // Wraps BuildRow as the per-item template, so every row is rendered by the same method
        // with its own line record.
        RenderFragment<GrnLineItemRequest> rowTemplate = context => row => BuildRow(row, context);
        content.AddAttribute(105, "RowTemplate", rowTemplate);
        content.CloseComponent();

        content.OpenComponent<MudTextField<string>>(165);
        content.AddComponentParameter(166, "Label", "Notes");
        content.AddComponentParameter(167, "Lines", 2);
        content.AddComponentParameter(168, "Variant", Variant.Outlined);
        content.AddComponentParameter(169, "Margin", Margin.Dense);
        content.AddComponentParameter(170, "Class", "glass-input mt-3");
        content.AddComponentParameter(171, "Value", _notes);
        content.AddComponentParameter(172, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => _notes = value));
        content.CloseComponent();
    }

    /// <summary>
    /// Finds the row's position in _lines and reads the order item at that same position. The index
    /// is captured by the row's callbacks, so edits go to that slot.
    /// </summary>
    private void BuildRow(RenderTreeBuilder row, GrnLineItemRequest context)
    {
        var i = _lines.IndexOf(context);
        // ElementAtOrDefault yields null when there is no item at that index. The cells below then
        // show 0 as the ordered quantity and cap the received quantity at 999.
        var ordered = PurchaseOrder.Items.ElementAtOrDefault(i);

        row.OpenComponent<MudTd>(106);
        row.AddComponentParameter(107, "DataLabel", "Product");
        row.AddAttribute(108, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(109);
            cell.AddComponentParameter(110, "Typo", Typo.body2);
            cell.AddComponentParameter(111, "Style", "font-weight:500");
            cell.AddAttribute(112, "ChildContent", (RenderFragment)(text => text.AddContent(113, context.ProductName)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(115);
        row.AddComponentParameter(116, "DataLabel", "Ordered");
        row.AddAttribute(117, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(118);
            cell.AddComponentParameter(119, "Typo", Typo.body2);
            cell.AddComponentParameter(120, "Class", "ix-num");
            cell.AddAttribute(121, "ChildContent", (RenderFragment)(text => text.AddContent(122, ordered?.Quantity ?? 0)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(124);
        row.AddComponentParameter(125, "DataLabel", "Received qty");
        row.AddAttribute(126, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudNumericField<int>>(127);
            cell.AddComponentParameter(128, "Value", context.ReceivedQty);
            cell.AddComponentParameter(129, "ValueChanged",
                EventCallback.Factory.Create<int>(this, (int v) => UpdateLine(i, v)));
            cell.AddComponentParameter(130, "Label", "Received");
            cell.AddComponentParameter(131, "Min", 0);
            // The ordered quantity caps input, so a line with 5 ordered accepts values from 0 to
            // 5.
            cell.AddComponentParameter(132, "Max", ordered?.Quantity ?? 999);
            cell.AddComponentParameter(133, "Variant", Variant.Outlined);
            cell.AddComponentParameter(134, "Margin", Margin.Dense);
            cell.AddComponentParameter(135, "Class", "glass-input");
            cell.AddComponentParameter(136, "Style", "max-width:100px");
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(138);
        row.AddComponentParameter(139, "DataLabel", "Condition");
        row.AddAttribute(140, "ChildContent", (RenderFragment)(cell =>
        {
            // Offers only the three fixed strings Good, Damaged and Rejected. The selected string
            // is stored on the line as it is.
            cell.OpenComponent<MudSelect<string>>(141);
            cell.AddComponentParameter(142, "Value", context.Condition);
            cell.AddComponentParameter(143, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string v) => UpdateLine(i, condition: v)));
            cell.AddComponentParameter(144, "Label", "Condition");
            cell.AddComponentParameter(145, "Variant", Variant.Outlined);
            cell.AddComponentParameter(146, "Margin", Margin.Dense);
            cell.AddComponentParameter(147, "Class", "glass-input");
            cell.AddComponentParameter(148, "Style", "max-width:120px");
            cell.AddAttribute(149, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<MudSelectItem<string>>(150);
                select.AddComponentParameter(151, "Value", "Good");
                select.AddAttribute(152, "ChildContent", (RenderFragment)(option => option.AddContent(153, "Good")));
                select.CloseComponent();
                select.OpenComponent<MudSelectItem<string>>(155);
                select.AddComponentParameter(156, "Value", "Damaged");
                select.AddAttribute(157, "ChildContent", (RenderFragment)(option => option.AddContent(158, "Damaged")));
                select.CloseComponent();
                select.OpenComponent<MudSelectItem<string>>(160);
                select.AddComponentParameter(161, "Value", "Rejected");
                select.AddAttribute(162, "ChildContent", (RenderFragment)(option => option.AddContent(163, "Rejected")));
                select.CloseComponent();
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();
    }

    private void BuildActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(174);
        actions.AddComponentParameter(175, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        actions.AddComponentParameter(176, "Variant", Variant.Text);
        actions.AddAttribute(177, "ChildContent", (RenderFragment)(text => text.AddContent(178, "Cancel")));
        actions.CloseComponent();

        actions.OpenComponent<MudButton>(180);
        actions.AddComponentParameter(181, "Color", Color.Primary);
        actions.AddComponentParameter(182, "Variant", Variant.Filled);
        actions.AddComponentParameter(183, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
        // The button is disabled from the moment ConfirmAsync sets _saving until a service result
        // comes back.
        actions.AddComponentParameter(184, "Disabled", _saving);
        actions.AddComponentParameter(185, "StartIcon", ConfirmIcon);
        actions.AddAttribute(186, "ChildContent", (RenderFragment)(button =>
        {
            // The spinner is added only while saving. The label that follows is always rendered,
            // so the button text stays visible.
            if (_saving)
            {
                button.OpenComponent<MudProgressCircular>(187);
                button.AddComponentParameter(188, "Size", Size.Small);
                button.AddComponentParameter(189, "Indeterminate", true);
                button.AddComponentParameter(190, "Class", "mr-1");
                button.CloseComponent();
            }
            button.AddMarkupContent(191, "            Confirm receipt\n        ");
        }));
        actions.CloseComponent();
    }

    /// <summary>
    /// Runs once before the first render, so both the default date and the lines are ready when the
    /// fields first draw.
    /// </summary>
    protected override void OnInitialized()
    {
        // Applies only when the order date is earlier than the day the record was created, meaning
        // the order was entered after the fact. For such orders, the receipt date defaults to the
        // expected delivery date if that date is in the past and not before EarliestDay. For
        // example, with today the 10th and EarliestDay the 3rd, an expected date of the 6th is
        // used, while the 1st keeps today.
        if (PurchaseOrder.OrderDate is { } orderedOn &&
            orderedOn.Date < PurchaseOrder.CreatedAt.Date)
        {
            var expected = PurchaseOrder.ExpectedDeliveryDate.Date;
            if (expected < DateTime.Today && expected >= EarliestDay)
                _receivedAt = expected;
        }

        // Builds one line per order item, in item order, from its product, quantity, name and unit
        // cost, plus the string Good and a trailing null. This order is what the positional
        // pairing in BuildRow assumes.
        _lines = PurchaseOrder.Items.Select(item => new GrnLineItemRequest(
            item.ProductId,
            item.Quantity,
            item.ProductName,
            item.UnitCost,
            "Good",
            null
        )).ToList();
    }

    /// <summary>
    /// Leaves the list unchanged for an index outside the list. Otherwise it replaces the record at
    /// that index with a copy in which any argument left null keeps the line's existing value, so
    /// one call changes either the quantity or the condition.
    /// </summary>
    private void UpdateLine(int index, int? receivedQty = null, string? condition = null)
    {
        if (index < 0 || index >= _lines.Count)
            return;

        // The records are replaced rather than mutated, so _lines must be a List to allow
        // assignment by index.
        _lines[index] = _lines[index] with
        {
            ReceivedQty = receivedQty ?? _lines[index].ReceivedQty,
            Condition = condition ?? _lines[index].Condition,
        };
    }

    /// <summary>
    /// Works in two steps, creating the note first and then confirming it. A failed create leaves
    /// the dialog open with the entered data so the operator can retry. A failed confirm still
    /// closes the dialog with the created note, because the note already exists.
    /// </summary>
    private async Task ConfirmAsync()
    {
        _saving = true;

        // Blank or whitespace-only text fields are sent as null, and the receipt date is reduced
        // to its date part. The list of lines is passed as the same instance the table edits.
        var request = new CreateGrnRequest(
            PurchaseOrder.ShopId,
            PurchaseOrder.Id,
            _lines,
            _receivedAt?.Date,
            string.IsNullOrWhiteSpace(_deliveryNoteNumber) ? null : _deliveryNoteNumber,
            string.IsNullOrWhiteSpace(_supplierInvoiceNumber) ? null : _supplierInvoiceNumber,
            _invoicedAmount,
            string.IsNullOrWhiteSpace(_notes) ? null : _notes
        );

        // A null result is treated as a failed create.
        var grn = await GrnService.CreateAsync(request);
        if (grn is not null)
        {
            var confirmed = await GrnService.ConfirmAsync(grn.Id);
            // Cleared before the dialog closes so the button state is consistent if the component
            // renders again.
            _saving = false;

            if (confirmed)
            {
                Snackbar.Add("Goods received and stock updated", Severity.Success);
                // Returns the created note as the dialog's Ok result so the caller can refresh its
                // view.
                MudDialog.Close(DialogResult.Ok(grn));
            }
            else
            {
                Snackbar.Add("GRN created but confirmation failed", Severity.Warning);
                // Closes with Ok as well, since the note was created; the warning snackbar is the
                // only sign that confirmation did not succeed.
                MudDialog.Close(DialogResult.Ok(grn));
            }
        }
        else
        {
            // Re-enables the button so the same request can be sent again.
            _saving = false;
            Snackbar.Add("Failed to record receipt", Severity.Error);
        }
    }

    /// <summary>
    /// Closes the dialog as cancelled without calling the service, so the entered data is dropped.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
