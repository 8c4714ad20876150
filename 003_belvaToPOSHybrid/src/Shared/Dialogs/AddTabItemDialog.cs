/*
 * Shows a dialog for choosing one product to add to a tab, with a live search box and a grid of
 * product buttons. The product list comes from the Products parameter or, when that list is empty,
 * from the injected tab cache. It is then narrowed by the current search text on every render.
 * Clicking a product closes the dialog and returns that product as the Ok result. Close cancels
 * the dialog with no product. On first render the search field takes keyboard focus.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using MudBlazor;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.POS.Hybrid.Infrastructure;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.POS.Hybrid.Shared.Dialogs;

/// <summary>“Add item to tab”: product grid with search + stock rules.</summary>
public class AddTabItemDialog : ComponentBase
{
	/// <summary>
	/// Each element and attribute carries a fixed sequence number, so the renderer can match
	/// elements between renders when the product loop or the empty state adds or removes content.
	/// </summary>
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<MudDialog>(0);
		__builder.AddComponentParameter(1, "Class", (object)"pos-root");
		__builder.AddAttribute(2, "TitleContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.OpenElement(3, "div");
			__builder2.AddAttribute(4, "class", "row gap-3");
			__builder2.OpenElement(5, "span");
			__builder2.AddAttribute(6, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
			__builder2.OpenComponent<PosIcon>(7);
			__builder2.AddComponentParameter(8, "Name", (object)"shopping-cart");
			__builder2.AddComponentParameter(9, "Size", (object)18);
			__builder2.CloseComponent();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(10, "\n            ");
			__builder2.AddMarkupContent(11, "<span class=\"t-lg fw-700\">Add item to tab</span>");
			__builder2.CloseElement();
		});
		__builder.AddAttribute(12, "DialogContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.OpenComponent<MudTextField<string>>(13);
			__builder2.AddComponentParameter(14, "Label", (object)"Search products");
			__builder2.AddComponentParameter(15, "Placeholder", (object)"Type name or SKU...");
			__builder2.AddComponentParameter(16, "Variant", (object)Variant.Outlined);
			__builder2.AddComponentParameter(17, "Adornment", (object)Adornment.Start);
			__builder2.AddComponentParameter(18, "AdornmentIcon", (object)"<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
			// Immediate with an 80 ms debounce updates _search about 80 ms after the user stops
			// typing, so the grid filters while typing and does not wait for blur.
			__builder2.AddComponentParameter(19, "Immediate", (object)true);
			__builder2.AddComponentParameter(20, "DebounceInterval", (object)80d);
			__builder2.AddComponentParameter(21, "Class", (object)"mb-3");
			__builder2.AddComponentParameter(22, "Value", (object)_search);
			__builder2.AddComponentParameter(23, "ValueChanged", (object)EventCallback.Factory.Create<string>(this, RuntimeHelpers.CreateInferredEventCallback(this, delegate(string __value)
			{
				_search = __value;
			}, _search)));
			// Stores the rendered field in _searchField so that OnAfterRenderAsync can focus it.
			__builder2.AddComponentReferenceCapture(24, delegate(object __value)
			{
				_searchField = (MudTextField<string>)__value;
			});
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(25, "\n\n        ");
			__builder2.OpenElement(26, "div");
			__builder2.AddAttribute(27, "class", "addtab-grid");
			foreach (ProductDto product in FilteredProducts)
			{
				// Copies the loop variable so each button's click handler is bound to its own
				// product.
				ProductDto prod = product;
				__builder2.OpenElement(28, "button");
				__builder2.AddAttribute(29, "type", "button");
				__builder2.AddAttribute(30, "class", "pos-card pos-card--white pos-card--tight pos-card--hover text-left w-full addtab-pick");
				__builder2.AddAttribute(31, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Pick(prod)));
				__builder2.OpenElement(32, "div");
				__builder2.AddAttribute(33, "class", "row between gap-2 mb-1");
				__builder2.OpenElement(34, "span");
				__builder2.AddAttribute(35, "class", "t-base fw-600 truncate");
				__builder2.AddContent(36, prod.Name);
				__builder2.CloseElement();
				__builder2.AddMarkupContent(37, "\n                        ");
				__builder2.OpenElement(38, "span");
				__builder2.AddAttribute(39, "class", "t-base fw-700 tnum shrink-0");
				__builder2.AddContent(40, Money.F(prod.Price, 2));
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(41, "\n                    ");
				__builder2.OpenElement(42, "div");
				__builder2.AddAttribute(43, "class", "row between gap-2");
				__builder2.OpenElement(44, "span");
				__builder2.AddAttribute(45, "class", "t-sm muted truncate");
				__builder2.AddContent(46, prod.SKU);
				__builder2.CloseElement();
				// A negative stock value shows no stock label at all.
				if (prod.CurrentStock >= 0)
				{
					// At or below the threshold, a warning pill is shown, e.g. stock 3 with
					// threshold 5 shows "Low stock: 3". Stock 6 with threshold 5 shows the plain
					// "Stock: 6".
					if (prod.CurrentStock <= prod.LowStockThreshold)
					{
						__builder2.OpenElement(47, "span");
						__builder2.AddAttribute(48, "class", "pos-pill pos-pill--xs pos-pill--warning shrink-0");
						__builder2.AddContent(49, "Low stock: ");
						__builder2.AddContent(50, prod.CurrentStock);
						__builder2.CloseElement();
					}
					else
					{
						__builder2.OpenElement(51, "span");
						__builder2.AddAttribute(52, "class", "t-sm muted shrink-0");
						__builder2.AddContent(53, "Stock: ");
						__builder2.AddContent(54, prod.CurrentStock);
						__builder2.CloseElement();
					}
				}
				__builder2.CloseElement();
				__builder2.CloseElement();
			}
			__builder2.CloseElement();
			// FilteredProducts is recomputed here, so the empty state reflects the same search and
			// source that the grid used.
			if (!FilteredProducts.Any())
			{
				__builder2.OpenComponent<PosEmptyState>(55);
				__builder2.AddComponentParameter(56, "Icon", (object)"search");
				__builder2.AddComponentParameter(57, "Small", (object)true);
				__builder2.AddComponentParameter(58, "Muted", (object)true);
				// With no search text the source itself is empty or has nothing in stock.
				// Otherwise the title echoes the typed text.
				__builder2.AddComponentParameter(59, "Title", (object)(string.IsNullOrEmpty(_search) ? "No products available" : ("No match for \"" + _search + "\"")));
				__builder2.AddComponentParameter(60, "Text", (object)(string.IsNullOrEmpty(_search) ? "Products in stock appear here. Sync the catalogue if this looks wrong." : "Try a shorter name or scan the SKU."));
				__builder2.CloseComponent();
			}
		});
		__builder.AddAttribute(61, "DialogActions", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.OpenElement(62, "div");
			__builder2.AddAttribute(63, "class", "row w-full");
			__builder2.AddAttribute(64, "style", "justify-content:flex-end;padding:0 8px 8px");
			__builder2.OpenElement(65, "button");
			__builder2.AddAttribute(66, "type", "button");
			__builder2.AddAttribute(67, "class", "pos-btn");
			// Cancel closes the dialog without a product, which is distinct from the Ok result
			// that Pick returns.
			__builder2.AddAttribute(68, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MudDialog.Cancel()));
			__builder2.AddContent(69, "Close");
			__builder2.CloseElement();
			__builder2.CloseElement();
		});
		__builder.CloseComponent();
		__builder.AddMarkupContent(70, "\n\n");
		// The grid has one column and switches to two columns from 600px wide.
		__builder.AddMarkupContent(71, "<style>\n    .addtab-grid { display: grid; grid-template-columns: 1fr; gap: 8px; }\n    @media (min-width: 600px) { .addtab-grid { grid-template-columns: repeat(2, 1fr); } }\n    .addtab-pick { min-height: 64px; cursor: pointer; }\n    .addtab-pick:active { transform: scale(.98); }\n</style>");
	}

	/// <summary>
	/// Supplied by the dialog host and used to close or cancel this dialog.
	/// </summary>
	[CascadingParameter]
	private IMudDialogInstance MudDialog { get; set; } = null!;
	[Inject]
	private TabCacheService TabCache { get; set; } = null!;
	[Parameter]
	public string TabId { get; set; } = "";
	[Parameter]
	public List<ProductDto> Products { get; set; } = new List<ProductDto>();

	/// <summary>
	/// A caller-supplied list wins only when it has at least one item. An empty list falls back to
	/// the cached products.
	/// </summary>
	private List<ProductDto> Source => Products.Any() ? Products : TabCache.Products;

	private string _search = "";
	private MudTextField<string>? _searchField;

	/// <summary>
	/// Blank or whitespace-only search lists products with stock above zero or equal to -1. A
	/// non-blank search matches name or SKU case-insensitively and applies no stock condition, so a
	/// product with stock 0 appears when searched, e.g. "cola" matches a "Cola 330ml" product at
	/// stock 0.
	/// </summary>
	private IEnumerable<ProductDto> FilteredProducts =>
		string.IsNullOrWhiteSpace(_search)
			? Source.Where(p => p.CurrentStock > 0 || p.CurrentStock == -1)
			: Source.Where(p => p.Name.Contains(_search, StringComparison.OrdinalIgnoreCase) || p.SKU.Contains(_search, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// The field reference exists only after the first render has run, so focusing has to happen
	/// here and only once.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender && _searchField != null)
			await _searchField.FocusAsync();
	}

	/// <summary>
	/// The chosen ProductDto is passed as the dialog's Ok data to whoever awaits the dialog result.
	/// </summary>
	private void Pick(ProductDto p) => MudDialog.Close(DialogResult.Ok(p));
}
