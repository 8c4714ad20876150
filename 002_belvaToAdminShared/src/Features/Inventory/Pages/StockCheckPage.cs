/*
 * Renders an admin page, built by hand with RenderTreeBuilder calls, where a product is picked
 * from an autocomplete or typed as an ID or SKU, and its current stock quantity and latest
 * movements are then shown. OnInitializedAsync loads the shop's product list once. The
 * autocomplete filters that list in memory, and the manual field looks a product up in it by ID or
 * SKU. Both paths, and the Refresh button, end in DoCheck, which asks the inventory service for
 * stock and movements and sets the flags that BuildRenderTree reads to pick the spinner, the
 * result, a not-found alert or the empty state. The selected product, when there is one, supplies
 * the low-stock threshold behind the result's colour, icon and label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Inventory.Pages;

/// <summary>
/// The page has no [Parameter] properties, so all of its input comes from the search controls
/// rather than from the route.
/// </summary>
[ Microsoft.AspNetCore.Components.RouteAttribute("/admin/inventory/stock-check") ]
public class StockCheckPage : Microsoft.AspNetCore.Components.ComponentBase {

  /// <summary>
  /// MudBlazor icon parameters take inner SVG markup as a string, so each of these constants is
  /// passed straight to an Icon, StartIcon or AdornmentIcon parameter.
  /// </summary>
  private const string FactCheckIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M20,3H4C2.9,3,2,3.9,2,5v14c0,1.1,0.9,2,2,2h16c1.1,0,2-0.9,2-2V5 C22,3.9,21.1,3,20,3z M9,17H6c-0.55,0-1-0.45-1-1c0-0.55,0.45-1,1-1h3c0.55,0,1,0.45,1,1C10,16.55,9.55,17,9,17z M9,13H6 c-0.55,0-1-0.45-1-1c0-0.55,0.45-1,1-1h3c0.55,0,1,0.45,1,1C10,12.55,9.55,13,9,13z M9,9H6C5.45,9,5,8.55,5,8c0-0.55,0.45-1,1-1h3 c0.55,0,1,0.45,1,1C10,8.55,9.55,9,9,9z M18.7,11.12l-3.17,3.17c-0.39,0.39-1.03,0.39-1.42,0l-1.41-1.42 c-0.39-0.39-0.39-1.02,0-1.41c0.39-0.39,1.02-0.39,1.41,0l0.71,0.71l2.47-2.47c0.39-0.39,1.02-0.39,1.41,0l0.01,0.01 C19.09,10.1,19.09,10.74,18.7,11.12z\" fill-rule=\"evenodd\"/></g></g>";
  private const string SwapVertIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 17.01V11c0-.55-.45-1-1-1s-1 .45-1 1v6.01h-1.79c-.45 0-.67.54-.35.85l2.79 2.78c.2.19.51.19.71 0l2.79-2.78c.32-.31.09-.85-.35-.85H16zM8.65 3.35L5.86 6.14c-.32.31-.1.85.35.85H8V13c0 .55.45 1 1 1s1-.45 1-1V6.99h1.79c.45 0 .67-.54.35-.85L9.35 3.35c-.19-.19-.51-.19-.7 0z\"/>";
  private const string LayersIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12.6 18.06c-.36.28-.87.28-1.23 0l-6.15-4.78c-.36-.28-.86-.28-1.22 0-.51.4-.51 1.17 0 1.57l6.76 5.26c.72.56 1.73.56 2.46 0l6.76-5.26c.51-.4.51-1.17 0-1.57l-.01-.01c-.36-.28-.86-.28-1.22 0l-6.15 4.79zm.63-3.02l6.76-5.26c.51-.4.51-1.18 0-1.58l-6.76-5.26c-.72-.56-1.73-.56-2.46 0L4.01 8.21c-.51.4-.51 1.18 0 1.58l6.76 5.26c.72.56 1.74.56 2.46-.01z\"/>";
  private const string SearchIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
  private const string HistoryIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M13.26 3C8.17 2.86 4 6.95 4 12H2.21c-.45 0-.67.54-.35.85l2.79 2.8c.2.2.51.2.71 0l2.79-2.8c.31-.31.09-.85-.36-.85H6c0-3.9 3.18-7.05 7.1-7 3.72.05 6.85 3.18 6.9 6.9.05 3.91-3.1 7.1-7 7.1-1.61 0-3.1-.55-4.28-1.48-.4-.31-.96-.28-1.32.08-.42.42-.39 1.13.08 1.49C9 20.29 10.91 21 13 21c5.05 0 9.14-4.17 9-9.26-.13-4.69-4.05-8.61-8.74-8.74zm-.51 5c-.41 0-.75.34-.75.75v3.68c0 .35.19.68.49.86l3.12 1.85c.36.21.82.09 1.03-.26.21-.36.09-.82-.26-1.03l-2.88-1.71v-3.4c0-.4-.34-.74-.75-.74z\"/>";
  /// <summary>
  /// This one is static readonly rather than const because its value comes from Replace calls,
  /// which run once at type initialization, and a method result cannot be a constant.
  /// </summary>
  private static readonly string RefreshIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.65 6.35c-1.63-1.63-3.94-2.57-6.48-2.31-3.67.37-6.69 3.35-7.1 7.02C3.52 15.91 7.27 20 12 20c3.19 0 5.930-1.87 7.21-4.56.32-.67-.16-1.44-.9-1.44-.37 0-.72.2-.88.53-1.13 2.43-3.84 3.97-6.8 3.31-2.22-.49-4.010-2.3-4.48-4.52C5.31 9.44 8.26 6 12 6c1.66 0 3.14.69 4.22 1.78l-1.51 1.51c-.63.63-.19 1.71.7 1.71H19c.55 0 1-.45 1-1V6.41c0-.89-1.08-1.34-1.71-.71l-.64.65z\"/>".Replace("5.930-", "5.93-").Replace("4.010-", "4.01-");
  /// <summary>
  /// InStockIcon, LowStockIcon and OutOfStockIcon are chosen by the StockIcon property using the
  /// same rule as the colours and label.
  /// </summary>
  private const string InStockIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM9.29 16.29 5.7 12.7c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L10 14.17l6.88-6.88c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41l-7.59 7.59c-.38.39-1.02.39-1.41 0z\"/>";
  private const string LowStockIcon = "<path d=\"M12 5.99L19.53 19H4.47L12 5.99M2.74 18c-.77 1.33.19 3 1.73 3h15.06c1.54 0 2.5-1.67 1.73-3L13.73 4.99c-.77-1.33-2.69-1.33-3.46 0L2.74 18zM11 11v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1s-1 .45-1 1zm0 5h2v2h-2z\"/>";
  private const string OutOfStockIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M.71 1.83c-.39.39-.39 1.02 0 1.41l3.68 3.68 2.21 4.66-1.35 2.45c-.19.33-.28.73-.24 1.15.1 1.06 1.06 1.82 2.12 1.82h7.33l1.38 1.38c-.5.36-.83.95-.83 1.62 0 1.1.89 2 1.99 2 .67 0 1.26-.33 1.62-.84l2.13 2.13c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L2.12 1.83c-.39-.39-1.02-.39-1.41 0zM7 15l1.1-2h2.36l2 2H7zm9.05-2.06c.54-.14.99-.49 1.25-.97l3.58-6.49C21.25 4.82 20.76 4 20 4H7.12l8.93 8.94zM7 18c-1.1 0-1.99.9-1.99 2S5.9 22 7 22s2-.9 2-2-.9-2-2-2z\"/>";

  /// <summary>
  /// Quantity from the last successful GetStockAsync call; zero or below counts as out of stock. A
  /// failed check leaves the old value here, but it is not drawn because _hasResult is then false.
  /// </summary>
  private int _stockQty = 0;
  /// <summary>
  /// DoCheck sets these three flags, and BuildRenderTree tests them in the order checking, result,
  /// not-found, so _checking takes priority whenever it is set.
  /// </summary>
  private bool _checking = false;
  private bool _hasResult = false;
  private bool _notFound = false;

  /// <summary>
  /// Filled once in OnInitializedAsync; while it is empty, the search card shows a skeleton instead
  /// of the autocomplete.
  /// </summary>
  private List<ProductDto> _allProducts = [];
  /// <summary>
  /// Source of the threshold and product details in the result; null when manual entry matched
  /// nothing in _allProducts or the autocomplete was cleared.
  /// </summary>
  private ProductDto? _selectedProduct;
  /// <summary>
  /// Raw text of the manual field, updated on each keystroke; it is trimmed only when CheckManualId
  /// uses it.
  /// </summary>
  private string _manualId = "";
  /// <summary>
  /// The string last passed to DoCheck: a product Id from the autocomplete, or whatever was typed
  /// in the manual field. It feeds the title fallback, the history link, the not-found message and
  /// Refresh.
  /// </summary>
  private string _checkedId = "";
  /// <summary>
  /// At most five movements, newest first, as cut down by DoCheck.
  /// </summary>
  private List<InventoryDto> _recentMovements = [];

  /// <summary>
  /// The same three-way rule appears in all five status properties: quantity at or below zero is
  /// out of stock; a positive quantity above the threshold, or any positive quantity with no
  /// selected product, is in stock; a positive quantity at or below the threshold is low. With a
  /// threshold of 5, a quantity of 6 gives success, 5 gives warning and 0 gives error. A change to
  /// the rule has to be made in all five.
  /// </summary>
  private string StockBorderColor => _stockQty > 0
    ? (_selectedProduct == null || _stockQty > _selectedProduct.LowStockThreshold
        ? "var(--mud-palette-success)" : "var(--mud-palette-warning)")
    : "var(--mud-palette-error)";

  /// <summary>
  /// Same rule as StockBorderColor, but as a MudBlazor Color for the large quantity text instead of
  /// a CSS variable.
  /// </summary>
  private Color StockTextColor => _stockQty > 0
    ? (_selectedProduct == null || _stockQty > _selectedProduct.LowStockThreshold
        ? Color.Success : Color.Warning)
    : Color.Error;

  /// <summary>
  /// Same result as StockTextColor; kept separate for the chip under the quantity.
  /// </summary>
  private Color StockChipColor => _stockQty > 0
    ? (_selectedProduct == null || _stockQty > _selectedProduct.LowStockThreshold
        ? Color.Success : Color.Warning)
    : Color.Error;

  private string StockLabel => _stockQty > 0
    ? (_selectedProduct == null || _stockQty > _selectedProduct.LowStockThreshold
        ? "In stock" : "Low stock")
    : "Out of stock";

  private string StockIcon => _stockQty > 0
    ? (_selectedProduct == null || _stockQty > _selectedProduct.LowStockThreshold
        ? InStockIcon : LowStockIcon)
    : OutOfStockIcon;

  /// <summary>
  /// Snackbar reports failed checks, and Session supplies the shop whose products are loaded at
  /// start.
  /// </summary>
  [Inject] private ISnackbar Snackbar { get; set; } = default!;
  [Inject] private belvaTo.Shared.Infrastructure.State.UserSession Session { get; set; } = default!;
  [Inject] private IProductService ProductService { get; set; } = default!;
  [Inject] private IInventoryService InvService { get; set; } = default!;

  /// <summary>
  /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders; each
  /// helper method uses its own numeric range, and any new call needs a number not already used in
  /// the same method.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder) {
    builder.OpenComponent<PageTitle>(0);
    builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Stock check — iNdex Admin")));
    builder.CloseComponent();

    // The header's Actions fragment holds two plain link buttons to other inventory pages; they do
    // not touch this page's state.
    builder.OpenComponent<PageHeader>(3);
    builder.AddComponentParameter(4, "Title", "Stock check");
    builder.AddComponentParameter(5, "Subtitle", "Look up the live stock quantity of any product");
    builder.AddComponentParameter(6, "Icon", FactCheckIcon);
    builder.AddComponentParameter(7, "Actions", (RenderFragment)(b => {
      b.OpenComponent<MudButton>(8);
      b.AddComponentParameter(9, "Variant", Variant.Outlined);
      b.AddComponentParameter(10, "Color", Color.Default);
      b.AddComponentParameter(11, "StartIcon", SwapVertIcon);
      b.AddComponentParameter(12, "Href", "/admin/inventory");
      b.AddComponentParameter(13, "ChildContent", (RenderFragment)(c => c.AddContent(14, "All movements")));
      b.CloseComponent();

      b.OpenComponent<MudButton>(15);
      b.AddComponentParameter(16, "Variant", Variant.Outlined);
      b.AddComponentParameter(17, "Color", Color.Default);
      b.AddComponentParameter(18, "StartIcon", LayersIcon);
      b.AddComponentParameter(19, "Href", "/admin/inventory/stock");
      b.AddComponentParameter(20, "ChildContent", (RenderFragment)(c => c.AddContent(21, "Stock levels")));
      b.CloseComponent();
    }));
    builder.CloseComponent();

    // The search card is drawn in every state, so the controls stay usable while a check runs or
    // after it fails.
    RenderSearchCard(builder);

    // Checking is tested first, so during a new check or a Refresh the spinner replaces the
    // previous result instead of showing it beside stale data.
    if (_checking) {
      RenderChecking(builder);
    } else if (_hasResult) {
      // Movements are drawn only with a successful result, since _recentMovements may still hold
      // data from an earlier product.
      RenderResult(builder);
      RenderMovements(builder);
    } else if (_notFound) {
      // _notFound is set only when DoCheck caught an exception.
      RenderNotFound(builder);
    } else {
      // Reached before the first check, when all three flags are still false.
      RenderNoSelection(builder);
    }
  }

  /// <summary>
  /// A two-column grid: the autocomplete takes 8 of 12 columns and the manual field 4 on medium
  /// screens and up, and both take the full width on extra-small screens.
  /// </summary>
  private void RenderSearchCard(RenderTreeBuilder builder) {
    builder.OpenComponent<MudPaper>(100);
    builder.AddComponentParameter(101, "Class", "glass-card pa-4 mb-4");
    builder.AddComponentParameter(102, "Elevation", 0);
    builder.AddComponentParameter(103, "ChildContent", (RenderFragment)(b => {
      b.AddMarkupContent(104, "<p class=\"ix-section-title\">Find a product</p>");
      b.OpenComponent<MudGrid>(105);
      b.AddComponentParameter(106, "Spacing", 3);
      b.AddComponentParameter(107, "Class", "align-center");
      b.AddComponentParameter(108, "ChildContent", (RenderFragment)(g => {
        g.OpenComponent<MudItem>(109);
        g.AddComponentParameter(110, "xs", 12);
        g.AddComponentParameter(111, "md", 8);
        g.AddComponentParameter(112, "ChildContent", (RenderFragment)RenderProductSearch);
        g.CloseComponent();

        g.OpenComponent<MudItem>(113);
        g.AddComponentParameter(114, "xs", 12);
        g.AddComponentParameter(115, "md", 4);
        g.AddComponentParameter(116, "ChildContent", (RenderFragment)RenderManualEntry);
        g.CloseComponent();
      }));
      b.CloseComponent();
    }));
    builder.CloseComponent();
  }

  private void RenderProductSearch(RenderTreeBuilder builder) {
    // An empty list, whether still loading or returned empty by the service, keeps the skeleton in
    // place of the autocomplete.
    if (_allProducts.Count > 0) {
      builder.OpenComponent<MudAutocomplete<ProductDto>>(120);
      builder.AddComponentParameter(121, "Label", "Search product by name or SKU");
      builder.AddComponentParameter(122, "SearchFunc",
        new Func<string, CancellationToken, Task<IEnumerable<ProductDto>>>(SearchProducts));
      // Shows each product as its name followed by the SKU in parentheses; the null guard covers
      // the autocomplete asking for the text of an empty value.
      builder.AddComponentParameter(123, "ToStringFunc",
        new Func<ProductDto, string>(p => p == null ? "" : p.Name + " (" + p.SKU + ")"));
      builder.AddComponentParameter(124, "Variant", Variant.Outlined);
      builder.AddComponentParameter(125, "AdornmentIcon", SearchIcon);
      builder.AddComponentParameter(126, "AdornmentAriaLabel", "Search products");
      builder.AddComponentParameter(127, "Adornment", Adornment.Start);
      // Clearing the text sends null through ValueChanged, which clears _selectedProduct but
      // leaves the last result on screen without its product details.
      builder.AddComponentParameter(128, "ResetValueOnEmptyText", true);
      // With CoerceValue off, typed text that matches no item is not turned into a value, so only
      // a picked product starts a check.
      builder.AddComponentParameter(129, "CoerceValue", false);
      builder.AddComponentParameter(130, "MinCharacters", 1);
      // Matches the Take(10) in SearchProducts, so the list never offers more than ten entries.
      builder.AddComponentParameter(131, "MaxItems", (int?)10);
      builder.AddComponentParameter(132, "Value", SelectedProduct);
      // ValueChanged goes through the SelectedProduct setter, which is where a pick starts
      // DoCheck.
      builder.AddComponentParameter(133, "ValueChanged",
        EventCallback.Factory.Create<ProductDto>(this, value => SelectedProduct = value));
      builder.CloseComponent();
    } else {
      builder.OpenComponent<MudSkeleton>(134);
      builder.AddComponentParameter(135, "Height", "56px");
      builder.CloseComponent();
    }
  }

  private void RenderManualEntry(RenderTreeBuilder builder) {
    builder.OpenComponent<MudTextField<string>>(140);
    builder.AddComponentParameter(141, "Label", "Or enter a product ID or SKU");
    builder.AddComponentParameter(142, "Variant", Variant.Outlined);
    builder.AddComponentParameter(143, "Adornment", Adornment.End);
    builder.AddComponentParameter(144, "AdornmentIcon", SearchIcon);
    builder.AddComponentParameter(145, "OnAdornmentClick",
      EventCallback.Factory.Create<MouseEventArgs>(this, CheckManualId));
    builder.AddComponentParameter(146, "AdornmentAriaLabel", "Check stock");
    builder.AddComponentParameter(147, "OnKeyDown",
      EventCallback.Factory.Create<KeyboardEventArgs>(this, OnManualKeyDown));
    builder.AddComponentParameter(148, "HelperText", "Press Enter or select the search icon");
    // Updated as typed, so Enter checks what is in the box.
    builder.AddComponentParameter(151, "Immediate", true);
    builder.AddComponentParameter(149, "Value", _manualId);
    builder.AddComponentParameter(150, "ValueChanged",
      EventCallback.Factory.Create<string>(this, value => _manualId = value));
    builder.CloseComponent();
  }

  /// <summary>
  /// A fixed minimum height keeps the card roughly the size of the result card, so the layout jumps
  /// less when the spinner is swapped out.
  /// </summary>
  private void RenderChecking(RenderTreeBuilder builder) {
    builder.OpenComponent<MudPaper>(200);
    builder.AddComponentParameter(201, "Class", "glass-card pa-6 mb-4 d-flex justify-center align-center");
    builder.AddComponentParameter(202, "Elevation", 0);
    builder.AddComponentParameter(203, "Style", "min-height:160px");
    builder.AddComponentParameter(204, "ChildContent", (RenderFragment)(b => {
      b.OpenElement(205, "div");
      b.AddAttribute(206, "class", "d-flex flex-column align-center gap-3");
      b.OpenComponent<MudProgressCircular>(207);
      b.AddComponentParameter(208, "Indeterminate", true);
      b.AddComponentParameter(209, "Color", Color.Primary);
      b.CloseComponent();
      b.OpenComponent<MudText>(210);
      b.AddComponentParameter(211, "Class", "ix-muted");
      b.AddComponentParameter(212, "ChildContent", (RenderFragment)(t => t.AddContent(213, "Checking stock…")));
      b.CloseComponent();
      b.CloseElement();
    }));
    builder.CloseComponent();
  }

  private void RenderResult(RenderTreeBuilder builder) {
    builder.OpenComponent<MudPaper>(300);
    builder.AddComponentParameter(301, "Class", "glass-card pa-5 mb-4");
    builder.AddComponentParameter(302, "Elevation", 0);
    // The left border takes the status colour, so a glance shows in, low or out of stock.
    builder.AddComponentParameter(303, "Style", "border-left:4px solid " + StockBorderColor + ";");
    builder.AddComponentParameter(304, "ChildContent", (RenderFragment)(b => {
      b.OpenComponent<MudGrid>(305);
      b.AddComponentParameter(306, "Spacing", 4);
      b.AddComponentParameter(307, "Class", "align-center");
      b.AddComponentParameter(308, "ChildContent", (RenderFragment)(g => {
        g.OpenComponent<MudItem>(309);
        g.AddComponentParameter(310, "xs", 12);
        g.AddComponentParameter(311, "md", 4);
        g.AddComponentParameter(312, "Class", "text-center");
        g.AddComponentParameter(313, "ChildContent", (RenderFragment)RenderStockSummary);
        g.CloseComponent();

        g.OpenComponent<MudItem>(314);
        g.AddComponentParameter(315, "xs", 12);
        g.AddComponentParameter(316, "md", 8);
        g.AddComponentParameter(317, "ChildContent", (RenderFragment)RenderProductDetails);
        g.CloseComponent();
      }));
      b.CloseComponent();
    }));
    builder.CloseComponent();
  }

  /// <summary>
  /// Icon, number, caption and chip all follow the status properties, so they agree on one state
  /// for the current _stockQty and threshold.
  /// </summary>
  private void RenderStockSummary(RenderTreeBuilder builder) {
    builder.OpenComponent<MudIcon>(320);
    builder.AddComponentParameter(321, "Icon", StockIcon);
    builder.AddComponentParameter(322, "Style", "font-size:3.5rem; color:" + StockBorderColor + ";");
    builder.CloseComponent();

    builder.OpenComponent<MudText>(323);
    builder.AddComponentParameter(324, "Typo", Typo.h2);
    builder.AddComponentParameter(325, "Style", "font-weight:800; line-height:1.1");
    builder.AddComponentParameter(326, "Color", StockTextColor);
    // The raw quantity is shown as returned, including a negative value, which the status rule
    // treats as out of stock.
    builder.AddComponentParameter(327, "ChildContent", (RenderFragment)(t => t.AddContent(328, _stockQty)));
    builder.CloseComponent();

    builder.OpenComponent<MudText>(329);
    builder.AddComponentParameter(330, "Typo", Typo.subtitle1);
    builder.AddComponentParameter(331, "Class", "ix-muted");
    builder.AddComponentParameter(332, "ChildContent", (RenderFragment)(t => t.AddContent(333, "units in stock")));
    builder.CloseComponent();

    builder.OpenComponent<MudChip<string>>(334);
    builder.AddComponentParameter(335, "Size", (Size?)Size.Small);
    builder.AddComponentParameter(336, "Variant", (Variant?)Variant.Text);
    builder.AddComponentParameter(337, "Color", (Color?)StockChipColor);
    builder.AddComponentParameter(338, "Class", "mt-2");
    builder.AddComponentParameter(339, "ChildContent", (RenderFragment)(t => t.AddContent(340, StockLabel)));
    builder.CloseComponent();
  }

  private void RenderProductDetails(RenderTreeBuilder builder) {
    // Copied to a local so the nested fragments below use the same product as the null test, even
    // if the field changes before they run.
    var product = _selectedProduct;

    builder.OpenComponent<MudText>(350);
    builder.AddComponentParameter(351, "Typo", Typo.h5);
    builder.AddComponentParameter(352, "Style", "font-weight:700");
    builder.AddComponentParameter(353, "Class", "mb-1");
    // Falls back to the checked ID when the manual entry matched no loaded product.
    builder.AddComponentParameter(354, "ChildContent", (RenderFragment)(t => t.AddContent(355, product?.Name ?? _checkedId)));
    builder.CloseComponent();

    if (product is not null) {
      builder.OpenComponent<MudText>(356);
      builder.AddComponentParameter(357, "Typo", Typo.body2);
      builder.AddComponentParameter(358, "Class", "mb-1 ix-muted");
      builder.AddComponentParameter(359, "ChildContent", (RenderFragment)(t => {
        t.AddContent(360, "SKU: ");
        t.OpenElement(361, "strong");
        t.AddAttribute(362, "class", "ix-mono");
        t.AddContent(363, product.SKU);
        t.CloseElement();
        // The category separator and name are added only for a non-empty category, so a product
        // without one shows just the SKU.
        if (!string.IsNullOrEmpty(product.CategoryName)) {
          t.OpenElement(364, "span");
          t.AddContent(365, " · ");
          t.AddContent(366, product.CategoryName);
          t.CloseElement();
        }
      }));
      builder.CloseComponent();

      builder.OpenComponent<MudText>(367);
      builder.AddComponentParameter(368, "Typo", Typo.body2);
      builder.AddComponentParameter(369, "Class", "mb-3 ix-muted");
      builder.AddComponentParameter(370, "ChildContent", (RenderFragment)(t => {
        t.AddContent(371, "Low stock threshold: ");
        t.OpenElement(372, "strong");
        t.AddContent(373, product.LowStockThreshold);
        t.CloseElement();
        t.AddContent(374, " units");
      }));
      builder.CloseComponent();
    } else {
      // Without a product there is no threshold to show, so only the checked ID is printed.
      builder.OpenComponent<MudText>(375);
      builder.AddComponentParameter(376, "Typo", Typo.caption);
      builder.AddComponentParameter(377, "Class", "mb-3 ix-muted");
      builder.AddComponentParameter(378, "ChildContent", (RenderFragment)(t => {
        t.AddContent(379, "ID: ");
        t.OpenElement(380, "span");
        t.AddAttribute(381, "class", "ix-mono");
        t.AddContent(382, _checkedId);
        t.CloseElement();
      }));
      builder.CloseComponent();
    }

    builder.OpenComponent<MudStack>(383);
    builder.AddComponentParameter(384, "Row", true);
    builder.AddComponentParameter(385, "Spacing", 2);
    builder.AddComponentParameter(386, "Wrap", (Wrap?)Wrap.Wrap);
    builder.AddComponentParameter(387, "ChildContent", (RenderFragment)(s => {
      s.OpenComponent<MudButton>(388);
      s.AddComponentParameter(389, "Variant", Variant.Outlined);
      s.AddComponentParameter(390, "Size", Size.Small);
      s.AddComponentParameter(391, "Color", Color.Default);
      s.AddComponentParameter(392, "StartIcon", HistoryIcon);
      // Built from _checkedId, which after a manual SKU entry holds the typed text rather than the
      // product's Id.
      s.AddComponentParameter(393, "Href", "/admin/inventory/product/" + _checkedId);
      s.AddComponentParameter(394, "ChildContent", (RenderFragment)(c => c.AddContent(395, "View movement history")));
      s.CloseComponent();

      s.OpenComponent<MudButton>(396);
      s.AddComponentParameter(397, "Variant", Variant.Text);
      s.AddComponentParameter(398, "Size", Size.Small);
      s.AddComponentParameter(399, "Color", Color.Primary);
      s.AddComponentParameter(400, "StartIcon", RefreshIcon);
      // Refresh reruns DoCheck for the same ID, showing the spinner again while it loads.
      s.AddComponentParameter(401, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshStock));
      s.AddComponentParameter(402, "ChildContent", (RenderFragment)(c => c.AddContent(403, "Refresh")));
      s.CloseComponent();
    }));
    builder.CloseComponent();
  }

  private void RenderMovements(RenderTreeBuilder builder) {
    builder.OpenComponent<MudPaper>(420);
    builder.AddComponentParameter(421, "Class", "glass-card");
    builder.AddComponentParameter(422, "Elevation", 0);
    builder.AddComponentParameter(423, "ChildContent", (RenderFragment)(b => {
      b.AddMarkupContent(424, "<p class=\"ix-section-title pa-4 pb-0\">Recent movements</p>");
      // With no movements, an empty state is drawn and the return leaves only this fragment, not
      // RenderMovements.
      if (_recentMovements.Count == 0) {
        b.OpenComponent<EmptyState>(425);
        b.AddComponentParameter(426, "Compact", true);
        b.AddComponentParameter(427, "Icon", SwapVertIcon);
        b.AddComponentParameter(428, "Title", "No movements yet");
        b.AddComponentParameter(429, "Message", "Stock received, sold or adjusted for this product will show here.");
        b.CloseComponent();
        return;
      }

      b.OpenComponent<MudTable<InventoryDto>>(430);
      // Cast so the parameter type matches the table's Items parameter exactly.
      b.AddComponentParameter(431, "Items", (IEnumerable<InventoryDto>)_recentMovements);
      b.AddComponentParameter(432, "Hover", true);
      b.AddComponentParameter(433, "Dense", true);
      b.AddComponentParameter(434, "Breakpoint", Breakpoint.Sm);
      b.AddComponentParameter(435, "Class", "transparent-table");
      b.AddComponentParameter(436, "Elevation", 0);
      b.AddComponentParameter(437, "HeaderContent", (RenderFragment)RenderMovementHeader);
      // MovementRow is converted to RenderFragment<InventoryDto>; the table calls it once per
      // item.
      b.AddComponentParameter(438, "RowTemplate", (RenderFragment<InventoryDto>)MovementRow);
      b.CloseComponent();
    }));
    builder.CloseComponent();
  }

  /// <summary>
  /// Header cells must stay in the same order as the cells in MovementRow: date, type, quantity,
  /// reference, notes.
  /// </summary>
  private void RenderMovementHeader(RenderTreeBuilder builder) {
    builder.OpenComponent<MudTh>(440);
    builder.AddComponentParameter(441, "ChildContent", (RenderFragment)(c => c.AddContent(442, "Date")));
    builder.CloseComponent();

    builder.OpenComponent<MudTh>(443);
    builder.AddComponentParameter(444, "ChildContent", (RenderFragment)(c => c.AddContent(445, "Type")));
    builder.CloseComponent();

    builder.OpenComponent<MudTh>(446);
    builder.AddComponentParameter(447, "Style", "text-align:right");
    builder.AddComponentParameter(448, "ChildContent", (RenderFragment)(c => c.AddContent(449, "Qty")));
    builder.CloseComponent();

    builder.OpenComponent<MudTh>(450);
    builder.AddComponentParameter(451, "ChildContent", (RenderFragment)(c => c.AddContent(452, "Reference")));
    builder.CloseComponent();

    builder.OpenComponent<MudTh>(453);
    builder.AddComponentParameter(454, "ChildContent", (RenderFragment)(c => c.AddContent(455, "Notes")));
    builder.CloseComponent();
  }

  /// <summary>
  /// Returns a fragment that closes over one movement. The DataLabel values are used when the table
  /// switches to its stacked layout below the Sm breakpoint.
  /// </summary>
  private RenderFragment MovementRow(InventoryDto movement) => builder => {
    builder.OpenComponent<MudTd>(460);
    builder.AddComponentParameter(461, "DataLabel", "Date");
    builder.AddComponentParameter(462, "ChildContent", (RenderFragment)(td => {
      td.OpenComponent<MudText>(463);
      td.AddComponentParameter(464, "Typo", Typo.caption);
      td.AddComponentParameter(465, "ChildContent", (RenderFragment)(t =>
        t.AddContent(466, movement.CreatedAt.ToLocalTime().ToString("dd MMM yyyy HH:mm"))));
      td.CloseComponent();
    }));
    builder.CloseComponent();

    builder.OpenComponent<MudTd>(467);
    builder.AddComponentParameter(468, "DataLabel", "Type");
    builder.AddComponentParameter(469, "Class", "ix-card-meta");
    builder.AddComponentParameter(470, "ChildContent", (RenderFragment)(td => {
      td.OpenComponent<MudChip<string>>(471);
      td.AddComponentParameter(472, "Size", (Size?)Size.Small);
      td.AddComponentParameter(473, "Variant", (Variant?)Variant.Text);
      // Chip colour comes from TypeColor on the raw type string, while the text comes from
      // StockMovementKinds.Label, so the two are set independently.
      td.AddComponentParameter(474, "Color", (Color?)TypeColor(movement.MovementType));
      td.AddComponentParameter(475, "ChildContent", (RenderFragment)(t =>
        t.AddContent(476, StockMovementKinds.Label(movement.MovementType, movement.Delta))));
      td.CloseComponent();
    }));
    builder.CloseComponent();

    builder.OpenComponent<MudTd>(477);
    builder.AddComponentParameter(478, "DataLabel", "Qty");
    builder.AddComponentParameter(479, "Style", "text-align:right");
    builder.AddComponentParameter(480, "Class", "ix-card-amount");
    builder.AddComponentParameter(481, "ChildContent", (RenderFragment)(td => {
      td.OpenComponent<MudText>(482);
      td.AddComponentParameter(483, "Typo", Typo.body2);
      td.AddComponentParameter(484, "Class", "ix-num");
      td.AddComponentParameter(485, "Style", "font-weight:600");
      // IsIn alone decides both the colour and the sign, and Math.Abs drops Quantity's own sign:
      // with IsIn false, a Quantity of 3 or of -3 both show as "−3". The minus is a typographic
      // minus sign, not a hyphen.
      td.AddComponentParameter(486, "Color", movement.IsIn ? Color.Success : Color.Error);
      td.AddComponentParameter(487, "ChildContent", (RenderFragment)(t => {
        t.AddContent(488, movement.IsIn ? "+" : "−");
        t.AddContent(489, Math.Abs(movement.Quantity));
      }));
      td.CloseComponent();
    }));
    builder.CloseComponent();

    builder.OpenComponent<MudTd>(490);
    builder.AddComponentParameter(491, "DataLabel", "Reference");
    builder.AddComponentParameter(492, "ChildContent", (RenderFragment)(td => {
      td.OpenComponent<MudText>(493);
      td.AddComponentParameter(494, "Typo", Typo.caption);
      // A null Reference or Notes is shown as an em dash, so empty cells stay visibly filled.
      td.AddComponentParameter(495, "ChildContent", (RenderFragment)(t => t.AddContent(496, movement.Reference ?? "—")));
      td.CloseComponent();
    }));
    builder.CloseComponent();

    builder.OpenComponent<MudTd>(497);
    builder.AddComponentParameter(498, "DataLabel", "Notes");
    builder.AddComponentParameter(499, "ChildContent", (RenderFragment)(td => {
      td.OpenComponent<MudText>(500);
      td.AddComponentParameter(501, "Typo", Typo.caption);
      td.AddComponentParameter(502, "Class", "ix-muted");
      td.AddComponentParameter(503, "ChildContent", (RenderFragment)(t => t.AddContent(504, movement.Notes ?? "—")));
      td.CloseComponent();
    }));
    builder.CloseComponent();
  };

  /// <summary>
  /// Shown after any exception in DoCheck, not only when the product is missing, so the wording
  /// covers more failures than its text says.
  /// </summary>
  private void RenderNotFound(RenderTreeBuilder builder) {
    builder.OpenComponent<MudAlert>(520);
    builder.AddComponentParameter(521, "Severity", Severity.Warning);
    builder.AddComponentParameter(522, "Class", "mb-4");
    builder.AddComponentParameter(523, "ChildContent", (RenderFragment)(b => {
      b.AddContent(524, "No stock record found for ");
      b.OpenElement(525, "strong");
      b.AddContent(526, _checkedId);
      b.CloseElement();
      b.AddContent(527, ". Check that the product exists.");
    }));
    builder.CloseComponent();
  }

  /// <summary>
  /// The starting card, shown until the first check begins.
  /// </summary>
  private void RenderNoSelection(RenderTreeBuilder builder) {
    builder.OpenComponent<MudPaper>(540);
    builder.AddComponentParameter(541, "Class", "glass-card");
    builder.AddComponentParameter(542, "Elevation", 0);
    builder.AddComponentParameter(543, "ChildContent", (RenderFragment)(b => {
      b.OpenComponent<EmptyState>(544);
      b.AddComponentParameter(545, "Icon", FactCheckIcon);
      b.AddComponentParameter(546, "Title", "No product selected");
      b.AddComponentParameter(547, "Message", "Search by name or SKU, or enter a product ID, to see its live stock and recent movements.");
      b.CloseComponent();
    }));
    builder.CloseComponent();
  }

  protected override async Task OnInitializedAsync() {
    // Runs once per component instance; a null ShopId is passed as an empty string, and what the
    // service returns then depends on that service.
    _allProducts = await ProductService.GetAllAsync(Session.ShopId ?? "");
  }

  /// <summary>
  /// Filters the preloaded list synchronously and wraps the result, ignoring the cancellation
  /// token. Blank text returns the first ten products. Otherwise the text is matched as a
  /// case-insensitive substring of name or SKU, so "ab" finds a SKU of "XAB-1", capped at ten.
  /// </summary>
  private Task<IEnumerable<ProductDto>> SearchProducts(string? text, CancellationToken _) =>
    Task.FromResult(
      string.IsNullOrWhiteSpace(text)
        ? _allProducts.Take(10)
        : _allProducts.Where(p =>
            p.Name.Contains(text, StringComparison.OrdinalIgnoreCase) ||
            p.SKU.Contains(text, StringComparison.OrdinalIgnoreCase))
          .Take(10));

  private ProductDto? SelectedProduct {
    get => _selectedProduct;
    set {
      // When == reports the current product, the setter returns early, so picking the same product
      // again does not refetch; Refresh covers that case.
      if (_selectedProduct == value) return;
      _selectedProduct = value;
      // A property setter cannot await, so DoCheck is started and discarded. It catches service
      // errors and re-renders on its own. Setting null starts no check.
      if (value is not null) _ = DoCheck(value.Id);
    }
  }

  // Manual entry — for when the product is not in the autocomplete list
  private async Task CheckManualId() {
    // Blank or whitespace input does nothing, leaving the current result in place.
    if (string.IsNullOrWhiteSpace(_manualId)) return;
    // Assigns the field directly, bypassing the SelectedProduct setter so no second DoCheck
    // starts. The Id must match exactly, while the SKU match ignores case; no match leaves null,
    // and the result then shows no threshold.
    _selectedProduct = _allProducts.FirstOrDefault(p =>
      p.Id == _manualId.Trim() ||
      p.SKU.Equals(_manualId.Trim(), StringComparison.OrdinalIgnoreCase));
    // The trimmed text is passed even when a product matched, so a SKU typed as "mug-01" is sent
    // to the inventory service as that SKU, not as the product's Id.
    await DoCheck(_manualId.Trim());
  }

  private async Task OnManualKeyDown(KeyboardEventArgs e) {
    // Only Enter triggers a check; Immediate on the field means _manualId already holds the text
    // just typed.
    if (e.Key == "Enter") await CheckManualId();
  }

  /// <summary>
  /// Does nothing before the first check, when _checkedId is still empty.
  /// </summary>
  private async Task RefreshStock() {
    if (!string.IsNullOrEmpty(_checkedId))
      await DoCheck(_checkedId);
  }

  /// <summary>
  /// Shared by every lookup path. It writes the page's shared fields, so with overlapping calls the
  /// one that finishes last decides what is shown.
  /// </summary>
  private async Task DoCheck(string productId) {
    _checking = true;
    _hasResult = false;
    _notFound = false;
    _checkedId = productId;
    // Re-renders before the first await, so the spinner appears while the service calls are in
    // flight.
    StateHasChanged();
    try {
      // Both calls start before either is awaited, so the stock and movement requests run at the
      // same time.
      var stockTask = InvService.GetStockAsync(productId);
      var movTask = InvService.GetByProductAsync(productId);
      _stockQty = await stockTask;
      var movements = await movTask;
      // Sorted newest first and cut to five entries, whatever number the service returns.
      _recentMovements = movements
        .OrderByDescending(m => m.CreatedAt)
        .Take(5)
        .ToList();
      _hasResult = true;
    } catch {
      _notFound = true;
      Snackbar.Add("Could not retrieve stock data.", Severity.Error);
    } finally {
      // Runs on success and on failure, so the spinner is always cleared and the new state drawn.
      _checking = false;
      StateHasChanged();
    }
  }

  /// <summary>
  /// Matches the exact, case-sensitive type strings; any other value, including a differently cased
  /// one, falls back to Color.Default.
  /// </summary>
  private static Color TypeColor(string type) => type switch {
    "StockIn"    => Color.Success,
    "Return"     => Color.Info,
    "StockOut"   => Color.Error,
    "Damage"     => Color.Warning,
    "Shrinkage"  => Color.Warning,
    "Adjustment" => Color.Warning,
    _            => Color.Default
  };
}
