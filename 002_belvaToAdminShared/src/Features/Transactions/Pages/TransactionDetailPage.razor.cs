/*
 * Shows the admin detail view for one transaction, with the whole page built in code through
 * BuildRenderTree. OnInitializedAsync loads the transaction for the route id into _tx and clears
 * _loading. BuildRenderTree then shows a skeleton while loading, the detail layout once _tx is
 * set, or a not-found state when the lookup returned null. RenderDetail puts a header with a
 * status chip and action buttons above a two-column grid of item, payment, summary, totals and
 * refund cards, all built through shared RenderCard, InfoRow, TotalsRow, HeaderCell and DataCell
 * helpers. The Refund button opens a dialog and reloads _tx when a refund is accepted, and each
 * refund's print button looks up the customer's contact details before opening a slip dialog.
 */
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Transactions.Pages;

/// <summary>
/// Routable component: Blazor fills TransactionId from the last URL segment as a string, and this
/// code passes it to the service without parsing it.
/// </summary>
[Route("/admin/transactions/{TransactionId}")]
public class TransactionDetailPage : ComponentBase
{
    /// <summary>
    /// Used twice: once on first load and again after an accepted refund, both times with the same
    /// TransactionId.
    /// </summary>
    [Inject] private ITransactionService TxService { get; set; } = default!;
    /// <summary>
    /// Only ShowSlip reads this, to fetch the phone and e-mail for a refund slip.
    /// </summary>
    [Inject] private ICustomerService Customers { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Opens both the refund dialog and the refund slip dialog.
    /// </summary>
    [Inject] private IDialogService DialogSvc { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Route value read only in OnInitializedAsync and OpenRefund; it starts empty so the property
    /// is never null before binding.
    /// </summary>
    [Parameter] public string TransactionId { get; set; } = "";

    /// <summary>
    /// Null has two meanings, told apart by _loading: before loading it means nothing has been
    /// fetched, after loading it means the transaction was not found.
    /// </summary>
    private TransactionDto? _tx;
    /// <summary>
    /// Starts true so the first render, which comes before the awaited fetch finishes, shows the
    /// skeleton and not the not-found state.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// The icon constants hold inline SVG markup and are passed as Icon parameters to the header,
    /// buttons, chips and empty states below.
    /// </summary>
    private const string ReceiptIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 2.21c-.13 0-.26.05-.35.15l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.8-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.09-.09-.22-.14-.35-.14V21.8c.13 0 .26-.05.35-.15l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.1.1.23.15.35.15V2.21zM17 17H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string BackIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";
    private const string RefundIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12.5 8c-2.65 0-5.05.99-6.9 2.6L3.71 8.71C3.08 8.08 2 8.52 2 9.41V15c0 .55.45 1 1 1h5.59c.89 0 1.34-1.08.71-1.71l-1.91-1.91c1.39-1.16 3.16-1.88 5.12-1.88 3.16 0 5.89 1.84 7.19 4.5.27.56.91.84 1.5.64.71-.23 1.07-1.04.75-1.72C20.23 10.42 16.65 8 12.5 8z\"/>";
    private const string NoItemsIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M22 9h-4.79l-4.39-6.57c-.4-.59-1.27-.59-1.66 0L6.77 9H2c-.55 0-1 .45-1 1 0 .09.01.18.04.27l2.54 9.27c.23.84 1 1.46 1.92 1.46h13c.92 0 1.69-.62 1.93-1.46l2.54-9.27L23 10c0-.55-.45-1-1-1zM11.99 4.79L14.8 9H9.18l2.81-4.21zM12 17c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";
    private const string PaperIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M12,22H5c-1.11,0-2-0.9-2-2L3.01,6c0-1.1,0.88-2,1.99-2h1V3c0-0.55,0.45-1,1-1s1,0.45,1,1v1h8V3c0-0.55,0.45-1,1-1 s1,0.45,1,1v1h1c1.1,0,2,0.9,2,2v6h-2v-2H5v10h7V22z M22.13,16.99l0.71-0.71c0.39-0.39,0.39-1.02,0-1.41l-0.71-0.71 c-0.39-0.39-1.02-0.39-1.41,0l-0.71,0.71L22.13,16.99z M21.42,17.7l-5.01,5.01c-0.18,0.18-0.44,0.29-0.7,0.29H14.5 c-0.28,0-0.5-0.22-0.5-0.5v-1.21c0-0.27,0.11-0.52,0.29-0.71l5.01-5.01L21.42,17.7z\"/>";
    private const string PrintIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>";
    private const string NotFoundIcon = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M14,9h-4C9.45,9,9,8.55,9,8v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,8.55,14.55,9,14,9z\"/><path d=\"M14,12h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,11.55,14.55,12,14,12z\"/><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H4c-0.55,0-1,0.45-1,1v2c0,1.66,1.34,3,3,3h12 c1.66,0,3-1.34,3-3V2L19.5,3.5z M15,20H6c-0.55,0-1-0.45-1-1v-1h3h4h3V20z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-2 c0-0.55-0.45-1-1-1h-2h-2H8V5h11V19z\"/><circle cx=\"17\" cy=\"8\" r=\"1\"/><circle cx=\"17\" cy=\"11\" r=\"1\"/></g>";

    /// <summary>
    /// Raw style block added at the end of every render. It defines the refund-row, info-rows,
    /// info-row, totals-block, td-mono, td-nowrap and pay-row classes that the helpers below assign
    /// by name.
    /// </summary>
    private const string PageStyles = "<style>\n    .refund-row { display: flex; align-items: center; justify-content: space-between; gap: 8px; padding: 8px 0; border-top: 1px solid var(--mud-palette-lines-default); }\n    .info-rows { display:flex;flex-direction:column;gap:6px; }\n    .info-row  { display:flex;justify-content:space-between;align-items:center;gap:12px;font-size:.875rem;\n                 padding:6px 0;border-bottom:1px solid var(--mud-palette-lines-default); }\n    .info-row:last-child { border-bottom:none; }\n    .info-row > span:first-child { color:var(--mud-palette-text-secondary); }\n    .info-row > strong { font-weight:500; text-align:right; min-width:0; overflow-wrap:anywhere; }\n    .totals-block { font-size:.875rem; }\n    .td-mono { font-family:ui-monospace,SFMono-Regular,Consolas,monospace; font-size:.8125rem; color:var(--mud-palette-text-secondary); }\n    .td-nowrap { white-space:nowrap; }\n    .pay-row { display:flex; justify-content:space-between; align-items:center; gap:12px; padding:8px 0;\n               border-bottom:1px solid var(--mud-palette-lines-default); }\n    .pay-row:last-child { border-bottom:none; }\n</style>";

    /// <summary>
    /// Exactly one of the three branches renders, chosen by _loading first and then by whether _tx
    /// is set. The page title and the style block render in every state.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The PageTitle text is fixed and does not include the transaction number.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", Text("Transaction Detail — iNdex Admin"));
        builder.CloseComponent();

        // Loading takes priority, so a stale _tx is never shown while _loading is true. In the
        // current flow, _tx is only set at the same time loading ends.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(2);
            builder.AddComponentParameter(3, "Rows", 6);
            builder.CloseComponent();
        }
        else if (_tx != null)
        {
            // Each branch gets its own region, so the numbers the helpers use inside it start
            // again at 0 and cannot clash with this method's 0–6.
            builder.OpenRegion(4);
            RenderDetail(builder, _tx);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(5);
            RenderNotFound(builder);
            builder.CloseRegion();
        }

        // Sequence 6 follows all branches, so the style frame keeps the same position whichever
        // branch rendered above it.
        builder.AddMarkupContent(6, PageStyles);
    }

    /// <summary>
    /// Wraps a string as a RenderFragment for ChildContent parameters. AddContent adds it as
    /// encoded text, and a null string adds nothing.
    /// </summary>
    private static RenderFragment Text(string? text) => b => b.AddContent(0, text);

    /// <summary>
    /// Builds the full detail layout: a PageHeader, then a MudGrid. The left column, 8 of 12 on md
    /// and up, holds items and payments. The right column, 4 of 12, holds summary, totals and
    /// refunds. On xs both columns take the full width and stack.
    /// </summary>
    private void RenderDetail(RenderTreeBuilder builder, TransactionDto tx)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", tx.TransactionNumber);
        builder.AddComponentParameter(2, "Icon", ReceiptIcon);
        // The stored date is converted with ToLocalTime before formatting as day, short month,
        // year and 24-hour time, so the displayed value follows the local zone of the process
        // doing the render.
        builder.AddComponentParameter(3, "Subtitle", tx.TransactionDate.ToLocalTime().ToString("dd MMM yyyy HH:mm"));
        // The status chip uses the same StatusColor and StatusLabel mapping as the Status row in
        // the summary card, so the two always agree.
        builder.AddComponentParameter(4, "TitleAddon", (RenderFragment)(b =>
        {
            b.OpenComponent<MudChip<string>>(0);
            b.AddComponentParameter(1, "Size", Size.Small);
            b.AddComponentParameter(2, "Variant", Variant.Text);
            // Example: "PartialRefund" gives a Warning chip with the label "Part refunded". A
            // status not in the switch gets the Default color and shows its raw text.
            b.AddComponentParameter(3, "Color", StatusColor(tx.Status));
            b.AddComponentParameter(4, "Class", "ml-2");
            b.AddComponentParameter(5, "ChildContent", Text(StatusLabel(tx.Status)));
            b.CloseComponent();
        }));
        // Back is a plain link to the list. Refund is added only when RefundMath.CanRefund accepts
        // this transaction.
        builder.AddComponentParameter(5, "Actions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(0);
            b.AddComponentParameter(1, "Variant", Variant.Outlined);
            b.AddComponentParameter(2, "StartIcon", BackIcon);
            b.AddComponentParameter(3, "Href", "/admin/transactions");
            b.AddComponentParameter(4, "ChildContent", Text("Back"));
            b.CloseComponent();

            // The refund button keeps its own fixed sequence numbers 5–10 whether or not it
            // renders, so leaving it out never shifts the Back button's frames.
            if (RefundMath.CanRefund(tx))
            {
                b.OpenComponent<MudButton>(5);
                b.AddComponentParameter(6, "Variant", Variant.Outlined);
                b.AddComponentParameter(7, "Color", MudBlazor.Color.Error);
                b.AddComponentParameter(8, "StartIcon", RefundIcon);
                // Passing this as the receiver makes Blazor re-render the page after OpenRefund
                // finishes, which is how the reloaded _tx reaches the screen.
                b.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRefund));
                b.AddComponentParameter(10, "ChildContent", Text("Refund"));
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Grid items share one numbering: the first MudItem uses 0–3 and the second 4–7. Both
        // ChildContent lambdas restart at 0 because each is a separate fragment.
        builder.OpenComponent<MudGrid>(6);
        builder.AddComponentParameter(7, "Spacing", 3);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudItem>(0);
            // xs 12 and md 8/4 are the MudBlazor breakpoint column spans out of a 12-column grid.
            b.AddComponentParameter(1, "xs", 12);
            b.AddComponentParameter(2, "md", 8);
            b.AddComponentParameter(3, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenRegion(0);
                RenderItems(c, tx);
                c.CloseRegion();

                // The payments card is left out entirely when there are no payments, but the items
                // card always renders and shows its own empty state.
                if (tx.Payments.Any())
                {
                    c.OpenRegion(1);
                    RenderPayments(c, tx);
                    c.CloseRegion();
                }
            }));
            b.CloseComponent();

            b.OpenComponent<MudItem>(4);
            b.AddComponentParameter(5, "xs", 12);
            b.AddComponentParameter(6, "md", 4);
            b.AddComponentParameter(7, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenRegion(0);
                RenderSummary(c, tx);
                c.CloseRegion();

                c.OpenRegion(1);
                RenderTotals(c, tx);
                c.CloseRegion();

                // Refunds may be null as well as empty; the card appears only when at least one
                // refund exists.
                var refunds = tx.Refunds;
                if (refunds != null && refunds.Count > 0)
                {
                    c.OpenRegion(2);
                    RenderRefunds(c, tx, refunds);
                    c.CloseRegion();
                }
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared card shell: a flat MudPaper, elevation 0, with the given CSS classes, a subtitle1
    /// heading, and then the body fragment. The margin classes passed in by callers set the spacing
    /// between stacked cards.
    /// </summary>
    private static void RenderCard(RenderTreeBuilder builder, string cssClass, string title, RenderFragment body)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Typo", Typo.subtitle1);
            b.AddComponentParameter(2, "Class", "ix-section-title");
            b.AddComponentParameter(3, "ChildContent", Text(title));
            b.CloseComponent();
            // The body is added as a child fragment after the title, so callers write their
            // content with their own sequence numbers starting at 0.
            b.AddContent(4, body);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Item lines are shown in a dense MudTable. Header cells and row cells are added in the same
    /// order, with matching labels, so each DataLabel lines up with its column.
    /// </summary>
    private static void RenderItems(RenderTreeBuilder builder, TransactionDto tx)
    {
        RenderCard(builder, "glass-card pa-5 mb-3", "Items", b =>
        {
            b.OpenComponent<MudTable<TransactionItemDto>>(0);
            // MudTable renders NoRecordsContent when this sequence is empty.
            b.AddComponentParameter(1, "Items", (IEnumerable<TransactionItemDto>)tx.Items);
            b.AddComponentParameter(2, "Dense", true);
            b.AddComponentParameter(3, "Hover", true);
            b.AddComponentParameter(4, "Class", "transparent-table");
            b.AddComponentParameter(5, "Elevation", 0);
            b.AddComponentParameter(6, "HeaderContent", (RenderFragment)(h =>
            {
                HeaderCell(h, 0, "Product", false);
                HeaderCell(h, 1, "SKU", false);
                HeaderCell(h, 2, "Qty", true);
                HeaderCell(h, 3, "Unit price", true);
                HeaderCell(h, 4, "Discount", true);
                HeaderCell(h, 5, "Line total", true);
            }));
            // Curried fragment: MudTable calls the outer lambda once per item, and the inner
            // lambda writes that item's six cells through RenderItemRow.
            b.AddComponentParameter(7, "RowTemplate", (RenderFragment<TransactionItemDto>)(item => r => RenderItemRow(r, item)));
            b.AddComponentParameter(8, "NoRecordsContent", (RenderFragment)(e =>
            {
                e.OpenComponent<EmptyState>(0);
                e.AddComponentParameter(1, "Compact", true);
                e.AddComponentParameter(2, "Icon", NoItemsIcon);
                e.AddComponentParameter(3, "Title", "No items on this transaction");
                e.CloseComponent();
            }));
            b.CloseComponent();
        });
    }

    /// <summary>
    /// Adds one table header cell inside its own region. The caller's sequence only orders the
    /// calls, and the inner numbers can restart at 0. alignRight is set for the numeric columns so
    /// they match the right-aligned data cells.
    /// </summary>
    private static void HeaderCell(RenderTreeBuilder builder, int sequence, string text, bool alignRight)
    {
        // Without the region, six calls all using inner sequence 0 would give sibling frames the
        // same numbers and confuse the diff between renders.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        if (alignRight)
            builder.AddComponentParameter(1, "Style", "text-align:right");
        builder.AddComponentParameter(2, "ChildContent", Text(text));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds one MudTd in its own region. DataLabel holds the column name that MudTable shows on
    /// narrow screens. Style and Class are added only when non-null, so null leaves the component
    /// defaults in place.
    /// </summary>
    private static void DataCell(RenderTreeBuilder builder, int sequence, string label, string? style, string? cssClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", label);
        if (style != null)
            builder.AddComponentParameter(2, "Style", style);
        if (cssClass != null)
            builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Writes the six cells of one item row. Each cell gets a fixed region number 0–5 in the same
    /// order as the header cells.
    /// </summary>
    private static void RenderItemRow(RenderTreeBuilder builder, TransactionItemDto item)
    {
        DataCell(builder, 0, "Product", null, null, c =>
        {
            c.OpenElement(0, "span");
            c.AddAttribute(1, "style", "font-weight:500");
            c.AddContent(2, item.ProductName);
            c.CloseElement();

            // A recorded original price takes priority. When OriginalPrice has a value, the
            // promotion note below is skipped even if NormalPrice would qualify.
            if (item.OriginalPrice is decimal original)
            {
                c.OpenElement(3, "div");
                c.AddAttribute(4, "class", "ix-muted");
                c.AddAttribute(5, "style", "font-size:.8125rem");
                c.AddContent(6, "Price changed from ");
                c.AddContent(7, Money.F(original, 2));
                // The approver suffix is added only when PriceOverriddenByName has visible text;
                // otherwise the note ends after the old price.
                c.AddContent(8, string.IsNullOrWhiteSpace(item.PriceOverriddenByName) ? "" : ", approved by " + item.PriceOverriddenByName);
                c.CloseElement();
            }
            else if (item.NormalPrice is decimal normal && normal > item.UnitPrice)
            {
                // Shown only when there is no override and NormalPrice is above UnitPrice.
                // Example: NormalPrice 12 and UnitPrice 10 show the Special note with 12 as the
                // normal price, while equal prices show nothing.
                c.OpenElement(9, "div");
                c.AddAttribute(10, "class", "ix-muted");
                c.AddAttribute(11, "style", "font-size:.8125rem");
                c.AddContent(12, "Special");
                // The promotion name, in typographic quotes, is added only when it is not blank,
                // so an unnamed promotion reads as just Special followed by the normal price.
                c.AddContent(13, string.IsNullOrWhiteSpace(item.PromotionName) ? "" : " “" + item.PromotionName + "”");
                c.AddContent(14, " — normal price ");
                c.AddContent(15, Money.F(normal, 2));
                c.CloseElement();
            }
        });

        DataCell(builder, 1, "SKU", null, "ix-card-meta", c =>
        {
            c.OpenElement(0, "span");
            c.AddAttribute(1, "class", "td-mono");
            // A missing or blank SKU shows an em dash, so the cell is never empty.
            c.AddContent(2, string.IsNullOrWhiteSpace(item.SKU) ? "—" : item.SKU);
            c.CloseElement();
        });

        // The quantity is added as raw content with no formatting, right-aligned with the other
        // numeric columns.
        DataCell(builder, 2, "Qty", "text-align:right", "ix-num", c => c.AddContent(0, item.Quantity));

        DataCell(builder, 3, "Unit price", "text-align:right", null, c =>
        {
            c.OpenElement(0, "span");
            c.AddAttribute(1, "class", "ix-num td-nowrap");
            c.AddContent(2, Money.F(item.UnitPrice, 2));
            c.CloseElement();
        });

        // The discount cell uses separate sequence ranges for its two branches, 0–4 for an amount
        // and 5 for the placeholder, so switching between them is not confused with changing one
        // frame.
        DataCell(builder, 4, "Discount", "text-align:right", null, c =>
        {
            if (item.DiscountAmount > 0)
            {
                c.OpenElement(0, "span");
                c.AddAttribute(1, "class", "ix-num td-nowrap");
                c.AddAttribute(2, "style", "color:var(--mud-palette-success)");
                c.AddContent(3, "-");
                c.AddContent(4, Money.F(item.DiscountAmount, 2));
                c.CloseElement();
            }
            else
            {
                // A zero or negative discount shows a muted dash instead of an amount.
                c.AddMarkupContent(5, "<span class=\"ix-muted\">—</span>");
            }
        });

        // The line total comes from LineTotal, which falls back to a computed value when the
        // stored total is zero.
        DataCell(builder, 5, "Line total", "text-align:right", "ix-card-amount", c =>
        {
            c.OpenElement(0, "span");
            c.AddAttribute(1, "class", "ix-num td-nowrap");
            c.AddAttribute(2, "style", "font-weight:600");
            c.AddContent(3, Money.F(LineTotal(item), 2));
            c.CloseElement();
        });
    }

    /// <summary>
    /// Lists each payment as a row: an icon chosen from the method, the method text, an optional
    /// reference, and the amount on the right.
    /// </summary>
    private void RenderPayments(RenderTreeBuilder builder, TransactionDto tx)
    {
        RenderCard(builder, "glass-card pa-5", "Payments", b =>
        {
            // Every iteration reuses sequence numbers 0–22. Sequence numbers mark the source
            // position, not the item, and the rows are told apart by their order.
            foreach (var p in tx.Payments)
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "pay-row");

                b.OpenElement(2, "div");
                b.AddAttribute(3, "class", "d-flex align-center gap-2");
                b.AddAttribute(4, "style", "min-width:0");

                b.OpenComponent<MudIcon>(5);
                // The icon is looked up case-insensitively in PaymentIcon, while the text beside
                // it shows the method exactly as stored.
                b.AddComponentParameter(6, "Icon", PaymentIcon(p.Method));
                b.AddComponentParameter(7, "Size", Size.Small);
                b.AddComponentParameter(8, "Color", MudBlazor.Color.Primary);
                b.AddComponentParameter(9, "aria-hidden", "true");
                b.CloseComponent();

                b.OpenComponent<MudText>(10);
                b.AddComponentParameter(11, "Typo", Typo.body2);
                b.AddComponentParameter(12, "ChildContent", Text(p.Method));
                b.CloseComponent();

                // The reference line appears only when Reference is non-empty. It may wrap
                // anywhere, so a long unbroken reference cannot push the amount out of the row.
                if (!string.IsNullOrEmpty(p.Reference))
                {
                    b.OpenComponent<MudText>(13);
                    b.AddComponentParameter(14, "Typo", Typo.caption);
                    b.AddComponentParameter(15, "Class", "ix-muted");
                    b.AddComponentParameter(16, "Style", "overflow-wrap:anywhere");
                    b.AddComponentParameter(17, "ChildContent", Text("Ref: " + p.Reference));
                    b.CloseComponent();
                }

                b.CloseElement();

                b.OpenComponent<MudText>(18);
                b.AddComponentParameter(19, "Typo", Typo.body2);
                b.AddComponentParameter(20, "Class", "ix-num");
                b.AddComponentParameter(21, "Style", "font-weight:600;white-space:nowrap");
                b.AddComponentParameter(22, "ChildContent", Text(Money.F(p.Amount, 2)));
                b.CloseComponent();

                b.CloseElement();
            }
        });
    }

    /// <summary>
    /// Label/value row used by the summary card. The label is a plain span, muted by the info-row
    /// CSS, and the value is any fragment, so rows can hold a chip as well as text.
    /// </summary>
    private static void InfoRow(RenderTreeBuilder builder, int sequence, string label, RenderFragment value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "info-row");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps text in a strong element for InfoRow values. A null text gives an empty strong
    /// element.
    /// </summary>
    private static RenderFragment Strong(string? text) => b =>
    {
        b.OpenElement(0, "strong");
        b.AddContent(1, text);
        b.CloseElement();
    };

    /// <summary>
    /// Summary rows keep fixed sequence numbers 2–9 whether or not the optional rows render, so
    /// leaving one out does not shift the rows after it.
    /// </summary>
    private static void RenderSummary(RenderTreeBuilder builder, TransactionDto tx)
    {
        RenderCard(builder, "glass-card pa-5 mb-3", "Summary", b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "info-rows");

            InfoRow(b, 2, "Status", c =>
            {
                c.OpenComponent<MudChip<string>>(0);
                c.AddComponentParameter(1, "Size", Size.Small);
                c.AddComponentParameter(2, "Variant", Variant.Text);
                c.AddComponentParameter(3, "Color", StatusColor(tx.Status));
                c.AddComponentParameter(4, "ChildContent", Text(StatusLabel(tx.Status)));
                c.CloseComponent();
            });

            InfoRow(b, 3, "Type", Strong(tx.Type));
            // A blank cashier name shows an em dash. Customer, Notes and Discount approved rows
            // are left out instead when their values are empty.
            InfoRow(b, 4, "Cashier", Strong(string.IsNullOrWhiteSpace(tx.CashierName) ? "—" : tx.CashierName));

            if (!string.IsNullOrEmpty(tx.CustomerName))
                InfoRow(b, 5, "Customer", Strong(tx.CustomerName));

            // Paper sales show only the date, with no time. Other sales show day, month, year and
            // time, as in the header subtitle.
            var localDate = tx.TransactionDate.ToLocalTime();
            InfoRow(b, 6, "Date", Strong(tx.IsPaperSale ? localDate.ToString("dd MMM yyyy") : localDate.ToString("dd MMM yyyy HH:mm")));

            // For paper sales, a warning chip shows when the sale was typed in, by whom, and who
            // allowed it.
            if (tx.IsPaperSale)
            {
                InfoRow(b, 7, "From paper", c =>
                {
                    c.OpenComponent<MudChip<string>>(0);
                    c.AddComponentParameter(1, "Size", Size.Small);
                    c.AddComponentParameter(2, "Variant", Variant.Text);
                    c.AddComponentParameter(3, "Color", MudBlazor.Color.Warning);
                    c.AddComponentParameter(4, "Icon", PaperIcon);
                    c.AddComponentParameter(5, "ChildContent", (RenderFragment)(d =>
                    {
                        d.AddContent(0, "Typed in ");
                        // A null PaperCapturedAt adds nothing here, so the chip then reads
                        // straight from "Typed in" to "by".
                        d.AddContent(1, tx.PaperCapturedAt?.ToLocalTime().ToString("d MMM HH:mm"));
                        d.AddContent(2, " by ");
                        d.AddContent(3, tx.PaperCapturedBy);
                        d.AddContent(4, " · allowed by ");
                        d.AddContent(5, tx.PaperAllowedBy);
                    }));
                    c.CloseComponent();
                });
            }

            if (!string.IsNullOrEmpty(tx.Notes))
                InfoRow(b, 8, "Notes", Strong(tx.Notes));

            // The way the discount was authorised is added in brackets only when present. Example:
            // DiscountAuthorisedByName "A" with DiscountAuthorisedVia "PIN" shows "A (PIN)", and
            // with no via it shows just "A".
            if (!string.IsNullOrEmpty(tx.DiscountAuthorisedByName))
            {
                InfoRow(b, 9, "Discount approved by", Strong(tx.DiscountAuthorisedByName
                    + (string.IsNullOrEmpty(tx.DiscountAuthorisedVia) ? "" : " (" + tx.DiscountAuthorisedVia + ")")));
            }

            b.CloseElement();
        });
    }

    /// <summary>
    /// Adds one label/value line of the totals card. The caller passes the layout classes, the
    /// label is muted, and valueStyle is applied to the value only when it is non-null.
    /// </summary>
    private static void TotalsRow(RenderTreeBuilder builder, int sequence, string cssClass, string label, string value, string? valueStyle)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "ix-muted");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        if (valueStyle != null)
            builder.AddAttribute(6, "style", valueStyle);
        builder.AddContent(7, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Totals are shown in a fixed order: subtotal, optional discount, VAT, a divider, the bold
    /// total, and optional change. The displayed values come straight from the DTO and are not
    /// checked against each other here.
    /// </summary>
    private static void RenderTotals(RenderTreeBuilder builder, TransactionDto tx)
    {
        RenderCard(builder, "glass-card pa-5", "Totals", b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "totals-block ix-num");

            TotalsRow(b, 2, "d-flex justify-space-between mb-1", "Subtotal", Money.F(tx.Subtotal, 2), null);

            // A discount appears only when it is above zero and is shown with a leading minus.
            // Example: DiscountAmount 5 shows "-" followed by Money.F(5, 2).
            if (tx.DiscountAmount > 0)
                TotalsRow(b, 3, "d-flex justify-space-between mb-1", "Discount", "-" + Money.F(tx.DiscountAmount, 2), "color:var(--mud-palette-success)");

            TotalsRow(b, 4, "d-flex justify-space-between mb-1", "VAT", Money.F(tx.TaxAmount, 2), null);

            // The divider and the Total line are written inline instead of through TotalsRow,
            // because the total needs its own larger, bolder style on the whole row.
            b.OpenComponent<MudDivider>(5);
            b.AddComponentParameter(6, "Class", "my-2");
            b.CloseComponent();

            b.OpenElement(7, "div");
            b.AddAttribute(8, "class", "d-flex justify-space-between");
            b.AddAttribute(9, "style", "font-size:1.1rem;font-weight:700");
            b.OpenElement(10, "span");
            b.AddContent(11, "Total");
            b.CloseElement();
            b.OpenElement(12, "span");
            b.AddContent(13, Money.F(tx.TotalAmount, 2));
            b.CloseElement();
            b.CloseElement();

            // Change appears only when it is above zero, so sales paid with no change, or with no
            // cash at all, end at the total.
            if (tx.ChangeAmount > 0)
                TotalsRow(b, 14, "d-flex justify-space-between mt-1", "Change", Money.F(tx.ChangeAmount, 2), null);

            b.CloseElement();
        });
    }

    /// <summary>
    /// Takes refunds separately from tx because the caller has already checked the list for null
    /// and empty. Each refund row shows its number, amount, local time, lines and reason, with a
    /// print button.
    /// </summary>
    private void RenderRefunds(RenderTreeBuilder builder, TransactionDto tx, List<TransactionRefundDto> refunds)
    {
        // The card title includes tx.RefundedAmount, taken from the transaction and not added up
        // from the rows listed below.
        RenderCard(builder, "glass-card pa-5 mt-3", "Refunds (" + Money.F(tx.RefundedAmount, 2) + ")", b =>
        {
            foreach (var r in refunds)
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "refund-row");

                b.OpenElement(2, "div");
                b.AddAttribute(3, "style", "min-width:0");

                b.OpenElement(4, "div");
                b.AddAttribute(5, "style", "font-weight:600");
                b.AddContent(6, r.Number);
                b.AddContent(7, " · ");
                b.AddContent(8, Money.F(r.Amount, 2));
                b.CloseElement();

                b.OpenElement(9, "div");
                b.AddAttribute(10, "class", "ix-muted");
                b.AddAttribute(11, "style", "font-size:.8125rem");
                b.AddContent(12, r.At.ToLocalTime().ToString("dd MMM HH:mm"));
                b.AddContent(13, " · ");
                // Refund lines are joined into one string. Example: quantity 2 of A and quantity 1
                // of B give "2× A, 1× B".
                b.AddContent(14, string.Join(", ", r.Lines.Select(l => $"{l.Quantity}× {l.ProductName}")));
                b.AddContent(15, " · ");
                b.AddContent(16, r.Reason);
                b.CloseElement();

                b.CloseElement();

                b.OpenComponent<MudIconButton>(17);
                b.AddComponentParameter(18, "Icon", PrintIcon);
                b.AddComponentParameter(19, "Size", Size.Small);
                b.AddComponentParameter(20, "aria-label", "Print refund slip " + r.Number);
                // Each iteration of foreach captures its own r, so every print button opens the
                // slip for its own refund and not for the last one in the list.
                b.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSlip(r)));
                b.CloseComponent();

                b.CloseElement();
            }
        });
    }

    /// <summary>
    /// Not-found state: a generic header with no subtitle or actions, and an empty state whose only
    /// action links back to the transaction list.
    /// </summary>
    private static void RenderNotFound(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Transaction");
        builder.AddComponentParameter(2, "Icon", ReceiptIcon);
        builder.CloseComponent();

        builder.OpenComponent<EmptyState>(3);
        builder.AddComponentParameter(4, "Icon", NotFoundIcon);
        builder.AddComponentParameter(5, "Title", "Transaction not found");
        builder.AddComponentParameter(6, "Message", "It may have been removed, or it hasn't synced from the till yet.");
        builder.AddComponentParameter(7, "ActionContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(0);
            b.AddComponentParameter(1, "Href", "/admin/transactions");
            b.AddComponentParameter(2, "Variant", Variant.Filled);
            b.AddComponentParameter(3, "Color", MudBlazor.Color.Primary);
            b.AddComponentParameter(4, "ChildContent", Text("Back to transactions"));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once per component instance. The first render happens while the fetch is awaited, and
    /// Blazor renders again after this method completes, now with _loading false.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A null result leaves _tx null, which BuildRenderTree shows as the not-found state.
        _tx = await TxService.GetByIdAsync(TransactionId);
        _loading = false;
    }

    /// <summary>
    /// Uses the stored line total unless it is exactly zero, and then computes quantity times unit
    /// price minus discount. Example: LineTotal 0, Quantity 3, UnitPrice 10, DiscountAmount 5 gives
    /// 25, while a stored 27.50 is returned as is.
    /// </summary>
    private static decimal LineTotal(TransactionItemDto i)
        => i.LineTotal != 0 ? i.LineTotal : (i.Quantity * i.UnitPrice) - i.DiscountAmount;

    /// <summary>
    /// Maps status strings to chip colors with exact, case-sensitive matches. Completed is Success,
    /// either refund state is Warning, the three failure states are Error, and anything else is
    /// Default.
    /// </summary>
    private static MudBlazor.Color StatusColor(string status) => status switch
    {
        "Completed" => MudBlazor.Color.Success,
        "Refunded" or "PartialRefund" => MudBlazor.Color.Warning,
        "Voided" or "Cancelled" or "Failed" => MudBlazor.Color.Error,
        _ => MudBlazor.Color.Default,
    };

    // Open the printable slip for one refund. When the sale has a customer
    // record, its phone and e-mail go on the slip; a failed lookup leaves
    // them blank.
    private async Task ShowSlip(TransactionRefundDto r)
    {
        // Both stay null unless the lookup below succeeds, and the slip dialog receives whatever
        // they end up holding.
        string? phone = null;
        string? email = null;
        // The lookup is skipped when the sale has no customer id. The null-forgiving operators
        // below are covered by this check.
        if (!string.IsNullOrEmpty(_tx?.CustomerId))
        {
            try
            {
                // A null customer leaves both fields null. The catch below swallows any exception,
                // so a failed lookup still opens the slip.
                var c = await Customers.GetByIdAsync(_tx!.CustomerId!);
                phone = c?.Phone;
                email = c?.Email;
            }
            catch
            {
                // Contact stays blank.
            }
        }

        // Only the opening of the dialog is awaited. Its result is not read, so closing the slip
        // never changes page state.
        await DialogSvc.ShowAsync<Admin.Shared.Features.Transactions.Components.RefundSlipDialog>(
            "Refund " + r.Number,
            new DialogParameters<Admin.Shared.Features.Transactions.Components.RefundSlipDialog>
            {
                { x => x.Refund, r },
                { x => x.SaleNumber, _tx?.TransactionNumber ?? "" },
                { x => x.Phone, phone },
                { x => x.Email, email },
            },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true, CloseOnEscapeKey = true });
    }

    // Open Refund against this sale and reload it when the dialog accepts a refund.
    private async Task OpenRefund()
    {
        // Guard for a click that arrives while no transaction is loaded.
        if (_tx == null) return;

        var parameters = new DialogParameters<Admin.Shared.Features.Transactions.Components.RefundDialog>
        {
            { x => x.Transaction, _tx },
        };

        // The refund dialog receives the current _tx as its Transaction parameter.
        var dialog = await DialogSvc.ShowAsync<Admin.Shared.Features.Transactions.Components.RefundDialog>(
            "Refund " + _tx.TransactionNumber,
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });

        // dialog.Result completes when the dialog closes. A null result or a cancel leaves _tx as
        // it was, and only an accepted result triggers the reload.
        var result = await dialog.Result;
        if (result != null && !result.Canceled)
        {
            // Reload so the totals, status chip and refunds list reflect what
            // was just written, instead of patching `_tx` in place by hand.
            _tx = await TxService.GetByIdAsync(TransactionId);
        }
    }

    /// <summary>
    /// Lower-cases the method before matching, so "Cash" and "CASH" both match cash. "qr/snap" and
    /// "qr" share one icon, and any other method gets the fallback markup.
    /// </summary>
    private string PaymentIcon(string method) => method.ToLower() switch
    {
        "cash" => "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>",
        "card" => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm-1 14H5c-.55 0-1-.45-1-1v-5h16v5c0 .55-.45 1-1 1zm1-10H4V6h16v2z\"/>",
        "qr/snap" or "qr" => "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M5,11h4c1.1,0,2-0.9,2-2V5c0-1.1-0.9-2-2-2H5C3.9,3,3,3.9,3,5v4C3,10.1,3.9,11,5,11z M5,5h4v4H5V5z\"/><path d=\"M5,21h4c1.1,0,2-0.9,2-2v-4c0-1.1-0.9-2-2-2H5c-1.1,0-2,0.9-2,2v4C3,20.1,3.9,21,5,21z M5,15h4v4H5V15z\"/><path d=\"M13,5v4c0,1.1,0.9,2,2,2h4c1.1,0,2-0.9,2-2V5c0-1.1-0.9-2-2-2h-4C13.9,3,13,3.9,13,5z M19,9h-4V5h4V9z\"/><path d=\"M21,20.5v-1c0-0.28-0.22-0.5-0.5-0.5h-1c-0.28,0-0.5,0.22-0.5,0.5v1c0,0.28,0.22,0.5,0.5,0.5h1C20.78,21,21,20.78,21,20.5 z\"/><path d=\"M13,13.5v1c0,0.28,0.22,0.5,0.5,0.5h1c0.28,0,0.5-0.22,0.5-0.5v-1c0-0.28-0.22-0.5-0.5-0.5h-1C13.22,13,13,13.22,13,13.5z\"/><path d=\"M16.5,15h-1c-0.28,0-0.5,0.22-0.5,0.5v1c0,0.28,0.22,0.5,0.5,0.5h1c0.28,0,0.5-0.22,0.5-0.5v-1C17,15.22,16.78,15,16.5,15 z\"/><path d=\"M13,17.5v1c0,0.28,0.22,0.5,0.5,0.5h1c0.28,0,0.5-0.22,0.5-0.5v-1c0-0.28-0.22-0.5-0.5-0.5h-1C13.22,17,13,17.22,13,17.5z\"/><path d=\"M15.5,21h1c0.28,0,0.5-0.22,0.5-0.5v-1c0-0.28-0.22-0.5-0.5-0.5h-1c-0.28,0-0.5,0.22-0.5,0.5v1C15,20.78,15.22,21,15.5,21 z\"/><path d=\"M17.5,19h1c0.28,0,0.5-0.22,0.5-0.5v-1c0-0.28-0.22-0.5-0.5-0.5h-1c-0.28,0-0.5,0.22-0.5,0.5v1C17,18.78,17.22,19,17.5,19 z\"/><path d=\"M18.5,13h-1c-0.28,0-0.5,0.22-0.5,0.5v1c0,0.28,0.22,0.5,0.5,0.5h1c0.28,0,0.5-0.22,0.5-0.5v-1C19,13.22,18.78,13,18.5,13 z\"/><path d=\"M19.5,17h1c0.28,0,0.5-0.22,0.5-0.5v-1c0-0.28-0.22-0.5-0.5-0.5h-1c-0.28,0-0.5,0.22-0.5,0.5v1C19,16.78,19.22,17,19.5,17 z\"/></g></g>",
        "momo" => "<path d=\"M16 1H8C6.34 1 5 2.34 5 4v16c0 1.66 1.34 3 3 3h8c1.66 0 3-1.34 3-3V4c0-1.66-1.34-3-3-3zm-2.5 20h-3c-.28 0-.5-.22-.5-.5s.22-.5.5-.5h3c.28 0 .5.22.5.5s-.22.5-.5.5zm3.5-3H7V4h10v14z\"/>",
        _ => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm-1 14H5c-.55 0-1-.45-1-1v-5h16v5c0 .55-.45 1-1 1zm1-10H4V7c0-.55.45-1 1-1h14c.55 0 1 .45 1 1v1z\"/>",
    };

    /// <summary>
    /// Only "PartialRefund" is relabelled, as "Part refunded". Every other status is shown
    /// unchanged.
    /// </summary>
    private static string StatusLabel(string s) => s == "PartialRefund" ? "Part refunded" : s ?? "";
}
