/*
 * Shows the carts held by HeldCartService inside a PosModal and lets the user restore or delete
 * one. The list is fetched once when the component initialises, and after each discard it is
 * fetched again. The body has three states: a spinner while _items is still null, an empty-state
 * panel when the list is empty, and otherwise one row per held cart. Tapping a row asks the
 * service to recall that cart and closes the modal only if the recall succeeds. The trash button
 * discards the cart by Id and leaves the modal open.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.Offline;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Everything that has been put on hold. Picking one puts it back in the
/// cart; otherwise leave it there — for a table or a customer who will pay later.
/// </summary>
public class PosHeldCartsModal : ComponentBase
{
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private HeldCartService Held { get; set; } = default!;

    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Null means the list has not loaded yet, while an empty list means it loaded with nothing in
    /// it; RenderBody branches on this difference.
    /// </summary>
    private List<LocalHeldCart>? _items;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Size", "md");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.AddComponentParameter(3, "AriaLabel", "Held orders");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder b)
    {
        // Header
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pos-modal__head");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
        b.OpenComponent<PosIcon>(4);
        b.AddComponentParameter(5, "Name", "pause");
        b.AddComponentParameter(6, "Size", 18);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(7, "<div><div class=\"pos-modal__title\">Held orders</div>"
            + "<div class=\"pos-modal__sub\">Tap one to carry on with it</div></div>");
        b.OpenElement(8, "button");
        b.AddAttribute(9, "type", "button");
        b.AddAttribute(10, "class", "pos-iconbtn pos-iconbtn--sm pos-modal__close");
        b.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(12, "aria-label", "Close");
        b.OpenComponent<PosIcon>(13);
        b.AddComponentParameter(14, "Name", "x");
        b.AddComponentParameter(15, "Size", 14);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();

        // Blazor can render before OnInitializedAsync finishes, so the first pass may see null
        // here; the early return skips the empty-state and list sections.
        if (_items == null)
        {
            b.AddMarkupContent(20, "<div class=\"pos-inline-loading\"><span class=\"pos-spinner\"></span> Loading…</div>");
            return;
        }

        if (_items.Count == 0)
        {
            b.OpenComponent<PosEmptyState>(21);
            b.AddComponentParameter(22, "Icon", "pause");
            b.AddComponentParameter(23, "Title", "No held orders");
            b.AddComponentParameter(24, "Text", "Tap Hold on the cart to park an order — for a table or a customer who will pay later.");
            b.AddComponentParameter(25, "Small", true);
            b.AddComponentParameter(26, "Muted", true);
            b.CloseComponent();
            return;
        }

        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "col gap-2");
        foreach (var entry in _items)
        {
            // Both handlers in the row capture this entry, so each row recalls or discards only
            // its own cart by Id.
            var held = entry;
            b.OpenElement(32, "div");
            b.AddAttribute(33, "class", "pos-device");

            b.OpenElement(34, "button");
            b.AddAttribute(35, "type", "button");
            b.AddAttribute(36, "class", "row gap-3 grow text-left");
            b.AddAttribute(37, "style", "min-width:0");
            // The whole left part of the row is one button, so a tap anywhere on the label or
            // details starts the recall.
            b.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Recall(held.Id)));
            b.OpenElement(39, "div");
            b.AddAttribute(40, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--cream");
            b.OpenComponent<PosIcon>(41);
            b.AddComponentParameter(42, "Name", "shopping-cart");
            b.AddComponentParameter(43, "Size", 16);
            b.CloseComponent();
            b.CloseElement();
            b.OpenElement(44, "div");
            b.AddAttribute(45, "class", "grow");
            b.AddAttribute(46, "style", "min-width:0");
            b.OpenElement(47, "div");
            b.AddAttribute(48, "class", "t-base fw-500 truncate");
            b.AddContent(49, held.Label);
            b.CloseElement();
            b.OpenElement(50, "div");
            b.AddAttribute(51, "class", "t-sm muted");
            // The suffix gives "1 item" for exactly one and "items" for any other count, including
            // 0 and 3.
            b.AddContent(52, held.ItemCount);
            b.AddContent(53, " item");
            b.AddContent(54, held.ItemCount == 1 ? "" : "s");
            b.AddMarkupContent(55, " • ");
            b.AddContent(56, Money.F(held.Total, 2));
            b.AddMarkupContent(57, " • ");
            // The hold time is converted to the device's local time and shown as a 24-hour
            // hours:minutes value.
            b.AddContent(58, held.HeldAt.ToLocalTime().ToString("HH:mm"));
            b.AddContent(59, " ");
            // The customer name and its separator are added only when a name is present, so rows
            // without a customer end after the time.
            b.AddContent(60, string.IsNullOrEmpty(held.CustomerName) ? "" : "• " + held.CustomerName);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(61, "button");
            b.AddAttribute(62, "type", "button");
            b.AddAttribute(63, "class", "pos-iconbtn pos-iconbtn--sm");
            b.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Discard(held.Id)));
            b.AddAttribute(65, "aria-label", "Discard");
            b.OpenComponent<PosIcon>(66);
            b.AddComponentParameter(67, "Name", "trash");
            b.AddComponentParameter(68, "Size", 12);
            b.CloseComponent();
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Only discards refresh this list; a successful recall closes the modal, so no refresh is
    /// needed then.
    /// </summary>
    protected override async Task OnInitializedAsync() => _items = await Held.ListAsync();

    private async System.Threading.Tasks.Task Recall(string id)
    {
        // When RecallAsync returns false, no message is shown and the modal stays open on the same
        // list.
        if (await Held.RecallAsync(id))
        {
            Ui.Success("Cart restored");
            await OnClose.InvokeAsync();
        }
    }

    private async System.Threading.Tasks.Task Discard(string id)
    {
        await Held.DiscardAsync(id);
        // The list is re-fetched from the service instead of having the entry removed locally, so
        // the rows shown match what the service still holds.
        _items = await Held.ListAsync();
    }

    /// <summary>
    /// Both the modal's own close handling and the header's close button route here.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();
}
