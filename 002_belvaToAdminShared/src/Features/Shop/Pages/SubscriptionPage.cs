/*
 * Shows the current shop's subscription and the plans on offer. OnInitializedAsync loads the shop
 * once, and rendering then shows one of three states: a skeleton while loading, an error state
 * when no shop came back, or a summary card with a card for each plan in _plans. BuildRenderTree
 * reads only _loading and _shop, and OnInitializedAsync sets both in that order. A plan card
 * counts as current when its name matches the shop's plan name, ignoring case. Every other card's
 * button calls Upgrade, which only shows an informational snackbar and changes nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Shop.Pages;

[Route("/admin/shop/subscription")]
public class SubscriptionPage : ComponentBase
{
    /// <summary>
    /// Used only by Upgrade to show its message. The null! initializer is safe because injection
    /// fills the property before OnInitializedAsync runs.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// GetMyShopAsync is the only call made on this service, once per page initialization.
    /// </summary>
    [Inject] private IShopService ShopService { get; set; } = null!;

    /// <summary>
    /// Stays null while loading and also when the service returns null. Rendering tells those two
    /// cases apart by checking _loading first.
    /// </summary>
    private ShopDto? _shop;
    /// <summary>
    /// Starts true so that a render happening before the await in OnInitializedAsync finishes shows
    /// the skeleton. Starting false would flash the error state, because _shop is still null then.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Display-only data. Price is preformatted text rather than a number, so nothing sorts, totals
    /// or compares prices.
    /// </summary>
    private record PlanInfo(string Name, string Price, List<string> Features);

    /// <summary>
    /// List order is the order the cards appear in. A Name counts as the shop's current plan only
    /// when it equals _shop.SubscriptionPlan ignoring case. If the shop's plan string matches no
    /// Name here, no card is highlighted and every button stays enabled.
    /// </summary>
    private readonly List<PlanInfo> _plans = new()
    {
        new("Free", "R 0/mo", new() { "Free trial", "500 products", "5 staff", "1,000 sales" }),
        new("Starter", "R 299/mo", new() { "500 products", "5 staff", "1,000 sales a month", "Loyalty" }),
        new("Growth", "R 599/mo", new() { "2,000 products", "10 staff", "5,000 sales a month", "Multi-register" }),
        new("Professional", "R 999/mo", new() { "5,000 products", "20 staff", "10,000 sales a month", "Advanced reports" }),
        new("Enterprise", "R 2 499/mo", new() { "Unlimited products and sales", "100 staff", "Priority support", "Custom integrations" }),
    };

    /// <summary>
    /// Blazor re-renders the component once this task completes, so the page moves from skeleton to
    /// content without an explicit StateHasChanged call.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _shop = await ShopService.GetMyShopAsync();
        // Cleared only after _shop is assigned, so the render that follows never sees loading
        // finished with a stale null.
        _loading = false;
    }

    /// <summary>
    /// Receives the Name of the card whose button was clicked. It makes no service call and leaves
    /// the shop's subscription unchanged.
    /// </summary>
    private void Upgrade(string plan)
    {
        // Info severity shows the message as guidance rather than as an error. For example,
        // clicking the Growth card puts "Growth" into the sentence.
        Snackbar.Add("To move to " + plan + ", contact Tillwise support — paying online here is coming soon.",
            Severity.Info);
    }

    /// <summary>
    /// Emits, in order, the page title, the header, exactly one of the three state blocks, then a
    /// style block. Each literal sequence number marks a fixed position in this method. Blazor's
    /// diff matches frames between renders by these numbers, so the loop below reuses the same
    /// numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // PageTitle sets the browser tab title while this page is shown.
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(2, "Subscription — Tillwise Admin");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<global::belvaTo.Admin.Shared.Shared.Components.Common.PageHeader>(4);
        __builder.AddComponentParameter(5, "Title", "Subscription");
        // The icon is passed as raw SVG path markup, which the PageHeader component receives as a
        // plain string.
        __builder.AddComponentParameter(6, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm-1 14H5c-.55 0-1-.45-1-1v-5h16v5c0 .55-.45 1-1 1zm1-10H4V6h16v2z\"/>"));
        __builder.AddComponentParameter(7, "Subtitle", "Your plan and what each plan includes");
        __builder.CloseComponent();
        // Must be tested before the null check, because _shop is also null while loading.
        if (_loading)
        {
            __builder.OpenComponent<global::MudBlazor.MudSkeleton>(8);
            __builder.AddComponentParameter(9, "Height", "300px");
            __builder.AddComponentParameter(10, "Class", "glass-card");
            __builder.CloseComponent();
        }
        else if (_shop == null)
        {
            // IsError is true because a null shop after loading is treated as a failed load, not
            // as an empty list.
            __builder.OpenComponent<global::belvaTo.Admin.Shared.Shared.Components.Common.EmptyState>(11);
            __builder.AddComponentParameter(12, "IsError", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(13, "Title", "Couldn't load your subscription");
            __builder.AddComponentParameter(14, "Message", "Check your connection and refresh the page.");
            __builder.CloseComponent();
        }
        else
        {
            // Spacing 4 sets the gutter between every item in this grid: the summary card and all
            // plan cards.
            __builder.OpenComponent<global::MudBlazor.MudGrid>(15);
            __builder.AddComponentParameter(16, "Spacing", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(4));
            __builder.AddAttribute(17, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // xs 12 gives the summary its own full-width row above the plan cards at every
                // screen size.
                __builder2.OpenComponent<global::MudBlazor.MudItem>(18);
                __builder2.AddComponentParameter(19, "xs", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
                __builder2.AddAttribute(20, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::MudBlazor.MudPaper>(21);
                    __builder3.AddComponentParameter(22, "Class", "glass-card pa-5");
                    __builder3.AddComponentParameter(23, "Elevation", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(0));
                    // The left border in the primary palette colour sets the summary card apart
                    // from the plan cards below it.
                    __builder3.AddComponentParameter(24, "Style", "border-left:4px solid var(--mud-palette-primary)");
                    __builder3.AddAttribute(25, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenElement(26, "div");
                        __builder4.AddAttribute(27, "class", "d-flex align-center justify-space-between flex-wrap");
                        __builder4.AddAttribute(28, "style", "gap:12px");
                        __builder4.OpenElement(29, "div");
                        // min-width:0 lets this text block shrink inside the flex row, so a long
                        // plan name wraps instead of pushing the chip off the card.
                        __builder4.AddAttribute(30, "style", "min-width:0");
                        __builder4.OpenComponent<global::MudBlazor.MudText>(31);
                        __builder4.AddComponentParameter(32, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.h6));
                        __builder4.AddComponentParameter(33, "Style", "font-weight:700");
                        __builder4.AddAttribute(34, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            // A null, empty or whitespace-only plan shows "No plan". Otherwise the
                            // name gets a suffix, so "Starter" becomes "Starter plan".
                            __builder5.AddContent(35, string.IsNullOrWhiteSpace(_shop.SubscriptionPlan) ? "No plan" : (_shop.SubscriptionPlan + " plan"));
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(36, "\n                        ");
                        __builder4.OpenComponent<global::MudBlazor.MudText>(37);
                        __builder4.AddComponentParameter(38, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.body2));
                        __builder4.AddComponentParameter(39, "Class", "ix-muted mt-1");
                        __builder4.AddAttribute(40, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddMarkupContent(41, "\n                            Your current subscription. Upgrade any time to unlock more features.\n                        ");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(42, "\n                    ");
                        __builder4.OpenComponent<global::MudBlazor.MudChip<string>>(43);
                        __builder4.AddComponentParameter(44, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Size>>(new global::System.Nullable<global::MudBlazor.Size>(global::MudBlazor.Size.Medium)));
                        __builder4.AddComponentParameter(45, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Variant>>(new global::System.Nullable<global::MudBlazor.Variant>(global::MudBlazor.Variant.Text)));
                        // The comparison is exact and case-sensitive. "Active" gets the success
                        // colour, while "active", null or any other status gets the warning
                        // colour.
                        __builder4.AddComponentParameter(46, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Color>>(new global::System.Nullable<global::MudBlazor.Color>(_shop.Status == "Active" ? global::MudBlazor.Color.Success : global::MudBlazor.Color.Warning)));
                        __builder4.AddAttribute(47, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            // A missing or blank status reads "Unknown", but the chip keeps the
                            // warning colour from the line above.
                            __builder5.AddContent(48, string.IsNullOrWhiteSpace(_shop.Status) ? "Unknown" : _shop.Status);
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                // Runs inside the grid's child content, so every plan card is a sibling of the
                // summary item in the same grid.
                foreach (var plan in _plans)
                {
                    // Case-insensitive, so a stored plan of "growth" marks the Growth card. A null
                    // plan makes Equals return false for every card, so none is marked.
                    var isCurrent = plan.Name.Equals(_shop.SubscriptionPlan, StringComparison.OrdinalIgnoreCase);
                    __builder2.OpenComponent<global::MudBlazor.MudItem>(49);
                    __builder2.AddComponentParameter(50, "xs", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
                    // On small screens two cards share a row.
                    __builder2.AddComponentParameter(51, "sm", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(6));
                    // Large screens fit four per row in the 12-column grid. The fifth card,
                    // Enterprise, wraps onto a row of its own.
                    __builder2.AddComponentParameter(52, "lg", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(3));
                    __builder2.AddAttribute(53, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<global::MudBlazor.MudPaper>(54);
                        // The plan-active class draws the highlight border defined in the style
                        // block at the end of this method.
                        __builder3.AddComponentParameter(55, "Class", "glass-card pa-5 h-100 plan-card" + (isCurrent ? " plan-active" : ""));
                        __builder3.AddComponentParameter(56, "Elevation", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(0));
                        __builder3.AddAttribute(57, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.OpenElement(58, "div");
                            __builder4.AddAttribute(59, "class", "d-flex align-center justify-space-between mb-1");
                            __builder4.AddAttribute(60, "style", "gap:8px");
                            __builder4.OpenComponent<global::MudBlazor.MudText>(61);
                            __builder4.AddComponentParameter(62, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.subtitle1));
                            __builder4.AddComponentParameter(63, "Style", "font-weight:700");
                            __builder4.AddAttribute(64, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                __builder5.AddContent(65, plan.Name);
                            }
                            ));
                            __builder4.CloseComponent();
                            // Only the matching card gets the "Your plan" chip, next to its name.
                            if (isCurrent)
                            {
                                __builder4.OpenComponent<global::MudBlazor.MudChip<string>>(66);
                                __builder4.AddComponentParameter(67, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Size>>(new global::System.Nullable<global::MudBlazor.Size>(global::MudBlazor.Size.Small)));
                                __builder4.AddComponentParameter(68, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Variant>>(new global::System.Nullable<global::MudBlazor.Variant>(global::MudBlazor.Variant.Text)));
                                __builder4.AddComponentParameter(69, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Color>>(new global::System.Nullable<global::MudBlazor.Color>(global::MudBlazor.Color.Primary)));
                                __builder4.AddAttribute(70, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                    __builder5.AddContent(71, "Your plan");
                                }
                                ));
                                __builder4.CloseComponent();
                            }
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(72, "\n                    ");
                            __builder4.OpenComponent<global::MudBlazor.MudText>(73);
                            __builder4.AddComponentParameter(74, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.h5));
                            __builder4.AddComponentParameter(75, "Style", "font-weight:800");
                            // The mb-3 class spaces the price from the feature list below it.
                            __builder4.AddComponentParameter(76, "Class", "ix-num mb-3");
                            __builder4.AddAttribute(77, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                __builder5.AddContent(78, plan.Price);
                            }
                            ));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(79, "\n                    ");
                            __builder4.OpenElement(80, "div");
                            __builder4.AddAttribute(81, "class", "plan-features");
                            // One row per feature string, in list order. A plan with an empty
                            // Features list shows an empty block but still keeps its button.
                            foreach (var feature in plan.Features)
                            {
                                __builder4.OpenElement(82, "div");
                                __builder4.AddAttribute(83, "class", "plan-row");
                                __builder4.OpenComponent<global::MudBlazor.MudIcon>(84);
                                __builder4.AddComponentParameter(85, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 16.17L5.53 12.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.18 4.18c.39.39 1.02.39 1.41 0L20.29 7.71c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L9 16.17z\"/>"));
                                __builder4.AddComponentParameter(86, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Success));
                                __builder4.AddComponentParameter(87, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(global::MudBlazor.Size.Small));
                                __builder4.AddComponentParameter(88, "Class", "mr-2");
                                // Hides the checkmark from screen readers, since the text next to
                                // it already conveys the feature.
                                __builder4.AddComponentParameter(89, "aria-hidden", "true");
                                __builder4.CloseComponent();
                                __builder4.AddMarkupContent(90, "\n                                ");
                                __builder4.OpenComponent<global::MudBlazor.MudText>(91);
                                __builder4.AddComponentParameter(92, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.body2));
                                __builder4.AddAttribute(93, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                    __builder5.AddContent(94, feature);
                                }
                                ));
                                __builder4.CloseComponent();
                                __builder4.CloseElement();
                            }
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(95, "\n                    ");
                            __builder4.OpenComponent<global::MudBlazor.MudButton>(96);
                            // The current plan gets an outlined, default-coloured button. Every
                            // other card gets a filled primary button, which makes upgrade choices
                            // stand out.
                            __builder4.AddComponentParameter(97, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(isCurrent ? global::MudBlazor.Variant.Outlined : global::MudBlazor.Variant.Filled));
                            __builder4.AddComponentParameter(98, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(isCurrent ? global::MudBlazor.Color.Default : global::MudBlazor.Color.Primary));
                            __builder4.AddComponentParameter(99, "FullWidth", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                            __builder4.AddComponentParameter(100, "Class", "mt-4");
                            // Disabling the current plan's button means Upgrade is never called
                            // with the shop's own plan.
                            __builder4.AddComponentParameter(101, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(isCurrent));
                            // In C# each foreach iteration has its own plan variable, so each
                            // closure passes its own card's name. For example, the Starter button
                            // always sends "Starter", even though the lambda runs long after the
                            // loop has finished.
                            __builder4.AddComponentParameter(102, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Upgrade(plan.Name))));
                            __builder4.AddAttribute(103, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                // The label changes with the same isCurrent flag, so a disabled
                                // button always reads "Current plan".
                                __builder5.AddContent(104, isCurrent ? "Current plan" : ("Upgrade to " + plan.Name));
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
            }
            ));
            __builder.CloseComponent();
        }

        // Emitted in every state, after the main content. plan-card lays out as a flex column and
        // plan-features grows to fill it. Together with h-100, this pushes each button to the
        // bottom, so buttons line up across cards with different feature counts. The !important on
        // plan-active lets its border override other border rules on the card.
        __builder.AddMarkupContent(105, "<style>\n    .plan-card   { display:flex; flex-direction:column; }\n    .plan-features { flex:1 1 auto; }\n    .plan-active { border: 2px solid var(--mud-palette-primary) !important; }\n    .plan-row    { display:flex; align-items:center; margin-bottom:6px; }\n</style>");
    }
}
