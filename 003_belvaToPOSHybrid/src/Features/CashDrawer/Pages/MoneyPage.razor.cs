/*
 * Renders the shift money view as a hand-built Blazor render tree, drawing every figure from the
 * injected PosLiveState: an empty state with an Open shift button when no drawer is open,
 * otherwise summary cards and, when there are any, a newest-first timeline of cash movements. On
 * initialisation the page subscribes to the live state's change event and then reloads the drawer
 * before the sales figures, re-rendering after both. Later changes re-render through the component
 * dispatcher, and disposal removes the subscription. The Cash movement button only sets a flag on
 * the shared PosUiService.
 */
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Features.CashDrawer.Pages;

/// <summary>
/// Dedicated cash-movement page. "Money" is today's shift money view; cash in/out is a secondary action.
/// </summary>
[Route("/money")]
[Route("/cash-drawer")]
[Route("/cash-drawer/movement")]
public class MoneyPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected services are assigned by the framework before OnInitializedAsync runs, so the
    /// render and lifecycle methods use them without null checks.
    /// </summary>
    [Inject]
    private NavigationManager Nav
    {
        get;
        set;
    }

    [Inject]
    private UserSession Session
    {
        get;
        set;
    }

    [Inject]
    private PosUiService Ui
    {
        get;
        set;
    }

    [Inject]
    private PosLiveState Live
    {
        get;
        set;
    }

    /// <summary>
    /// Sequence numbers are fixed literals, one per source position, so the diff algorithm can
    /// match frames between renders; a helper method's numbers must not collide with another's, and
    /// calls inside a loop reuse the same numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Money — belvaTo")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pos-page");
        RenderHeader(builder);

        // A null Drawer is the only condition for the empty state; stats and movements are never
        // drawn together with it.
        if (Live.Drawer == null)
        {
            RenderNoDrawer(builder);
        }
        else
        {
            RenderStats(builder);
            // The timeline card is omitted entirely when the movement list is empty rather than
            // shown with no rows.
            if (Live.Movements.Count > 0)
            {
                RenderMovements(builder);
            }
        }

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pos-page__head");
        builder.AddMarkupContent(8, "<h2 class=\"pos-h2\">Money</h2>\r\n        ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "row gap-2");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "pos-btn pos-btn--primary pos-btn--md");
        // The click only sets the shared IsCashPanelOpen flag; this page renders no panel of its
        // own, so the flag is read elsewhere.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Ui.IsCashPanelOpen = true; }));
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "pos-cashbtn__r");
        builder.AddContent(17, Money.Symbol);
        builder.CloseElement();
        builder.AddContent(18, " Cash movement");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderNoDrawer(RenderTreeBuilder builder)
    {
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "pos-card pos-card--white");
        builder.OpenComponent<PosEmptyState>(21);
        builder.AddComponentParameter(22, "Icon", "unlock");
        builder.AddComponentParameter(23, "Title", "No open drawer");
        builder.AddComponentParameter(24, "Text", "Open a shift to see cash, sales and payouts for this till.");
        builder.AddComponentParameter(25, "Muted", true);
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(27, "button");
            content.AddAttribute(28, "type", "button");
            content.AddAttribute(29, "class", "pos-btn pos-btn--primary");
            // Navigates within the app without forcing a full page load and without replacing the
            // current history entry.
            content.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/shift/open", false, false)));
            content.AddContent(31, "Open shift");
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderStats(RenderTreeBuilder builder)
    {
        // The same count decides both the grid width and whether the third card appears: with
        // movements the grid has three columns, without them two.
        var hasMovements = Live.Movements.Count > 0;

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", (hasMovements ? "grid-3" : "grid-2") + " mb-4");
        builder.AddAttribute(34, "style", "gap:12px");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "pos-stat pos-stat--cream");
        builder.AddMarkupContent(37, "<div class=\"pos-stat__label\">Cash in drawer</div>\r\n                ");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "pos-stat__value");
        builder.AddContent(40, Money.F(Live.CashInDrawer, 2));
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n                ");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "pos-stat__sub");
        builder.AddContent(44, "Float ");
        builder.AddContent(45, Money.F0(Live.Float));
        builder.AddContent(46, " + Cash sales ");
        builder.AddContent(47, Money.F0(Live.DrawerCashSales));
        // The refunds segment is added only when refunds exceed zero, as is the paid-in segment
        // below, while payouts always appear even at zero. For example, float 100, cash sales 250
        // and payouts 20 give "Float 100 + Cash sales 250 − Payouts 20".
        builder.AddContent(48, Live.DrawerCashRefunds > 0m ? " − Refunds " + Money.F0(Live.DrawerCashRefunds) : "");
        builder.AddMarkupContent(49, " − Payouts ");
        builder.AddContent(50, Money.F0(Live.PaidOut));
        builder.AddContent(51, Live.PaidIn > 0m ? " + In " + Money.F0(Live.PaidIn) : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n            ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "pos-stat pos-stat--dark");
        builder.AddMarkupContent(55, "<div class=\"pos-stat__label\">Today's sales</div>\r\n                ");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "pos-stat__value");
        builder.AddContent(58, Money.F(Live.TodaySales, 2));
        builder.CloseElement();
        builder.AddMarkupContent(59, "\r\n                ");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "pos-stat__sub");
        builder.AddContent(62, Live.TodayCount);
        builder.AddMarkupContent(63, " transactions • Avg ");
        builder.AddContent(64, Money.F0(Live.TodayAverage));
        builder.CloseElement();
        builder.CloseElement();

        if (hasMovements)
        {
            // Pluralises by the exact count: 1 gives "1 movement", while 0 cannot reach here and 3
            // gives "3 movements".
            var count = Live.Movements.Count;
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "pos-stat pos-stat--white");
            builder.AddMarkupContent(67, "<div class=\"pos-stat__label\">Payouts / Safe drops</div>\r\n                ");
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "pos-stat__value");
            builder.AddContent(70, Money.F0(Live.PaidOut));
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n                ");
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "pos-stat__sub");
            builder.AddContent(74, count);
            builder.AddContent(75, " movement");
            builder.AddContent(76, count == 1 ? "" : "s");
            builder.AddMarkupContent(77, " • safe ");
            builder.AddContent(78, Money.F0(Live.SafeDrops));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderMovements(RenderTreeBuilder builder)
    {
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "pos-card pos-card--white pos-card--flush");
        builder.AddMarkupContent(81, "<div class=\"pos-card__head\">Cash in / out this shift</div>\r\n                ");
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "style", "padding:12px");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "pos-timeline");

        // Sorts a copy of the sequence by Timestamp descending, so the latest movement is first;
        // the underlying list is not reordered.
        foreach (LocalCashMovement movement in Live.Movements.OrderByDescending(m => m.Timestamp))
        {
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "pos-timeline__row");
            builder.AddAttribute(88, "style", "align-items:center");

            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", "pos-timeline__time");
            // Timestamps are converted to the device's local time before formatting as 24-hour
            // hours and minutes.
            builder.AddContent(91, movement.Timestamp.ToLocalTime().ToString("HH:mm"));
            builder.CloseElement();
            builder.AddMarkupContent(92, "\r\n                                ");

            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "pos-timeline__text");
            builder.AddContent(95, Label(movement.MovementType));
            builder.AddMarkupContent(96, " • ");
            builder.AddContent(97, movement.Reason);
            builder.CloseElement();
            builder.AddMarkupContent(98, "\r\n                                ");

            builder.OpenElement(99, "span");
            // The sign and colour come from IsOutflow, not from the sign of Amount, so Amount is
            // formatted as given after the chosen "−" or "+".
            builder.AddAttribute(100, "class", "pos-timeline__amt " + (movement.IsOutflow ? "c-danger" : "c-success"));
            builder.AddContent(101, movement.IsOutflow ? "−" : "+");
            builder.AddContent(102, Money.F(movement.Amount, 2));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Maps known movement type codes to display text; any other value, including one not listed
    /// here, is shown unchanged.
    /// </summary>
    private static string Label(string type) => type switch
    {
        "CashIn" => "Cash in",
        "CashOut" => "Cash out",
        "CashDrop" => "Safe drop",
        "PettyCash" => "Petty cash",
        "BankDeposit" => "Bank deposit",
        _ => type,
    };

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the reload means a change raised while the data is loading still
        // triggers a re-render.
        Live.OnChange += Refresh;
        await Reload();
    }

    private async Task Reload()
    {
        // Drawer data is awaited before sales data, and the page re-renders only once both have
        // completed.
        await Live.RefreshDrawerAsync();
        await Live.RefreshSalesAsync();
        this.StateHasChanged();
    }

    /// <summary>
    /// OnChange may be raised outside the renderer's synchronisation context, so the re-render is
    /// marshalled through InvokeAsync; the returned task is discarded so the handler can stay
    /// synchronous.
    /// </summary>
    private void Refresh() => _ = this.InvokeAsync(this.StateHasChanged);

    /// <summary>
    /// Removing the handler keeps the live state from holding and re-rendering this page after it
    /// has been disposed.
    /// </summary>
    public void Dispose() => Live.OnChange -= Refresh;
}
