/*
 * Shows an admin page listing each product of the current shop with its quantity on hand and a
 * status chip, plus a button per row that opens a stock-adjustment dialog. On initialization the
 * component subscribes to AppState.CatalogChanged, loads the products for Session.ShopId into
 * _products, and then clears _loading so the table replaces the skeleton. The search box and the
 * status select write into _search and _stockFilter, and FilteredProducts re-applies both to
 * _products each time the table renders. The list is reloaded when the catalog-changed event fires
 * or when an adjustment dialog closes without being canceled, and Dispose removes the event
 * handler when the page goes away.
 */
#pragma warning disable 1591

namespace belvaTo.Admin.Shared.Features.Inventory.Pages
{
    using System = global::System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using belvaTo.Shared.Models.DTOs;
    using belvaTo.Shared.Infrastructure.State;
    using belvaTo.Shared.Services.Interfaces;
    using MudBlazor;

    /// <summary>
    /// The page is routable at this path. Implementing IDisposable makes the renderer call Dispose
    /// when the component is removed, and that is where the AppState handler added in
    /// OnInitializedAsync is detached.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/admin/inventory/stock")]
    public class StockLevelsPage : global::Microsoft.AspNetCore.Components.ComponentBase, global::System.IDisposable
    {
        #pragma warning disable 1998
        /// <summary>
        /// Renders in a fixed order: page title, header with two link buttons, filter bar, and then
        /// either a loading skeleton or the product table. The integer passed with each builder
        /// call identifies that call site when renders are diffed, so it must stay the same for the
        /// same element on every render.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 => {
                __builder2.AddMarkupContent(2, "Stock levels — iNdex Admin");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\n\n");
            __builder.OpenComponent<global::belvaTo.Admin.Shared.Shared.Components.Common.PageHeader>(4);
            __builder.AddComponentParameter(5, "Title", "Stock levels");
            __builder.AddComponentParameter(6, "Subtitle", "Current quantity on hand for every product");
            __builder.AddComponentParameter(7, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M14,14h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,13.55,14.55,14,14,14z M20,7H4V4 h16V7z\"/></g>");
            // The header's action slot holds two outlined link buttons. They navigate through Href
            // alone and attach no click handlers.
            __builder.AddAttribute(8, "Actions", (RenderFragment)(__builder2 => {
                __builder2.OpenComponent<MudButton>(9);
                __builder2.AddComponentParameter(10, "Variant", Variant.Outlined);
                __builder2.AddComponentParameter(11, "Color", Color.Default);
                __builder2.AddComponentParameter(12, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 17.01V11c0-.55-.45-1-1-1s-1 .45-1 1v6.01h-1.79c-.45 0-.67.54-.35.85l2.79 2.78c.2.19.51.19.71 0l2.79-2.78c.32-.31.09-.85-.35-.85H16zM8.65 3.35L5.86 6.14c-.32.31-.1.85.35.85H8V13c0 .55.45 1 1 1s1-.45 1-1V6.99h1.79c.45 0 .67-.54.35-.85L9.35 3.35c-.19-.19-.51-.19-.7 0z\"/>");
                __builder2.AddComponentParameter(13, "Href", "/admin/inventory");
                __builder2.AddAttribute(14, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.AddContent(15, "Movements");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(16, "\n        ");
                __builder2.OpenComponent<MudButton>(17);
                __builder2.AddComponentParameter(18, "Variant", Variant.Outlined);
                __builder2.AddComponentParameter(19, "Color", Color.Default);
                __builder2.AddComponentParameter(20, "StartIcon", "<path d=\"M12 5.99L19.53 19H4.47L12 5.99M2.74 18c-.77 1.33.19 3 1.73 3h15.06c1.54 0 2.5-1.67 1.73-3L13.73 4.99c-.77-1.33-2.69-1.33-3.46 0L2.74 18zM11 11v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1s-1 .45-1 1zm0 5h2v2h-2z\"/>");
                __builder2.AddComponentParameter(21, "Href", "/admin/products/low-stock");
                __builder2.AddAttribute(22, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.AddContent(23, "Low stock");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(24, "\n\n");
            __builder.OpenComponent<MudPaper>(25);
            __builder.AddComponentParameter(26, "Class", "glass-card pa-3 mb-4");
            __builder.AddComponentParameter(27, "Elevation", 0);
            // Filter bar: on extra-small screens each control spans the full 12-column row; from
            // md up the search takes 6 columns and the status select takes 3.
            __builder.AddAttribute(28, "ChildContent", (RenderFragment)(__builder2 => {
                __builder2.OpenComponent<MudGrid>(29);
                __builder2.AddComponentParameter(30, "Spacing", 2);
                __builder2.AddComponentParameter(31, "Class", "align-center");
                __builder2.AddAttribute(32, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.OpenComponent<MudItem>(33);
                    __builder3.AddComponentParameter(34, "xs", 12);
                    __builder3.AddComponentParameter(35, "md", 6);
                    __builder3.AddAttribute(36, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<MudTextField<string>>(37);
                        __builder4.AddComponentParameter(38, "Label", "Search");
                        __builder4.AddComponentParameter(39, "Placeholder", "Product name or SKU");
                        __builder4.AddComponentParameter(40, "Adornment", Adornment.Start);
                        __builder4.AddComponentParameter(41, "AdornmentIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
                        __builder4.AddComponentParameter(42, "Variant", Variant.Outlined);
                        __builder4.AddComponentParameter(43, "Margin", Margin.Dense);
                        __builder4.AddComponentParameter(44, "Clearable", true);
                        // Typing only pushes a new value after a 300 ms pause. The elapsed
                        // callback then asks for a re-render so the table re-evaluates
                        // FilteredProducts with the updated _search.
                        __builder4.AddComponentParameter(45, "DebounceInterval", 300d);
                        __builder4.AddComponentParameter(46, "OnDebounceIntervalElapsed", EventCallback.Factory.Create<string>(this, _ => StateHasChanged()));
                        __builder4.AddComponentParameter(47, "Value", _search);
                        // Only stores the text. Filtering happens lazily in FilteredProducts, so
                        // nothing here touches _products.
                        __builder4.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _search = __value));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(49, "\n        ");
                    __builder3.OpenComponent<MudItem>(50);
                    __builder3.AddComponentParameter(51, "xs", 12);
                    __builder3.AddComponentParameter(52, "md", 3);
                    __builder3.AddAttribute(53, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<MudSelect<string>>(54);
                        __builder4.AddComponentParameter(55, "Variant", Variant.Outlined);
                        __builder4.AddComponentParameter(56, "Margin", Margin.Dense);
                        __builder4.AddComponentParameter(57, "Label", "Stock status");
                        __builder4.AddComponentParameter(58, "Value", _stockFilter);
                        // The item values "all", "ok", "low" and "out" must match the string cases
                        // in FilteredProducts. "all", or any value the switch does not list, falls
                        // to its default arm and shows every product.
                        __builder4.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _stockFilter = __value));
                        __builder4.AddAttribute(60, "ChildContent", (RenderFragment)(__builder5 => {
                            __builder5.OpenComponent<MudSelectItem<string>>(61);
                            __builder5.AddComponentParameter(62, "Value", "all");
                            __builder5.AddAttribute(63, "ChildContent", (RenderFragment)(__builder6 => {
                                __builder6.AddContent(64, "All");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(65, "\n                ");
                            __builder5.OpenComponent<MudSelectItem<string>>(66);
                            __builder5.AddComponentParameter(67, "Value", "ok");
                            __builder5.AddAttribute(68, "ChildContent", (RenderFragment)(__builder6 => {
                                __builder6.AddContent(69, "In stock");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(70, "\n                ");
                            __builder5.OpenComponent<MudSelectItem<string>>(71);
                            __builder5.AddComponentParameter(72, "Value", "low");
                            __builder5.AddAttribute(73, "ChildContent", (RenderFragment)(__builder6 => {
                                __builder6.AddContent(74, "Low stock");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(75, "\n                ");
                            __builder5.OpenComponent<MudSelectItem<string>>(76);
                            __builder5.AddComponentParameter(77, "Value", "out");
                            __builder5.AddAttribute(78, "ChildContent", (RenderFragment)(__builder6 => {
                                __builder6.AddContent(79, "Out of stock");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            // Until the first load finishes, only the skeleton is drawn and the method returns
            // early. Otherwise the initially empty _products would render the "No products yet"
            // empty state before any data arrived.
            if (_loading)
            {
                __builder.OpenComponent<global::belvaTo.Admin.Shared.Shared.Components.Common.DataTableSkeleton>(80);
                __builder.CloseComponent();
                return;
            }
            __builder.OpenComponent<MudPaper>(81);
            __builder.AddComponentParameter(82, "Class", "glass-card");
            __builder.AddComponentParameter(83, "Elevation", 0);
            __builder.AddAttribute(84, "ChildContent", (RenderFragment)(__builder2 => {
                __builder2.OpenComponent<MudTable<ProductDto>>(85);
                // Items is the lazy query from FilteredProducts, so each render filters the
                // current _products using the current search and status values.
                __builder2.AddComponentParameter(86, "Items", FilteredProducts);
                __builder2.AddComponentParameter(87, "Hover", true);
                __builder2.AddComponentParameter(88, "Dense", true);
                __builder2.AddComponentParameter(89, "Breakpoint", Breakpoint.Sm);
                __builder2.AddComponentParameter(90, "FixedHeader", true);
                // With FixedHeader on, the table body scrolls inside a height of the viewport
                // minus 360px, while the column headers stay visible.
                __builder2.AddComponentParameter(91, "Height", "calc(100vh - 360px)");
                __builder2.AddComponentParameter(92, "Class", "transparent-table");
                __builder2.AddComponentParameter(93, "Elevation", 0);
                __builder2.AddAttribute(94, "HeaderContent", (RenderFragment)(__builder3 => {
                    __builder3.OpenComponent<MudTh>(95);
                    __builder3.AddAttribute(96, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.AddContent(97, "Product");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(98, "\n                ");
                    __builder3.OpenComponent<MudTh>(99);
                    __builder3.AddAttribute(100, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.AddContent(101, "SKU");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(102, "\n                ");
                    __builder3.OpenComponent<MudTh>(103);
                    __builder3.AddAttribute(104, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.AddContent(105, "Category");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(106, "\n                ");
                    __builder3.OpenComponent<MudTh>(107);
                    __builder3.AddComponentParameter(108, "Style", "text-align:right");
                    __builder3.AddAttribute(109, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.AddContent(110, "In stock");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(111, "\n                ");
                    __builder3.OpenComponent<MudTh>(112);
                    __builder3.AddAttribute(113, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.AddContent(114, "Status");
                    }
                    ));
                    __builder3.CloseComponent();
                    // This header cell is blank and sits above the per-row adjust button. It gives
                    // the header six cells to match the six cells in each row.
                    __builder3.OpenComponent<MudTh>(179);
                    __builder3.CloseComponent();
                }
                ));
                __builder2.AddAttribute(115, "RowTemplate", (RenderFragment<ProductDto>)(context => __builder3 => {
                    // qty and thresh feed both the chip and the colour of the quantity. For
                    // example, with a threshold of 5, a quantity of 0 or -2 gives "Out of
                    // stock"/Error, 3 or 5 gives "Low stock"/Warning, and 6 gives "In
                    // stock"/Success.
                    int qty = context.CurrentStock;
                    int thresh = context.LowStockThreshold;
                    // The order of the tests matters. The check for zero or below comes first, so
                    // a quantity of 0 is reported as out of stock even when the threshold is 0 or
                    // higher. These are the same comparisons the "out", "low" and "ok" filter arms
                    // use.
                    string label = qty <= 0 ? "Out of stock" : qty <= thresh ? "Low stock" : "In stock";
                    Color chip = qty <= 0 ? Color.Error : qty <= thresh ? Color.Warning : Color.Success;
                    __builder3.OpenComponent<MudTd>(116);
                    __builder3.AddComponentParameter(117, "DataLabel", "Product");
                    __builder3.AddAttribute(118, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<MudText>(119);
                        __builder4.AddComponentParameter(120, "Typo", Typo.body2);
                        __builder4.AddComponentParameter(121, "Style", "font-weight:500");
                        __builder4.AddAttribute(122, "ChildContent", (RenderFragment)(__builder5 => {
                            __builder5.AddContent(123, context.Name);
                        }
                        ));
                        __builder4.CloseComponent();
                        // The muted description line is added only when the product has a
                        // non-null, non-empty description, so rows without one stay a single line.
                        if (!string.IsNullOrEmpty(context.Description))
                        {
                            __builder4.OpenComponent<MudText>(124);
                            __builder4.AddComponentParameter(125, "Typo", Typo.caption);
                            __builder4.AddComponentParameter(126, "Class", "ix-muted");
                            __builder4.AddAttribute(127, "ChildContent", (RenderFragment)(__builder5 => {
                                __builder5.AddContent(128, context.Description);
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(129, "\n                ");
                    __builder3.OpenComponent<MudTd>(130);
                    __builder3.AddComponentParameter(131, "DataLabel", "SKU");
                    __builder3.AddComponentParameter(132, "Class", "ix-card-meta");
                    __builder3.AddAttribute(133, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<MudText>(134);
                        __builder4.AddComponentParameter(135, "Typo", Typo.caption);
                        __builder4.AddComponentParameter(136, "Class", "ix-mono");
                        __builder4.AddAttribute(137, "ChildContent", (RenderFragment)(__builder5 => {
                            __builder5.AddContent(138, context.SKU);
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(139, "\n                ");
                    __builder3.OpenComponent<MudTd>(140);
                    __builder3.AddComponentParameter(141, "DataLabel", "Category");
                    __builder3.AddComponentParameter(142, "Class", "ix-card-meta");
                    __builder3.AddAttribute(143, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<MudText>(144);
                        __builder4.AddComponentParameter(145, "Typo", Typo.caption);
                        __builder4.AddAttribute(146, "ChildContent", (RenderFragment)(__builder5 => {
                            // A product with no category name shows a dash instead of an empty
                            // cell.
                            __builder5.AddContent(147, context.CategoryName ?? "—");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(148, "\n                ");
                    __builder3.OpenComponent<MudTd>(149);
                    __builder3.AddComponentParameter(150, "DataLabel", "In stock");
                    __builder3.AddComponentParameter(151, "Style", "text-align:right");
                    __builder3.AddComponentParameter(152, "Class", "ix-card-amount");
                    __builder3.AddAttribute(153, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<MudText>(154);
                        __builder4.AddComponentParameter(155, "Typo", Typo.body2);
                        __builder4.AddComponentParameter(156, "Class", "ix-num");
                        __builder4.AddComponentParameter(157, "Style", "font-weight:700");
                        // The number uses the same thresholds as the chip, but healthy stock gets
                        // the default colour instead of Success, so only problem quantities are
                        // coloured.
                        __builder4.AddComponentParameter(158, "Color", qty <= 0 ? Color.Error : qty <= thresh ? Color.Warning : Color.Default);
                        __builder4.AddAttribute(159, "ChildContent", (RenderFragment)(__builder5 => {
                            __builder5.AddContent(160, qty);
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(161, "\n                ");
                    __builder3.OpenComponent<MudTd>(162);
                    // Below the Sm breakpoint the table stacks each cell with its DataLabel. The
                    // empty label leaves the status chip and the action button without a caption
                    // there.
                    __builder3.AddComponentParameter(163, "DataLabel", "");
                    __builder3.AddAttribute(164, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<MudChip<string>>(165);
                        __builder4.AddComponentParameter(166, "Size", (Size?)Size.Small);
                        __builder4.AddComponentParameter(167, "Variant", (Variant?)Variant.Text);
                        __builder4.AddComponentParameter(168, "Color", (Color?)chip);
                        __builder4.AddAttribute(169, "ChildContent", (RenderFragment)(__builder5 => {
                            __builder5.AddContent(170, label);
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.OpenComponent<MudTd>(180);
                    __builder3.AddComponentParameter(181, "DataLabel", "");
                    __builder3.AddAttribute(182, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<MudButton>(183);
                        __builder4.AddComponentParameter(184, "Size", Size.Small);
                        __builder4.AddComponentParameter(185, "Color", Color.Primary);
                        // Each row's lambda captures that row's context, so the dialog opens for
                        // the product on the clicked row.
                        __builder4.AddComponentParameter(186, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => AdjustStock(context)));
                        __builder4.AddAttribute(187, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(188, "Adjust stock")));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                // The pager pages through whatever FilteredProducts yields, so changing a filter
                // changes the number of pages.
                __builder2.AddAttribute(171, "PagerContent", (RenderFragment)(__builder3 => {
                    __builder3.OpenComponent<MudTablePager>(172);
                    __builder3.CloseComponent();
                }
                ));
                __builder2.AddAttribute(173, "NoRecordsContent", (RenderFragment)(__builder3 => {
                    __builder3.OpenComponent<global::belvaTo.Admin.Shared.Shared.Components.Common.EmptyState>(174);
                    __builder3.AddComponentParameter(175, "Compact", true);
                    __builder3.AddComponentParameter(176, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M5,5h2v1c0,1.1,0.9,2,2,2h6c1.1,0,2-0.9,2-2V5h2v5h2V5c0-1.1-0.9-2-2-2h-4.18C14.4,1.84,13.3,1,12,1S9.6,1.84,9.18,3H5 C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h6v-2H5V5z M12,3c0.55,0,1,0.45,1,1s-0.45,1-1,1s-1-0.45-1-1S11.45,3,12,3z\"/><path d=\"M21.75,12.25c-0.41-0.41-1.09-0.41-1.5,0L15.51,17l-2.26-2.25c-0.41-0.41-1.08-0.41-1.5,0l0,0c-0.41,0.41-0.41,1.09,0,1.5 l3.05,3.04c0.39,0.39,1.02,0.39,1.41,0l5.53-5.54C22.16,13.34,22.16,12.66,21.75,12.25z\"/></g></g>");
                    // The empty-state wording tells two cases apart. If _products itself is empty,
                    // the shop has no products; otherwise products exist but the search or status
                    // filter excluded all of them.
                    __builder3.AddComponentParameter(177, "Title", _products.Count == 0 ? "No products yet" : "No products match");
                    __builder3.AddComponentParameter(178, "Message", _products.Count == 0 ? "Add products to track their stock levels here." : "Try a different search or stock status.");
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998

    /// <summary>
    /// Two filters applied in sequence. First, an empty or null _search keeps every product;
    /// otherwise Name or SKU must contain the text, ignoring case, so "ab" matches the name
    /// "Tabletop" and the SKU "AB-12". Second, the status filter keeps "ok" when quantity is above
    /// the threshold, "low" when it is above zero and at most the threshold, and "out" when it is
    /// zero or below.
    /// </summary>
    IEnumerable<ProductDto> FilteredProducts =>
        _products
            .Where(p => string.IsNullOrEmpty(_search)
                     || p.Name.Contains(_search, System.StringComparison.OrdinalIgnoreCase)
                     || p.SKU.Contains(_search, System.StringComparison.OrdinalIgnoreCase))
            .Where(p => _stockFilter switch
            {
                "ok"  => p.CurrentStock > p.LowStockThreshold,
                "low" => p.CurrentStock > 0 && p.CurrentStock <= p.LowStockThreshold,
                "out" => p.CurrentStock <= 0,
                _     => true,
            });

    /// <summary>
    /// The handler is attached before the first await, so a catalog change raised while the initial
    /// load is still running also triggers a reload. A null shop id is passed as an empty string.
    /// </summary>
    protected override async System.Threading.Tasks.Task OnInitializedAsync()
    {
        AppState.CatalogChanged += OnCatalogChanged;
        _products = await ProductService.GetAllAsync(Session.ShopId ?? "");
        // Clearing the flag after the assignment makes the next render show the table with the
        // loaded list instead of the skeleton.
        _loading = false;
    }

    /// <summary>
    /// Reloads the product list when AppState reports a catalog change. The event may be raised
    /// outside the renderer's synchronization context, so InvokeAsync runs the reload and
    /// StateHasChanged on the component's own dispatcher.
    /// </summary>
    private void OnCatalogChanged()
    {
        InvokeAsync(async () =>
        {
            // If the reload throws, the previous _products stays in place, and the page still
            // re-renders with it.
            try { _products = await ProductService.GetAllAsync(Session.ShopId ?? ""); }
            catch { /* ignore — keep current list */ }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Detaches the handler so the AppState event no longer holds a reference to this page or calls
    /// OnCatalogChanged after the component is removed.
    /// </summary>
    public void Dispose()
    {
        AppState.CatalogChanged -= OnCatalogChanged;
    }

    /// <summary>
    /// Opens the adjustment dialog for one product and waits for it to close. The product is passed
    /// through a strongly typed DialogParameters entry that sets the dialog's Product property.
    /// </summary>
    private async System.Threading.Tasks.Task AdjustStock(ProductDto p)
    {
        var parameters = new DialogParameters<belvaTo.Admin.Shared.Features.Products.Dialogs.StockAdjustmentDialog>
        {
            { x => x.Product, p }
        };
        // The dialog is titled "Adjust Stock" and capped at extra-small width, but it fills that
        // width.
        var dialog = await DialogSvc.ShowAsync<belvaTo.Admin.Shared.Features.Products.Dialogs.StockAdjustmentDialog>(
            "Adjust Stock", parameters, new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        // Awaiting Result suspends this method until the dialog is closed, either by confirming or
        // by canceling.
        var result = await dialog.Result;

        // Only a non-null result that was not canceled triggers a reload. Canceling or dismissing
        // leaves the current list and the screen untouched.
        if (result is not null && !result.Canceled)
        {
            // Stock numbers changed → refresh the on-screen numbers directly.
            _products = await ProductService.GetAllAsync(Session.ShopId ?? "");
            StateHasChanged();
        }
    }

        /// <summary>
        /// Services supplied by dependency injection. They are assigned before OnInitializedAsync
        /// runs, which is why the default! initializers are never observed.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private AppState AppState { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private UserSession Session { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private ISnackbar Snackbar { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IDialogService DialogSvc { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IProductService ProductService { get; set; } = default!;

        /// <summary>
        /// _products starts as an empty list rather than null, so FilteredProducts and the Count
        /// checks in the empty state work before the first load completes.
        /// </summary>
        private List<ProductDto> _products = new List<ProductDto>();
        /// <summary>
        /// Starts true so the first render shows only the skeleton. It is set to false once, after
        /// the initial load.
        /// </summary>
        private bool _loading = true;
        private string _search = "";
        /// <summary>
        /// "all" matches the first select item, and in FilteredProducts it falls to the default arm
        /// that keeps every product.
        /// </summary>
        private string _stockFilter = "all";
    }
}
#pragma warning restore 1591
