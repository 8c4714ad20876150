/*
 * Renders a ranked list of products, each row showing its rank, name, quantity sold and revenue
 * formatted by Money.F. When the list is null or empty, a compact empty-state panel takes its
 * place. The first row gets an extra class that highlights it. A style block with the list's CSS
 * rules follows the container on every render.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.Admin.Shared.Features.Dashboard.Components;

public class TopProductsList : ComponentBase
{
    [Parameter] public List<belvaTo.Shared.Models.DTOs.TopProductDto>? Products { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "top-products-list");

        if (Products is not null && Products.Any())
        {
            // Pairs each product with its zero-based index, kept in list order with no sorting
            // here, so the caller's order decides the ranking.
            foreach (var (product, i) in Products.Select((p, i) => (p, i)))
            {
                // These sequence numbers repeat on every loop pass and no key is set, so the
                // renderer matches rows to earlier rows by position rather than by product.
                __builder.OpenElement(2, "div");
                // Only index 0 gets top-seller. Every other row's class ends in a trailing space
                // after top-product-item, which the browser ignores.
                __builder.AddAttribute(3, "class", "top-product-item " + (i == 0 ? "top-seller" : ""));
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "product-rank");
                // Rank is the index plus one: a list of three products shows 1, 2 and 3.
                __builder.AddContent(6, i + 1);
                __builder.CloseElement();
                __builder.AddMarkupContent(7, "\r\n                ");
                __builder.OpenElement(8, "div");
                __builder.AddAttribute(9, "class", "product-info");
                __builder.OpenComponent<MudText>(10);
                __builder.AddComponentParameter(11, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Typo.body1));
                __builder.AddComponentParameter(12, "Class", "product-name");
                // The child content lambda captures this pass's product, so each MudText shows its
                // own row's name.
                __builder.AddAttribute(13, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.AddContent(14, product.Name);
                }));
                __builder.CloseComponent();
                __builder.AddMarkupContent(15, "\r\n                    ");
                __builder.OpenComponent<MudText>(16);
                __builder.AddComponentParameter(17, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Typo.caption));
                __builder.AddComponentParameter(18, "Class", "ix-muted");
                __builder.AddAttribute(19, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    // Quantity and the " sold" suffix go in as two text nodes that read together,
                    // so 42 shows as "42 sold".
                    __builder2.AddContent(20, product.QuantitySold);
                    __builder2.AddContent(21, " sold");
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(22, "\r\n                ");
                __builder.OpenElement(23, "div");
                __builder.AddAttribute(24, "class", "product-revenue");
                __builder.OpenComponent<MudText>(25);
                __builder.AddComponentParameter(26, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Typo.body2));
                __builder.AddComponentParameter(27, "Class", "revenue-value ix-num");
                __builder.AddAttribute(28, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    // Revenue goes through Money.F with 2 as its second argument, the same Money
                    // class that supplies the chart's currency symbol.
                    __builder2.AddContent(29, Money.F(product.Revenue, 2));
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        else
        {
            __builder.OpenComponent<belvaTo.Admin.Shared.Shared.Components.Common.EmptyState>(30);
            __builder.AddComponentParameter(31, "Compact", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
            // Icon receives raw SVG element markup as a plain string rather than an icon name.
            __builder.AddComponentParameter(32, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck("<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M14,14h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,13.55,14.55,14,14,14z M20,7H4V4 h16V7z\"/></g>"));
            __builder.AddComponentParameter(33, "Title", "No products sold yet");
            __builder.AddComponentParameter(34, "Message", "Your best sellers will show here once sales come in.");
            __builder.CloseComponent();
        }

        // Closes the outer list container, which wraps either the rows or the empty state.
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\r\n\r\n");
        // The style block is emitted outside the container on each render, so every instance on a
        // page adds its own copy. The .top-seller .product-rank rule overrides the neutral badge
        // colours for the first row only.
        __builder.AddMarkupContent(36, "<style>\r\n    .top-products-list { display:flex; flex-direction:column; gap:4px; }\r\n    .top-product-item { display:flex; align-items:center; gap:12px; padding:10px 8px; border-radius:12px; transition:all .2s; }\r\n    .top-product-item:hover { background:var(--ix-neutral-soft); }\r\n    .top-seller { background:var(--ix-primary-soft); border:1px solid color-mix(in srgb, var(--mud-palette-primary) 25%, transparent); }\r\n    .product-rank { width:28px; height:28px; border-radius:50%; background:var(--ix-neutral-soft); display:flex; align-items:center; justify-content:center; font-size:.75rem; font-weight:700; flex-shrink:0; color:var(--mud-palette-text-secondary); }\r\n    .top-seller .product-rank { background:var(--ix-primary-soft); color:var(--mud-palette-primary); }\r\n    .product-info { flex:1; min-width:0; }\r\n    .product-name { font-weight:600; white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }\r\n    .product-revenue { text-align:right; flex-shrink:0; }\r\n    .revenue-value { font-weight:700; color:var(--mud-palette-text-primary); }\r\n</style>");
    }
}
