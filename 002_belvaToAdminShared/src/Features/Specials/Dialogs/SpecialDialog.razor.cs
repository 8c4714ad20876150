/*
 * Renders an admin dialog that creates or edits a price special, building the whole form by hand
 * with RenderTreeBuilder calls. Form controls write straight into private fields. Changes to
 * scope, pricing type, price or targets go through Changed, which keeps the type valid for the
 * scope, drops the stale preview and fetches a new one once Ready sees both a price and a target.
 * Input packs the fields into a SpecialInput and converts the shop-local start and end to UTC, and
 * PreviewAsync and SaveAsync both send it to the specials API. OnInitializedAsync loads the active
 * products and the categories that the pickers read, and when editing it copies the existing
 * special into the fields and previews it.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Formatting;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Specials;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Collections.Generic;

namespace belvaTo.Admin.Shared.Features.Specials.Dialogs;

/// <summary>
/// Make a special — or fix one already on. The admin picks what it affects, the
/// discount, and the window, and sees what those prices do to the real
/// catalogue before anything is saved.
/// </summary>
public class SpecialDialog : ComponentBase
{
    /// <summary>
    /// Dialog instance that Cancel and SaveAsync use to close the dialog, the latter returning the
    /// saved special.
    /// </summary>
    [CascadingParameter] private MudBlazor.IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>Null → a new special; set → editing this one.</summary>
    [Parameter] public SpecialView? Existing { get; set; }

    #region Fields

    /// <summary>
    /// A blank name is filled from the first product added. SaveAsync refuses to save while it is
    /// still blank.
    /// </summary>
    private string _name = "";
    /// <summary>
    /// The defaults pair specific products with a fixed price, which is the only scope where
    /// Changed lets a fixed price stand.
    /// </summary>
    private string _scope = SpecialScope.SpecificProducts;
    private string _type = SpecialDiscountType.FixedPrice;

    /// <summary>
    /// Mutated in place by AddProduct and RemoveProduct, and handed to Input as is.
    /// </summary>
    private List<string> _productIds = new();
    /// <summary>
    /// Replaced wholesale by the multi-select callback rather than edited.
    /// </summary>
    private IReadOnlyCollection<string> _brands = Array.Empty<string>();
    private IReadOnlyCollection<string> _categoryIds = Array.Empty<string>();

    /// <summary>
    /// Only active products, sorted by name. They feed the search, the chip labels and BrandList.
    /// </summary>
    private List<ProductDto> _products = new();
    private List<CategoryDto> _categories = new();

    /// <summary>
    /// All three values survive a type switch, so switching back restores an earlier entry. Input
    /// sends only the one that matches _type.
    /// </summary>
    private decimal? _price;                    // price
    private decimal? _percent;                  // percentage
    private decimal? _amount;                   // rand off

    // The window — starts now by default.
    private DateTime? _startDate = ShopDay.Now.Date;
    /// <summary>
    /// Start time is the current shop hour and minute with seconds set to zero.
    /// </summary>
    private TimeSpan? _startTime = new(ShopDay.Now.Hour, ShopDay.Now.Minute, 0);
    private DateTime? _endDate;
    /// <summary>
    /// Used only once an end date is picked. The end time picker stays disabled until then.
    /// </summary>
    private TimeSpan? _endTime = new(23, 59, 0);

    /// <summary>
    /// Sent with the rule. Changing it does not re-run the preview.
    /// </summary>
    private int _priority;

    /// <summary>
    /// Null means no preview, or a stale one. Changed clears it on every rule edit.
    /// </summary>
    private SpecialPreview? _preview;
    /// <summary>
    /// Disables the preview button while a request is in flight.
    /// </summary>
    private bool _previewing;
    private bool _saving;
    /// <summary>
    /// Sent as AllowBelowCost on save. Its checkbox only appears when the preview reports
    /// below-cost rows.
    /// </summary>
    private bool _allowBelowCost;

    #endregion

    #region Serivces

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ICategoryService Categories { get; set; } = default!;
    [Inject] private IProductService Products { get; set; } = default!;
    [Inject] private ISpecialsApi Api { get; set; } = default!;

    #endregion


    // ─────────────────────── The form ───────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The dialog body and action buttons are built as two separate fragments, each with its
        // own sequence numbers.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(315, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        // Lays the fields out on a responsive grid. The picker row shown depends on _scope.
        b.OpenComponent<MudGrid>(2);
        b.AddComponentParameter(3, "Spacing", 3);
        b.AddAttribute(4, "ChildContent", (RenderFragment)(grid =>
        {
            // Each Item call uses sequence numbers seq through seq+3, so the literal seq values
            // here must stay at least four apart and unchanged between renders.
            Item(grid, 5, 12, null, NameField);
            Item(grid, 17, 12, 6, ScopeField);
            Item(grid, 47, 12, 6, TypeField);

            // Only one picker is rendered. The "EntireTransaction" scope gets none, and Ready's
            // fallback case counts that scope as having a target.
            if (_scope == SpecialScope.SpecificProducts)
                Item(grid, 70, 12, null, ProductPicker);
            else if (_scope == SpecialScope.Brands)
                Item(grid, 92, 12, null, BrandPicker);
            else if (_scope == SpecialScope.Categories)
                Item(grid, 107, 12, null, CategoryPicker);

            Item(grid, 122, 12, 6, PriceField);
            Item(grid, 155, 12, 6, PriorityField);

            Item(grid, 168, 6, 3, StartDateField);
            Item(grid, 179, 6, 3, StartTimeField);
            Item(grid, 189, 6, 3, EndDateField);
            Item(grid, 202, 6, 3, EndTimeField);

            Item(grid, 213, 12, null, PreviewSection);
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// A null sm skips the sm parameter, so MudItem keeps its own default for that breakpoint.
    /// </summary>
    private static void Item(RenderTreeBuilder b, int seq, int xs, int? sm, RenderFragment content)
    {
        b.OpenComponent<MudItem>(seq);
        b.AddComponentParameter(seq + 1, "xs", xs);
        if (sm is { } small)
            b.AddComponentParameter(seq + 2, "sm", small);
        b.AddAttribute(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Uses seq through seq+2, which is why callers step their option numbers by three.
    /// </summary>
    private static void Option(RenderTreeBuilder b, int seq, string value, string text)
    {
        b.OpenComponent<MudSelectItem<string>>(seq);
        b.AddComponentParameter(seq + 1, "Value", value);
        b.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }

    private void NameField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", "Name");
        b.AddComponentParameter(2, "Placeholder", "e.g. Anti freeze special");
        b.AddComponentParameter(3, "Variant", Variant.Outlined);
        b.AddComponentParameter(4, "AutoFocus", true);
        // Immediate writes _name on each keystroke. Name edits do not go through Changed, so they
        // never trigger a preview.
        b.AddComponentParameter(5, "Immediate", true);
        b.AddComponentParameter(6, "Value", _name);
        b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _name = v));
        b.CloseComponent();
    }

    private void ScopeField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSelect<string>>(0);
        b.AddComponentParameter(1, "Label", "On which products");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Value", _scope);
        // Goes through Changed because a new scope may force _type off a fixed price and alter
        // what Ready needs.
        b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, async v =>
        {
            _scope = v;
            await Changed();
        }));
        b.AddAttribute(5, "ChildContent", (RenderFragment)(options =>
        {
            Option(options, 0, SpecialScope.SpecificProducts, "Products I choose");
            Option(options, 3, SpecialScope.Brands, "A brand");
            Option(options, 6, SpecialScope.Categories, "A category");
            // Uses a literal string value rather than a SpecialScope member.
            Option(options, 9, "EntireTransaction", "Everything");
        }));
        b.CloseComponent();
    }

    private void TypeField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSelect<string>>(0);
        b.AddComponentParameter(1, "Label", "How it's priced");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Value", _type);
        b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, async v =>
        {
            _type = v;
            await Changed();
        }));
        b.AddAttribute(5, "ChildContent", (RenderFragment)(options =>
        {
            // A fixed price is offered only for chosen products, matching the rule that Changed
            // enforces.
            if (_scope == SpecialScope.SpecificProducts)
                Option(options, 0, SpecialDiscountType.FixedPrice, "A set price (e.g. R65)");
            Option(options, 3, SpecialDiscountType.PercentageOff, "A percentage off");
            Option(options, 6, SpecialDiscountType.FixedAmountOff, "An amount off (e.g. R10 off)");
        }));
        b.CloseComponent();
    }

    private void ProductPicker(RenderTreeBuilder b)
    {
        b.OpenComponent<MudAutocomplete<ProductDto>>(0);
        b.AddComponentParameter(1, "Label", "Add a product");
        b.AddComponentParameter(2, "Placeholder", "Name, SKU or part number");
        b.AddComponentParameter(3, "Variant", Variant.Outlined);
        // Search runs locally over the loaded products, with no server call per keystroke.
        b.AddComponentParameter(4, "SearchFunc",
            new Func<string, CancellationToken, Task<IEnumerable<ProductDto>>>(SearchProducts));
        b.AddComponentParameter(5, "ToStringFunc",
            new Func<ProductDto, string>(p => p is null ? "" : p.Name + " · " + Money.F(p.Price, 2)));
        // Picking a product adds it to the chosen list and may preview again.
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<ProductDto>(this, AddProduct));
        b.AddComponentParameter(7, "ResetValueOnEmptyText", true);
        b.AddComponentParameter(8, "CoerceText", false);
        b.AddComponentParameter(9, "Clearable", true);
        // Matches the Take(12) in SearchProducts.
        b.AddComponentParameter(10, "MaxItems", (int?)12);
        b.CloseComponent();

        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "d-flex flex-wrap gap-1 mt-2");
        // One closable chip per chosen product id.
        foreach (var pid in _productIds)
        {
            b.OpenComponent<MudChip<string>>(13);
            // The foreach variable is fresh on each pass, so each chip's close handler removes its
            // own id.
            b.AddComponentParameter(14, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, () => RemoveProduct(pid)));
            b.AddComponentParameter(15, "Size", (Size?)Size.Small);
            b.AddAttribute(16, "ChildContent", (RenderFragment)(c =>
                c.AddContent(0, _products.FirstOrDefault(p => p.Id == pid)?.Name ?? pid)));
            b.CloseComponent();
        }
        b.CloseElement();
    }

    private void BrandPicker(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSelect<string>>(0);
        b.AddComponentParameter(1, "MultiSelection", true);
        b.AddComponentParameter(2, "Label", "Brands");
        b.AddComponentParameter(3, "Variant", Variant.Outlined);
        // BrandList is rebuilt from _products on every access. The hint appears only when no
        // product has a brand.
        b.AddComponentParameter(4, "HelperText", BrandList.Count == 0
            ? "No brands yet — add a brand on your products (Products → Parts details)."
            : null);
        b.AddComponentParameter(5, "SelectedValues", _brands);
        b.AddComponentParameter(6, "SelectedValuesChanged", EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, async v =>
        {
            _brands = v;
            await Changed();
        }));
        b.AddAttribute(7, "ChildContent", (RenderFragment)(options =>
        {
            foreach (var brand in BrandList)
                Option(options, 0, brand, brand);
        }));
        b.CloseComponent();
    }

    private void CategoryPicker(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSelect<string>>(0);
        b.AddComponentParameter(1, "MultiSelection", true);
        b.AddComponentParameter(2, "Label", "Categories");
        b.AddComponentParameter(3, "Variant", Variant.Outlined);
        // Shows category names for the selected ids and falls back to the id when no loaded
        // category matches.
        b.AddComponentParameter(4, "ToStringFunc",
            new Func<string, string>(id => _categories.FirstOrDefault(c => c.Id == id)?.Name ?? id));
        b.AddComponentParameter(5, "SelectedValues", _categoryIds);
        b.AddComponentParameter(6, "SelectedValuesChanged", EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, async v =>
        {
            _categoryIds = v;
            await Changed();
        }));
        b.AddAttribute(7, "ChildContent", (RenderFragment)(options =>
        {
            foreach (var category in _categories)
                Option(options, 0, category.Id, category.Name);
        }));
        b.CloseComponent();
    }

    private void PriceField(RenderTreeBuilder b)
    {
        // Renders one numeric field for the current type and returns early, so only one price
        // control exists at a time.
        if (_type == SpecialDiscountType.FixedPrice)
        {
            b.OpenComponent<MudNumericField<decimal?>>(0);
            b.AddComponentParameter(1, "Label", "Special price");
            b.AddComponentParameter(2, "Min", (decimal?)0.01m);
            b.AddComponentParameter(3, "Format", "N2");
            b.AddComponentParameter(4, "Variant", Variant.Outlined);
            b.AddComponentParameter(5, "Adornment", Adornment.Start);
            b.AddComponentParameter(6, "AdornmentText", PosCurrency);
            // With Immediate off, the value commits when the field loses focus rather than per
            // keystroke, so a preview is not fired for every digit.
            b.AddComponentParameter(7, "Immediate", false);
            b.AddComponentParameter(8, "Value", _price);
            b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, async v =>
            {
                _price = v;
                await Changed();
            }));
            b.CloseComponent();
            return;
        }

        if (_type == SpecialDiscountType.PercentageOff)
        {
            // Each branch uses its own sequence range (0–9, 10–18, 19–27), so switching type
            // replaces the component instead of reusing the previous one.
            b.OpenComponent<MudNumericField<decimal?>>(10);
            b.AddComponentParameter(11, "Label", "Percentage off");
            // Limits the field to 1–99 percent.
            b.AddComponentParameter(12, "Min", (decimal?)1m);
            b.AddComponentParameter(13, "Max", (decimal?)99m);
            b.AddComponentParameter(14, "Variant", Variant.Outlined);
            b.AddComponentParameter(15, "Adornment", Adornment.End);
            b.AddComponentParameter(16, "AdornmentText", "%");
            b.AddComponentParameter(17, "Value", _percent);
            b.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, async v =>
            {
                _percent = v;
                await Changed();
            }));
            b.CloseComponent();
            return;
        }

        // Reached for fixed amount off and for any other type value.
        b.OpenComponent<MudNumericField<decimal?>>(19);
        b.AddComponentParameter(20, "Label", "Amount off each");
        b.AddComponentParameter(21, "Min", (decimal?)0.01m);
        b.AddComponentParameter(22, "Format", "N2");
        b.AddComponentParameter(23, "Variant", Variant.Outlined);
        b.AddComponentParameter(24, "Adornment", Adornment.Start);
        b.AddComponentParameter(25, "AdornmentText", PosCurrency);
        b.AddComponentParameter(26, "Value", _amount);
        b.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, async v =>
        {
            _amount = v;
            await Changed();
        }));
        b.CloseComponent();
    }

    private void PriorityField(RenderTreeBuilder b)
    {
        // Bounded to 0–100. The callback only stores the value and does not re-preview.
        b.OpenComponent<MudNumericField<int>>(0);
        b.AddComponentParameter(1, "Label", "Priority (when two specials cover one product)");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Min", 0);
        b.AddComponentParameter(4, "Max", 100);
        b.AddComponentParameter(5, "HelperText", "A special for chosen products beats a brand special, which beats a category.");
        b.AddComponentParameter(6, "Value", _priority);
        b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _priority = v));
        b.CloseComponent();
    }

    private void StartDateField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudDatePicker>(0);
        b.AddComponentParameter(1, "Label", "Starts");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "DateFormat", "d MMM yyyy");
        b.AddComponentParameter(4, "Date", _startDate);
        // Date and time edits only store the value. They change the window sent on preview and
        // save but do not re-run the preview themselves.
        b.AddComponentParameter(5, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _startDate = v));
        b.CloseComponent();
    }

    private void StartTimeField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudTimePicker>(0);
        b.AddComponentParameter(1, "Label", "at");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Time", _startTime);
        b.AddComponentParameter(4, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, v => _startTime = v));
        b.CloseComponent();
    }

    private void EndDateField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudDatePicker>(0);
        b.AddComponentParameter(1, "Label", "Ends");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "DateFormat", "d MMM yyyy");
        b.AddComponentParameter(4, "Clearable", true);
        b.AddComponentParameter(5, "HelperText", "Leave empty: no end");
        b.AddComponentParameter(6, "Date", _endDate);
        b.AddComponentParameter(7, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _endDate = v));
        b.CloseComponent();
    }

    private void EndTimeField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudTimePicker>(0);
        b.AddComponentParameter(1, "Label", "at");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        // No end date means no end time to choose. Input then sends a null end.
        b.AddComponentParameter(3, "Disabled", !_endDate.HasValue);
        b.AddComponentParameter(4, "Time", _endTime);
        b.AddComponentParameter(5, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, v => _endTime = v));
        b.CloseComponent();
    }

    private void PreviewSection(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "d-flex align-center gap-2 flex-wrap");

        b.OpenComponent<MudButton>(2);
        b.AddComponentParameter(3, "Variant", Variant.Outlined);
        b.AddComponentParameter(4, "Size", Size.Small);
        b.AddComponentParameter(5, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 4C7 4 2.73 7.11 1 11.5 2.73 15.89 7 19 12 19s9.27-3.11 11-7.5C21.27 7.11 17 4 12 4zm0 12.5c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z\"/>");
        // Clicking runs PreviewAsync directly, which shows a hint instead of calling the API if
        // Ready is false.
        b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewAsync));
        b.AddComponentParameter(7, "Disabled", _previewing);
        b.AddAttribute(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Show the prices")));
        b.CloseComponent();

        // For example, 1 row reads "1 product changes" and 3 rows read "3 products change".
        if (_preview is { } counted)
        {
            var count = counted.Products.Count;
            b.OpenElement(9, "span");
            b.AddAttribute(10, "class", "ix-muted");
            b.AddContent(11, $"{count} product{(count == 1 ? "" : "s")} change{(count == 1 ? "s" : "")}");
            b.CloseElement();
        }
        b.CloseElement();

        // The table appears only when the preview has rows. An empty preview gets the warning
        // below, and no preview shows just the button.
        if (_preview is { } preview && preview.Products.Count > 0)
        {
            b.OpenComponent<MudTable<SpecialPreviewRow>>(12);
            b.AddComponentParameter(13, "Items", preview.Products);
            b.AddComponentParameter(14, "Dense", true);
            b.AddComponentParameter(15, "Breakpoint", Breakpoint.Sm);
            b.AddComponentParameter(16, "Class", "transparent-table mt-2");
            b.AddComponentParameter(17, "Elevation", 0);
            // With more than six rows the table gets a fixed 260px height and scrolls under its
            // fixed header.
            b.AddComponentParameter(18, "Height", preview.Products.Count > 6 ? "260px" : null);
            b.AddComponentParameter(19, "FixedHeader", true);
            b.AddAttribute(20, "HeaderContent", (RenderFragment)PreviewHeader);
            // Adapts PreviewRow to the table's row template signature.
            b.AddAttribute(21, "RowTemplate", (RenderFragment<SpecialPreviewRow>)(row => cells => PreviewRow(cells, row)));
            b.CloseComponent();

            // The below-cost opt-in appears only when the server counted below-cost rows, and its
            // label uses the singular for exactly one.
            if (preview.BelowCost > 0)
            {
                b.OpenComponent<MudCheckBox<bool>>(22);
                b.AddComponentParameter(23, "Color", Color.Error);
                b.AddComponentParameter(24, "Label",
                    $"Sell below cost ({preview.BelowCost} product{(preview.BelowCost == 1 ? "" : "s")})");
                b.AddComponentParameter(25, "Value", _allowBelowCost);
                b.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _allowBelowCost = v));
                b.CloseComponent();
            }
        }
        else if (_preview is not null)
        {
            // A preview that came back with zero rows means the rule lowers no price.
            b.OpenComponent<MudAlert>(27);
            b.AddComponentParameter(28, "Severity", Severity.Warning);
            b.AddComponentParameter(29, "Dense", true);
            b.AddComponentParameter(30, "Class", "mt-2");
            b.AddAttribute(31, "ChildContent", (RenderFragment)(c =>
                c.AddContent(0, "No product gets a lower price from this special. Check the products and the price.")));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Uses seq through seq+2. Numeric columns are right-aligned, and a null text leaves the cell
    /// empty.
    /// </summary>
    private static void HeaderCell(RenderTreeBuilder b, int seq, string? text, bool right)
    {
        b.OpenComponent<MudTh>(seq);
        if (right)
            b.AddComponentParameter(seq + 1, "Style", "text-align:right");
        if (text is not null)
            b.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }

    private static void PreviewHeader(RenderTreeBuilder b)
    {
        HeaderCell(b, 0, "Product", false);
        HeaderCell(b, 3, "Normal", true);
        HeaderCell(b, 6, "Special", true);
        HeaderCell(b, 9, "Saving", true);
        // Empty header over the flags column that PreviewRow fills with below-cost and clash
        // notes.
        HeaderCell(b, 12, null, false);
    }

    /// <summary>
    /// Writes five cells in the same order as PreviewHeader: product, normal price, special price,
    /// saving and flags.
    /// </summary>
    private static void PreviewRow(RenderTreeBuilder b, SpecialPreviewRow row)
    {
        b.OpenComponent<MudTd>(0);
        b.AddComponentParameter(1, "DataLabel", "Product");
        b.AddAttribute(2, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, row.Name);
            // The brand is appended after " · " only when present.
            c.AddContent(1, string.IsNullOrEmpty(row.Brand) ? "" : " · " + row.Brand);
        }));
        b.CloseComponent();

        b.OpenComponent<MudTd>(3);
        b.AddComponentParameter(4, "DataLabel", "Normal");
        b.AddComponentParameter(5, "Style", "text-align:right");
        b.AddComponentParameter(6, "Class", "ix-num");
        b.AddAttribute(7, "ChildContent", (RenderFragment)(c => c.AddContent(0, Money.F(row.NormalPrice, 2))));
        b.CloseComponent();

        b.OpenComponent<MudTd>(8);
        b.AddComponentParameter(9, "DataLabel", "Special");
        b.AddComponentParameter(10, "Style", "text-align:right;font-weight:600");
        b.AddComponentParameter(11, "Class", "ix-num");
        b.AddAttribute(12, "ChildContent", (RenderFragment)(c => c.AddContent(0, Money.F(row.SpecialPrice, 2))));
        b.CloseComponent();

        b.OpenComponent<MudTd>(13);
        b.AddComponentParameter(14, "DataLabel", "Saving");
        b.AddComponentParameter(15, "Style", "text-align:right");
        b.AddComponentParameter(16, "Class", "ix-num");
        b.AddAttribute(17, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, Money.F(row.Saving, 2));
            c.AddContent(1, " (");
            // "0.#" keeps at most one decimal, so 12.345 shows as 12.3 and 10 shows as 10.
            c.AddContent(2, row.SavingPercent.ToString("0.#"));
            c.AddContent(3, "%)");
        }));
        b.CloseComponent();

        b.OpenComponent<MudTd>(18);
        b.AddComponentParameter(19, "DataLabel", "");
        b.AddAttribute(20, "ChildContent", (RenderFragment)(c =>
        {
            // Flags a row whose special price is under cost and shows the cost price beside it.
            if (row.BelowCost)
            {
                c.OpenComponent<MudChip<string>>(0);
                c.AddComponentParameter(1, "Size", (Size?)Size.Small);
                c.AddComponentParameter(2, "Color", (Color?)Color.Error);
                c.AddComponentParameter(3, "Variant", (Variant?)Variant.Text);
                c.AddAttribute(4, "ChildContent", (RenderFragment)(chip =>
                {
                    chip.AddContent(0, "Below cost (");
                    chip.AddContent(1, Money.F(row.CostPrice, 2));
                    chip.AddContent(2, ")");
                }));
                c.CloseComponent();
            }

            // A clash note, when present, is shown as small muted text under the chip.
            if (row.Clash is { } clash)
            {
                c.OpenElement(5, "div");
                c.AddAttribute(6, "class", "ix-muted");
                c.AddAttribute(7, "style", "font-size:.75rem");
                c.AddContent(8, clash);
                c.CloseElement();
            }
        }));
        b.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(316);
        // Cancel closes the dialog without a result.
        b.AddComponentParameter(317, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(318, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancel")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(321);
        b.AddComponentParameter(322, "Variant", Variant.Filled);
        b.AddComponentParameter(323, "Color", Color.Primary);
        // Disabled while a save is running.
        b.AddComponentParameter(324, "Disabled", _saving);
        b.AddComponentParameter(325, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddAttribute(326, "ChildContent", (RenderFragment)(c =>
            c.AddContent(0, _saving ? "Saving…" : Existing is null ? "Start special" : "Save changes")));
        b.CloseComponent();
    }


    // ─────────────────────── What the pickers offer ───────────────────────

    private string PosCurrency => PosLocale.Current.CurrencySymbol;

    /// <summary>
    /// Brands, from the products themselves — the same list the product form offers.
    /// </summary>
    private List<string> BrandList => _products
        .Select(p => p.Brand)
        .Where(b => !string.IsNullOrWhiteSpace(b))
        .Select(b => b.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(b => b)
        .ToList();

    /// <summary>
    /// Loads data before the first full render, since the pickers, search and brand list all read
    /// _products and _categories.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A null shop id is sent as an empty string.
        var shop = Session.ShopId ?? "";

        var products = await Products.GetAllAsync(shop);
        // Inactive products are dropped here, so they cannot be searched or added.
        _products = products.Where(p => p.IsActive).OrderBy(p => p.Name).ToList();

        // A failed category load leaves _categories empty and the dialog still opens.
        try
        {
            var categories = await Categories.GetAllAsync(shop);
            _categories = categories.ToList();
        }
        catch { }

        if (Existing is { } s)
        {
            _name = s.Name;
            _scope = s.Scope;
            _type = s.Type;
            _price = s.PromoPrice;
            // A stored zero becomes null so the field shows empty rather than 0.
            _percent = s.DiscountPercent > 0 ? s.DiscountPercent : null;
            _amount = s.DiscountAmount > 0 ? s.DiscountAmount : null;
            _priority = s.Priority;
            // ToList copies the collections, so edits in the dialog leave Existing's lists
            // untouched.
            _productIds = s.ProductIds.ToList();
            _brands = s.Brands.ToList();
            _categoryIds = s.CategoryIds.ToList();

            // Show the window in the shop's view.
            var starts = ShopDay.ToShop(s.StartsAt);
            // The stored UTC start is shown as a shop-local date and time of day.
            _startDate = starts.Date;
            _startTime = starts.TimeOfDay;
            if (s.EndsAt is { } e)
            {
                var ends = ShopDay.ToShop(e);
                _endDate = ends.Date;
                _endTime = ends.TimeOfDay;
            }
            else
            {
                // No stored end leaves the end date empty, and _endTime keeps its 23:59 default.
                _endDate = null;
            }

            // An existing special is previewed straight away so the admin sees its current effect.
            await PreviewAsync();
        }
    }


    // ─────────────────────── The pickers ───────────────────────


    /// <summary>Products not already in the list — type to find one.</summary>
    private Task<IEnumerable<ProductDto>> SearchProducts(string? text, CancellationToken _)
    {
        // A null or blank query returns the first 12 unchosen products in name order.
        var q = (text ?? "").Trim();
        // Products already chosen are left out so they cannot be added twice.
        IEnumerable<ProductDto> rows = _products.Where(p => !_productIds.Contains(p.Id));

        // Name, SKU and part text match without regard to case, while the barcode must match
        // exactly as typed.
        if (q.Length > 0)
            rows = rows.Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || p.SKU.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || (p.Barcode?.Contains(q) ?? false)
                                || p.MatchesPartText(q));

        // Returns at most 12 products, matching the picker's MaxItems.
        return Task.FromResult(rows.Take(12));
    }

    private async Task AddProduct(ProductDto? p)
    {
        // Ignores a cleared selection (null) and a product that is already chosen.
        if (p is null || _productIds.Contains(p.Id)) return;
        _productIds.Add(p.Id);

        // Name a special for the thing it's for, until someone names it themselves.
        if (string.IsNullOrWhiteSpace(_name))
            _name = p.Name + " special";

        // Adding a product can make the rule Ready, which triggers the first automatic preview.
        await Changed();
    }

    private Task RemoveProduct(string id)
    {
        // Removing the last product makes Ready false, so Changed clears the preview without
        // fetching a new one.
        _productIds.Remove(id);
        return Changed();
    }

    /// <summary>Anything about the rule changed — the preview is stale.</summary>
    private async Task Changed()
    {
        // A fixed price needs specific products (you can't set "one price for every
        // lubricant" — they cost different amounts).
        if (_scope is not SpecialScope.SpecificProducts && _type == SpecialDiscountType.FixedPrice)
            _type = SpecialDiscountType.PercentageOff;

        // Cleared before the Ready check, so an incomplete rule shows no preview rather than an
        // outdated one.
        _preview = null;
        // Previews automatically only when complete. Otherwise the user sees no snackbar.
        if (Ready()) await PreviewAsync();
    }

    private bool Ready()
    {
        // The price has to be positive for the current type. Any type other than fixed price or
        // percentage is checked against _amount.
        var hasPrice = _type switch
        {
            SpecialDiscountType.FixedPrice => _price.GetValueOrDefault() > 0,
            SpecialDiscountType.PercentageOff => _percent.GetValueOrDefault() > 0,
            _ => _amount.GetValueOrDefault() > 0,
        };
        // Every scope except the three picker scopes counts as having a target.
        var hasObject = _scope switch
        {
            SpecialScope.SpecificProducts => _productIds.Count > 0,
            SpecialScope.Brands => _brands.Any(),
            SpecialScope.Categories => _categoryIds.Any(),
            _ => true,
        };
        // For example, specific products with two ids but an empty price returns false.
        return hasPrice && hasObject;
    }

    /// <summary>
    /// Builds the request from the fields. The value for the unselected discount types is sent as
    /// null, and the four arguments after priority are passed as null. The start is shop date plus
    /// time converted to UTC, using midnight if the time is empty and the current UTC time if the
    /// date is empty. An end date of 5 Mar with no time becomes 5 Mar 23:59 shop time, then UTC.
    /// </summary>
    private SpecialInput Input() => new(
        _name.Trim(),
        _type,
        _scope,
        _type == SpecialDiscountType.FixedPrice ? _price : null,
        _type == SpecialDiscountType.PercentageOff ? _percent : null,
        _type == SpecialDiscountType.FixedAmountOff ? _amount : null,
        _productIds,
        _brands.ToList(),
        _categoryIds.ToList(),
        _startDate is { } day
            ? ShopDay.ToUtc(day.Date + (_startTime ?? TimeSpan.Zero))
            : DateTime.UtcNow,
        _endDate is { } d ? ShopDay.ToUtc(d.Date + (_endTime ?? new TimeSpan(23, 59, 0))) : null,
        _priority,
        null, null, null, null,
        AllowBelowCost: _allowBelowCost);


    /// <summary>
    /// Sends the current rule to the preview endpoint and stores the returned rows in _preview for
    /// PreviewSection to render.
    /// </summary>
    private async Task PreviewAsync()
    {
        // Called from the button, so an incomplete rule gets a hint instead of a request.
        if (!Ready())
        {
            Snackbar.Add("Choose the products and the special price first.", Severity.Info);
            return;
        }

        _previewing = true;
        try
        {
            // Replaces the name with "Preview" when blank, so an unnamed rule can still be
            // previewed.
            var response = await Api.PreviewAsync(Session.ShopId ?? "",
                Input() with { Name = string.IsNullOrWhiteSpace(_name) ? "Preview" : _name });
            // Stored even when the call fails, so a null result hides the table and the zero-rows
            // warning.
            _preview = response.Data;
            if (!response.Success)
                Snackbar.Add(response.Message ?? "Couldn't preview.", Severity.Warning);
        }
        catch (Exception ex)
        {
            Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error);
        }
        // Runs after both success and a caught exception, re-enabling the preview button.
        _previewing = false;
    }

    private async Task SaveAsync()
    {
        // A name is required to save but not to preview.
        if (string.IsNullOrWhiteSpace(_name))
        {
            Snackbar.Add("Give the special a name.", Severity.Warning);
            return;
        }

        _saving = true;
        try
        {
            // A null Existing means create. Otherwise the special is updated under Existing.Id.
            var response = Existing is null
                ? await Api.CreateAsync(Session.ShopId ?? "", Input())
                : await Api.UpdateAsync(Session.ShopId ?? "", Existing.Id, Input());

            // On failure the dialog stays open. A BELOW_COST error re-runs the preview, which
            // shows the below-cost rows and the checkbox that allows selling below cost.
            if (!response.Success)
            {
                Snackbar.Add(response.Message ?? "Couldn't save the special.", Severity.Error);
                // The preview shows the rows a below-cost special would make — useful
                // information, so keep it on screen.
                if (response.ErrorCode == "BELOW_COST")
                    await PreviewAsync();
                return;
            }

            // Say when it BECOMES usable — not that it's "active" in whatever state the
            // admin left the form in, which contradicts itself ("Increase Sale active",
            // in red) when the start date is in the future.
            Snackbar.Add(
                response.Data?.Phase == SpecialPhase.Scheduled
                    ? $"“{_name}” starts {ShopDay.ToShop(response.Data.StartsAt):d MMM HH:mm}"
                    : $"“{_name}” is on — every till uses the special price now",
                Severity.Success);
            // Returns the saved special to the caller through the dialog result.
            MudDialog.Close(DialogResult.Ok(response.Data));
        }
        catch (Exception ex)
        {
            Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error);
        }
        finally
        {
            // Resets in finally, so the save button is usable again after any outcome, including
            // an early return.
            _saving = false;
        }
    }
}
