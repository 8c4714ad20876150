/*
 * Blazor admin page that creates a product or edits an existing one, with its whole layout built
 * in C# in BuildRenderTree. OnInitializedAsync loads the shop's categories and its margin and VAT
 * settings. On the edit route it then copies the matching product into the private fields. Each
 * input writes one of those fields through Bind, which re-renders the page, so the margin text,
 * price suggestion, re-price nudge and emoji preview are recomputed from the fields on every
 * render. Save checks the name and price, packs the fields into an UpdateProductRequest or a
 * CreateProductRequest, and returns to the product list when the service returns a result. The
 * layout is split into section methods placed in a wide main column and a narrow side column.
 * Small static helpers build the repeated components, each using a fixed run of render sequence
 * numbers from the value it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Admin.Shared.Shared.Components.Cards;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Products.Pages;

/// <summary>
/// One component serves both routes. Only the edit route supplies ProductId, and that is what
/// switches the page between create and edit behaviour.
/// </summary>
[Route("/admin/products/new")]
[Route("/admin/products/{ProductId}/edit")]
public class ProductFormPage : ComponentBase
{
    /// <summary>
    /// Bound from the route segment on the edit route and left null on the new-product route.
    /// </summary>
    [Parameter] public string? ProductId { get; set; }
    /// <summary>
    /// True for any non-empty id. Every create/edit branch in loading, rendering and saving reads
    /// this flag rather than the parameter itself.
    /// </summary>
    private bool _edit => !string.IsNullOrEmpty(ProductId);

    /// <summary>
    /// Injected by the framework before OnInitializedAsync runs. The null! initialisers only
    /// satisfy nullable analysis and are never the values actually used.
    /// </summary>
    [Inject] private IProductService ProductService { get; set; } = null!;
    [Inject] private ICategoryService CategoryService { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// The session supplies the ShopId used for every load and for the create request. It also
    /// supplies the BusinessType that decides whether the parts panel opens by default.
    /// </summary>
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IShopService ShopService { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render shows the skeleton instead of empty inputs. It is cleared at
    /// the end of OnInitializedAsync.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set for the duration of Save. It disables the save and cancel buttons and swaps the save
    /// label to "Saving…".
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Text fields start as empty strings, not null, so the Length checks in Save and
    /// HasPartsDetails and the Trim calls never meet null.
    /// </summary>
    private string _name = "";
    private string _description = "";
    private string _sku = "";
    private string _barcode = "";
    /// <summary>
    /// Holds the tags as one comma-joined string, as loaded in edit mode, for the tags text box.
    /// </summary>
    private string _tags = "";

    // Parts & fitment (hardware) – kept in a collapsed panel for other businesses,
    // opened automatically once a spare has any of it filled in.
    private string _brand = "";
    /// <summary>
    /// Maker's part number. It is trimmed when it goes into either request.
    /// </summary>
    private string _partNumber = "";
    private string _altNumbers = "";   // comma-separated in the UI
    private string _oemNumbers = "";   // comma-separated in the UI
    /// <summary>
    /// Typed as one comma-separated string. At save it becomes a list through Split, the same as
    /// the alternative and OEM numbers.
    /// </summary>
    private string _extraBarcodes = "";
    /// <summary>
    /// Shelf or bin text, trimmed on save.
    /// </summary>
    private string _location = "";
    /// <summary>
    /// Rows edited in place by FitmentRows. Rows without both make and model stay in this list
    /// while editing and are dropped only by Fitments() when the request is built.
    /// </summary>
    private List<VehicleFitmentDto> _fitments = new();
    /// <summary>
    /// Reorder level and quantity are edited in the parts panel and sent with both create and
    /// update requests.
    /// </summary>
    private int _reorderLevel;
    private int _reorderQty;
    /// <summary>
    /// Also counts towards HasPartsDetails, so a discontinued product opens the parts panel even
    /// with no other parts data.
    /// </summary>
    private bool _discontinued;

    // VAT rate and mode — pricing is set VAT-inclusive, so the margin the
    // shopkeeper sees is net of that VAT
    private decimal _vatRate = 15m;
    /// <summary>
    /// With _vatRate and _vatRegistered, these are defaults used until shop settings load. They are
    /// replaced from settings.Tax when the settings call succeeds, and they feed every price and
    /// margin calculation.
    /// </summary>
    private bool _vatInclusive = true;
    private bool _vatRegistered = true;
    /// <summary>
    /// Sent as ReorderThreshold in the create request. It is edited as "Low stock alert" in the
    /// inventory card.
    /// </summary>
    private int _lowStockThreshold = 10;
    /// <summary>
    /// Bound to the visibility select in the status card.
    /// </summary>
    private bool _isActive = true;
    /// <summary>
    /// Holds either an "emoji:" marker, another non-empty value loaded from an existing product
    /// (shown as an image), or null. CurrentEmoji tells these cases apart.
    /// </summary>
    private string? _imageUrl;

    /// <summary>
    /// Null means no category. Requests send it as an empty string, and Pricing.TargetFor also
    /// receives it to look up a category margin.
    /// </summary>
    private string? _categoryId;
    /// <summary>
    /// Set by SetEmoji when the picker text is rejected. A non-null value puts the emoji field into
    /// its error state.
    /// </summary>
    private string? _emojiError;
    /// <summary>
    /// Filled once at initialisation. It feeds both the category select options and the margin
    /// target lookup.
    /// </summary>
    private List<CategoryDto> _categories = new();

    /// <summary>SA fuel choices for compatibility fields.</summary>
    private static readonly string[] Fuels = ["Petrol", "Diesel", "Hybrid", "Electric", "LPG"];

    /// <summary>One-tap emoji choices under the picker.</summary>
    private static readonly string[] QuickEmoji =
    [
        "🥤", "🍞", "🥛", "🍿", "🍬", "🍫", "🍪", "🍲", "🌽", "🧂", "🥚", "🍗",
        "🧼", "🧻", "🪥", "💊", "💡", "🔌", "🔒", "📱", "⚡", "🍺", "🧴", "🛒"
    ];

    /// <summary>Kitchen station the item is routed to.</summary>
    private string? _prepStation;
    /// <summary>
    /// Edited only while a prep station is chosen, because the field is disabled when _prepStation
    /// is null. ApplyPreset sets it together with the station.
    /// </summary>
    private int _prepTimeMinutes;

    // Pricing & cost
    private decimal _price;
    /// <summary>
    /// Cost price entered or loaded. It is the input for the suggested price, the current margin
    /// and the below-cost loss figure.
    /// </summary>
    private decimal _cost;
    /// <summary>
    /// The product's own target margin. Null or any value of zero or less means no override: the
    /// category or shop target applies and the requests send no own margin.
    /// </summary>
    private decimal? _ownMargin;
    /// <summary>
    /// Shop-wide default target from settings. It stays 0 when the settings load fails or returns
    /// nothing.
    /// </summary>
    private decimal _shopMargin;
    /// <summary>
    /// Cost and price as loaded for an existing product (zero on create). They are the baseline
    /// CostChangedSuggestion compares against. UsePrice later moves the price baseline.
    /// </summary>
    private decimal _originalCost;
    private decimal _originalPrice;
    /// <summary>
    /// Set by the "Keep" button. It hides both the re-price nudge and the general suggestion until
    /// UsePrice clears it.
    /// </summary>
    private bool _keepPrice;
    /// <summary>
    /// Last delivery cost and time from the loaded product. They are shown only as helper text
    /// under the cost field and never sent back.
    /// </summary>
    private decimal? _lastGrnCost;
    private DateTime? _lastGrnAt;
    /// <summary>
    /// Edited only in edit mode, because the lock switch is rendered only when _edit is true, and
    /// sent only in the update request.
    /// </summary>
    private bool _costLocked;
    /// <summary>
    /// One of "Standard", "ZeroRated" or "Exempt", the three values offered by the tax select in
    /// the pricing card.
    /// </summary>
    private string _taxCategory = "Standard";
    /// <summary>
    /// Opening stock. Its field appears only on create and it is sent only in the create request.
    /// </summary>
    private int _initialStock;

    /// <summary>
    /// Marker stored in _imageUrl to mark an emoji rather than an image address. For example
    /// "emoji:🍞" makes CurrentEmoji "🍞", while a bare "emoji:" is not longer than the prefix, so
    /// CurrentEmoji is null.
    /// </summary>
    private const string EmojiPrefix = "emoji:";

    /// <summary>
    /// SVG inner markup strings passed as the Icon or StartIcon parameter of MudBlazor components
    /// throughout the layout.
    /// </summary>
    private const string IconProduct = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M14,14h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,13.55,14.55,14,14,14z M20,7H4V4 h16V7z\"/></g>";
    private const string IconBack = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";
    private const string IconRestaurant = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 6v6c0 1.1.9 2 2 2h1v7c0 .55.45 1 1 1s1-.45 1-1V3.13c0-.65-.61-1.13-1.24-.98C17.6 2.68 16 4.51 16 6zm-5 3H9V3c0-.55-.45-1-1-1s-1 .45-1 1v6H5V3c0-.55-.45-1-1-1s-1 .45-1 1v6c0 2.21 1.79 4 4 4v8c0 .55.45 1 1 1s1-.45 1-1v-8c2.21 0 4-1.79 4-4V3c0-.55-.45-1-1-1s-1 .45-1 1v6z\"/>";
    private const string IconCheck = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM9.29 16.29 5.7 12.7c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L10 14.17l6.88-6.88c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41l-7.59 7.59c-.38.39-1.02.39-1.41 0z\"/>";
    private const string IconInfo = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 15c-.55 0-1-.45-1-1v-4c0-.55.45-1 1-1s1 .45 1 1v4c0 .55-.45 1-1 1zm1-8h-2V7h2v2z\"/>";
    private const string IconDelete = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM18 4h-2.5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";
    private const string IconAdd = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string IconSparkle = "<g><rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\"/></g><g><g><path d=\"M19.46,8l0.79-1.75L22,5.46c0.39-0.18,0.39-0.73,0-0.91l-1.75-0.79L19.46,2c-0.18-0.39-0.73-0.39-0.91,0l-0.79,1.75 L16,4.54c-0.39,0.18-0.39,0.73,0,0.91l1.75,0.79L18.54,8C18.72,8.39,19.28,8.39,19.46,8z M11.5,9.5L9.91,6 C9.56,5.22,8.44,5.22,8.09,6L6.5,9.5L3,11.09c-0.78,0.36-0.78,1.47,0,1.82l3.5,1.59L8.09,18c0.36,0.78,1.47,0.78,1.82,0l1.59-3.5 l3.5-1.59c0.78-0.36,0.78-1.47,0-1.82L11.5,9.5z M18.54,16l-0.79,1.75L16,18.54c-0.39,0.18-0.39,0.73,0,0.91l1.75,0.79L18.54,22 c0.18,0.39,0.73,0.39,0.91,0l0.79-1.75L22,19.46c0.39-0.18,0.39-0.73,0-0.91l-1.75-0.79L19.46,16 C19.28,15.61,18.72,15.61,18.54,16z\"/></g></g>";
    private const string IconPizza = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C9.01 2 6.28 3.08 4.17 4.88c-.71.61-.86 1.65-.4 2.46l7.36 13.11c.38.68 1.36.68 1.74 0l7.36-13.11c.46-.81.31-1.86-.4-2.46C17.73 3.09 14.99 2 12 2zM7 7c0-1.1.9-2 2-2s2 .9 2 2-.9 2-2 2-2-.9-2-2zm5 8c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";
    private const string IconBar = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 4.45c0-.8-.65-1.45-1.45-1.45H4.45C3.65 3 3 3.65 3 4.45c0 .35.13.7.37.96L11 14v5H7c-.55 0-1 .45-1 1s.45 1 1 1h10c.55 0 1-.45 1-1s-.45-1-1-1h-4v-5l7.63-8.59c.24-.26.37-.61.37-.96zM7.43 7L5.66 5h12.69l-1.78 2H7.43z\"/>";
    private const string IconCafe = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 3H6c-1.1 0-2 .9-2 2v8c0 2.21 1.79 4 4 4h6c2.21 0 4-1.79 4-4v-3h2c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 5h-2V5h2v3zM3 21h16c.55 0 1-.45 1-1s-.45-1-1-1H3c-.55 0-1 .45-1 1s.45 1 1 1z\"/>";
    private const string IconIceCream = "<g><rect fill=\"none\" height=\"24\" width=\"24\" y=\"0\"/></g><g><g><path d=\"M18.38,6.24C17.79,3.24,15.14,1,12,1S6.21,3.24,5.62,6.24C4.08,6.81,3,8.29,3,10c0,2.21,1.79,4,4,4 c0.12,0,0.23-0.02,0.34-0.02l3.83,7.31c0.38,0.72,1.41,0.71,1.78-0.01l3.73-7.31C16.79,13.98,16.89,14,17,14c2.21,0,4-1.79,4-4 C21,8.29,19.92,6.81,18.38,6.24z M12.05,18.63l-2.73-5.21C10.15,13.79,11.06,14,12,14c0.95,0,1.88-0.21,2.72-0.6L12.05,18.63z\"/></g></g>";
    private const string IconSave = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.59 3.59c-.38-.38-.89-.59-1.42-.59H5c-1.11 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V7.83c0-.53-.21-1.04-.59-1.41l-2.82-2.83zM12 19c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm1-10H7c-1.1 0-2-.9-2-2s.9-2 2-2h6c1.1 0 2 .9 2 2s-.9 2-2 2z\"/>";

    /// <summary>
    /// True when any parts text field is non-empty, any fitment row exists or the discontinued
    /// switch is on. For example, a brand of "NGK" with everything else blank gives a total length
    /// of 3, which is above 0, so it is true. A single blank fitment row also makes it true.
    /// </summary>
    private bool HasPartsDetails =>
        _brand.Length + _partNumber.Length + _altNumbers.Length + _oemNumbers.Length
            + _extraBarcodes.Length + _location.Length > 0
        || _fitments.Count > 0 || _discontinued;

    /// <summary>
    /// Splits on commas, semicolons and newlines, trimming each piece and dropping empty ones. For
    /// example "A1, B2;;C3\n" becomes ["A1", "B2", "C3"], and an empty string becomes an empty
    /// list.
    /// </summary>
    private static List<string> Split(string s) =>
        s.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// The emoji inside the stored marker, or null when there is none.
    /// </summary>
    private string? CurrentEmoji =>
        _imageUrl is { } v && v.StartsWith(EmojiPrefix, StringComparison.Ordinal) && v.Length > EmojiPrefix.Length
            ? v[EmojiPrefix.Length..]
            : null;

    /// <summary>
    /// Validates the picker input and stores it. Clearing it on an existing product keeps
    /// the current choice, so an edit cannot wipe a saved emoji just by emptying the box.
    /// </summary>
    private void SetEmoji(string? value)
    {
        // Null input is treated as empty text, and surrounding spaces are ignored before any
        // check.
        var text = (value ?? "").Trim();
        // Any earlier error is cleared first, so a valid entry or an empty box removes the red
        // error state on the next render.
        _emojiError = null;
        if (text.Length == 0)
        {
            // On create, clearing sets the value back to null, so no picture is sent. On edit it
            // returns with _imageUrl untouched.
            if (!_edit) _imageUrl = null;
            return;
        }
        // StringInfo counts user-perceived text elements rather than chars. A multi-char emoji
        // therefore counts as one element, while "ab" counts as two and is rejected.
        var info = new System.Globalization.StringInfo(text);
        // The letter-or-digit test rejects single characters such as "a" or "7", which pass the
        // one-element check. It also rejects a keycap emoji, because that contains its digit. On
        // rejection _imageUrl keeps its previous value.
        if (info.LengthInTextElements != 1 || text.Any(char.IsLetterOrDigit))
        {
            _emojiError = "Use a single emoji, not letters";
            return;
        }
        // Stored with the prefix so CurrentEmoji and the save logic can tell it apart from any
        // image address.
        _imageUrl = EmojiPrefix + text;
    }

    // Resolved category-then-shop target, so every element below agrees.
    private (decimal Target, string Source, CategoryDto? Category) Target =>
        Pricing.TargetFor(_ownMargin, _categoryId, _categories, _shopMargin);
    /// <summary>
    /// Short form of the resolved target, used by Suggested, the advice texts and the colour
    /// choice. It includes the product's own margin when one is set.
    /// </summary>
    private decimal TargetMargin => Target.Target;

    /// <summary>
    /// Helper text under the margin field, describing what the fallback target would be.
    /// </summary>
    private string MarginHelp
    {
        get
        {
            // Passes null instead of _ownMargin so the description always names the category or
            // shop target that applies once the product's own margin is cleared.
            var (target, source, category) = Pricing.TargetFor(null, _categoryId, _categories, _shopMargin);
            // Only the "category" and "shop" source values get a description. Any other source is
            // shown as having no target.
            var desc = source switch
            {
                "category" => $"the {category!.Name} category's {target:0.#}%",
                "shop" => $"the shop default, {target:0.#}%",
                _ => "no target yet",
            };
            // A null or zero own margin fails the `> 0` pattern, so both get the "Empty ="
            // wording.
            return _ownMargin is > 0
                ? $"This product only. Clear it to use {desc}."
                : $"Empty = {desc}.";
        }
    }

    /// <summary>Sell price that delivers the target margin on the current cost.</summary>
    private decimal? Suggested => Pricing.Suggest(_cost, TargetMargin, _vatRate, _vatInclusive, _vatRegistered);

    /// <summary>Gross margin the entered price gives, net of VAT. Negative = losing money.</summary>
    private decimal? CurrentMargin => Pricing.MarginOf(_price, _cost, _vatRate, _vatInclusive, _vatRegistered);

    /// <summary>Selling price before VAT is added back, for the below-cost warning.</summary>
    private decimal NetPrice =>
        _vatRegistered && _vatInclusive && _vatRate > 0 ? _price / (1 + _vatRate / 100m) : _price;

    /// <summary>A cost change on an existing priced product, for the re-price nudge.</summary>
    private decimal? CostChangedSuggestion
    {
        // Returns a price only for an edited product that had a cost when loaded, whose cost has
        // since changed, and whose price the user has neither edited nor chosen to keep.
        get
        {
            // For example: loaded with cost 50 and price 80, cost now typed as 60, price still 80.
            // Every guard passes and the suggestion is computed. Typing any other price makes
            // _price differ from _originalPrice, which hides this nudge.
            if (!_edit || _keepPrice || _originalCost <= 0 || _cost == _originalCost || _price != _originalPrice)
                return null;
            var suggested = Suggested;
            // A suggestion equal to the current price is suppressed, so the nudge disappears once
            // the price already matches the target.
            return suggested is { } s && s != _price ? s : null;
        }
    }

    /// <summary>
    /// Applies a suggested price from either advice button.
    /// </summary>
    private void UsePrice(decimal p)
    {
        _price = p;
        // Moving the baseline price along with _price keeps the price-unchanged guard in
        // CostChangedSuggestion satisfied. The suggestion now equals the price, so both the nudge
        // and the plain suggestion stop showing.
        _originalPrice = p;
        // Clearing the keep flag lets later cost changes produce suggestions again.
        _keepPrice = false;
    }

    /// <summary>
    /// Runs once when the page starts. It loads data in a fixed order and then clears the loading
    /// flag.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // With no shop in the session, an empty id is passed to every service call.
        var shopId = Session.ShopId ?? "";
        // Loaded outside the try block, so a failure here is not caught in this method. In that
        // case _loading is never cleared.
        _categories = await CategoryService.GetAllAsync(shopId);
        try
        {
            // Any exception from the settings call is swallowed. The field defaults stay: 15% VAT,
            // VAT-inclusive, registered, and a shop margin of 0.
            var settings = await ShopService.GetSettingsAsync(shopId);
            if (settings is not null)
            {
                _shopMargin = settings.TargetMarginPercent;
                _vatRate = settings.Tax.DefaultTaxRate;
                _vatInclusive = settings.Tax.TaxInclusive;
                _vatRegistered = settings.Tax.Registered;
            }
        }
        catch { /* no default to suggest from */ }
        // Only the edit route loads a product. Create mode keeps the field defaults.
        if (_edit)
        {
            // Fetches the shop's full product list and picks the match by id.
            var products = await ProductService.GetAllAsync(shopId);
            var p = products.FirstOrDefault(x => x.Id == ProductId);
            // An unknown id sends the user back to the list. It returns before _loading is
            // cleared, so the skeleton stays until navigation completes.
            if (p is null) { Nav.NavigateTo("/admin/products"); return; }
            _name = p.Name;
            _description = p.Description ?? "";
            _sku = p.SKU;
            _barcode = p.Barcode ?? "";
            _price = p.Price;
            _cost = p.CostPrice;
            // Cost and price are copied twice: once as editable values and once as the baseline
            // for the re-price nudge.
            _originalCost = p.CostPrice;
            _originalPrice = p.Price;
            _lastGrnCost = p.LastGrnUnitCost;
            _lastGrnAt = p.LastGrnReceivedAt;
            _costLocked = p.CostLocked;
            // A null stored margin leaves the field empty, so the category or shop target applies.
            _ownMargin = p.TargetMarginPercent;
            _taxCategory = p.TaxCategory;
            _categoryId = p.CategoryId;
            _imageUrl = p.ImageUrl;
            _isActive = p.IsActive;
            _lowStockThreshold = p.LowStockThreshold;
            // Lists are joined with ", " for text boxes. Save turns the part number and barcode
            // lists back into lists through Split.
            _tags = string.Join(", ", p.Tags);
            _prepStation = p.PrepStation;
            _prepTimeMinutes = p.PrepTimeMinutes;
            _brand = p.Brand ?? "";
            _partNumber = p.PartNumber ?? "";
            _location = p.Location ?? "";
            _altNumbers = string.Join(", ", p.AlternativePartNumbers);
            _oemNumbers = string.Join(", ", p.OemNumbers);
            _extraBarcodes = string.Join(", ", p.ExtraBarcodes);
            _reorderLevel = p.ReorderLevel;
            _reorderQty = p.ReorderQuantity;
            _discontinued = p.IsDiscontinued;
            // Each fitment is copied into a new DTO, so edits in the rows change only these copies
            // until Save sends them.
            _fitments = p.Fitments
                .Select(f => new VehicleFitmentDto
                {
                    Make = f.Make, Model = f.Model,
                    YearFrom = f.YearFrom, YearTo = f.YearTo,
                    EngineSize = f.EngineSize, EngineCode = f.EngineCode,
                    FuelType = f.FuelType, Variant = f.Variant, Notes = f.Notes
                }).ToList();
        }
        // Reached only when no redirect happened. The next render replaces the skeleton with the
        // form.
        _loading = false;
    }

    /// <summary>
    /// Pre-fill kitchen settings based on common hospitality product types.
    /// Admin can still adjust afterwards.
    /// </summary>
    private void ApplyPreset(string type)
    {
        // Unknown type strings fall through every case and change nothing.
        switch (type)
        {
            case "pizza":
                _prepStation = "Kitchen";
                _prepTimeMinutes = 15;
                break;
            case "drink":
                // The drink preset clears the station. That disables the prep-time field and shows
                // the no-print warning in the kitchen card.
                _prepStation = null;
                _prepTimeMinutes = 0;
                break;
            case "beverage":
                _prepStation = "Bar";
                _prepTimeMinutes = 3;
                break;
            case "cold":
                _prepStation = "Cold";
                _prepTimeMinutes = 5;
                break;
        }
    }

    /// <summary>
    /// Keeps only rows with both make and model filled. For example, a row with make "Toyota" and
    /// an empty model is left out of the request.
    /// </summary>
    private List<VehicleFitmentDto> Fitments() => _fitments
        .Where(f => !string.IsNullOrWhiteSpace(f.Make) && !string.IsNullOrWhiteSpace(f.Model)).ToList();

    private async Task Save()
    {
        // Validation shows a snackbar and returns before _saving is set, so nothing is sent and
        // the button stays enabled.
        if (string.IsNullOrWhiteSpace(_name)) { Snackbar.Add("Product name is required", Severity.Error); return; }
        if (_price <= 0) { Snackbar.Add("Selling price is required", Severity.Error); return; }
        // Set before the try block. The finally block clears it after success, failure or
        // exception. Exceptions are shown as a snackbar through ToUserMessage.
        _saving = true;
        try
        {
            if (_edit)
            {
                // Empty barcode and description become null. The image is sent only when it holds
                // an emoji marker, otherwise null. An own margin that is not above 0 is sent as 0.
                var req = new UpdateProductRequest(_name, _price, _cost, _categoryId ?? "", _barcode.Length > 0 ? _barcode : null,
                    _description.Length > 0 ? _description : null, _isActive, _prepStation, _prepTimeMinutes,
                    new ProductTaxDto { TaxType = _taxCategory }, _costLocked,
                    CurrentEmoji == null ? null : _imageUrl,
                    _ownMargin is > 0 ? _ownMargin : 0,
                    _brand.Trim(), _partNumber.Trim(), Split(_altNumbers), Split(_oemNumbers), Split(_extraBarcodes), Fitments(),
                    _discontinued, _location.Trim(), _reorderLevel, _reorderQty);
                // The id cannot be null here, because _edit is true only for a non-empty
                // ProductId.
                var updated = await ProductService.UpdateAsync(ProductId!, req);
                // A null result counts as failure. The user stays on the page with their edits
                // intact.
                if (updated is not null)
                {
                    Snackbar.Add("Product updated", Severity.Success);
                    Nav.NavigateTo("/admin/products");
                }
                else Snackbar.Add("Update failed", Severity.Error);
            }
            else
            {
                // Create also sends the shop id, SKU, opening stock and low-stock threshold.
                // Unlike update, an unset own margin goes as null.
                var req = new CreateProductRequest(
                    Session.ShopId ?? "", _name, _sku, _price, _cost, _categoryId ?? "",
                    _barcode.Length > 0 ? _barcode : null, _description.Length > 0 ? _description : null, _initialStock,
                    ReorderThreshold: _lowStockThreshold, PrepStation: _prepStation, PrepTimeMinutes: _prepTimeMinutes, TaxCategory: _taxCategory,
                    ImageUrl: CurrentEmoji == null ? null : _imageUrl,
                    TargetMarginPercent: _ownMargin is > 0 ? _ownMargin : null,
                    Brand: _brand.Trim(), PartNumber: _partNumber.Trim(),
                    AlternativePartNumbers: Split(_altNumbers), OemNumbers: Split(_oemNumbers),
                    ExtraBarcodes: Split(_extraBarcodes), Fitments: Fitments(), IsDiscontinued: _discontinued,
                    Location: _location.Trim(), ReorderLevel: _reorderLevel, ReorderQuantity: _reorderQty);
                // As with update, only a non-null result navigates away. A null result shows an
                // error.
                var created = await ProductService.CreateAsync(req);
                if (created is not null)
                {
                    Snackbar.Add("Product created", Severity.Success);
                    Nav.NavigateTo("/admin/products");
                }
                else Snackbar.Add("Create failed", Severity.Error);
            }
        }
        catch (Exception ex) { Snackbar.Add(ex.ToUserMessage(), Severity.Error); }
        finally { _saving = false; }
    }

    // ---- Layout ----

    private static RenderFragment Text(string text) => t => t.AddContent(0, text);

    /// <summary>
    /// Passing this as the receiver makes the framework re-render the page after each value change,
    /// which keeps the computed pricing text in step with the inputs.
    /// </summary>
    private EventCallback<T> Bind<T>(Action<T> set) => EventCallback.Factory.Create(this, set);

    /// <summary>
    /// Wraps a plain action as a click callback with the same re-render behaviour as Bind.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Uses sequence numbers seq to seq+3, so callers space their seq values to keep these clear of
    /// neighbouring numbers.
    /// </summary>
    private static void Heading(RenderTreeBuilder b, int seq, string text, string? cssClass)
    {
        b.OpenComponent<MudText>(seq);
        b.AddComponentParameter(seq + 1, "Typo", Typo.h6);
        // Without a class, seq+2 is simply skipped. Sequence numbers only need to be fixed per
        // call site, not contiguous.
        if (cssClass != null) b.AddComponentParameter(seq + 2, "Class", cssClass);
        b.AddAttribute(seq + 3, "ChildContent", Text(text));
        b.CloseComponent();
    }

    /// <summary>
    /// Like Heading, but the class is required and the text is caption style. It also uses seq to
    /// seq+3.
    /// </summary>
    private static void Caption(RenderTreeBuilder b, int seq, string text, string cssClass)
    {
        b.OpenComponent<MudText>(seq);
        b.AddComponentParameter(seq + 1, "Typo", Typo.caption);
        b.AddComponentParameter(seq + 2, "Class", cssClass);
        b.AddAttribute(seq + 3, "ChildContent", Text(text));
        b.CloseComponent();
    }

    /// <summary>
    /// Wraps a section method in a GlassCard. It uses seq to seq+2, with the class optional.
    /// </summary>
    private static void Card(RenderTreeBuilder b, int seq, string? cssClass, RenderFragment content)
    {
        b.OpenComponent<GlassCard>(seq);
        if (cssClass != null) b.AddComponentParameter(seq + 1, "Class", cssClass);
        b.AddAttribute(seq + 2, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// A grid cell that is always full width at xs and optionally narrower from sm. It uses seq to
    /// seq+4.
    /// </summary>
    private static void Item(RenderTreeBuilder b, int seq, int xs, int? sm, RenderFragment content, string? cssClass = null)
    {
        b.OpenComponent<MudItem>(seq);
        b.AddComponentParameter(seq + 1, "xs", xs);
        if (sm != null) b.AddComponentParameter(seq + 2, "sm", sm.Value);
        if (cssClass != null) b.AddComponentParameter(seq + 3, "Class", cssClass);
        b.AddAttribute(seq + 4, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// MudGrid wrapper using seq to seq+2 around the given cells.
    /// </summary>
    private static void Grid(RenderTreeBuilder b, int seq, int spacing, RenderFragment content)
    {
        b.OpenComponent<MudGrid>(seq);
        b.AddComponentParameter(seq + 1, "Spacing", spacing);
        b.AddAttribute(seq + 2, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Title and header render in every state. The form body renders only after loading.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The browser title combines the mode-dependent text with a fixed suffix.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _edit ? "Edit product" : "New product");
            title.AddContent(3, " — Tillpoint Admin");
        }));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", _edit ? "Edit product" : "New product");
        builder.AddComponentParameter(7, "Icon", IconProduct);
        builder.AddComponentParameter(8, "Subtitle", _edit ? "Update product details" : "Add a new product to your catalogue");
        // The header's action slot holds only the Back button, which leaves without saving.
        builder.AddAttribute(9, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(10);
            actions.AddComponentParameter(11, "Variant", Variant.Outlined);
            actions.AddComponentParameter(12, "Color", Color.Default);
            actions.AddComponentParameter(13, "StartIcon", IconBack);
            actions.AddComponentParameter(14, "OnClick", Click(() => Nav.NavigateTo("/admin/products")));
            actions.AddAttribute(15, "ChildContent", Text("Back"));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        // While loading, an 8-row skeleton is shown and the method returns, so no input reads
        // half-filled fields.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(17);
            builder.AddComponentParameter(18, "Rows", 8);
            builder.CloseComponent();
            return;
        }

        // Two columns: 8 of 12 width for the main column and 4 for the side column from md up,
        // stacked full width below that.
        Grid(builder, 19, 3, page =>
        {
            page.OpenComponent<MudItem>(22);
            page.AddComponentParameter(23, "xs", 12);
            page.AddComponentParameter(24, "md", 8);
            page.AddAttribute(25, "ChildContent", (RenderFragment)MainColumn);
            page.CloseComponent();

            // Side column numbering starts at 566, above the 26–565 range used inside MainColumn.
            // This keeps sequence numbers unique across the page.
            page.OpenComponent<MudItem>(566);
            page.AddComponentParameter(567, "xs", 12);
            page.AddComponentParameter(568, "md", 4);
            page.AddAttribute(569, "ChildContent", (RenderFragment)SideColumn);
            page.CloseComponent();
        });
    }

    /// <summary>
    /// Cards are stacked in order. Each seq value is the start of the range that its section method
    /// builds on.
    /// </summary>
    private void MainColumn(RenderTreeBuilder col)
    {
        Card(col, 26, null, BasicSection);
        Card(col, 74, "mt-3", PricingSection);
        Card(col, 228, "mt-3", InventorySection);
        Card(col, 268, "mt-3", KitchenSection);
        Card(col, 349, "mt-3", TagsSection);

        // The parts fields sit in a collapsible panel instead of a card.
        col.OpenComponent<MudExpansionPanels>(366);
        col.AddComponentParameter(367, "Class", "mt-3 glass-card");
        col.AddComponentParameter(368, "Elevation", 0);
        col.AddAttribute(369, "ChildContent", (RenderFragment)(panels =>
        {
            panels.OpenComponent<MudExpansionPanel>(370);
            panels.AddComponentParameter(371, "Text", "Parts details (optional)");
            // Opens when the product already has parts data or when the shop's business type is
            // "MotorSpares". Otherwise it starts collapsed.
            panels.AddComponentParameter(372, "Expanded", HasPartsDetails || Session.BusinessType == "MotorSpares");
            panels.AddAttribute(373, "ChildContent", (RenderFragment)PartsSection);
            panels.CloseComponent();
        }));
        col.CloseComponent();

        // Page-scoped CSS for fitment rows: seven equal columns for the seven inputs plus a 40px
        // column for the delete button. At 900px wide or less it collapses to two columns with a
        // divider under each row.
        col.AddMarkupContent(564, "<style>\r\n                .pf-fit { display: grid; grid-template-columns: repeat(7, minmax(0, 1fr)) 40px; gap: 8px; align-items: center; margin-bottom: 8px; }\r\n                @media (max-width: 900px) { .pf-fit { grid-template-columns: 1fr 1fr; padding-bottom: 8px; border-bottom: 1px solid var(--mud-palette-lines-default); } }\r\n            </style>");
    }

    /// <summary>
    /// Name, description, SKU and barcode.
    /// </summary>
    private void BasicSection(RenderTreeBuilder card)
    {
        Heading(card, 28, "Basic information", "mb-4");

        card.OpenComponent<MudTextField<string>>(34);
        card.AddComponentParameter(35, "Label", "Product name");
        // The Required flag only drives the field's own message. Save checks the name again on its
        // own.
        card.AddComponentParameter(36, "Required", true);
        card.AddComponentParameter(37, "RequiredError", "Product name is required");
        card.AddComponentParameter(38, "Variant", Variant.Outlined);
        card.AddComponentParameter(39, "Class", "mb-3");
        card.AddComponentParameter(40, "Value", _name);
        card.AddComponentParameter(41, "ValueChanged", Bind<string>(v => _name = v));
        card.CloseComponent();

        card.OpenComponent<MudTextField<string>>(43);
        card.AddComponentParameter(44, "Label", "Description");
        card.AddComponentParameter(45, "Variant", Variant.Outlined);
        card.AddComponentParameter(46, "Lines", 2);
        card.AddComponentParameter(47, "Class", "mb-3");
        card.AddComponentParameter(48, "Value", _description);
        card.AddComponentParameter(49, "ValueChanged", Bind<string>(v => _description = v));
        card.CloseComponent();

        // SKU and barcode share a row from sm up and stack on phones.
        Grid(card, 51, 2, grid =>
        {
            Item(grid, 54, 12, 6, cell =>
            {
                cell.OpenComponent<MudTextField<string>>(58);
                cell.AddComponentParameter(59, "Label", "SKU");
                cell.AddComponentParameter(60, "Variant", Variant.Outlined);
                cell.AddComponentParameter(61, "Value", _sku);
                cell.AddComponentParameter(62, "ValueChanged", Bind<string>(v => _sku = v));
                cell.CloseComponent();
            });
            Item(grid, 64, 12, 6, cell =>
            {
                cell.OpenComponent<MudTextField<string>>(68);
                cell.AddComponentParameter(69, "Label", "Barcode");
                cell.AddComponentParameter(70, "Variant", Variant.Outlined);
                cell.AddComponentParameter(71, "Value", _barcode);
                cell.AddComponentParameter(72, "ValueChanged", Bind<string>(v => _barcode = v));
                cell.CloseComponent();
            });
        });
    }

    /// <summary>
    /// Price, cost, target margin, advice text, cost lock (edit only) and tax category.
    /// </summary>
    private void PricingSection(RenderTreeBuilder card)
    {
        Heading(card, 77, "Pricing", "mb-4");

        Grid(card, 83, 2, grid =>
        {
            Item(grid, 86, 12, 6, cell =>
            {
                cell.OpenComponent<MudNumericField<decimal>>(90);
                // The label includes the currency symbol from Money.Symbol.
                cell.AddComponentParameter(91, "Label", "Selling price (" + Money.Symbol + ")");
                cell.AddComponentParameter(92, "Required", true);
                cell.AddComponentParameter(93, "Variant", Variant.Outlined);
                // Min 0 stops negative input. Save additionally rejects 0.
                cell.AddComponentParameter(94, "Min", 0m);
                cell.AddComponentParameter(95, "Format", "N2");
                cell.AddComponentParameter(96, "Value", _price);
                cell.AddComponentParameter(97, "ValueChanged", Bind<decimal>(v => _price = v));
                cell.CloseComponent();
            });

            Item(grid, 99, 12, 6, cell =>
            {
                // Helper text such as "Last delivery: <amount> each on 3 Mar", with the date part
                // included only when a delivery time is known. It is null when there was no
                // delivery.
                var lastDelivery = _lastGrnCost is { } lastCost
                    ? "Last delivery: " + Money.F(lastCost, 2) + " each"
                        + (_lastGrnAt is { } at ? $" on {at.ToLocalTime():d MMM}" : "")
                    : null;
                cell.OpenComponent<MudNumericField<decimal>>(103);
                cell.AddComponentParameter(104, "Label", "Cost price (" + Money.Symbol + ")");
                cell.AddComponentParameter(105, "Variant", Variant.Outlined);
                cell.AddComponentParameter(106, "Min", 0m);
                cell.AddComponentParameter(107, "Format", "N2");
                cell.AddComponentParameter(108, "HelperText", lastDelivery);
                cell.AddComponentParameter(109, "Value", _cost);
                cell.AddComponentParameter(110, "ValueChanged", Bind<decimal>(v => _cost = v));
                cell.CloseComponent();
            });

            Item(grid, 112, 12, 6, cell =>
            {
                // A nullable field, so clearing it sets _ownMargin to null and the inherited
                // target takes over.
                cell.OpenComponent<MudNumericField<decimal?>>(116);
                cell.AddComponentParameter(117, "Label", "Target margin (%)");
                cell.AddComponentParameter(118, "Variant", Variant.Outlined);
                cell.AddComponentParameter(119, "Min", (decimal?)0m);
                cell.AddComponentParameter(120, "Max", (decimal?)95m);
                cell.AddComponentParameter(121, "Clearable", true);
                // When a target is resolved, the empty field shows it as a placeholder, for
                // example "30".
                cell.AddComponentParameter(122, "Placeholder", Target.Source != null ? $"{Target.Target:0.#}" : null);
                cell.AddComponentParameter(123, "HelperText", MarginHelp);
                cell.AddComponentParameter(124, "Value", _ownMargin);
                cell.AddComponentParameter(125, "ValueChanged", Bind<decimal?>(v => _ownMargin = v));
                cell.CloseComponent();
            });

            // Full-width cell holding the re-price nudge, suggestion, margin line and no-target
            // hint.
            Item(grid, 127, 12, null, PriceAdvice);

            // The cost lock is offered only when editing.
            if (_edit)
            {
                Item(grid, 197, 12, null, cell =>
                {
                    cell.OpenComponent<MudSwitch<bool>>(200);
                    cell.AddComponentParameter(201, "Color", Color.Primary);
                    cell.AddComponentParameter(202, "Label", "Lock cost price");
                    cell.AddComponentParameter(203, "Value", _costLocked);
                    cell.AddComponentParameter(204, "ValueChanged", Bind<bool>(v => _costLocked = v));
                    cell.CloseComponent();

                    cell.OpenComponent<MudText>(206);
                    cell.AddComponentParameter(207, "Typo", Typo.caption);
                    cell.AddComponentParameter(208, "Class", "d-block");
                    cell.AddComponentParameter(209, "Style", "color:var(--mud-palette-text-secondary);margin-top:-4px");
                    // The caption text follows the switch state on each render.
                    cell.AddAttribute(210, "ChildContent", Text(_costLocked
                        ? "Deliveries won't change this cost. Their price still shows above."
                        : "Each delivery averages its cost with the stock you already have (weighted by quantity)."));
                    cell.CloseComponent();
                });
            }

            Item(grid, 212, 12, null, cell =>
            {
                // The label comes from the current locale's tax name.
                cell.OpenComponent<MudSelect<string>>(215);
                cell.AddComponentParameter(216, "Label", PosLocale.Current.TaxName);
                cell.AddComponentParameter(217, "Variant", Variant.Outlined);
                cell.AddComponentParameter(218, "Dense", true);
                cell.AddComponentParameter(219, "HelperText", "Zero-rated staples (e.g. brown bread, maize meal, milk) carry no VAT; the receipt marks them *");
                cell.AddComponentParameter(220, "Value", _taxCategory);
                cell.AddComponentParameter(221, "ValueChanged", Bind<string>(v => _taxCategory = v));
                cell.AddAttribute(222, "ChildContent", (RenderFragment)(options =>
                {
                    // Option labels come from TaxCategories.Label with the locale's tax rate and
                    // name. The stored values are the three fixed strings.
                    foreach (var category in new[] { "Standard", "ZeroRated", "Exempt" })
                    {
                        options.OpenComponent<MudSelectItem<string>>(223);
                        options.AddComponentParameter(224, "Value", category);
                        options.AddAttribute(225, "ChildContent", Text(
                            TaxCategories.Label(category, PosLocale.Current.TaxRate, PosLocale.Current.TaxName)));
                        options.CloseComponent();
                    }
                }));
                cell.CloseComponent();
            });
        });
    }

    /// <summary>
    /// Up to three blocks. Either the cost-change nudge or the plain suggestion (never both), then
    /// the current margin line, then a hint when no target exists.
    /// </summary>
    private void PriceAdvice(RenderTreeBuilder cell)
    {
        // The cost-change nudge takes priority over the plain suggestion.
        if (CostChangedSuggestion is { } update)
        {
            cell.OpenComponent<MudAlert>(130);
            cell.AddComponentParameter(131, "Severity", Severity.Info);
            cell.AddComponentParameter(132, "Dense", true);
            cell.AddComponentParameter(133, "Class", "mb-2");
            cell.AddAttribute(134, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(135, "The cost changed from ");
                alert.AddContent(136, Money.F(_originalCost, 2));
                alert.AddContent(137, " to ");
                alert.AddContent(138, Money.F(_cost, 2));
                alert.AddContent(139, ". Update the selling price to ");
                alert.OpenElement(140, "b");
                alert.AddContent(141, Money.F(update, 2));
                alert.CloseElement();
                alert.AddContent(142, " to keep your ");
                alert.AddContent(143, TargetMargin.ToString("0.#"));
                alert.AddContent(144, "% margin?");
                alert.OpenElement(145, "div");
                alert.AddAttribute(146, "class", "d-flex gap-2 mt-2");

                alert.OpenComponent<MudButton>(147);
                alert.AddComponentParameter(148, "Size", Size.Small);
                alert.AddComponentParameter(149, "Variant", Variant.Filled);
                alert.AddComponentParameter(150, "Color", Color.Primary);
                // Applies the new price through UsePrice, which also hides this alert on the next
                // render.
                alert.AddComponentParameter(151, "OnClick", Click(() => UsePrice(update)));
                alert.AddAttribute(152, "ChildContent", Text("Update to " + Money.F(update, 2)));
                alert.CloseComponent();

                alert.OpenComponent<MudButton>(156);
                alert.AddComponentParameter(157, "Size", Size.Small);
                alert.AddComponentParameter(158, "Variant", Variant.Text);
                // Keeping the price sets _keepPrice, which hides this alert and the plain
                // suggestion.
                alert.AddComponentParameter(159, "OnClick", Click(() => _keepPrice = true));
                alert.AddAttribute(160, "ChildContent", Text("Keep " + Money.F(_price, 2)));
                alert.CloseComponent();

                alert.CloseElement();
            }));
            cell.CloseComponent();
        }
        else if (Suggested is { } suggested && suggested != _price && !_keepPrice)
        {
            // Reached only without a cost-change nudge, when a suggestion exists, differs from the
            // price, and the price has not been kept.
            cell.OpenElement(163, "div");
            cell.AddAttribute(164, "class", "d-flex align-center flex-wrap gap-2 mb-1");
            cell.AddAttribute(165, "style", "font-size:.85rem");
            cell.OpenElement(166, "span");
            cell.AddContent(167, "Suggested price for a ");
            cell.AddContent(168, TargetMargin.ToString("0.#"));
            cell.AddContent(169, "% margin: ");
            cell.OpenElement(170, "b");
            cell.AddContent(171, Money.F(suggested, 2));
            cell.CloseElement();
            cell.CloseElement();

            cell.OpenComponent<MudButton>(173);
            cell.AddComponentParameter(174, "Size", Size.Small);
            cell.AddComponentParameter(175, "Variant", Variant.Outlined);
            cell.AddComponentParameter(176, "Color", Color.Primary);
            // The same UsePrice path as the nudge, so once used, the suggestion equals the price
            // and disappears.
            cell.AddComponentParameter(177, "OnClick", Click(() => UsePrice(suggested)));
            cell.AddAttribute(178, "ChildContent", Text("Use " + Money.F(suggested, 2)));
            cell.CloseComponent();
            cell.CloseElement();
        }

        // Nothing is shown when Pricing.MarginOf returns null.
        if (CurrentMargin is { } margin)
        {
            // Red for a loss, amber when a target exists and the margin is below it, muted
            // otherwise. For example, a margin of 20 with a target of 30 is amber, and 35 against
            // 30 is muted.
            var colour = margin < 0
                ? "var(--mud-palette-error)"
                : TargetMargin > 0 && margin < TargetMargin ? "var(--mud-palette-warning)" : "var(--mud-palette-text-secondary)";
            // The loss uses the VAT-stripped price. For example, cost 100, price 92, 15%
            // inclusive: net price is 92 / 1.15 = 80, so each sale loses 20.
            var message = margin < 0
                ? "This price is below cost — every sale loses " + Money.F(_cost - NetPrice, 2) + "."
                : $"Margin at this price: {margin:0.#}%{(TargetMargin > 0 ? $" (target {TargetMargin:0.#}%)" : "")}";
            cell.OpenComponent<MudText>(181);
            cell.AddComponentParameter(182, "Typo", Typo.caption);
            cell.AddComponentParameter(183, "Style", "color:" + colour);
            cell.AddAttribute(184, "ChildContent", Text(message));
            cell.CloseComponent();
        }

        // The hint appears only when there is a cost to price from but no target from the product,
        // category or shop.
        if (TargetMargin <= 0 && _cost > 0)
        {
            cell.OpenComponent<MudText>(186);
            cell.AddComponentParameter(187, "Typo", Typo.caption);
            cell.AddComponentParameter(188, "Class", "d-block ix-muted");
            cell.AddAttribute(189, "ChildContent", (RenderFragment)(hint =>
            {
                hint.AddContent(190, "Set a target margin here, on the category, or as the default in ");
                hint.OpenComponent<MudLink>(191);
                hint.AddComponentParameter(192, "Href", "/admin/shop/settings");
                hint.AddComponentParameter(193, "Typo", Typo.caption);
                hint.AddAttribute(194, "ChildContent", Text("Shop settings → Pricing"));
                hint.CloseComponent();
                hint.AddContent(196, " and prices are suggested from the cost.");
            }));
            cell.CloseComponent();
        }
    }

    /// <summary>
    /// Opening stock (create only) and the low-stock alert level.
    /// </summary>
    private void InventorySection(RenderTreeBuilder card)
    {
        Heading(card, 231, "Inventory", "mb-4");

        Grid(card, 237, 2, grid =>
        {
            // The opening-stock field appears only on create. It feeds _initialStock, which only
            // the create request sends.
            if (!_edit)
            {
                Item(grid, 240, 12, 6, cell =>
                {
                    cell.OpenComponent<MudNumericField<int>>(244);
                    cell.AddComponentParameter(245, "Label", "Opening stock");
                    cell.AddComponentParameter(246, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(247, "Min", 0);
                    cell.AddComponentParameter(248, "Value", _initialStock);
                    cell.AddComponentParameter(249, "ValueChanged", Bind<int>(v => _initialStock = v));
                    cell.CloseComponent();
                });
            }
            Item(grid, 250, 12, 6, cell =>
            {
                cell.OpenComponent<MudNumericField<int>>(254);
                cell.AddComponentParameter(255, "Label", "Low stock alert");
                cell.AddComponentParameter(256, "Variant", Variant.Outlined);
                cell.AddComponentParameter(257, "Min", 0);
                cell.AddComponentParameter(258, "HelperText", "Warn when stock falls to this level");
                cell.AddComponentParameter(259, "Value", _lowStockThreshold);
                cell.AddComponentParameter(260, "ValueChanged", Bind<int>(v => _lowStockThreshold = v));
                cell.CloseComponent();
            });
        });

        // On edit, an alert points stock changes to the list page's adjust action, since this form
        // has no stock field in that mode.
        if (_edit)
        {
            card.OpenComponent<MudAlert>(261);
            card.AddComponentParameter(262, "Severity", Severity.Info);
            card.AddComponentParameter(263, "Dense", true);
            card.AddComponentParameter(264, "Class", "mt-3");
            card.AddAttribute(265, "ChildContent", Text("To change the stock quantity, use Adjust stock on the products list."));
            card.CloseComponent();
        }
    }

    /// <summary>
    /// Header row with a "Hospitality" chip, then the station select, prep time and a status alert.
    /// </summary>
    private void KitchenSection(RenderTreeBuilder card)
    {
        card.OpenElement(271, "div");
        card.AddAttribute(272, "class", "d-flex align-center justify-space-between flex-wrap gap-2 mb-1");
        Heading(card, 273, "Kitchen routing", null);
        card.OpenComponent<MudChip<string>>(278);
        // The nullable casts match the chip's nullable parameter types.
        card.AddComponentParameter(279, "Size", (Size?)Size.Small);
        card.AddComponentParameter(280, "Variant", (Variant?)Variant.Text);
        card.AddComponentParameter(281, "Color", (Color?)Color.Info);
        card.AddComponentParameter(282, "Icon", IconRestaurant);
        card.AddAttribute(283, "ChildContent", Text("Hospitality"));
        card.CloseComponent();
        card.CloseElement();

        Caption(card, 286, "Where is this item prepared? Used by the Kitchen Display System (KDS) to route orders to the correct station.",
            "mb-4 d-block ix-muted");

        // Clearable, so clearing returns null, the same as choosing the no-print option.
        card.OpenComponent<MudSelect<string>>(292);
        card.AddComponentParameter(293, "Label", "Prep station");
        card.AddComponentParameter(294, "Variant", Variant.Outlined);
        card.AddComponentParameter(295, "Clearable", true);
        card.AddComponentParameter(296, "Class", "mb-3");
        card.AddComponentParameter(297, "HelperText", "Leave empty if no kitchen printing required");
        card.AddComponentParameter(298, "Value", _prepStation);
        card.AddComponentParameter(299, "ValueChanged", Bind<string>(v => _prepStation = v));
        card.AddAttribute(300, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenComponent<MudSelectItem<string>>(301);
            options.AddComponentParameter(302, "Value", "Kitchen");
            options.AddAttribute(303, "ChildContent", Text("Kitchen — hot food (pizzas, burgers, pasta)"));
            options.CloseComponent();

            options.OpenComponent<MudSelectItem<string>>(306);
            options.AddComponentParameter(307, "Value", "Bar");
            options.AddAttribute(308, "ChildContent", Text("Bar — drinks, cocktails, milkshakes"));
            options.CloseComponent();

            options.OpenComponent<MudSelectItem<string>>(311);
            options.AddComponentParameter(312, "Value", "Cold");
            options.AddAttribute(313, "ChildContent", Text("Cold station — salads, desserts, cold prep"));
            options.CloseComponent();

            options.OpenComponent<MudSelectItem<string>>(316);
            // The last option carries null, so picking it clears the station.
            options.AddComponentParameter(317, "Value", (string?)null);
            options.AddAttribute(318, "ChildContent", Text("No print — packaged goods, extras (no KDS)"));
            options.CloseComponent();
        }));
        card.CloseComponent();

        card.OpenComponent<MudNumericField<int>>(321);
        card.AddComponentParameter(322, "Label", "Prep time (minutes)");
        card.AddComponentParameter(323, "Variant", Variant.Outlined);
        card.AddComponentParameter(324, "Min", 0);
        // Prep time is limited to 0–120 minutes.
        card.AddComponentParameter(325, "Max", 120);
        card.AddComponentParameter(326, "HelperText", "Used to predict customer wait time on the order tracker");
        // Disabled while there is no station. Any existing minutes value is still kept and sent.
        card.AddComponentParameter(327, "Disabled", _prepStation == null);
        card.AddComponentParameter(328, "Value", _prepTimeMinutes);
        card.AddComponentParameter(329, "ValueChanged", Bind<int>(v => _prepTimeMinutes = v));
        card.CloseComponent();

        // The alert switches between naming the chosen station and explaining no-print items.
        if (_prepStation != null)
        {
            card.OpenComponent<MudAlert>(330);
            card.AddComponentParameter(331, "Severity", Severity.Success);
            card.AddComponentParameter(332, "Dense", true);
            card.AddComponentParameter(333, "Class", "mt-3");
            card.AddComponentParameter(334, "Icon", IconCheck);
            card.AddAttribute(335, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(336, "When added to a tab, this item will appear on the ");
                alert.OpenElement(337, "strong");
                alert.AddContent(338, _prepStation);
                alert.AddContent(339, " station");
                alert.CloseElement();
                alert.AddContent(340, " KDS screen after \"Send to kitchen\".");
            }));
            card.CloseComponent();
        }
        else
        {
            card.OpenComponent<MudAlert>(341);
            card.AddComponentParameter(342, "Severity", Severity.Warning);
            card.AddComponentParameter(343, "Dense", true);
            card.AddComponentParameter(344, "Class", "mt-3");
            card.AddComponentParameter(345, "Icon", IconInfo);
            card.AddAttribute(346, "ChildContent", Text("No kitchen print. Suitable for pre-packaged drinks (cans, bottles) or extras that don't require preparation."));
            card.CloseComponent();
        }
    }

    /// <summary>
    /// Free-text tags in one comma-separated box bound to _tags.
    /// </summary>
    private void TagsSection(RenderTreeBuilder card)
    {
        Heading(card, 352, "Tags", "mb-4");
        card.OpenComponent<MudTextField<string>>(358);
        card.AddComponentParameter(359, "Label", "Tags");
        card.AddComponentParameter(360, "Variant", Variant.Outlined);
        card.AddComponentParameter(361, "Placeholder", "vegan, spicy, gluten-free");
        card.AddComponentParameter(362, "HelperText", "Separate with commas. Helps with filtering and menu search");
        card.AddComponentParameter(363, "Value", _tags);
        card.AddComponentParameter(364, "ValueChanged", Bind<string>(v => _tags = v));
        card.CloseComponent();
    }

    /// <summary>
    /// Parts panel content: six text fields, reorder settings, the discontinued switch and the
    /// fitment rows.
    /// </summary>
    private void PartsSection(RenderTreeBuilder panel)
    {
        Grid(panel, 374, 2, grid =>
        {
            Item(grid, 377, 12, 6, cell =>
            {
                cell.OpenComponent<MudTextField<string>>(381);
                cell.AddComponentParameter(382, "Label", "Brand");
                cell.AddComponentParameter(383, "Placeholder", "Bosch, NGK, FinishLine…");
                cell.AddComponentParameter(384, "Variant", Variant.Outlined);
                cell.AddComponentParameter(385, "Value", _brand);
                cell.AddComponentParameter(386, "ValueChanged", Bind<string>(v => _brand = v));
                cell.CloseComponent();
            });
            Item(grid, 388, 12, 6, cell =>
            {
                cell.OpenComponent<MudTextField<string>>(392);
                cell.AddComponentParameter(393, "Label", "Part number (maker's)");
                cell.AddComponentParameter(394, "Variant", Variant.Outlined);
                cell.AddComponentParameter(395, "Value", _partNumber);
                cell.AddComponentParameter(396, "ValueChanged", Bind<string>(v => _partNumber = v));
                cell.CloseComponent();
            });
            Item(grid, 398, 12, 6, cell =>
            {
                // Edited as one string and split into a list at save.
                cell.OpenComponent<MudTextField<string>>(402);
                cell.AddComponentParameter(403, "Label", "Other part numbers / cross-references");
                cell.AddComponentParameter(404, "Variant", Variant.Outlined);
                cell.AddComponentParameter(405, "HelperText", "Separate with commas");
                cell.AddComponentParameter(406, "Value", _altNumbers);
                cell.AddComponentParameter(407, "ValueChanged", Bind<string>(v => _altNumbers = v));
                cell.CloseComponent();
            });
            Item(grid, 409, 12, 6, cell =>
            {
                cell.OpenComponent<MudTextField<string>>(413);
                cell.AddComponentParameter(414, "Label", "OEM (car maker) numbers");
                cell.AddComponentParameter(415, "Variant", Variant.Outlined);
                cell.AddComponentParameter(416, "HelperText", "Separate with commas");
                cell.AddComponentParameter(417, "Value", _oemNumbers);
                cell.AddComponentParameter(418, "ValueChanged", Bind<string>(v => _oemNumbers = v));
                cell.CloseComponent();
            });
            Item(grid, 420, 12, 6, cell =>
            {
                cell.OpenComponent<MudTextField<string>>(424);
                cell.AddComponentParameter(425, "Label", "Other barcodes for this item");
                cell.AddComponentParameter(426, "Variant", Variant.Outlined);
                cell.AddComponentParameter(427, "HelperText", "Another supplier's box — separate with commas");
                cell.AddComponentParameter(428, "Value", _extraBarcodes);
                cell.AddComponentParameter(429, "ValueChanged", Bind<string>(v => _extraBarcodes = v));
                cell.CloseComponent();
            });
            Item(grid, 431, 12, 6, cell =>
            {
                cell.OpenComponent<MudTextField<string>>(435);
                cell.AddComponentParameter(436, "Label", "Shelf / bin");
                cell.AddComponentParameter(437, "Placeholder", "Aisle 2 · Bin B4");
                cell.AddComponentParameter(438, "Variant", Variant.Outlined);
                cell.AddComponentParameter(439, "Value", _location);
                cell.AddComponentParameter(440, "ValueChanged", Bind<string>(v => _location = v));
                cell.CloseComponent();
            });
            // The two reorder fields share a row even on phones (6 of 12 each) and take a quarter
            // width each from sm up.
            Item(grid, 442, 6, 3, cell =>
            {
                cell.OpenComponent<MudNumericField<int>>(446);
                cell.AddComponentParameter(447, "Label", "Reorder at");
                cell.AddComponentParameter(448, "Min", 0);
                cell.AddComponentParameter(449, "Variant", Variant.Outlined);
                cell.AddComponentParameter(450, "HelperText", "Stock level");
                cell.AddComponentParameter(451, "Value", _reorderLevel);
                cell.AddComponentParameter(452, "ValueChanged", Bind<int>(v => _reorderLevel = v));
                cell.CloseComponent();
            });
            Item(grid, 454, 6, 3, cell =>
            {
                cell.OpenComponent<MudNumericField<int>>(458);
                cell.AddComponentParameter(459, "Label", "Order how many");
                cell.AddComponentParameter(460, "Min", 0);
                cell.AddComponentParameter(461, "Variant", Variant.Outlined);
                cell.AddComponentParameter(462, "Value", _reorderQty);
                cell.AddComponentParameter(463, "ValueChanged", Bind<int>(v => _reorderQty = v));
                cell.CloseComponent();
            });
            // The extra class vertically centres the switch within its grid cell.
            Item(grid, 465, 12, 6, cell =>
            {
                cell.OpenComponent<MudSwitch<bool>>(470);
                cell.AddComponentParameter(471, "Color", Color.Warning);
                cell.AddComponentParameter(472, "Label", "Discontinued (sell what's left, don't reorder)");
                cell.AddComponentParameter(473, "Value", _discontinued);
                cell.AddComponentParameter(474, "ValueChanged", Bind<bool>(v => _discontinued = v));
                cell.CloseComponent();
            }, "d-flex align-center");
            // Fitment rows take a full-width cell at the end of the grid.
            Item(grid, 476, 12, null, FitmentRows);
        });
    }

    /// <summary>
    /// Renders one editable row per fitment, followed by an add button.
    /// </summary>
    private void FitmentRows(RenderTreeBuilder cell)
    {
        cell.OpenComponent<MudText>(479);
        cell.AddComponentParameter(480, "Typo", Typo.subtitle2);
        cell.AddComponentParameter(481, "Class", "mt-2");
        cell.AddAttribute(482, "ChildContent", Text("Vehicles it fits"));
        cell.CloseComponent();

        Caption(cell, 485, "Only list vehicles you are sure of — staff search parts by car.", "ix-muted d-block mb-2");

        // Every loop pass reuses the same sequence numbers. The rows are told apart only by their
        // order in _fitments.
        foreach (var row in _fitments)
        {
            cell.OpenElement(490, "div");
            cell.AddAttribute(491, "class", "pf-fit");

            cell.OpenComponent<MudTextField<string>>(492);
            cell.AddComponentParameter(493, "Label", "Make");
            cell.AddComponentParameter(494, "Variant", Variant.Outlined);
            cell.AddComponentParameter(495, "Margin", Margin.Dense);
            cell.AddComponentParameter(496, "Value", row.Make);
            // Each handler captures its own row object, so typing updates that DTO directly in
            // _fitments.
            cell.AddComponentParameter(497, "ValueChanged", Bind<string>(v => row.Make = v));
            cell.CloseComponent();

            cell.OpenComponent<MudTextField<string>>(499);
            cell.AddComponentParameter(500, "Label", "Model");
            cell.AddComponentParameter(501, "Variant", Variant.Outlined);
            cell.AddComponentParameter(502, "Margin", Margin.Dense);
            cell.AddComponentParameter(503, "Value", row.Model);
            cell.AddComponentParameter(504, "ValueChanged", Bind<string>(v => row.Model = v));
            cell.CloseComponent();

            // Years are nullable, so an empty box stores null instead of 0.
            cell.OpenComponent<MudNumericField<int?>>(506);
            cell.AddComponentParameter(507, "Label", "From year");
            cell.AddComponentParameter(508, "Variant", Variant.Outlined);
            cell.AddComponentParameter(509, "Margin", Margin.Dense);
            cell.AddComponentParameter(510, "HideSpinButtons", true);
            cell.AddComponentParameter(511, "Value", row.YearFrom);
            cell.AddComponentParameter(512, "ValueChanged", Bind<int?>(v => row.YearFrom = v));
            cell.CloseComponent();

            cell.OpenComponent<MudNumericField<int?>>(514);
            cell.AddComponentParameter(515, "Label", "To year");
            cell.AddComponentParameter(516, "Variant", Variant.Outlined);
            cell.AddComponentParameter(517, "Margin", Margin.Dense);
            cell.AddComponentParameter(518, "HideSpinButtons", true);
            cell.AddComponentParameter(519, "Value", row.YearTo);
            cell.AddComponentParameter(520, "ValueChanged", Bind<int?>(v => row.YearTo = v));
            cell.CloseComponent();

            cell.OpenComponent<MudTextField<string>>(522);
            cell.AddComponentParameter(523, "Label", "Engine");
            cell.AddComponentParameter(524, "Placeholder", "1.4");
            cell.AddComponentParameter(525, "Variant", Variant.Outlined);
            cell.AddComponentParameter(526, "Margin", Margin.Dense);
            cell.AddComponentParameter(527, "Value", row.EngineSize);
            cell.AddComponentParameter(528, "ValueChanged", Bind<string>(v => row.EngineSize = v));
            cell.CloseComponent();

            // Fuel choices come from Fuels, and the select can be cleared back to null.
            cell.OpenComponent<MudSelect<string>>(530);
            cell.AddComponentParameter(531, "Label", "Fuel");
            cell.AddComponentParameter(532, "Variant", Variant.Outlined);
            cell.AddComponentParameter(533, "Margin", Margin.Dense);
            cell.AddComponentParameter(534, "Clearable", true);
            cell.AddComponentParameter(535, "Value", row.FuelType);
            cell.AddComponentParameter(536, "ValueChanged", Bind<string>(v => row.FuelType = v));
            cell.AddAttribute(537, "ChildContent", (RenderFragment)(options =>
            {
                foreach (var fuel in Fuels)
                {
                    options.OpenComponent<MudSelectItem<string>>(538);
                    options.AddComponentParameter(539, "Value", fuel);
                    options.AddAttribute(540, "ChildContent", Text(fuel));
                    options.CloseComponent();
                }
            }));
            cell.CloseComponent();

            cell.OpenComponent<MudTextField<string>>(543);
            cell.AddComponentParameter(544, "Label", "Engine code");
            cell.AddComponentParameter(545, "Variant", Variant.Outlined);
            cell.AddComponentParameter(546, "Margin", Margin.Dense);
            cell.AddComponentParameter(547, "Value", row.EngineCode);
            cell.AddComponentParameter(548, "ValueChanged", Bind<string>(v => row.EngineCode = v));
            cell.CloseComponent();

            cell.OpenComponent<MudIconButton>(550);
            cell.AddComponentParameter(551, "Icon", IconDelete);
            cell.AddComponentParameter(552, "Color", Color.Error);
            cell.AddComponentParameter(553, "Size", Size.Small);
            cell.AddComponentParameter(554, "aria-label", "Remove this vehicle");
            // Removes the row by reference. This runs on click after rendering has finished, so
            // the foreach above is not affected.
            cell.AddComponentParameter(555, "OnClick", Click(() => _fitments.Remove(row)));
            cell.CloseComponent();

            cell.CloseElement();
        }

        cell.OpenComponent<MudButton>(556);
        cell.AddComponentParameter(557, "Variant", Variant.Text);
        cell.AddComponentParameter(558, "Size", Size.Small);
        cell.AddComponentParameter(559, "StartIcon", IconAdd);
        // Appends a blank row. It stays out of the request until both make and model are filled.
        cell.AddComponentParameter(560, "OnClick", Click(() => _fitments.Add(new VehicleFitmentDto())));
        cell.AddAttribute(561, "ChildContent", Text("Add a vehicle"));
        cell.CloseComponent();
    }

    /// <summary>
    /// Picture, category, status, quick setup (create only) and the save buttons, in that order.
    /// </summary>
    private void SideColumn(RenderTreeBuilder col)
    {
        Card(col, 570, null, PictureSection);
        Card(col, 636, "mt-3", CategorySection);
        Card(col, 657, "mt-3", StatusSection);
        // Kitchen presets are offered only when creating.
        if (!_edit)
            Card(col, 681, "mt-3", QuickSetupSection);
        Card(col, 734, "mt-3", SaveSection);
    }

    /// <summary>
    /// Preview box, emoji text box, quick-pick buttons and context captions.
    /// </summary>
    private void PictureSection(RenderTreeBuilder card)
    {
        Heading(card, 572, "Picture", "mb-1");
        // On create the caption says a blank picture gets one picked from the name. This page
        // itself sends no picture in that case.
        Caption(card, 578, _edit
            ? "Tills show this emoji for the product."
            : "Tills show an emoji for each product. Leave it empty and one is chosen from the name.",
            "d-block ix-muted mb-3");

        card.OpenElement(584, "div");
        card.AddAttribute(585, "class", "d-flex align-center gap-3 mb-3");
        card.OpenElement(586, "div");
        card.AddAttribute(587, "aria-hidden", "true");
        card.AddAttribute(588, "style", "width:64px;height:64px;flex-shrink:0;border-radius:16px;background:var(--mud-palette-background-gray);display:flex;align-items:center;justify-content:center;font-size:38px;line-height:1");
        // The preview prefers the emoji. Next comes any other non-empty value as an image, and
        // finally a faded placeholder icon.
        if (CurrentEmoji is { } emoji)
        {
            card.AddContent(589, emoji);
        }
        else if (!string.IsNullOrEmpty(_imageUrl))
        {
            card.OpenElement(590, "img");
            card.AddAttribute(591, "src", _imageUrl);
            card.AddAttribute(592, "alt", "");
            card.AddAttribute(593, "style", "width:100%;height:100%;object-fit:cover;border-radius:16px");
            card.CloseElement();
        }
        else
        {
            card.OpenComponent<MudIcon>(594);
            card.AddComponentParameter(595, "Icon", IconSparkle);
            card.AddComponentParameter(596, "Style", "opacity:.5");
            card.CloseComponent();
        }
        card.CloseElement();

        card.OpenComponent<MudTextField<string>>(598);
        // Shows only the emoji part. A stored image address appears as an empty box, and typing
        // replaces it through SetEmoji.
        card.AddComponentParameter(599, "Value", CurrentEmoji ?? "");
        // Uses SetEmoji directly rather than Bind, so each change goes through its validation.
        card.AddComponentParameter(600, "ValueChanged", EventCallback.Factory.Create<string>(this, SetEmoji));
        card.AddComponentParameter(601, "Label", "Emoji");
        card.AddComponentParameter(602, "Variant", Variant.Outlined);
        card.AddComponentParameter(603, "Margin", Margin.Dense);
        // Immediate makes SetEmoji run on each keystroke, so the error and preview update while
        // typing.
        card.AddComponentParameter(604, "Immediate", true);
        // Caps the text at 16 chars. That leaves room for multi-char emoji while SetEmoji enforces
        // one text element.
        card.AddComponentParameter(605, "MaxLength", 16);
        card.AddComponentParameter(606, "HelperText", "Type or paste one emoji");
        card.AddComponentParameter(607, "Error", _emojiError != null);
        card.AddComponentParameter(608, "ErrorText", _emojiError);
        card.CloseComponent();
        card.CloseElement();

        card.OpenElement(610, "div");
        card.AddAttribute(611, "class", "d-flex flex-wrap gap-1");
        card.AddAttribute(612, "role", "group");
        card.AddAttribute(613, "aria-label", "Quick emoji");
        // Each quick button goes through SetEmoji, the same as typing. The button for the current
        // emoji renders filled.
        foreach (var em in QuickEmoji)
        {
            card.OpenComponent<MudButton>(614);
            card.AddComponentParameter(615, "Variant", CurrentEmoji == em ? Variant.Filled : Variant.Text);
            card.AddComponentParameter(616, "Color", Color.Primary);
            card.AddComponentParameter(617, "Size", Size.Small);
            card.AddComponentParameter(618, "Style", "min-width:40px;font-size:20px;padding:2px 6px");
            card.AddComponentParameter(619, "OnClick", Click(() => SetEmoji(em)));
            card.AddComponentParameter(620, "aria-label", "Use " + em);
            card.AddAttribute(621, "ChildContent", Text(em));
            card.CloseComponent();
        }
        card.CloseElement();

        // Shown when a non-emoji value is stored, to explain the image in the preview.
        if (!string.IsNullOrEmpty(_imageUrl) && CurrentEmoji == null)
        {
            Caption(card, 623, "This product has a photo from before. Pick an emoji to replace it.", "d-block mt-2 ix-muted");
        }

        // A reset button exists only on create, because SetEmoji ignores clearing on edit.
        if (!_edit && CurrentEmoji != null)
        {
            card.OpenComponent<MudButton>(628);
            card.AddComponentParameter(629, "Variant", Variant.Text);
            card.AddComponentParameter(630, "Size", Size.Small);
            card.AddComponentParameter(631, "Class", "mt-1");
            card.AddComponentParameter(632, "OnClick", Click(() => SetEmoji(string.Empty)));
            card.AddAttribute(633, "ChildContent", Text("Let Tillpoint choose"));
            card.CloseComponent();
        }
    }

    /// <summary>
    /// Options come from the categories loaded at start. Clearing sets _categoryId to null, and the
    /// target margin lookup follows it.
    /// </summary>
    private void CategorySection(RenderTreeBuilder card)
    {
        Heading(card, 639, "Category", "mb-4");
        card.OpenComponent<MudSelect<string>>(645);
        card.AddComponentParameter(646, "Label", "Category");
        card.AddComponentParameter(647, "Variant", Variant.Outlined);
        card.AddComponentParameter(648, "Clearable", true);
        card.AddComponentParameter(649, "Value", _categoryId);
        card.AddComponentParameter(650, "ValueChanged", Bind<string>(v => _categoryId = v));
        card.AddAttribute(651, "ChildContent", (RenderFragment)(options =>
        {
            foreach (var category in _categories)
            {
                options.OpenComponent<MudSelectItem<string>>(652);
                options.AddComponentParameter(653, "Value", category.Id);
                options.AddAttribute(654, "ChildContent", Text(category.Name));
                options.CloseComponent();
            }
        }));
        card.CloseComponent();
    }

    /// <summary>
    /// A boolean select whose two items map to true and false for _isActive.
    /// </summary>
    private void StatusSection(RenderTreeBuilder card)
    {
        Heading(card, 660, "Status", "mb-3");
        card.OpenComponent<MudSelect<bool>>(666);
        card.AddComponentParameter(667, "Label", "Visibility");
        card.AddComponentParameter(668, "Variant", Variant.Outlined);
        card.AddComponentParameter(669, "Value", _isActive);
        card.AddComponentParameter(670, "ValueChanged", Bind<bool>(v => _isActive = v));
        card.AddAttribute(671, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenComponent<MudSelectItem<bool>>(672);
            options.AddComponentParameter(673, "Value", true);
            options.AddAttribute(674, "ChildContent", Text("Active — visible on POS"));
            options.CloseComponent();

            options.OpenComponent<MudSelectItem<bool>>(677);
            options.AddComponentParameter(678, "Value", false);
            options.AddAttribute(679, "ChildContent", Text("Inactive — hidden"));
            options.CloseComponent();
        }));
        card.CloseComponent();
    }

    /// <summary>
    /// Uses seq to seq+7, so callers step by 10. The last button passes spaced as false to skip the
    /// bottom margin.
    /// </summary>
    private void PresetButton(RenderTreeBuilder b, int seq, string icon, string type, string label, bool spaced)
    {
        b.OpenComponent<MudButton>(seq);
        b.AddComponentParameter(seq + 1, "FullWidth", true);
        b.AddComponentParameter(seq + 2, "Variant", Variant.Outlined);
        b.AddComponentParameter(seq + 3, "Size", Size.Small);
        if (spaced) b.AddComponentParameter(seq + 4, "Class", "mb-1");
        b.AddComponentParameter(seq + 5, "StartIcon", icon);
        // Each button calls ApplyPreset with its fixed type string.
        b.AddComponentParameter(seq + 6, "OnClick", Click(() => ApplyPreset(type)));
        b.AddAttribute(seq + 7, "ChildContent", Text(label));
        b.CloseComponent();
    }

    /// <summary>
    /// Four presets setting station and prep time. They only fill fields and save nothing.
    /// </summary>
    private void QuickSetupSection(RenderTreeBuilder card)
    {
        Heading(card, 684, "Quick setup", "mb-1");
        Caption(card, 690, "Apply a kitchen routing preset for common hospitality products", "mb-3 d-block ix-muted");
        PresetButton(card, 696, IconPizza, "pizza", "Pizza / hot food", true);
        PresetButton(card, 706, IconBar, "drink", "Bottled drink", true);
        PresetButton(card, 716, IconCafe, "beverage", "Prepared beverage", true);
        PresetButton(card, 726, IconIceCream, "cold", "Salad / cold prep", false);
    }

    /// <summary>
    /// The main save button, plus a cancel button in edit mode.
    /// </summary>
    private void SaveSection(RenderTreeBuilder card)
    {
        card.OpenComponent<MudButton>(737);
        card.AddComponentParameter(738, "Variant", Variant.Filled);
        card.AddComponentParameter(739, "Color", Color.Primary);
        card.AddComponentParameter(740, "FullWidth", true);
        card.AddComponentParameter(741, "Size", Size.Large);
        // Disabled while a save is running, so a second click cannot start another request.
        card.AddComponentParameter(742, "Disabled", _saving);
        // Save is passed as an async handler, so the framework renders after it starts and again
        // when it completes, showing "Saving…" in between.
        card.AddComponentParameter(743, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        card.AddComponentParameter(744, "StartIcon", IconSave);
        card.AddAttribute(745, "ChildContent", Text(_saving ? "Saving…" : _edit ? "Save changes" : "Create product"));
        card.CloseComponent();

        // Cancel appears only in edit mode. It leaves without saving and is disabled during a
        // save.
        if (_edit)
        {
            card.OpenComponent<MudButton>(747);
            card.AddComponentParameter(748, "Variant", Variant.Text);
            card.AddComponentParameter(749, "Color", Color.Default);
            card.AddComponentParameter(750, "FullWidth", true);
            card.AddComponentParameter(751, "Class", "mt-2");
            card.AddComponentParameter(752, "OnClick", Click(() => Nav.NavigateTo("/admin/products")));
            card.AddComponentParameter(753, "Disabled", _saving);
            card.AddAttribute(754, "ChildContent", Text("Cancel"));
            card.CloseComponent();
        }
    }
}
