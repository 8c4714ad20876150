/*
 * Draws one product as a single button that reports a tap through OnAdd. When the cart's specials
 * quote marks the product as on special, it shows the special price with the normal price struck
 * through; otherwise it shows Product.Price. The icon area prefers an emoji carried in ImageUrl,
 * then a real image, then the name's first letter. A stock line shows out-of-stock ahead of the
 * low-stock count. Every value is computed on each render from Product, CartState and
 * IStockAlerts, and the card keeps no state of its own.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Sync;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// One product tile — big, tappable, with the things a cashier needs at a
/// glance: name, price, a low/out-of-stock badge, and the image when there
/// is one.
/// </summary>
public class PosProductCard : ComponentBase
{
    [Parameter, EditorRequired] public ProductDto Product { get; set; } = null!;
    [Parameter] public EventCallback OnAdd { get; set; }

    [Inject] private CartState Cart { get; set; } = null!;
    [Inject] private IStockAlerts StockAlerts { get; set; } = null!;

    /// <summary>
    /// The product's current price quote from the cart's specials.
    /// </summary>
    private belvaTo.Shared.Specials.SpecialQuote Special => Cart.Specials.For(Product);

    /// <summary>
    /// The label reads "Add &lt;name&gt;, &lt;price&gt;", with ", on special, was &lt;normal
    /// price&gt;" appended only when the quote is OnSpecial.
    /// </summary>
    private string AriaLabel => $"Add {Product.Name}, {Money.F(Special.Price)}" + (Special.OnSpecial ? $", on special, was {Money.F(Special.NormalPrice)}" : "");

    private bool OutOfStock => Product.IsOutOfStock;
    /// <summary>
    /// Adds the sold-elsewhere class when the stock alerts report a recent sale of this product's
    /// Id.
    /// </summary>
    private bool JustSold => StockAlerts.SoldElsewhereRecently(Product.Id);
    /// <summary>
    /// An ImageUrl of "emoji:" plus text yields the text after the six-character prefix. The length
    /// must exceed 6 so that something follows the prefix, and the prefix match ignores case.
    /// </summary>
    private string? Emoji => Product.ImageUrl is { Length: > 6 } u && u.StartsWith("emoji:", StringComparison.OrdinalIgnoreCase) ? u[6..] : null;
    /// <summary>
    /// Any non-empty ImageUrl counts as an image unless it contains "placeholder". An emoji value
    /// would also pass, which is why the render checks Emoji first.
    /// </summary>
    private bool HasImage => !string.IsNullOrEmpty(Product.ImageUrl) && !Product.ImageUrl.Contains("placeholder", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// First letter of the trimmed name, upper-cased; a null or empty name gives "?".
    /// </summary>
    private string Initial => string.IsNullOrEmpty(Product.Name) ? "?" : Product.Name.Trim()[0].ToString().ToUpperInvariant();
    /// <summary>
    /// Applies only to tracked products. A product is low when it flags itself low or its count is
    /// at or below the threshold; for example, 3 left with a threshold of 5 is low.
    /// </summary>
    private bool IsLow => Product.TrackInventory && (Product.IsLowStock || Product.StockQuantity <= Product.LowStockThreshold);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "class", "pos-product " + (global::System.String)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(OutOfStock ? "pos-product--oos" : "")) + " " + (global::System.String)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(JustSold ? "pos-product--sold-elsewhere" : "")));
        // The whole tile is the button, so a tap anywhere calls OnAdd. Out-of-stock tiles stay
        // clickable and only gain the oos class.
        __builder.AddAttribute(3, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnAdd));
        __builder.AddAttribute(4, "aria-label", AriaLabel);

        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "pos-product__top");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "pos-product__icon");
        // Emoji takes precedence, then the image, then the initial letter.
        if (Emoji is not null)
        {
            __builder.OpenElement(9, "span");
            __builder.AddAttribute(10, "class", "pos-product__emoji");
            __builder.AddContent(11, Emoji);
            __builder.CloseElement();
        }
        else if (HasImage)
        {
            __builder.OpenElement(12, "img");
            __builder.AddAttribute(13, "src", Product.ImageUrl);
            // Alt is present but carries no text, because the button's aria-label already names
            // the product.
            __builder.AddAttribute(14, "alt");
            __builder.AddAttribute(15, "loading", "lazy");
            __builder.CloseElement();
        }
        else
        {
            __builder.AddContent(16, Initial);
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n    ");

        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "pos-product__name clamp-2");
        __builder.AddContent(20, Product.Name);
        __builder.CloseElement();
        // The special path prices from the quote, while the else branch reads Product.Price
        // directly.
        if (Special.OnSpecial)
        {
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "pos-product__price pos-product__price--special");
            __builder.AddContent(23, Money.F(Special.Price));
            __builder.AddContent(24, " ");
            __builder.OpenElement(25, "s");
            __builder.AddAttribute(26, "class", "pos-product__was");
            __builder.AddContent(27, Money.F(Special.NormalPrice));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\n        ");
            __builder.AddMarkupContent(29, "<div class=\"pos-product__meta pos-product__meta--special\">Special</div>");
        }
        else
        {
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "pos-product__price");
            __builder.AddContent(32, Money.F(Product.Price));
            __builder.CloseElement();
        }

        // Out of stock wins over low, so at most one stock line appears.
        if (OutOfStock)
            __builder.AddMarkupContent(33, "<div class=\"pos-product__meta pos-product__meta--out\">Out of stock</div>");
        else if (IsLow)
        {
            __builder.OpenElement(34, "div");
            __builder.AddAttribute(35, "class", "pos-product__meta pos-product__meta--low");
            __builder.AddContent(36, "Only ");
            // Shows the raw StockQuantity, for example "Only 3 left".
            __builder.AddContent(37, Product.StockQuantity);
            __builder.AddContent(38, " left");
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
