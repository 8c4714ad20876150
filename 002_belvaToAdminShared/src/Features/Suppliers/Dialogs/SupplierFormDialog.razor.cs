/*
 * Renders a MudBlazor dialog form that creates a new supplier when no Supplier parameter is given,
 * or edits the supplied one otherwise, building its render tree in C# rather than from markup.
 * OnInitialized copies the incoming supplier into private fields, every input reads and writes one
 * of those fields through Bind, and Submit turns the fields into a create or update request for
 * ISupplierService. Whether Supplier is null decides, both when rendering and in Submit, which
 * sections appear and which request is sent. A non-null result closes the dialog with the returned
 * DTO; a null result or an exception leaves it open and shows a snackbar.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Suppliers.Dialogs;

public class SupplierFormDialog : ComponentBase
{
    /// <summary>
    /// SVG path markup strings, passed one each as AdornmentIcon to the four contact fields.
    /// </summary>
    private const string PersonIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v1c0 .55.45 1 1 1h14c.55 0 1-.45 1-1v-1c0-2.66-5.33-4-8-4z\"/>";
    private const string EmailIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm-.4 4.25l-7.07 4.42c-.32.2-.74.2-1.06 0L4.4 8.25c-.25-.16-.4-.43-.4-.72 0-.67.73-1.07 1.3-.72L12 11l6.7-4.19c.57-.35 1.3.05 1.3.72 0 .29-.15.56-.4.72z\"/>";
    private const string PhoneIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.23 15.26l-2.54-.29c-.61-.07-1.21.14-1.64.57l-1.84 1.84c-2.83-1.44-5.150-3.75-6.59-6.59l1.85-1.85c.43-.43.64-1.03.57-1.64l-.29-2.52c-.12-1.01-.97-1.77-1.99-1.77H5.03c-1.13 0-2.07.94-2 2.07.53 8.54 7.36 15.36 15.89 15.89 1.13.07 2.07-.87 2.07-2v-1.73c.01-1.01-.75-1.86-1.76-1.98z\"/>";
    private const string ChatIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-1.99.9-1.99 2L2 22l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM7 9h10c.55 0 1 .45 1 1s-.45 1-1 1H7c-.55 0-1-.45-1-1s.45-1 1-1zm6 5H7c-.55 0-1-.45-1-1s.45-1 1-1h6c.55 0 1 .45 1 1s-.45 1-1 1zm4-6H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";

    /// <summary>
    /// Supplied by the MudBlazor dialog host; the Cancel button and Submit use it to end the
    /// dialog, so the component has to be shown as a dialog for those calls to work.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Read for the shop id sent with a create request and for the locale that picks the
    /// registration helper text.
    /// </summary>
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private ISupplierService SupplierService { get; set; } = null!;

    /// <summary>
    /// Null selects create mode, non-null selects edit mode; checked on every render, in
    /// OnInitialized and in Submit.
    /// </summary>
    [Parameter] public SupplierDto? Supplier { get; set; }

    /// <summary>
    /// Backing fields for the inputs, kept as non-null strings so the fields render empty;
    /// OnInitialized maps nullable DTO values with ?? "".
    /// </summary>
    private string _name = "";
    private string _tradingAs = "";
    private string _email = "";
    private string _phone = "";
    private string _whatsapp = "";
    private string _contactName = "";
    private string _notes = "";
    /// <summary>
    /// Registration, VAT and bank fields are shown and sent only in create mode, and OnInitialized
    /// never fills them, so they stay empty while editing.
    /// </summary>
    private string _registrationNo = "";
    private string _vatNumber = "";
    /// <summary>
    /// Create-mode defaults: 30 payment days, 7 lead days and a minimum order of 0, which the
    /// helper text labels as no minimum. Edit mode overwrites all three from the DTO.
    /// </summary>
    private int _paymentTermsDays = 30;
    private int _leadTimeDays = 7;
    private decimal _minimumOrderAmount;
    private string _bankName = "";
    private string _bankAccountNo = "";
    private string _bankBranchCode = "";
    /// <summary>
    /// Shown only in edit mode and sent only in the update request; a new supplier is created
    /// without it.
    /// </summary>
    private string _status = "Active";
    /// <summary>
    /// True while a service call is pending; it disables the submit button and switches its label
    /// to "Saving…".
    /// </summary>
    private bool _saving;

    /// <summary>
    /// The sequence numbers are constants that increase in source order, so the renderer can match
    /// frames between renders even when conditional sections are skipped. Item and SelectItem use
    /// sequence through sequence+3, so each call leaves room: Item at 6 takes 6–9, and its text
    /// field starts at 10.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(2, "<p class=\"ix-overline mt-0 mb-2\">Business details</p>");
            content.OpenComponent<MudGrid>(3);
            content.AddAttribute(4, "Spacing", 3);
            content.AddAttribute(5, "ChildContent", (RenderFragment)(grid =>
            {
                Item(grid, 6, 12, 6, field =>
                {
                    field.OpenComponent<MudTextField<string>>(10);
                    field.AddAttribute(11, "Label", "Supplier name");
                    field.AddAttribute(12, "Required", true);
                    field.AddAttribute(13, "Variant", Variant.Outlined);
                    field.AddAttribute(14, "Value", _name);
                    // The setter writes the field and, because the callback's receiver is this
                    // component, triggers a re-render that pushes the new Value back into the
                    // input.
                    field.AddAttribute(15, "ValueChanged", Bind<string>(value => _name = value));
                    field.CloseComponent();
                });
                Item(grid, 17, 12, 6, field =>
                {
                    field.OpenComponent<MudTextField<string>>(21);
                    field.AddAttribute(22, "Label", "Trading as");
                    field.AddAttribute(23, "Variant", Variant.Outlined);
                    field.AddAttribute(24, "Value", _tradingAs);
                    field.AddAttribute(25, "ValueChanged", Bind<string>(value => _tradingAs = value));
                    field.CloseComponent();
                });
                // Registration and VAT inputs appear only when creating, matching the fields that
                // CreateSupplierRequest carries and UpdateSupplierRequest does not.
                if (Supplier == null)
                {
                    Item(grid, 26, 12, 6, field =>
                    {
                        field.OpenComponent<MudTextField<string>>(30);
                        field.AddAttribute(31, "Label", "Registration number");
                        // A null Locale or any country other than "ZA" falls through to the
                        // generic helper text.
                        field.AddAttribute(32, "HelperText", Session.Locale?.CountryIsoCode == "ZA"
                            ? "CIPC company registration (optional)"
                            : "Company registration number (optional)");
                        field.AddAttribute(33, "Variant", Variant.Outlined);
                        field.AddAttribute(34, "Value", _registrationNo);
                        field.AddAttribute(35, "ValueChanged", Bind<string>(value => _registrationNo = value));
                        field.CloseComponent();
                    });
                    Item(grid, 37, 12, 6, field =>
                    {
                        field.OpenComponent<MudTextField<string>>(41);
                        field.AddAttribute(42, "Label", "VAT number");
                        field.AddAttribute(43, "Variant", Variant.Outlined);
                        field.AddAttribute(44, "Value", _vatNumber);
                        field.AddAttribute(45, "ValueChanged", Bind<string>(value => _vatNumber = value));
                        field.CloseComponent();
                    });
                }
            }));
            content.CloseComponent();

            content.AddMarkupContent(47, "<p class=\"ix-overline mt-4 mb-2\">Contact details</p>");
            content.OpenComponent<MudGrid>(48);
            content.AddAttribute(49, "Spacing", 3);
            content.AddAttribute(50, "ChildContent", (RenderFragment)(grid =>
            {
                Item(grid, 51, 12, 6, field =>
                {
                    field.OpenComponent<MudTextField<string>>(55);
                    field.AddAttribute(56, "Label", "Contact person");
                    field.AddAttribute(57, "Variant", Variant.Outlined);
                    field.AddAttribute(58, "Adornment", Adornment.Start);
                    field.AddAttribute(59, "AdornmentIcon", PersonIcon);
                    field.AddAttribute(60, "Value", _contactName);
                    field.AddAttribute(61, "ValueChanged", Bind<string>(value => _contactName = value));
                    field.CloseComponent();
                });
                Item(grid, 63, 12, 6, field =>
                {
                    field.OpenComponent<MudTextField<string>>(67);
                    field.AddAttribute(68, "Label", "Email");
                    field.AddAttribute(69, "Variant", Variant.Outlined);
                    field.AddAttribute(70, "InputType", InputType.Email);
                    field.AddAttribute(71, "Adornment", Adornment.Start);
                    field.AddAttribute(72, "AdornmentIcon", EmailIcon);
                    field.AddAttribute(73, "Value", _email);
                    field.AddAttribute(74, "ValueChanged", Bind<string>(value => _email = value));
                    field.CloseComponent();
                });
                Item(grid, 76, 12, 6, field =>
                {
                    field.OpenComponent<MudTextField<string>>(80);
                    field.AddAttribute(81, "Label", "Phone");
                    field.AddAttribute(82, "Variant", Variant.Outlined);
                    field.AddAttribute(83, "InputType", InputType.Telephone);
                    field.AddAttribute(84, "Adornment", Adornment.Start);
                    field.AddAttribute(85, "AdornmentIcon", PhoneIcon);
                    field.AddAttribute(86, "Value", _phone);
                    field.AddAttribute(87, "ValueChanged", Bind<string>(value => _phone = value));
                    field.CloseComponent();
                });
                Item(grid, 89, 12, 6, field =>
                {
                    field.OpenComponent<MudTextField<string>>(93);
                    field.AddAttribute(94, "Label", "WhatsApp");
                    field.AddAttribute(95, "Variant", Variant.Outlined);
                    field.AddAttribute(96, "Adornment", Adornment.Start);
                    field.AddAttribute(97, "AdornmentIcon", ChatIcon);
                    field.AddAttribute(98, "Value", _whatsapp);
                    field.AddAttribute(99, "ValueChanged", Bind<string>(value => _whatsapp = value));
                    field.CloseComponent();
                });
            }));
            content.CloseComponent();

            content.AddMarkupContent(101, "<p class=\"ix-overline mt-4 mb-2\">Trading terms</p>");
            content.OpenComponent<MudGrid>(102);
            content.AddAttribute(103, "Spacing", 3);
            content.AddAttribute(104, "ChildContent", (RenderFragment)(grid =>
            {
                Item(grid, 105, 12, 4, field =>
                {
                    field.OpenComponent<MudNumericField<int>>(109);
                    field.AddAttribute(110, "Label", "Payment terms (days)");
                    field.AddAttribute(111, "HelperText", "e.g. 30 = net 30");
                    field.AddAttribute(112, "Variant", Variant.Outlined);
                    // The Min bound only applies inside the numeric field; Submit passes
                    // _paymentTermsDays through without checking it.
                    field.AddAttribute(113, "Min", 0);
                    field.AddAttribute(114, "Value", _paymentTermsDays);
                    field.AddAttribute(115, "ValueChanged", Bind<int>(value => _paymentTermsDays = value));
                    field.CloseComponent();
                });
                Item(grid, 117, 12, 4, field =>
                {
                    field.OpenComponent<MudNumericField<int>>(121);
                    field.AddAttribute(122, "Label", "Lead time (days)");
                    field.AddAttribute(123, "HelperText", "Order to delivery");
                    field.AddAttribute(124, "Variant", Variant.Outlined);
                    field.AddAttribute(125, "Min", 0);
                    field.AddAttribute(126, "Value", _leadTimeDays);
                    field.AddAttribute(127, "ValueChanged", Bind<int>(value => _leadTimeDays = value));
                    field.CloseComponent();
                });
                Item(grid, 129, 12, 4, field =>
                {
                    field.OpenComponent<MudNumericField<decimal>>(133);
                    // Money.Symbol is read on each render, so the label follows whatever symbol it
                    // returns at that moment.
                    field.AddAttribute(134, "Label", "Minimum order (" + Money.Symbol + ")");
                    field.AddAttribute(135, "HelperText", "0 = no minimum");
                    field.AddAttribute(136, "Variant", Variant.Outlined);
                    field.AddAttribute(137, "Min", 0m);
                    // Formats the shown amount with two decimals, e.g. 150 displays as "150.00";
                    // the stored decimal is not rounded here.
                    field.AddAttribute(138, "Format", "N2");
                    field.AddAttribute(139, "Value", _minimumOrderAmount);
                    field.AddAttribute(140, "ValueChanged", Bind<decimal>(value => _minimumOrderAmount = value));
                    field.CloseComponent();
                });
                // The status select exists only when editing, since only UpdateSupplierRequest
                // takes a status.
                if (Supplier != null)
                {
                    Item(grid, 141, 12, 4, field =>
                    {
                        field.OpenComponent<MudSelect<string>>(145);
                        field.AddAttribute(146, "Label", "Status");
                        field.AddAttribute(147, "Variant", Variant.Outlined);
                        field.AddAttribute(148, "Value", _status);
                        field.AddAttribute(149, "ValueChanged", Bind<string>(value => _status = value));
                        field.AddAttribute(150, "ChildContent", (RenderFragment)(options =>
                        {
                            // Options are 5 apart because SelectItem uses four numbers per call:
                            // 151–154, 156–159, 161–164.
                            SelectItem(options, 151, "Active");
                            SelectItem(options, 156, "Inactive");
                            SelectItem(options, 161, "Suspended");
                        }));
                        field.CloseComponent();
                    });
                }
            }));
            content.CloseComponent();

            // The bank section is built only in create mode; its values go into
            // CreateSupplierRequest and are never loaded or sent when editing.
            if (Supplier == null)
            {
                content.AddMarkupContent(165, "<p class=\"ix-overline mt-4 mb-2\">Bank details (optional)</p>");
                content.OpenComponent<MudGrid>(166);
                content.AddAttribute(167, "Spacing", 3);
                content.AddAttribute(168, "ChildContent", (RenderFragment)(grid =>
                {
                    Item(grid, 169, 12, 4, field =>
                    {
                        field.OpenComponent<MudTextField<string>>(173);
                        field.AddAttribute(174, "Label", "Bank name");
                        field.AddAttribute(175, "Variant", Variant.Outlined);
                        field.AddAttribute(176, "Value", _bankName);
                        field.AddAttribute(177, "ValueChanged", Bind<string>(value => _bankName = value));
                        field.CloseComponent();
                    });
                    Item(grid, 179, 12, 4, field =>
                    {
                        field.OpenComponent<MudTextField<string>>(183);
                        field.AddAttribute(184, "Label", "Account number");
                        field.AddAttribute(185, "Variant", Variant.Outlined);
                        field.AddAttribute(186, "Value", _bankAccountNo);
                        field.AddAttribute(187, "ValueChanged", Bind<string>(value => _bankAccountNo = value));
                        field.CloseComponent();
                    });
                    Item(grid, 189, 12, 4, field =>
                    {
                        field.OpenComponent<MudTextField<string>>(193);
                        field.AddAttribute(194, "Label", "Branch code");
                        field.AddAttribute(195, "Variant", Variant.Outlined);
                        field.AddAttribute(196, "Value", _bankBranchCode);
                        field.AddAttribute(197, "ValueChanged", Bind<string>(value => _bankBranchCode = value));
                        field.CloseComponent();
                    });
                }));
                content.CloseComponent();
            }

            content.OpenComponent<MudGrid>(198);
            content.AddAttribute(199, "Spacing", 3);
            content.AddAttribute(200, "Class", "mt-1");
            content.AddAttribute(201, "ChildContent", (RenderFragment)(grid =>
            {
                // Passing null for sm makes Item skip the "sm" attribute, so the notes field keeps
                // the full xs width of 12 at every breakpoint.
                Item(grid, 202, 12, null, field =>
                {
                    field.OpenComponent<MudTextField<string>>(205);
                    field.AddAttribute(206, "Label", "Notes");
                    field.AddAttribute(207, "Variant", Variant.Outlined);
                    field.AddAttribute(208, "Lines", 3);
                    field.AddAttribute(209, "Value", _notes);
                    field.AddAttribute(210, "ValueChanged", Bind<string>(value => _notes = value));
                    field.CloseComponent();
                });
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(211, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(212);
            // Cancel ends the dialog without calling the service; edits are discarded because they
            // live only in this component's fields.
            actions.AddAttribute(213, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(214, "ChildContent", (RenderFragment)(text => text.AddContent(215, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(217);
            actions.AddAttribute(218, "Color", Color.Primary);
            actions.AddAttribute(219, "Variant", Variant.Filled);
            // Submit is passed as a Func<Task> so the event is awaited; ComponentBase re-renders
            // when the task first yields, which is when the disabled button and "Saving…" label
            // show, and again when it finishes.
            actions.AddAttribute(220, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Submit)));
            actions.AddAttribute(221, "Disabled", _saving);
            actions.AddAttribute(222, "ChildContent", (RenderFragment)(text =>
                text.AddContent(223, _saving ? "Saving…" : Supplier == null ? "Create supplier" : "Save changes")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps content in a MudItem at sequence, with xs at +1, sm at +2 and ChildContent at +3. When
    /// sm is null, +2 is left unused rather than shifting ChildContent down, keeping its number the
    /// same in every render.
    /// </summary>
    private static void Item(RenderTreeBuilder builder, int sequence, int xs, int? sm, RenderFragment content)
    {
        builder.OpenComponent<MudItem>(sequence);
        builder.AddAttribute(sequence + 1, "xs", xs);
        if (sm.HasValue)
            builder.AddAttribute(sequence + 2, "sm", sm.Value);
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// The same string serves as the option's Value and as its shown text, so the stored status is
    /// exactly the label picked.
    /// </summary>
    private static void SelectItem(RenderTreeBuilder builder, int sequence, string value)
    {
        builder.OpenComponent<MudSelectItem<string>>(sequence);
        builder.AddAttribute(sequence + 1, "Value", value);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(text => text.AddContent(sequence + 3, value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a plain field setter as an EventCallback whose receiver is this component, which is
    /// what makes each change re-render the dialog.
    /// </summary>
    private EventCallback<T> Bind<T>(Action<T> setter) =>
        EventCallback.Factory.Create(this, setter);

    /// <summary>
    /// Runs once, before the first render, so a Supplier value set later is not copied into the
    /// fields again.
    /// </summary>
    protected override void OnInitialized()
    {
        // In create mode the field initialisers above stay in place as the starting values.
        if (Supplier == null) return;
        _name = Supplier.Name;
        _tradingAs = Supplier.TradingAs ?? "";
        _email = Supplier.Email ?? "";
        _phone = Supplier.Phone ?? "";
        _whatsapp = Supplier.WhatsApp ?? "";
        _contactName = Supplier.ContactName ?? "";
        _notes = Supplier.Notes ?? "";
        _paymentTermsDays = Supplier.PaymentTermsDays;
        _leadTimeDays = Supplier.LeadTimeDays;
        _minimumOrderAmount = Supplier.MinimumOrderAmount;
        _status = Supplier.Status;
    }

    private async Task Submit()
    {
        // A name that is empty or only whitespace stops here, before _saving is set and before any
        // service call; a valid name is sent trimmed.
        if (string.IsNullOrWhiteSpace(_name))
        {
            Snackbar.Add("Supplier name is required", Severity.Error);
            return;
        }

        // Set before the first await so the render that happens when Submit yields already shows
        // the disabled button.
        _saving = true;
        try
        {
            if (Supplier == null)
            {
                // Optional strings go through NullIfEmpty, so blanks are sent as null and others
                // trimmed; ShopId falls back to "" when the session has none.
                var request = new CreateSupplierRequest(
                    Session.ShopId ?? "",
                    _name.Trim(),
                    NullIfEmpty(_tradingAs),
                    NullIfEmpty(_registrationNo),
                    NullIfEmpty(_vatNumber),
                    NullIfEmpty(_contactName),
                    NullIfEmpty(_email),
                    NullIfEmpty(_phone),
                    NullIfEmpty(_whatsapp),
                    _paymentTermsDays,
                    _leadTimeDays,
                    _minimumOrderAmount,
                    NullIfEmpty(_bankName),
                    NullIfEmpty(_bankAccountNo),
                    NullIfEmpty(_bankBranchCode),
                    NullIfEmpty(_notes));
                var dto = await SupplierService.CreateAsync(request);
                // A null DTO counts as failure: the dialog stays open with its fields intact so
                // the user can try again.
                if (dto != null)
                {
                    Snackbar.Add("Supplier created", Severity.Success);
                    // DialogResult.Ok carries the saved DTO back to whoever opened the dialog.
                    MudDialog.Close(DialogResult.Ok(dto));
                }
                else
                    Snackbar.Add("Failed to create supplier", Severity.Error);
            }
            else
            {
                // Positional arguments: the update carries status and moves contact name to the
                // end, and it leaves out shop, registration, VAT and bank, so the order must match
                // UpdateSupplierRequest's constructor, not the create request's.
                var request = new UpdateSupplierRequest(
                    _name.Trim(),
                    NullIfEmpty(_tradingAs),
                    NullIfEmpty(_email),
                    NullIfEmpty(_phone),
                    NullIfEmpty(_whatsapp),
                    _paymentTermsDays,
                    _leadTimeDays,
                    _minimumOrderAmount,
                    NullIfEmpty(_notes),
                    _status,
                    NullIfEmpty(_contactName));
                // The id comes from the Supplier parameter; the form never edits it.
                var dto = await SupplierService.UpdateAsync(Supplier.Id, request);
                if (dto != null)
                {
                    Snackbar.Add("Supplier updated", Severity.Success);
                    MudDialog.Close(DialogResult.Ok(dto));
                }
                else
                    Snackbar.Add("Failed to update supplier", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // Any exception from building or sending the request becomes a user-facing snackbar
            // via UserMessages, and the dialog stays open.
            Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error);
        }
        finally
        {
            // Runs on success, failure and exception alike, re-enabling the submit button whenever
            // the dialog stays open.
            _saving = false;
        }
    }

    /// <summary>
    /// Whitespace-only or null input becomes null; anything else is trimmed, e.g. "  Acme  "
    /// becomes "Acme" and "   " becomes null.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
