/*
 * Lists the current shop's sales for a date window in an admin table, built in C# through a
 * hand-written render tree instead of markup. OnInitializedAsync loads the window from the
 * transaction service into _transactions and clears _loading. That switches BuildRenderTree from a
 * skeleton to a MudTable whose header cells come from RenderHeader and whose rows come from
 * RenderRow. Row buttons call OpenReceipt, which finds, generates or assembles a receipt and shows
 * it in a preview dialog. They also call Refund, which opens a refund dialog and, unless that
 * dialog is cancelled, reruns the load to refresh the list.
 */
using belvaTo.Admin.Shared.Features.Transactions.Components;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Admin.Shared.Shared.Dialogs;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Money = belvaTo.Shared.Infrastructure.State.Money;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Transactions.Pages;

[Route("/admin/transactions")]
public class TransactionsPage : ComponentBase
{
    /// <summary>
    /// Each icon constant holds SVG markup that is passed unchanged to an Icon or StartIcon
    /// parameter; this class never reads its content.
    /// </summary>
    private const string HeaderIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 2.21c-.13 0-.26.05-.35.15l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.8-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.09-.09-.22-.14-.35-.14V21.8c.13 0 .26-.05.35-.15l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.1.1.23.15.35.15V2.21zM17 17H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string ReportIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM8 17c-.55 0-1-.45-1-1v-5c0-.55.45-1 1-1s1 .45 1 1v5c0 .55-.45 1-1 1zm4 0c-.55 0-1-.45-1-1V8c0-.55.45-1 1-1s1 .45 1 1v8c0 .55-.45 1-1 1zm4 0c-.55 0-1-.45-1-1v-2c0-.55.45-1 1-1s1 .45 1 1v2c0 .55-.45 1-1 1z\"/>";
    private const string CloudIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.910 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM19 18H6c-2.21 0-4-1.79-4-4s1.79-4 4-4h.71C7.37 7.69 9.48 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3s-1.34 3-3 3z\"/>";
    private const string OpenIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 19H6c-.55 0-1-.45-1-1V6c0-.55.45-1 1-1h5c.55 0 1-.45 1-1s-.45-1-1-1H5c-1.11 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2v-6c0-.55-.45-1-1-1s-1 .45-1 1v5c0 .55-.45 1-1 1zM14 4c0 .55.45 1 1 1h2.59l-9.13 9.13c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L19 6.41V9c0 .55.45 1 1 1s1-.45 1-1V4c0-.55-.45-1-1-1h-5c-.55 0-1 .45-1 1z\"/>";
    private const string ReceiptIcon = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M14,9h-4C9.45,9,9,8.55,9,8v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,8.55,14.55,9,14,9z\"/><path d=\"M14,12h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,11.55,14.55,12,14,12z\"/><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H4c-0.55,0-1,0.45-1,1v2c0,1.66,1.34,3,3,3h12 c1.66,0,3-1.34,3-3V2L19.5,3.5z M15,20H6c-0.55,0-1-0.45-1-1v-1h3h4h3V20z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-2 c0-0.55-0.45-1-1-1h-2h-2H8V5h11V19z\"/><circle cx=\"17\" cy=\"8\" r=\"1\"/><circle cx=\"17\" cy=\"11\" r=\"1\"/></g>";
    private const string RefundIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12.5 8c-2.65 0-5.05.99-6.9 2.6L3.71 8.71C3.08 8.08 2 8.52 2 9.41V15c0 .55.45 1 1 1h5.59c.89 0 1.34-1.08.71-1.71l-1.91-1.91c1.39-1.16 3.16-1.88 5.12-1.88 3.16 0 5.89 1.84 7.19 4.5.27.56.91.84 1.5.64.71-.23 1.07-1.04.75-1.72C20.23 10.42 16.65 8 12.5 8z\"/>";
    /// <summary>
    /// The tx-sr rule hides text visually with a 1px clipped box while keeping it in the page, so
    /// the Actions header stays readable to screen readers.
    /// </summary>
    private const string Styles = "<style>\n    .tx-number { font-family:ui-monospace,SFMono-Regular,Consolas,monospace; font-weight:600; white-space:nowrap; }\n    .tx-nowrap { white-space:nowrap; }\n    .tx-sr { position:absolute; width:1px; height:1px; overflow:hidden; clip:rect(0,0,0,0); white-space:nowrap; }\n</style>";

    /// <summary>
    /// The framework sets these injected services before OnInitializedAsync runs; the null!
    /// initialisers only satisfy nullable analysis.
    /// </summary>
    [Inject] private IDialogService DialogSvc { get; set; } = null!;
    [Inject] private IReceiptService ReceiptService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private ITransactionService TxService { get; set; } = null!;

    /// <summary>
    /// The list starts empty and is replaced as a whole on every load, never edited in place.
    /// </summary>
    private List<TransactionDto> _transactions = [];
    /// <summary>
    /// This starts true, so the first render shows the skeleton. OnInitializedAsync clears it, and
    /// the reload after a refund does not set it again, so the old table stays visible until the
    /// new list replaces it.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// The window defaults to the 30 days before today through today. Both ends are local calendar
    /// dates that OnInitializedAsync widens to whole days.
    /// </summary>
    private DateTime? _from = DateTime.Today.AddDays(-30);
    private DateTime? _to = DateTime.Today;

    /// <summary>
    /// The integers passed to the builder are sequence numbers the renderer uses to match elements
    /// between renders. Keep each fixed to its call site and distinct from the others, or updates
    /// can attach to the wrong element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(2, "Transactions — iNdex Admin")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Transactions");
        builder.AddComponentParameter(6, "Icon", HeaderIcon);
        builder.AddComponentParameter(7, "Subtitle", "Sales from the last 30 days, newest first");
        builder.AddAttribute(8, "Actions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(9);
            b.AddComponentParameter(10, "Variant", Variant.Outlined);
            b.AddComponentParameter(11, "Color", Color.Default);
            b.AddComponentParameter(12, "StartIcon", ReportIcon);
            b.AddComponentParameter(13, "Href", "/admin/transactions/report");
            b.AddAttribute(14, "ChildContent", (RenderFragment)(c => c.AddContent(15, "Sales report")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // Until the first load finishes, only the skeleton is rendered; afterwards the table
        // replaces it.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(16);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(17);
            builder.AddComponentParameter(18, "Class", "glass-card");
            builder.AddComponentParameter(19, "Elevation", 0);
            // The method group is cast to RenderFragment so the paper's child content is produced
            // by RenderTable each render.
            builder.AddAttribute(20, "ChildContent", (RenderFragment)RenderTable);
            builder.CloseComponent();
        }

        // The style block is emitted after the table, on every render, so the tx- classes used in
        // header and rows are defined on the page.
        builder.AddMarkupContent(200, Styles);
    }

    private void RenderTable(RenderTreeBuilder b)
    {
        // MudTable shows NoRecordsContent when the list is empty, so the empty state below appears
        // after a load that returns no sales.
        b.OpenComponent<MudTable<TransactionDto>>(21);
        b.AddComponentParameter(22, "Items", (IEnumerable<TransactionDto>)_transactions);
        b.AddComponentParameter(23, "Hover", true);
        b.AddComponentParameter(24, "Dense", true);
        // Below the Sm breakpoint MudTable stacks each row and labels cells with their DataLabel
        // values, which is why RenderRow sets one on most cells.
        b.AddComponentParameter(25, "Breakpoint", Breakpoint.Sm);
        b.AddComponentParameter(26, "FixedHeader", true);
        // With FixedHeader, the fixed height makes the body scroll under a header that stays put.
        // The height is the viewport minus 280px, leaving room for the page header and pager.
        b.AddComponentParameter(27, "Height", "calc(100vh - 280px)");
        b.AddComponentParameter(28, "Class", "transparent-table");
        b.AddComponentParameter(29, "Elevation", 0);
        b.AddAttribute(30, "HeaderContent", (RenderFragment)RenderHeader);
        // RenderRow is called once per item and returns that row's fragment, with the item
        // captured by its closures.
        b.AddAttribute(62, "RowTemplate", (RenderFragment<TransactionDto>)RenderRow);
        b.AddAttribute(192, "PagerContent", (RenderFragment)(p =>
        {
            p.OpenComponent<MudTablePager>(193);
            p.CloseComponent();
        }));
        b.AddAttribute(194, "NoRecordsContent", (RenderFragment)(e =>
        {
            e.OpenComponent<EmptyState>(195);
            e.AddComponentParameter(196, "Compact", true);
            e.AddComponentParameter(197, "Icon", ReceiptIcon);
            e.AddComponentParameter(198, "Title", "No transactions in the last 30 days");
            e.AddComponentParameter(199, "Message", "Sales rung up on your tills appear here once they sync.");
            e.CloseComponent();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// The nine header cells are in the same order as the nine cells RenderRow emits. Items and
    /// Total are right-aligned to match their columns, so adding or moving a column means changing
    /// both methods together.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder h)
    {
        h.OpenComponent<MudTh>(31);
        h.AddAttribute(32, "ChildContent", (RenderFragment)(c => c.AddContent(33, "Transaction")));
        h.CloseComponent();
        h.OpenComponent<MudTh>(34);
        h.AddAttribute(35, "ChildContent", (RenderFragment)(c => c.AddContent(36, "Date")));
        h.CloseComponent();
        h.OpenComponent<MudTh>(37);
        h.AddAttribute(38, "ChildContent", (RenderFragment)(c => c.AddContent(39, "Cashier")));
        h.CloseComponent();
        h.OpenComponent<MudTh>(41);
        h.AddAttribute(42, "ChildContent", (RenderFragment)(c => c.AddContent(43, "Customer")));
        h.CloseComponent();
        h.OpenComponent<MudTh>(44);
        h.AddComponentParameter(45, "Style", "text-align:right");
        h.AddAttribute(46, "ChildContent", (RenderFragment)(c => c.AddContent(47, "Items")));
        h.CloseComponent();
        h.OpenComponent<MudTh>(48);
        h.AddComponentParameter(49, "Style", "text-align:right");
        h.AddAttribute(50, "ChildContent", (RenderFragment)(c => c.AddContent(51, "Total")));
        h.CloseComponent();
        h.OpenComponent<MudTh>(53);
        h.AddAttribute(54, "ChildContent", (RenderFragment)(c => c.AddContent(55, "Method")));
        h.CloseComponent();
        h.OpenComponent<MudTh>(56);
        h.AddAttribute(57, "ChildContent", (RenderFragment)(c => c.AddContent(58, "Status")));
        h.CloseComponent();
        h.OpenComponent<MudTh>(59);
        h.AddAttribute(60, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(61, "<span class=\"tx-sr\">Actions</span>")));
        h.CloseComponent();
    }

    /// <summary>
    /// Each lambda inside captures this row's tx, so the links, tooltips and button handlers act on
    /// the sale shown in that row.
    /// </summary>
    private RenderFragment RenderRow(TransactionDto tx) => r =>
    {
        // Transaction number, flagged when it was typed in from paper
        r.OpenComponent<MudTd>(63);
        // The number links to the sale's detail route by Id, while the visible text is the
        // transaction number.
        r.AddComponentParameter(64, "DataLabel", "Transaction");
        r.AddAttribute(65, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenComponent<MudLink>(66);
            c.AddComponentParameter(67, "Href", "/admin/transactions/" + tx.Id);
            c.AddComponentParameter(68, "Typo", Typo.body2);
            c.AddComponentParameter(69, "Class", "tx-number");
            c.AddAttribute(70, "ChildContent", (RenderFragment)(l => l.AddContent(71, tx.TransactionNumber)));
            c.CloseComponent();
            if (tx.IsPaperSale)
            {
                c.OpenComponent<MudTooltip>(72);
                // Null names are concatenated as empty text, so the tooltip still renders when
                // either name is missing.
                c.AddComponentParameter(73, "Text", "Typed in from a paper sheet by " + tx.PaperCapturedBy + ", allowed by " + tx.PaperAllowedBy);
                c.AddAttribute(74, "ChildContent", (RenderFragment)(t =>
                {
                    t.OpenComponent<MudChip<string>>(75);
                    t.AddComponentParameter(76, "Size", (Size?)Size.Small);
                    t.AddComponentParameter(77, "Variant", (Variant?)Variant.Text);
                    t.AddComponentParameter(78, "Color", (Color?)Color.Warning);
                    t.AddComponentParameter(79, "Class", "ml-1");
                    t.AddAttribute(80, "ChildContent", (RenderFragment)(p => p.AddContent(81, "Paper")));
                    t.CloseComponent();
                }));
                c.CloseComponent();
            }
        }));
        r.CloseComponent();

        r.OpenComponent<MudTd>(83);
        r.AddComponentParameter(84, "DataLabel", "Date");
        r.AddComponentParameter(85, "Class", "ix-card-meta");
        r.AddAttribute(86, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(87, "span");
            c.AddAttribute(88, "class", "tx-nowrap");
            // ToLocalTime treats a value of unspecified kind as UTC. Paper sales show only day and
            // month ("dd MMM"), and other sales add hour and minute ("dd MMM HH:mm").
            c.AddContent(89, tx.TransactionDate.ToLocalTime().ToString(tx.IsPaperSale ? "dd MMM" : "dd MMM HH:mm"));
            c.CloseElement();
        }));
        r.CloseComponent();

        r.OpenComponent<MudTd>(91);
        r.AddComponentParameter(92, "DataLabel", "Cashier");
        r.AddComponentParameter(93, "Class", "ix-card-meta");
        r.AddAttribute(94, "ChildContent", (RenderFragment)(c =>
            c.AddContent(95, string.IsNullOrWhiteSpace(tx.CashierName) ? "—" : tx.CashierName)));
        r.CloseComponent();

        r.OpenComponent<MudTd>(97);
        r.AddComponentParameter(98, "DataLabel", "Customer");
        // The cell gets the hide-xs class only when there is no customer name, and a null Class
        // otherwise, so rows with a customer keep the cell at every width.
        r.AddComponentParameter(99, "Class", string.IsNullOrWhiteSpace(tx.CustomerName) ? "hide-xs" : null);
        r.AddAttribute(100, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(101, "span");
            c.AddAttribute(102, "class", "ix-muted");
            c.AddContent(103, string.IsNullOrWhiteSpace(tx.CustomerName) ? "—" : tx.CustomerName);
            c.CloseElement();
        }));
        r.CloseComponent();

        r.OpenComponent<MudTd>(105);
        r.AddComponentParameter(106, "DataLabel", "Items");
        r.AddComponentParameter(107, "Style", "text-align:right");
        r.AddComponentParameter(108, "Class", "ix-num");
        // This is the sum of line quantities, not the number of lines. Lines of 2 and 3 show 5,
        // and an empty list shows 0.
        r.AddAttribute(109, "ChildContent", (RenderFragment)(c => c.AddContent(110, tx.Items.Sum(i => i.Quantity))));
        r.CloseComponent();

        // Total, net of refunds when any were made
        r.OpenComponent<MudTd>(112);
        r.AddComponentParameter(113, "DataLabel", "Total");
        r.AddComponentParameter(114, "Style", "text-align:right");
        r.AddComponentParameter(115, "Class", "ix-card-amount");
        r.AddAttribute(116, "ChildContent", (RenderFragment)(c =>
        {
            // A refunded amount of zero or less falls through to the plain total below.
            if (tx.RefundedAmount > 0m)
            {
                c.OpenElement(117, "span");
                c.AddAttribute(118, "class", "ix-num tx-nowrap");
                c.AddAttribute(119, "style", "font-weight:600");
                // The net value is clamped at zero. A total of 50 with 20 refunded passes 30 to
                // Money.F. A refund of 60 against 50 would go below zero, so 0 is passed instead.
                c.AddContent(120, Money.F(Math.Max(0m, tx.TotalAmount - tx.RefundedAmount), 2));
                c.CloseElement();
                c.OpenElement(122, "div");
                c.AddAttribute(123, "class", "ix-num tx-nowrap");
                c.AddAttribute(124, "style", "font-size:.72rem;color:var(--mud-palette-error)");
                c.AddContent(125, Money.F(tx.RefundedAmount, 2));
                c.AddContent(126, " refunded of ");
                c.AddContent(127, Money.F(tx.TotalAmount, 2));
                c.CloseElement();
                // The return keeps the plain total below from also being emitted for refunded
                // sales.
                return;
            }
            c.OpenElement(128, "span");
            c.AddAttribute(129, "class", "ix-num tx-nowrap");
            c.AddAttribute(130, "style", "font-weight:600");
            c.AddContent(131, Money.F(tx.TotalAmount, 2));
            c.CloseElement();
        }));
        r.CloseComponent();

        r.OpenComponent<MudTd>(133);
        r.AddComponentParameter(134, "DataLabel", "Method");
        r.AddComponentParameter(135, "Class", "ix-card-meta");
        r.AddAttribute(136, "ChildContent", (RenderFragment)(c =>
            c.AddContent(137, tx.Payments.FirstOrDefault()?.Method ?? "—")));
        r.CloseComponent();

        // Status and cloud-sync chips, shown only when something is out of the ordinary
        r.OpenComponent<MudTd>(139);
        r.AddComponentParameter(140, "DataLabel", "");
        r.AddAttribute(141, "ChildContent", (RenderFragment)(c =>
        {
            // A completed, synced sale leaves the cell empty, so chips appear only for the unusual
            // cases below.
            if (tx.Status == "Completed" && tx.IsSynced)
                return;
            c.OpenElement(142, "div");
            c.AddAttribute(143, "class", "d-flex flex-wrap gap-1");
            if (tx.Status != "Completed")
            {
                c.OpenComponent<MudChip<string>>(144);
                c.AddComponentParameter(145, "Size", (Size?)Size.Small);
                c.AddComponentParameter(146, "Variant", (Variant?)Variant.Text);
                // StatusColor maps the status string to a chip colour. Unknown statuses get the
                // default colour, and the raw status text is shown except for PartialRefund.
                c.AddComponentParameter(147, "Color", (Color?)StatusColor(tx.Status));
                c.AddAttribute(148, "ChildContent", (RenderFragment)(s =>
                    s.AddContent(149, tx.Status == "PartialRefund" ? "Part refunded" : tx.Status)));
                c.CloseComponent();
            }
            // The sync chip is independent of the status chip, so an unsynced non-completed sale
            // shows both side by side.
            if (!tx.IsSynced)
            {
                c.OpenComponent<MudTooltip>(150);
                c.AddComponentParameter(151, "Text", "Received on this device; not yet confirmed by the cloud");
                c.AddAttribute(152, "ChildContent", (RenderFragment)(t =>
                {
                    t.OpenComponent<MudChip<string>>(153);
                    t.AddComponentParameter(154, "Size", (Size?)Size.Small);
                    t.AddComponentParameter(155, "Variant", (Variant?)Variant.Text);
                    t.AddComponentParameter(156, "Color", (Color?)Color.Info);
                    t.AddComponentParameter(157, "Icon", CloudIcon);
                    t.AddAttribute(158, "ChildContent", (RenderFragment)(p => p.AddContent(159, "Pending cloud")));
                    t.CloseComponent();
                }));
                c.CloseComponent();
            }
            c.CloseElement();
        }));
        r.CloseComponent();

        // Row actions, only for sales that can still be reprinted or refunded
        r.OpenComponent<MudTd>(161);
        r.AddAttribute(162, "ChildContent", (RenderFragment)(c =>
        {
            // Refunded, voided or any other status leaves the actions cell empty, so only
            // Completed and PartialRefund sales get the three buttons.
            if (tx.Status is not ("Completed" or "PartialRefund"))
                return;
            c.OpenElement(163, "div");
            c.AddAttribute(164, "class", "d-flex tx-nowrap");

            c.OpenComponent<MudTooltip>(165);
            c.AddComponentParameter(166, "Text", "Open transaction");
            c.AddAttribute(167, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<MudIconButton>(168);
                t.AddComponentParameter(169, "Icon", OpenIcon);
                t.AddComponentParameter(170, "Size", Size.Small);
                t.AddComponentParameter(171, "aria-label", "Open transaction " + tx.TransactionNumber);
                t.AddComponentParameter(172, "Href", "/admin/transactions/" + tx.Id);
                t.CloseComponent();
            }));
            c.CloseComponent();

            c.OpenComponent<MudTooltip>(174);
            c.AddComponentParameter(175, "Text", "View receipt");
            c.AddAttribute(176, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<MudIconButton>(177);
                t.AddComponentParameter(178, "Icon", ReceiptIcon);
                t.AddComponentParameter(179, "Size", Size.Small);
                t.AddComponentParameter(180, "aria-label", "View receipt for " + tx.TransactionNumber);
                // A callback created with this as receiver makes the component re-render after the
                // handler's task finishes. That is how Refund's reload reaches the screen without
                // an explicit StateHasChanged call.
                t.AddComponentParameter(181, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenReceipt(tx)));
                t.CloseComponent();
            }));
            c.CloseComponent();

            c.OpenComponent<MudTooltip>(183);
            c.AddComponentParameter(184, "Text", "Refund");
            c.AddAttribute(185, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<MudIconButton>(186);
                t.AddComponentParameter(187, "Icon", RefundIcon);
                t.AddComponentParameter(188, "Size", Size.Small);
                t.AddComponentParameter(189, "aria-label", "Refund " + tx.TransactionNumber);
                t.AddComponentParameter(190, "Color", Color.Error);
                // The refund button opens the dialog for this row's sale; the list refresh happens
                // inside Refund once the dialog closes.
                t.AddComponentParameter(191, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Refund(tx)));
                t.CloseComponent();
            }));
            c.CloseComponent();

            c.CloseElement();
        }));
        r.CloseComponent();
    };

    /// <summary>
    /// Runs once on first load and again from Refund, reading the same _from and _to each time.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The start is local midnight converted to UTC; a null _from falls back to 30 days before
        // today.
        var from = (_from ?? DateTime.Today.AddDays(-30)).Date.ToUniversalTime();
        // The end is the last tick of the _to day (one day later minus one tick) in UTC, so sales
        // made late that day are included. A null _to falls back to today.
        var to = (_to ?? DateTime.Today).AddDays(1).AddTicks(-1).ToUniversalTime();
        // A missing shop id is passed as an empty string rather than null.
        var resp = await TxService.GetByShopAsync(Session.ShopId ?? "", from, to, 1, 100);
        // The page shows only what resp.Items returns; the table's pager pages over that list on
        // the client.
        _transactions = resp.Items;
        _loading = false;
    }

    /// <summary>
    /// Completed, Refunded and PartialRefund, Voided, Cancelled and Failed each map to a set
    /// colour; any other string falls to the default.
    /// </summary>
    private static Color StatusColor(string status) => status switch
    {
        "Completed" => Color.Success,
        "Refunded" or "PartialRefund" => Color.Warning,
        "Voided" or "Cancelled" or "Failed" => Color.Error,
        _ => Color.Default
    };

    /// <summary>
    /// Opens a receipt preview for a sale, generating the receipt when none exists yet
    /// and falling back to one built from the sale itself.
    /// </summary>
    private async Task OpenReceipt(TransactionDto tx)
    {
        try
        {
            // A receipt that exists but has null Lines is treated the same as no receipt and leads
            // to generation.
            var receipt = await ReceiptService.GetByTransactionAsync(tx.Id);
            // Not yet generated → generate on demand.
            if (receipt?.Lines == null)
                receipt = await ReceiptService.GenerateAsync(tx.Id, "Thermal");

            // Fallback: no receipt available, so build a minimal view from the sale.
            if (receipt?.Lines == null)
            {
                // The list endpoint returns a lite (no-items) projection -- pull the
                // full sale so the reprint has actual line items.
                var full = tx.Items?.Count > 0 ? tx : (await TxService.GetByIdAsync(tx.Id) ?? tx);
                // Each line total is unit price times quantity, so 3 at 2.50 gives 7.50. A null
                // item list yields no lines.
                var lines = (full.Items ?? new())
                    .Select(i => new ReceiptLineDto(i.ProductName, i.Quantity, i.UnitPrice, i.UnitPrice * i.Quantity))
                    .ToList();
                // Fields from a partial receipt (Id, number, shop name) are kept when present.
                // Otherwise the number is built from the transaction number with TXN- replaced by
                // RCP-, so TXN-42 becomes RCP-42. The amount paid is the sum of all payment
                // amounts.
                receipt = new ReceiptDto(
                    receipt?.Id ?? "",
                    full.Id,
                    receipt?.ReceiptNumber ?? (full.TransactionNumber ?? "").Replace("TXN-", "RCP-"),
                    receipt?.ShopName ?? "",
                    full.CashierName ?? "Cashier",
                    lines,
                    full.Subtotal, full.TaxAmount, full.DiscountAmount, full.TotalAmount,
                    (full.Payments ?? new()).Sum(p => p.Amount),
                    full.ChangeAmount,
                    full.TransactionDate);
            }

            // The customer id comes from the row's tx rather than the fetched copy, so it is
            // passed even when the fallback receipt was built from another object.
            var parameters = new DialogParameters<ReceiptPreviewDialog>
            {
                { x => x.Receipt, receipt },
                { x => x.CustomerId, tx.CustomerId }
            };
            // Only the showing of the dialog is awaited, not its result, so the method returns
            // while the preview stays open and the try covers only the lookup and opening.
            await DialogSvc.ShowAsync<ReceiptPreviewDialog>("Receipt", parameters, new DialogOptions
            {
                MaxWidth = MaxWidth.ExtraSmall, FullWidth = true, CloseOnEscapeKey = true
            });
        }
        // A failed receipt lookup shows a snackbar the user can retry.
        catch (Exception)
        {
            // Every exception from lookup, generation, fetching or showing the dialog ends here,
            // so the page stays usable.
            Snackbar.Add("Couldn't open this receipt. Try again, or open the sale and print from there.", Severity.Error);
        }
    }

    /// <summary>
    /// Unlike OpenReceipt, this has no try, so a failing fetch or dialog call propagates out of the
    /// button's callback.
    /// </summary>
    private async Task Refund(TransactionDto tx)
    {
        // Load full transaction to get items
        var full = tx.Items.Count > 0 ? tx : (await TxService.GetByIdAsync(tx.Id) ?? tx);
        // The dialog gets the fully loaded sale, while the title uses the row's transaction
        // number.
        var dialog = await DialogSvc.ShowAsync<RefundDialog>($"Refund {tx.TransactionNumber}",
            new DialogParameters<RefundDialog> { { x => x.Transaction, full } },
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, CloseOnEscapeKey = true });
        // Waits until the user closes the refund dialog.
        var result = await dialog.Result;
        // Reload the list unless the dialog was cancelled.
        if (result is { Canceled: false })
            await OnInitializedAsync();
    }
}
