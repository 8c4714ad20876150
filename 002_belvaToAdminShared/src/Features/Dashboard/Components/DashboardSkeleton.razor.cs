/*
 * Renders a fixed placeholder of the dashboard layout for use while real data is loading. It draws
 * a top bar, a row of KPI cards, a middle row with a chart card, a product list card and a
 * cash-flow card, and then a transactions table. Each shape is an empty div with the skel class,
 * sized by inline styles. A style block emitted at the end gives every skel element a moving
 * gradient shimmer. Nothing reads parameters or data, so every render produces the same tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace belvaTo.Admin.Shared.Features.Dashboard.Components;

public class DashboardSkeleton : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The top bar reuses the db-topbar class names so the placeholder picks up that layout's
        // spacing. As markup content it is inserted as raw HTML and treated as one frame, so the
        // diff never looks inside it.
        builder.AddMarkupContent(0, """
            <div class="db-topbar" style="margin-bottom:20px">
                <div class="db-topbar-left"><div class="skel" style="width:240px;height:38px;border-radius:10px"></div></div>
                <div class="db-topbar-right">
                    <div class="skel" style="width:160px;height:38px;border-radius:8px"></div>
                    <div class="skel" style="width:60px;height:26px;border-radius:20px"></div>
                    <div class="skel" style="width:110px;height:18px;border-radius:4px"></div>
                </div>
            </div>
            """);

        // The KPI row holds five cards in total: four simple ones from the loop, then one more
        // detailed card built below it. All five are children of this div.
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "db-kpi-row");
        builder.AddAttribute(3, "style", "margin-bottom:20px");
        for (var card = 0; card < 4; card++)
        {
            // Every iteration passes sequence 4 because all four cards come from the same source
            // position. pointer-events:none stops hover and click styling on the card class from
            // reacting to a placeholder.
            builder.AddMarkupContent(4, """
                <div class="db-kpi-card" style="pointer-events:none">
                    <div class="skel" style="width:46px;height:46px;border-radius:13px;flex-shrink:0"></div>
                    <div style="flex:1;display:flex;flex-direction:column;gap:8px">
                        <div class="skel" style="width:75px;height:11px;border-radius:4px"></div>
                        <div class="skel" style="width:140px;height:28px;border-radius:6px"></div>
                        <div class="skel" style="width:110px;height:11px;border-radius:4px"></div>
                    </div>
                </div>
                """);
        }
        // The fifth card switches to a column layout so it can stack an icon-and-title header
        // above a grid of four small cells.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "db-kpi-card");
        builder.AddAttribute(7, "style", "pointer-events:none;flex-direction:column");
        builder.AddMarkupContent(8, """
            <div style="display:flex;align-items:center;gap:10px;margin-bottom:10px;width:100%">
                <div class="skel" style="width:46px;height:46px;border-radius:13px;flex-shrink:0"></div>
                <div style="flex:1;display:flex;flex-direction:column;gap:6px">
                    <div class="skel" style="width:80px;height:11px;border-radius:4px"></div>
                    <div class="skel" style="width:52px;height:20px;border-radius:20px"></div>
                </div>
            </div>
            """);
        builder.OpenElement(9, "div");
        // The four equal grid tracks are filled by the four cells emitted in the loop below. Those
        // cells have no width of their own, so each one stretches to its track.
        builder.AddAttribute(10, "style", "display:grid;grid-template-columns:repeat(4,1fr);gap:8px;width:100%");
        for (var cell = 0; cell < 4; cell++)
        {
            builder.AddMarkupContent(11, """
                <div style="display:flex;flex-direction:column;gap:4px">
                    <div class="skel" style="height:18px;border-radius:4px"></div>
                    <div class="skel" style="height:10px;border-radius:3px;opacity:.6"></div>
                </div>
                """);
        }
        // These three closes end, in order, the cell grid, the fifth card and the KPI row. Leaving
        // one out would nest the middle row inside the KPI row.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The middle row gets three children: the chart card as markup, the product side card
        // opened below, and the cash-flow card added after that side card is closed.
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "db-mid-row");
        builder.AddAttribute(15, "style", "margin-bottom:20px");
        // min-height:240px keeps the chart block at least 240px tall even when flex:1 has little
        // space to share.
        builder.AddMarkupContent(16, """
            <div class="db-chart-card" style="pointer-events:none">
                <div style="display:flex;justify-content:space-between;align-items:center;margin-bottom:12px;flex-shrink:0">
                    <div class="skel" style="width:120px;height:16px;border-radius:4px"></div>
                    <div class="skel" style="width:100px;height:28px;border-radius:8px"></div>
                </div>
                <div class="skel" style="flex:1;min-height:240px;border-radius:10px"></div>
            </div>
            """);
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "db-side-card");
        builder.AddAttribute(19, "style", "pointer-events:none");
        builder.AddMarkupContent(20, """
            <div style="display:flex;justify-content:space-between;align-items:center;margin-bottom:12px;flex-shrink:0">
                <div class="skel" style="width:100px;height:16px;border-radius:4px"></div>
                <div class="skel" style="width:55px;height:14px;border-radius:4px"></div>
            </div>
            """);
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "style", "flex:1;display:flex;flex-direction:column;gap:2px");
        // Five placeholder product rows. Each has a small leading block, a 34px square, two text
        // lines at 85% and 50% width, and a 65px value on the right.
        for (var product = 0; product < 5; product++)
        {
            builder.AddMarkupContent(23, """
                <div class="db-product-row" style="pointer-events:none">
                    <div class="skel" style="width:18px;height:14px;border-radius:3px;flex-shrink:0"></div>
                    <div class="skel" style="width:34px;height:34px;border-radius:9px;flex-shrink:0"></div>
                    <div style="flex:1;display:flex;flex-direction:column;gap:5px">
                        <div class="skel" style="width:85%;height:12px;border-radius:3px"></div>
                        <div class="skel" style="width:50%;height:10px;border-radius:3px;opacity:.6"></div>
                    </div>
                    <div class="skel" style="width:65px;height:12px;border-radius:3px"></div>
                </div>
                """);
        }
        // The first close ends the product list and the second ends the side card. The cash-flow
        // markup that follows then becomes a sibling inside the middle row, and the close after it
        // ends that row.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, """
            <div class="db-side-card" style="pointer-events:none">
                <div style="display:flex;justify-content:space-between;align-items:center;margin-bottom:12px;flex-shrink:0">
                    <div class="skel" style="width:170px;height:16px;border-radius:4px"></div>
                </div>
                <div class="db-cashflow-body">
                    <div class="skel" style="width:110px;height:11px;border-radius:3px"></div>
                    <div class="skel" style="width:160px;height:34px;border-radius:6px;margin-top:6px"></div>
                    <div class="skel" style="width:90px;height:11px;border-radius:3px;margin-top:14px"></div>
                    <div class="skel" style="width:130px;height:18px;border-radius:4px;margin-top:4px"></div>
                    <div class="skel" style="width:100%;height:8px;border-radius:4px;margin-top:16px"></div>
                    <div class="skel" style="width:100px;height:11px;border-radius:3px;margin-top:8px"></div>
                    <div class="skel" style="width:80px;height:14px;border-radius:4px;margin-top:12px"></div>
                </div>
            </div>
            """);
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "db-table-card");
        builder.AddAttribute(29, "style", "pointer-events:none");
        builder.AddMarkupContent(30, """
            <div style="display:flex;justify-content:space-between;align-items:center;margin-bottom:16px">
                <div class="skel" style="width:170px;height:16px;border-radius:4px"></div>
                <div class="skel" style="width:55px;height:14px;border-radius:4px"></div>
            </div>
            """);
        builder.OpenElement(31, "div");
        // The header grid and every row below use the identical seven-track template: 1.4fr, 1fr,
        // 1fr, three 0.8fr tracks and a fixed 28px. This keeps header cells aligned with row
        // cells, so changing a column means editing both template strings.
        builder.AddAttribute(32, "style", "display:grid;grid-template-columns:1.4fr 1fr 1fr 0.8fr 0.8fr 0.8fr 28px;gap:12px;padding-bottom:12px;border-bottom:1px solid var(--mud-palette-lines-default)");
        // Exactly seven header cells, one per track. A different count would wrap cells onto a
        // second grid line.
        for (var column = 0; column < 7; column++)
        {
            builder.AddMarkupContent(33, """<div class="skel" style="height:10px;border-radius:3px"></div>""");
        }
        builder.CloseElement();
        for (var row = 0; row < 5; row++)
        {
            // Each row is a complete grid in a single markup block with seven children matching
            // the header tracks. The first child is a flex pair of a square and a label, and the
            // sixth is pushed right with margin-left:auto.
            builder.AddMarkupContent(34, """
                <div style="display:grid;grid-template-columns:1.4fr 1fr 1fr 0.8fr 0.8fr 0.8fr 28px;gap:12px;padding:12px 0;border-bottom:1px solid var(--mud-palette-table-lines);align-items:center">
                    <div style="display:flex;align-items:center;gap:10px">
                        <div class="skel" style="width:32px;height:32px;border-radius:9px;flex-shrink:0"></div>
                        <div class="skel" style="width:100px;height:13px;border-radius:3px"></div>
                    </div>
                    <div class="skel" style="height:13px;border-radius:3px"></div>
                    <div class="skel" style="height:13px;border-radius:3px"></div>
                    <div class="skel" style="width:70px;height:22px;border-radius:20px"></div>
                    <div class="skel" style="width:75px;height:22px;border-radius:20px"></div>
                    <div class="skel" style="height:13px;border-radius:3px;margin-left:auto;width:80%"></div>
                    <div class="skel" style="width:16px;height:16px;border-radius:3px"></div>
                </div>
                """);
        }
        builder.CloseElement();

        // The gradient is drawn at twice the element's width, and the sk keyframes slide
        // background-position from 200% to -200% over 1.6s, repeating forever, so the lighter
        // middle band sweeps across each box. The style element sits in the document, so the .skel
        // and sk names apply page-wide for as long as this component is shown.
        builder.AddMarkupContent(36, """
            <style>
            .skel {
                background: linear-gradient(90deg,
                    var(--ix-neutral-soft) 0%,
                    color-mix(in srgb, var(--mud-palette-text-secondary) 22%, transparent) 50%,
                    var(--ix-neutral-soft) 100%);
                background-size: 200% 100%;
                animation: sk 1.6s ease-in-out infinite;
            }
            @keyframes sk {
                0%   { background-position: 200% 0; }
                100% { background-position: -200% 0; }
            }
            </style>
            """);
    }
}
