/*
 * A MudBlazor dialog for recording a shop expense, with its markup built by hand in
 * BuildRenderTree instead of a Razor template. The fields hold the form state; event callbacks
 * write to them, and each re-render reads them back. Scan sends a slip photo to
 * IExpenseService.ScanReceiptAsync and passes the parsed result to Fill, which pre-fills only the
 * fields it could read. Save sends a CreateExpenseRequest built from the same fields. On success
 * the dialog closes with Ok(true); Cancel closes it with no result.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Expenses.Dialogs;

/// <summary>
/// Needs a cascading MudDialog instance, so it only works when opened through MudBlazor's dialog
/// service.
/// </summary>
public class RecordExpenseDialog : ComponentBase
{
    /// <summary>
    /// Used by the Cancel button and by a successful Save to close the dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Every service call passes Session.ShopId, or an empty string when it is null.
    /// </summary>
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IExpenseService Expenses { get; set; } = null!;

    /// <summary>
    /// Form state bound to the inputs. The defaults are Utilities, EFT and today's date, and
    /// _saving disables the save button while a request is in flight.
    /// </summary>
    private string _description = "";
    private string  _category = "Utilities";
    private decimal _amount;
    private string? _method = "EFT";
    private string? _vendor;
    private DateTime? _date = DateTime.Today;
    private bool _hasTaxInvoice;
    private decimal? _tax;
    private string? _reference;
    private bool _saving;

    /// <summary>
    /// Scan state. _photoRef is the stored receipt reference sent with the expense. _photoUrl is a
    /// data URL for the thumbnail. _vendorVat has no input and is only set by Fill.
    /// </summary>
    private string? _photoRef;
    private string? _photoUrl;
    private string? _scanNote;
    private string? _vendorVat;
    private bool _scanning;
    private bool _scanError;

    /// <summary>
    /// SVG markup passed to MudIcon's Icon parameter. RenderContent shows this one while _scanning
    /// is true and CameraIcon otherwise.
    /// </summary>
    private const string ScanningIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M8,2C6.9,2,6,2.9,6,4l0.01,3.18c0,0.53,0.21,1.03,0.58,1.41L10,12l-3.41,3.43c-0.37,0.37-0.58,0.88-0.58,1.41L6,20 c0,1.1,0.9,2,2,2h8c1.1,0,2-0.9,2-2v-3.16c0-0.53-0.21-1.04-0.58-1.41L14,12l3.41-3.4C17.790,8.22,18,7.71,18,7.18V4 c0-1.1-0.9-2-2-2H8z M16,16.91V19c0,0.55-0.45,1-1,1H9c-0.55,0-1-0.45-1-1v-2.09c0-0.27,0.11-0.52,0.29-0.71L12,12.5l3.71,3.71 C15.89,16.39,16,16.65,16,16.91z\"/></g>";

    private const string CameraIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><circle cx=\"12\" cy=\"12\" r=\"3\"/><path d=\"M20 4h-3.17l-1.24-1.35c-.37-.41-.91-.65-1.47-.65H9.88c-.56 0-1.1.24-1.48.65L7.17 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm-8 13c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5z\"/>";

    /// <summary>
    /// CSS for the rx-* classes, written as raw markup after the dialog in BuildRenderTree.
    /// </summary>
    private const string Styles = """
        <style>
            .rx-scan { display:flex; gap:12px; align-items:center; padding:10px 12px; border:1px dashed var(--mud-palette-lines-inputs); border-radius:12px; }
            .rx-scan-body { min-width:0; flex:1; }
            .rx-thumb { width:56px; height:72px; object-fit:cover; border-radius:6px; border:1px solid var(--mud-palette-lines-default); flex:none; }
            .rx-scan-btn { display:inline-flex; align-items:center; gap:6px; cursor:pointer; font-weight:600; color:var(--mud-palette-primary);
                           padding:6px 12px; border-radius:999px; border:1px solid var(--mud-palette-primary); min-height:36px; position:relative; }
            .rx-scan-btn.rx-busy { opacity:.7; cursor:progress; }
            .rx-file { position:absolute; width:1px; height:1px; opacity:0; overflow:hidden; }
        </style>
        """;

    /// <summary>
    /// Sequence numbers are fixed at each call site, so the renderer's diff matches frames between
    /// renders. DialogContent and DialogActions are method groups cast to RenderFragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
        builder.AddMarkupContent(3, Styles);
    }

    /// <summary>
    /// Wraps a string as a RenderFragment so it can be passed as ChildContent.
    /// </summary>
    private static RenderFragment Text(string? text) => t => t.AddContent(0, text);

    /// <summary>
    /// Renders the scan panel first, then the form fields. Sequence numbers stay constant even when
    /// the img or tax blocks are skipped, which keeps the diff stable.
    /// </summary>
    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "rx-scan mb-3");
        // The thumbnail only appears after a scan has returned photo bytes.
        if (_photoUrl != null)
        {
            b.OpenElement(2, "img");
            b.AddAttribute(3, "src", _photoUrl);
            b.AddAttribute(4, "alt", "The slip photo");
            b.AddAttribute(5, "class", "rx-thumb");
            b.CloseElement();
        }
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "rx-scan-body");
        b.OpenElement(8, "label");
        // The label wraps a visually hidden InputFile (rx-file), so clicking the styled label
        // opens the file picker or camera.
        b.AddAttribute(9, "class", "rx-scan-btn " + (_scanning ? "rx-busy" : ""));
        b.OpenComponent<InputFile>(10);
        b.AddComponentParameter(11, "accept", "image/*");
        // Asks mobile browsers to open the rear camera directly.
        b.AddComponentParameter(12, "capture", "environment");
        b.AddComponentParameter(13, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, Scan));
        // Blocks a second scan from starting while one is still running.
        b.AddComponentParameter(14, "disabled", _scanning);
        b.AddComponentParameter(15, "class", "rx-file");
        b.CloseComponent();
        b.OpenComponent<MudIcon>(16);
        b.AddComponentParameter(17, "Icon", _scanning ? ScanningIcon : CameraIcon);
        b.AddComponentParameter(18, "Size", Size.Small);
        b.CloseComponent();
        b.OpenElement(19, "span");
        // Busy text takes priority; otherwise the wording depends on whether a photo has already
        // been stored.
        b.AddContent(20, _scanning ? "Reading the slip…" : _photoRef == null ? "Scan the slip" : "Scan again");
        b.CloseElement();
        b.CloseElement();
        b.OpenComponent<MudText>(21);
        b.AddComponentParameter(22, "Typo", Typo.caption);
        // Fail sets _scanError, which turns the note below the button into error text.
        b.AddComponentParameter(23, "Class", _scanError ? "mud-error-text d-block" : "ix-muted d-block");
        b.AddComponentParameter(24, "ChildContent", Text(_scanNote ?? "Take a photo of the till slip: we keep it with the expense and fill in what we can read."));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();

        b.OpenComponent<MudTextField<string>>(25);
        b.AddComponentParameter(26, "Label", "What was it for?");
        b.AddComponentParameter(27, "Placeholder", "e.g. Electricity for October");
        b.AddComponentParameter(28, "Variant", Variant.Outlined);
        // Matches the 120-character cut that Fill applies to a scanned description.
        b.AddComponentParameter(29, "MaxLength", 120);
        b.AddComponentParameter(30, "Immediate", true);
        b.AddComponentParameter(31, "Value", _description);
        b.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _description = v));
        b.CloseComponent();

        b.OpenComponent<MudSelect<string>>(33);
        b.AddComponentParameter(34, "Label", "Kind");
        b.AddComponentParameter(35, "Variant", Variant.Outlined);
        b.AddComponentParameter(36, "Class", "mt-3");
        b.AddComponentParameter(37, "Value", _category);
        b.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _category = v));
        // ExpenseCategories.All supplies (value, label) pairs. Fill checks a scanned category
        // against the same list.
        b.AddComponentParameter(39, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var (value, label) in ExpenseCategories.All)
            {
                items.OpenComponent<MudSelectItem<string>>(0);
                items.AddComponentParameter(1, "Value", value);
                items.AddComponentParameter(2, "ChildContent", Text(label));
                items.CloseComponent();
            }
        }));
        b.CloseComponent();

        b.OpenComponent<MudNumericField<decimal>>(40);
        b.AddComponentParameter(41, "Label", "Amount paid");
        // Zero is allowed here, but the save button stays disabled until the amount is above zero.
        b.AddComponentParameter(42, "Min", 0m);
        b.AddComponentParameter(43, "Format", "N2");
        b.AddComponentParameter(44, "Variant", Variant.Outlined);
        b.AddComponentParameter(45, "Class", "mt-3");
        b.AddComponentParameter(46, "Adornment", Adornment.Start);
        b.AddComponentParameter(47, "AdornmentText", Money.Symbol);
        b.AddComponentParameter(48, "Immediate", true);
        b.AddComponentParameter(49, "Value", _amount);
        b.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _amount = v));
        b.CloseComponent();

        b.OpenComponent<MudRadioGroup<string>>(51);
        b.AddComponentParameter(52, "Class", "mt-3");
        b.AddComponentParameter(53, "Value", _method);
        b.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _method = v));
        b.AddComponentParameter(55, "ChildContent", (RenderFragment)(radios =>
        {
            // Radio uses seq through seq+3, so starting at 0, 10 and 20 keeps the three sequence
            // ranges apart.
            Radio(radios, 0, "EFT", "Bank transfer");
            Radio(radios, 10, "BusinessCard", "Card");
            Radio(radios, 20, "Cash", "Cash (not from a till)");
        }));
        b.CloseComponent();

        b.OpenComponent<MudText>(56);
        b.AddComponentParameter(57, "Typo", Typo.caption);
        b.AddComponentParameter(58, "Class", "ix-muted d-block");
        // Till cash is deliberately not offered here; the text sends users to the till's petty
        // cash flow instead.
        b.AddComponentParameter(59, "ChildContent", Text("Cash out of a till? Use the till's Cash drawer → Petty cash, so the cash-up balances."));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(60);
        b.AddComponentParameter(61, "Label", "Paid to (optional)");
        b.AddComponentParameter(62, "Variant", Variant.Outlined);
        b.AddComponentParameter(63, "Class", "mt-3");
        b.AddComponentParameter(64, "MaxLength", 80);
        b.AddComponentParameter(65, "Value", _vendor);
        b.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _vendor = v));
        b.CloseComponent();

        b.OpenComponent<MudDatePicker>(67);
        b.AddComponentParameter(68, "Label", "Day it was paid");
        b.AddComponentParameter(69, "Variant", Variant.Outlined);
        b.AddComponentParameter(70, "Class", "mt-3");
        // Stops a future payment date from being picked.
        b.AddComponentParameter(71, "MaxDate", (DateTime?)DateTime.Today);
        b.AddComponentParameter(72, "Date", _date);
        b.AddComponentParameter(73, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _date = v));
        b.CloseComponent();

        b.OpenComponent<MudCheckBox<bool>>(74);
        b.AddComponentParameter(75, "Color", Color.Primary);
        b.AddComponentParameter(76, "Class", "mt-2");
        // The tax name comes from the current POS locale, so the label follows the shop's region.
        b.AddComponentParameter(77, "Label", "I have a tax invoice with " + PosLocale.Current.TaxName + " on it");
        b.AddComponentParameter(78, "Value", _hasTaxInvoice);
        b.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _hasTaxInvoice = v));
        b.CloseComponent();

        // The tax amount and invoice number fields only render while the box is ticked. Unticking
        // keeps their values, but Save then sends 0 for tax and null for the vendor VAT number.
        if (_hasTaxInvoice)
        {
            b.OpenComponent<MudNumericField<decimal?>>(80);
            b.AddComponentParameter(81, "Label", PosLocale.Current.TaxName + " on the invoice");
            b.AddComponentParameter(82, "Min", (decimal?)0m);
            b.AddComponentParameter(83, "Format", "N2");
            b.AddComponentParameter(84, "Variant", Variant.Outlined);
            b.AddComponentParameter(85, "Adornment", Adornment.Start);
            b.AddComponentParameter(86, "AdornmentText", Money.Symbol);
            // The 0.## format drops trailing zeros, so a rate of 15 reads "15%" and 12.5 reads
            // "12.5%".
            b.AddComponentParameter(87, "HelperText", $"Leave empty to work it out at {PosLocale.Current.TaxRate:0.##}%");
            b.AddComponentParameter(88, "Value", _tax);
            b.AddComponentParameter(89, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => _tax = v));
            b.CloseComponent();

            b.OpenComponent<MudTextField<string>>(90);
            b.AddComponentParameter(91, "Label", "Invoice number");
            b.AddComponentParameter(92, "Variant", Variant.Outlined);
            b.AddComponentParameter(93, "Class", "mt-2");
            b.AddComponentParameter(94, "MaxLength", 60);
            b.AddComponentParameter(95, "Value", _reference);
            b.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _reference = v));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Adds one MudRadio using sequence numbers seq to seq+3; callers must leave that gap between
    /// calls.
    /// </summary>
    private static void Radio(RenderTreeBuilder b, int seq, string value, string text)
    {
        b.OpenComponent<MudRadio<string>>(seq);
        b.AddComponentParameter(seq + 1, "Value", value);
        b.AddComponentParameter(seq + 2, "Color", Color.Primary);
        b.AddComponentParameter(seq + 3, "ChildContent", Text(text));
        b.CloseComponent();
    }

    /// <summary>
    /// Cancel closes with no result. Save is the primary button, and its label shows the current
    /// amount.
    /// </summary>
    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddComponentParameter(2, "ChildContent", Text("Cancel"));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddComponentParameter(4, "Variant", Variant.Filled);
        b.AddComponentParameter(5, "Color", Color.Primary);
        // Save needs a non-blank description and an amount above zero, and is off while a save is
        // running.
        b.AddComponentParameter(6, "Disabled", _saving || _amount <= 0m || string.IsNullOrWhiteSpace(_description));
        b.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.AddComponentParameter(8, "ChildContent", Text(_saving ? "Saving…" : "Record " + Money.F(_amount, 2)));
        b.CloseComponent();
    }

    /// <summary>
    /// Reads a chosen photo, uploads it for parsing and fills the form from the result. The event
    /// callback re-renders the dialog when this task ends, which is how the finally block's
    /// _scanning reset appears on screen.
    /// </summary>
    private async Task Scan(InputFileChangeEventArgs e)
    {
        _scanning = true;
        _scanError = false;
        _scanNote = null;
        // Forces a render before the first await, so the busy icon and text show while the upload
        // runs.
        StateHasChanged();
        try
        {
            var file = e.File;
            // Re-encodes the image as JPEG within a 1600×1600 box. If resizing throws, the
            // original file is kept.
            try { file = await file.RequestImageFileAsync("image/jpeg", 1600, 1600); } catch { /* a file that won't resize goes as it is */ }
            // 8 × 1024 × 1024 = 8,388,608 bytes, checked after any resize.
            if (file.Size > 8 * 1024 * 1024)
            {
                Fail("That photo is too big (8 MB at most). Take it again.");
                return;
            }

            // Same limit as above, so OpenReadStream does not throw for a file that passed the
            // check. The data is copied into memory and rewound so the upload reads from the
            // start.
            await using var stream = file.OpenReadStream(8 * 1024 * 1024);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            ms.Position = 0;

            // Returns either a scan result or null with an optional reason; the reason becomes the
            // error note.
            var (scan, why) = await Expenses.ScanReceiptAsync(Session.ShopId ?? "", ms, "slip.jpg", "image/jpeg");
            if (scan is null)
            {
                Fail(why ?? "The photo wasn't sent. Try again.");
                return;
            }

            // The stored image reference is kept for Save. The photo is then fetched back as bytes
            // for the thumbnail, and if none come back, no thumbnail is shown.
            _photoRef = scan.ReceiptImageUrl;
            var bytes = await Expenses.GetReceiptPhotoAsync(Session.ShopId ?? "", scan.PhotoId);
            _photoUrl = bytes is null ? null : "data:image/jpeg;base64," + Convert.ToBase64String(bytes);

            // Fill runs before the note is set, so the service's message is what appears under the
            // button.
            Fill(scan.Read);
            _scanNote = scan.Message;
        }
        catch (Exception)
        {
            // Any exception during reading or upload, not only a service failure, ends here with a
            // generic message.
            Fail("The photo couldn't be read on this device. Try again.");
        }
        finally { _scanning = false; }
    }

    /// <summary>
    /// Marks the note as an error and shows the given message under the scan button.
    /// </summary>
    private void Fail(string message) { _scanError = true; _scanNote = message; }

    /// <summary>
    /// Overwrites a field only when the scan produced a usable value, so anything typed earlier
    /// survives gaps in the read. A 150-character description is cut to its first 120 characters,
    /// and a category outside ExpenseCategories.All is ignored.
    /// </summary>
    private void Fill(ReceiptReadDto? r)
    {
        if (r is null) return;
        if (!string.IsNullOrWhiteSpace(r.Description)) _description = r.Description.Length > 120 ? r.Description[..120] : r.Description;
        if (r.Category is { } c && ExpenseCategories.All.Any(x => x.Item1 == c)) _category = c;
        if (r.Total is { } total) _amount = total;
        if (!string.IsNullOrWhiteSpace(r.Vendor)) _vendor = r.Vendor;
        if (r.Date is { } d) _date = d.Date;
        // Unlike the other fields, this is always overwritten, even with null.
        _vendorVat = r.VendorVatNumber;
        // A null or zero VAT leaves the tax section as it was; only a positive amount ticks the
        // box and fills the tax and invoice number.
        if (r.Vat is > 0)
        {
            _hasTaxInvoice = true;
            _tax = r.Vat;
            if (!string.IsNullOrWhiteSpace(r.Reference)) _reference = r.Reference;
        }
    }

    /// <summary>
    /// Builds the request from form state and closes the dialog on success. A failure leaves the
    /// dialog open with everything the user entered.
    /// </summary>
    private async Task Save()
    {
        _saving = true;

        // The amount is rounded to two places with banker's rounding, so 12.345 becomes 12.34.
        // With the box ticked and the tax field empty, the tax is sent as null. The date keeps
        // only the day and is marked Unspecified, so it carries no local or UTC meaning.
        var saved = await Expenses.CreateAsync(new CreateExpenseRequest(
            Session.ShopId ?? "",
            _category,
            _description.Trim(),
            Math.Round(_amount, 2),
            _hasTaxInvoice,
            _hasTaxInvoice ? _tax : 0m,
            _method,
            string.IsNullOrWhiteSpace(_vendor) ? null : _vendor!.Trim(),
            _hasTaxInvoice ? _vendorVat : null,
            string.IsNullOrWhiteSpace(_reference) ? null : _reference!.Trim(),
            _photoRef,
            _date is { } d ? DateTime.SpecifyKind(d.Date, DateTimeKind.Unspecified) : null,
            null,
            true));

        // Cleared before the result check, so the button becomes usable again after a failed save.
        _saving = false;
        // A null result from CreateAsync is treated as a failed save.
        if (saved is null)
        {
            Snackbar.Add("The expense wasn't saved. Check the connection and try again.", Severity.Error);
            return;
        }

        Snackbar.Add($"{_description.Trim()}: {Money.F(_amount, 2)} recorded", Severity.Success);
        // Ok(true) lets the caller tell a recorded expense apart from a cancel.
        MudDialog.Close(DialogResult.Ok(true));
    }
}
