/*
 * Builds the stock-management screen as a hand-written Blazor render tree over a product list and
 * a flattened category list kept in fields. OnInitializedAsync runs Reload, which paints from the
 * cached products and category tree, builds an id-to-name map for categories, and replaces the
 * products with a fresh fetch when the app is online. BuildRenderTree reads everything through
 * Filtered, while the chips, the search box and the category select only change the filter fields;
 * each event then re-renders the page. Tapping a product calls OpenAdjust, which opens the adjust
 * modal. The modal's button runs SaveAdjust, which gets manager authorisation through the UI
 * service, sends the new count, and then either closes the modal or shows an error inside it.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.POS.Hybrid.Features.Manage.Pages;

/// <summary>
/// Manage: the full catalogue with search, a stock filter and a category filter
/// (categories come from the flattened category tree). Tap a row to adjust stock.
/// </summary>
[Route("/manage")]
public class ManagePage : ComponentBase
{
    /// <summary>
    /// The services are injected by the framework before OnInitializedAsync runs, so Reload can
    /// rely on all of them being set.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ICategoryService Categories { get; set; } = default!;
    [Inject] private IProductService Products { get; set; } = default!;

    /// <summary>
    /// Every product for the current shop. The counts, the filtering and the rendering all read
    /// from this list, and Reload replaces it as a whole.
    /// </summary>
    private List<ProductDto> _all = new();
    private List<CategoryDto> _cats = new();
    /// <summary>
    /// Maps category Id to category name. CatName uses it when a product carries no CategoryName of
    /// its own.
    /// </summary>
    private Dictionary<string, string> _catNames = new();
    /// <summary>
    /// The number of filtered rows rendered. It is not reset when a filter or the search changes,
    /// so a page size grown by "Show more" carries over.
    /// </summary>
    private int _visible = 100;               // 100 per page, "Show more" grows it
    /// <summary>
    /// Only the three literals listed are handled; any other value falls into the low-stock branch
    /// of Filtered.
    /// </summary>
    private string _stock = "all";            // all | low | out
    private bool _loading = true;
    /// <summary>
    /// _q holds the search text and _cat holds the selected category Id. An empty value in either
    /// one turns that filter off.
    /// </summary>
    private string _q = "", _cat = "";

    // Out of stock: active + tracked + stock ≤ 0 (made-to-order never counts).
    // Low stock: tracked with 0 < stock ≤ threshold.
    private int OutCount => _all.Count(p => p.IsActive && p.TrackInventory && p.StockQuantity <= 0);
    /// <summary>
    /// With a threshold of 5, a stock of 3 or 5 counts as low, while 0 counts as out rather than
    /// low and 6 counts as neither. A product whose stock is not tracked is never low.
    /// </summary>
    private static bool IsLow(ProductDto p) => p.TrackInventory && p.StockQuantity > 0 && p.StockQuantity <= p.LowStockThreshold;
    /// <summary>
    /// Like OutCount, this counts only active products, while Filtered keeps inactive ones, so a
    /// chip's number can be smaller than the number of rows listed under it.
    /// </summary>
    private int LowCount => _all.Count(p => p.IsActive && IsLow(p));

    /// <summary>
    /// Recomputed on every read. The stock, category and search tests must all pass, and search
    /// matches the name, SKU or barcode case-insensitively; a null SKU or barcode simply fails its
    /// own test. The sort key ignores TrackInventory, so with a threshold of 5 a stock of 3 sorts
    /// first and a stock of 12 sorts later, and ties are ordered by Name.
    /// </summary>
    private List<ProductDto> Filtered => _all
        .Where(p => (_stock == "all" || (_stock == "out" ? p.TrackInventory && p.StockQuantity <= 0 : IsLow(p)))
                    && (string.IsNullOrEmpty(_cat) || p.CategoryId == _cat)
                    && (string.IsNullOrWhiteSpace(_q)
                        || p.Name.Contains(_q, StringComparison.OrdinalIgnoreCase)
                        || (p.SKU?.Contains(_q, StringComparison.OrdinalIgnoreCase) ?? false)
                        || (p.Barcode?.Contains(_q, StringComparison.OrdinalIgnoreCase) ?? false)))
        // Products at or below their low-stock threshold first, then by name.
        .OrderBy(p => p.StockQuantity <= p.LowStockThreshold ? 0 : 1)
        .ThenBy(p => p.Name)
        .ToList();

    /// <summary>
    /// Each builder call keeps a fixed literal sequence number for its place in the source, and the
    /// loops reuse the same numbers for every item. Blazor's diff depends on these numbers staying
    /// constant between renders, so added markup needs new numbers that are not already in use.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser document title from its child content.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Manage — belvaTo")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pos-page");

        // Header + count-stock shortcut
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pos-page__head");
        builder.AddMarkupContent(8, "<div><h2 class=\"pos-h2\">Stock & menu</h2>\n<div class=\"t-sm muted mt-1\">Correct stock counts here. Prices and new products are set in the admin portal.</div></div>\n");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "pos-btn pos-btn--primary pos-btn--md");
        // Leaves this page by navigation; the route is only named here.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/stock-count")));
        builder.OpenComponent<PosIcon>(13);
        builder.AddComponentParameter(14, "Name", "scan-barcode");
        builder.AddComponentParameter(15, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(16, " Count stock");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n");

        // Stock filter chips
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "row gap-2 mb-3 no-scrollbar");
        builder.AddAttribute(20, "style", "overflow-x:auto");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "pos-chip pos-chip--tap " + (_stock == "all" ? "pos-chip--active" : ""));
        // Handlers are created with this component as the receiver, so ComponentBase re-renders
        // after the lambda runs, and the chip's active class and the list both follow the new
        // _stock.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _stock = "all"; }));
        builder.AddContent(25, "All ");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "pos-chip__count");
        // This chip counts active products only, whichever filter is selected.
        builder.AddContent(28, _all.Count(p => p.IsActive));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n");

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "class", "pos-chip pos-chip--tap " + (_stock == "low" ? "pos-chip--active" : ""));
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _stock = "low"; }));
        builder.AddContent(34, "Low stock ");
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "pos-chip__count");
        builder.AddContent(37, LowCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n");

        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "class", "pos-chip pos-chip--tap " + (_stock == "out" ? "pos-chip--active" : ""));
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _stock = "out"; }));
        builder.AddContent(43, "Out of stock ");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "pos-chip__count");
        builder.AddContent(46, OutCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n\n");

        // Search + category filter
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "row gap-2 wrap mb-3");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "pos-search grow");
        builder.AddAttribute(52, "style", "min-width:200px");
        builder.OpenComponent<PosIcon>(53);
        builder.AddComponentParameter(54, "Name", "search");
        builder.AddComponentParameter(55, "Size", 14);
        builder.AddComponentParameter(56, "Class", "faint");
        builder.CloseComponent();
        builder.OpenElement(57, "input");
        builder.AddAttribute(58, "placeholder", "Search name, SKU or barcode");
        builder.AddAttribute(59, "value", _q);
        // Runs on every keystroke, so the list narrows as the user types. A null event value
        // becomes empty, which turns the search filter off.
        builder.AddAttribute(60, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _q = e.Value?.ToString() ?? string.Empty; }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n");

        builder.OpenElement(62, "select");
        builder.AddAttribute(63, "class", "pos-input pos-input--sm pos-select");
        builder.AddAttribute(64, "style", "width:auto;min-width:160px;border-radius:999px;padding-right:32px");
        // This value attribute, the binder and SetUpdatesAttributeName form the same two-way
        // binding that @bind generates: onchange writes _cat, and the diff then treats value as
        // changed by the browser.
        builder.AddAttribute(65, "value", BindConverter.FormatValue(_cat));
        builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, value => { _cat = value; }, _cat));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(67, "option");
        // Adding the attribute with no value gives an empty option value, so choosing "All
        // categories" sets _cat to empty and every product passes the category test.
        builder.AddAttribute(68, "value");
        builder.AddContent(69, "All categories");
        builder.CloseElement();
        foreach (var c in _cats)
        {
            builder.OpenElement(70, "option");
            builder.AddAttribute(71, "value", c.Id);
            builder.AddContent(72, c.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // While the cached load is pending, a skeleton block replaces both the empty state and the
        // table.
        if (_loading)
        {
            builder.AddMarkupContent(73, "<div class=\"pos-skel\" style=\"height:260px;border-radius:20px\"></div>");
        }
        else if (Filtered.Count == 0)
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "pos-card pos-card--white");
            builder.OpenComponent<PosEmptyState>(76);
            builder.AddComponentParameter(77, "Icon", "package");
            builder.AddComponentParameter(78, "Title", "No products found");
            builder.AddComponentParameter(79, "Text", "Try another category or search term");
            builder.AddComponentParameter(80, "Muted", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Table (wide screens)
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "pos-card pos-card--white pos-card--flush pos-table-wrap");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "style", "overflow:auto");
            builder.OpenElement(85, "table");
            builder.AddAttribute(86, "class", "pos-table");
            builder.AddMarkupContent(87, "<thead><tr><th>Product</th><th class=\"sm-only-hide\">Category</th><th class=\"sm-only-hide\">SKU</th><th class=\"text-right\">Price</th><th class=\"text-right\">Stock</th><th class=\"sm-only-hide\"></th></tr></thead>\n");
            builder.OpenElement(88, "tbody");
            // The table and the card list below render the same first _visible products, and CSS
            // classes decide which one is shown.
            foreach (var prod in Filtered.Take(_visible))
            {
                builder.OpenElement(89, "tr");
                builder.AddAttribute(90, "class", "is-clickable");
                builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAdjust(prod)));
                builder.AddAttribute(92, "title", "Tap to correct the stock count");
                // The product Id is the diff key for each row, so Ids must be unique within the
                // list; Blazor rejects duplicate sibling keys.
                builder.SetKey(prod.Id);

                builder.OpenElement(93, "td");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "row gap-25");
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "pos-iconbox pos-iconbox--36 pos-iconbox--cream fw-700");
                // Shows the first character of the name as an avatar letter, or "?" when the name
                // is null or empty.
                builder.AddContent(98, string.IsNullOrEmpty(prod.Name) ? "?" : prod.Name[0].ToString());
                builder.CloseElement();
                builder.OpenElement(99, "div");
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "fw-500");
                builder.AddContent(102, prod.Name);
                builder.CloseElement();
                if (!prod.IsActive)
                    builder.AddMarkupContent(103, "<span class=\"pos-pill pos-pill--xs pos-pill--neutral\">inactive</span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n");

                builder.OpenElement(105, "td");
                builder.AddAttribute(106, "class", "muted sm-only-hide");
                builder.AddAttribute(107, "style", "font-size:12px");
                // Prefers the product's own CategoryName, then the name looked up from the
                // flattened tree, then a dash.
                builder.AddContent(108, prod.CategoryName ?? CatName(prod.CategoryId) ?? "—");
                builder.CloseElement();
                builder.AddMarkupContent(109, "\n");

                builder.OpenElement(110, "td");
                builder.AddAttribute(111, "class", "pos-mono sm-only-hide");
                builder.AddAttribute(112, "style", "font-size:12px");
                builder.AddContent(113, prod.SKU);
                builder.CloseElement();
                builder.AddMarkupContent(114, "\n");

                builder.OpenElement(115, "td");
                builder.AddAttribute(116, "class", "num text-right");
                builder.AddContent(117, Money.F(prod.Price, 2));
                builder.CloseElement();
                builder.AddMarkupContent(118, "\n");

                builder.OpenElement(119, "td");
                builder.AddAttribute(120, "class", "text-right");
                if (!prod.TrackInventory)
                {
                    builder.AddMarkupContent(121, "<span class=\"muted\" title=\"Made to order — stock not counted\">—</span>");
                }
                else if (prod.StockQuantity <= 0)
                {
                    builder.AddMarkupContent(122, "<span class=\"pos-pill pos-pill--danger\">Out</span>");
                }
                else
                {
                    builder.OpenElement(123, "span");
                    // With a threshold of 5, a stock of 4 gets the warning pill and a stock of 9
                    // gets the success pill. Zero or less was already handled as Out, and
                    // untracked products show only a dash.
                    builder.AddAttribute(124, "class", "pos-pill " + (prod.StockQuantity <= prod.LowStockThreshold ? "pos-pill--warning" : "pos-pill--success") + " tnum");
                    builder.AddContent(125, prod.StockQuantity);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(126, "\n");

                builder.OpenElement(127, "td");
                builder.AddAttribute(128, "class", "text-right sm-only-hide");
                builder.OpenElement(129, "button");
                builder.AddAttribute(130, "type", "button");
                builder.AddAttribute(131, "class", "pos-btn pos-btn--xs");
                builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAdjust(prod)));
                // Stops the click from bubbling to the row, whose own onclick would otherwise call
                // OpenAdjust a second time.
                builder.AddEventStopPropagationAttribute(133, "onclick", true);
                builder.AddContent(134, "Adjust");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Cards (narrow screens)
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "pos-txcards");
            // Each card is a single button, so the whole card opens the adjust modal. It is keyed
            // by Id like the table rows.
            foreach (var prod in Filtered.Take(_visible))
            {
                builder.OpenElement(137, "button");
                builder.AddAttribute(138, "type", "button");
                builder.AddAttribute(139, "class", "pos-txcard text-left");
                builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAdjust(prod)));
                builder.AddAttribute(141, "aria-label", "Correct the stock count for " + prod.Name);
                builder.SetKey(prod.Id);

                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "row between gap-2");
                builder.OpenElement(144, "span");
                builder.AddAttribute(145, "class", "fw-600 t-md truncate");
                builder.AddContent(146, prod.Name);
                builder.CloseElement();
                builder.AddMarkupContent(147, "\n");
                builder.OpenElement(148, "span");
                builder.AddAttribute(149, "class", "fw-700 tnum shrink-0");
                builder.AddContent(150, Money.F(prod.Price, 2));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(151, "\n");

                builder.OpenElement(152, "div");
                builder.AddAttribute(153, "class", "row between gap-2");
                builder.OpenElement(154, "span");
                builder.AddAttribute(155, "class", "t-sm muted truncate");
                builder.AddContent(156, prod.CategoryName ?? CatName(prod.CategoryId) ?? "—");
                // The SKU and its bullet separator appear only when a SKU exists, which avoids a
                // dangling " • ".
                if (!string.IsNullOrEmpty(prod.SKU))
                {
                    builder.OpenElement(157, "span");
                    builder.AddAttribute(158, "class", "pos-mono");
                    builder.AddMarkupContent(159, " • ");
                    builder.AddContent(160, prod.SKU);
                    builder.CloseElement();
                }
                if (!prod.IsActive)
                    builder.AddMarkupContent(161, "<span> • inactive</span>");
                builder.CloseElement();
                builder.AddMarkupContent(162, "\n");

                builder.OpenElement(163, "span");
                builder.AddAttribute(164, "class", "shrink-0");
                if (!prod.TrackInventory)
                {
                    builder.AddMarkupContent(165, "<span class=\"t-sm muted\">Made to order</span>");
                }
                else if (prod.StockQuantity <= 0)
                {
                    builder.AddMarkupContent(166, "<span class=\"pos-pill pos-pill--danger\">Out</span>");
                }
                else
                {
                    builder.OpenElement(167, "span");
                    builder.AddAttribute(168, "class", "pos-pill " + (prod.StockQuantity <= prod.LowStockThreshold ? "pos-pill--warning" : "pos-pill--success") + " tnum");
                    builder.AddContent(169, prod.StockQuantity);
                    builder.AddContent(170, " in stock");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Each tap adds 100 rows. With 250 matches, the page goes from 100 to 200 to 300, and
            // the button disappears after the second tap because 250 is no longer above 300.
            if (Filtered.Count > _visible)
            {
                builder.OpenElement(171, "button");
                builder.AddAttribute(172, "type", "button");
                builder.AddAttribute(173, "class", "pos-btn pos-btn--block mt-3");
                // Only the page size grows; Filtered is rebuilt from scratch on the next render.
                builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _visible += 100; }));
                builder.AddContent(175, "Show more");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // The modal exists only while _adjust is set. Clearing _adjust from OnClose, the close
        // button or a successful save removes it on the next render.
        if (_adjust is not null)
        {
            // Captures the product for the child-content lambda, so the modal shows this product
            // even though the lambda runs later.
            var p = _adjust;
            builder.OpenComponent<PosModal>(176);
            builder.AddComponentParameter(177, "Size", "sm");
            // OnClose only clears _adjust. The quantity and reason are reseeded by OpenAdjust the
            // next time the modal opens.
            builder.AddComponentParameter(178, "OnClose", EventCallback.Factory.Create(this, () => { _adjust = null; }));
            builder.AddComponentParameter(179, "AriaLabel", "Adjust stock");
            builder.AddAttribute(180, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenElement(181, "div");
                modal.AddAttribute(182, "class", "pos-modal__head");
                modal.OpenElement(183, "div");
                modal.AddAttribute(184, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
                modal.OpenComponent<PosIcon>(185);
                modal.AddComponentParameter(186, "Name", "package");
                modal.AddComponentParameter(187, "Size", 18);
                modal.CloseComponent();
                modal.CloseElement();
                modal.AddMarkupContent(188, "\n");
                modal.OpenElement(189, "div");
                modal.OpenElement(190, "div");
                modal.AddAttribute(191, "class", "pos-modal__title");
                modal.AddContent(192, p.Name);
                modal.CloseElement();
                modal.OpenElement(193, "div");
                modal.AddAttribute(194, "class", "pos-modal__sub");
                modal.AddContent(195, "Current stock ");
                // The header shows StockQuantity, while the stepper is seeded from CurrentStock in
                // OpenAdjust.
                modal.AddContent(196, p.StockQuantity);
                modal.AddMarkupContent(197, " • Manager PIN required");
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(198, "\n");
                modal.OpenElement(199, "button");
                modal.AddAttribute(200, "type", "button");
                modal.AddAttribute(201, "class", "pos-iconbtn pos-iconbtn--sm pos-modal__close");
                modal.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _adjust = null; }));
                modal.AddAttribute(203, "aria-label", "Close");
                modal.OpenComponent<PosIcon>(204);
                modal.AddComponentParameter(205, "Name", "x");
                modal.AddComponentParameter(206, "Size", 14);
                modal.CloseComponent();
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(207, "\n");

                // New count stepper
                modal.AddMarkupContent(208, "<label class=\"pos-label\">New stock count</label>\n");
                modal.OpenElement(209, "div");
                modal.AddAttribute(210, "class", "row gap-2");
                modal.OpenElement(211, "button");
                modal.AddAttribute(212, "type", "button");
                modal.AddAttribute(213, "class", "pos-iconbtn pos-iconbtn--lg");
                modal.AddAttribute(214, "aria-label", "One less");
                // The minus button clamps at 0, so tapping it at 0 keeps 0. The plus button has no
                // upper bound.
                modal.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _newQty = Math.Max(0, _newQty - 1); }));
                modal.OpenComponent<PosIcon>(216);
                modal.AddComponentParameter(217, "Name", "minus");
                modal.AddComponentParameter(218, "Size", 14);
                modal.CloseComponent();
                modal.CloseElement();
                modal.AddMarkupContent(219, "\n");
                modal.OpenElement(220, "input");
                modal.AddAttribute(221, "class", "pos-input pos-input--lg tnum text-center grow");
                modal.AddAttribute(222, "type", "number");
                modal.AddAttribute(223, "inputmode", "numeric");
                modal.AddAttribute(224, "min", "0");
                modal.AddAttribute(225, "style", "font-weight:700");
                // Invariant culture matches the format of a number input, which always uses "."
                // and no grouping, whatever the device locale.
                modal.AddAttribute(226, "value", BindConverter.FormatValue(_newQty, CultureInfo.InvariantCulture));
                // Bound on input, so _newQty and the "update to" label on the save button follow
                // each keystroke.
                modal.AddAttribute(227, "oninput", EventCallback.Factory.CreateBinder(this, value => { _newQty = value; }, _newQty, CultureInfo.InvariantCulture));
                modal.SetUpdatesAttributeName("value");
                modal.CloseElement();
                modal.AddMarkupContent(228, "\n");
                modal.OpenElement(229, "button");
                modal.AddAttribute(230, "type", "button");
                modal.AddAttribute(231, "class", "pos-iconbtn pos-iconbtn--lg pos-iconbtn--dark");
                modal.AddAttribute(232, "aria-label", "One more");
                modal.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _newQty++; }));
                modal.OpenComponent<PosIcon>(234);
                modal.AddComponentParameter(235, "Name", "plus");
                modal.AddComponentParameter(236, "Size", 14);
                modal.CloseComponent();
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(237, "\n");

                // Reason + quick picks
                modal.AddMarkupContent(238, "<label class=\"pos-label mt-4\">Reason</label>\n");
                modal.OpenElement(239, "input");
                modal.AddAttribute(240, "class", "pos-input");
                modal.AddAttribute(241, "placeholder", "e.g. Stock count correction, damaged, delivery");
                modal.AddAttribute(242, "value", BindConverter.FormatValue(_reason));
                // Bound on change rather than input, so typed text reaches _reason, and can enable
                // the save button, only when the field commits, for example on blur.
                modal.AddAttribute(243, "onchange", EventCallback.Factory.CreateBinder(this, value => { _reason = value; }, _reason));
                modal.SetUpdatesAttributeName("value");
                modal.CloseElement();
                modal.AddMarkupContent(244, "\n");
                modal.OpenElement(245, "div");
                modal.AddAttribute(246, "class", "row gap-2 wrap mt-2");
                // Each chip overwrites _reason with its own text. The foreach variable is fresh on
                // each iteration, so every lambda keeps its own label.
                foreach (var reason in new[] { "Stock count", "Damaged", "Delivery received", "Expired" })
                {
                    modal.OpenElement(247, "button");
                    modal.AddAttribute(248, "type", "button");
                    modal.AddAttribute(249, "class", "pos-chip pos-chip--soft");
                    modal.AddAttribute(250, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _reason = reason; }));
                    modal.AddContent(251, reason);
                    modal.CloseElement();
                }
                modal.CloseElement();

                // Shows the message SaveAdjust stored after a failed update. The modal stays open
                // so the user can try again.
                if (!string.IsNullOrEmpty(_error))
                {
                    modal.OpenElement(252, "div");
                    modal.AddAttribute(253, "class", "pos-alert pos-alert--danger mt-3");
                    modal.AddContent(254, _error);
                    modal.CloseElement();
                }

                modal.OpenElement(255, "button");
                modal.AddAttribute(256, "type", "button");
                modal.AddAttribute(257, "class", "pos-btn pos-btn--primary pos-btn--lg pos-btn--block mt-4 " + (_saving ? "pos-btn--loading" : ""));
                modal.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAdjust));
                // Disabled while a save is running, while the reason is blank or whitespace, or
                // while the new count equals StockQuantity, so a request always carries a reason
                // and a change.
                modal.AddAttribute(259, "disabled", _saving || string.IsNullOrWhiteSpace(_reason) || _newQty == p.StockQuantity);
                modal.OpenComponent<PosIcon>(260);
                modal.AddComponentParameter(261, "Name", "shield-check");
                modal.AddComponentParameter(262, "Size", 14);
                modal.CloseComponent();
                modal.AddMarkupContent(263, " Authorise & update to ");
                modal.AddContent(264, _newQty);
                modal.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// ComponentBase renders once more when this task completes, which is how a fresh online list
    /// gets painted without a StateHasChanged call of its own.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Reload();

    // Cached catalogue paints at once, then an online fetch refreshes it.
    private async Task Reload()
    {
        // The skeleton shows only on an empty first load. A reload over existing data keeps the
        // current list on screen.
        _loading = _all.Count == 0;
        // Without a shop in the session, an empty shop id is passed to the services.
        var shopId = Session.ShopId ?? "";
        try
        {
            // The cached data is painted first, so the page fills without waiting for the network.
            _all = await Products.GetCachedAsync(shopId);
            var tree = await Categories.GetCachedTreeAsync(shopId);
            _cats = Flatten(tree);
            // Names for tree rows missing the denormalized CategoryName.
            _catNames = _cats.ToDictionary(c => c.Id, c => c.Name);
            _loading = false;
            // Forces a paint of the cached data now, before the online fetch is awaited.
            StateHasChanged();

            if (AppState.IsOnline)
            {
                var fresh = await Products.GetAllAsync(shopId);
                // An empty online result is ignored, so the cached list is kept rather than
                // blanked. Any failure is reported through Ui.Error, and finally clears _loading
                // so the skeleton never stays up after an error.
                if (fresh.Count > 0) _all = fresh;
            }
        }
        catch (Exception ex) { Ui.Error("Could not load the catalogue: " + UserMessages.ToUserMessage(ex)); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Walks the tree depth-first, adding each parent before its children. For A with children B
    /// and C, where C has a child D, the result is A, B, C, D, which is the order of the options in
    /// the select.
    /// </summary>
    private static List<CategoryDto> Flatten(List<CategoryDto> tree)
    {
        var list = new List<CategoryDto>();
        void Walk(CategoryDto c) { list.Add(c); foreach (var ch in c.Children) Walk(ch); }
        foreach (var c in tree) Walk(c);
        return list;
    }

    /// <summary>
    /// Returns null both for a null id and for an id that is not in the map, which lets the caller
    /// fall through to the dash.
    /// </summary>
    private string? CatName(string? id) => id is not null && _catNames.TryGetValue(id, out var n) ? n : null;

    protected override void OnParametersSet()
    {
    }

    // ———————————————— Adjust stock ————————————————

    private ProductDto? _adjust;
    /// <summary>
    /// _adjust is the product being corrected and controls whether the modal is shown. _newQty is
    /// the count being edited, starting from the product's CurrentStock.
    /// </summary>
    private int _newQty;
    /// <summary>
    /// Must be non-blank before the save button enables, and it is sent twice: once with the
    /// manager's name appended, and once inside the approval.
    /// </summary>
    private string _reason = "";
    /// <summary>
    /// True only while SetStockAsync is awaited. It disables the save button and adds the loading
    /// class.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Null or empty hides the alert. It is set only by a failed save and cleared at the start of
    /// the next save.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Runs only from the modal's save button, which exists only while _adjust is set, so the
    /// null-forgiving read below holds.
    /// </summary>
    private async Task SaveAdjust()
    {
        var p = _adjust!;
        _error = null;
        // A count correction is manager-gated: the manager's PIN is collected here and sent
        // with the request, and the authorising manager's name goes into the reason.
        var auth = await Ui.RequestManagerAuthAsync("Stock adjustment", $"{p.Name}: {p.StockQuantity} → {_newQty} • {_reason}");
        // A null result means no authorisation was given. The method returns with the modal still
        // open and no request sent.
        if (auth is null) return;
        _saving = true;
        // The request carries the new count, the reason with the manager's name appended, an
        // approval made of the manager's PIN and the bare reason, and the product Id.
        var (ok, err) = await Products.SetStockAsync(p.Id, new UpdateStockRequest(
            _newQty,
            _reason + " • authorised by " + auth.Manager.ManagerName,
            new StockCorrectionApproval(auth.Pin, _reason), p.Id));
        _saving = false;
        // On failure, the service's message is shown when one is given, otherwise a generic
        // connection message, and the modal stays open.
        if (!ok) { _error = err ?? "Stock could not be updated. Check the connection and try again."; return; }
        // Updates CurrentStock on the product held in _adjust, without reloading the catalogue.
        p.CurrentStock = _newQty;
        Ui.Success($"{p.Name} stock set to {_newQty}");
        // Clearing _adjust closes the modal on the re-render that follows the event.
        _adjust = null;
    }

    // Seed new qty + reason fresh per open.
    private void OpenAdjust(ProductDto p) { _adjust = p; _newQty = p.CurrentStock; _reason = ""; }
}
