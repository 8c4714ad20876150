/*
 * Renders the admin page for supplier returns of the current shop: two summary cards, a table of
 * returns and buttons that open dialogs to create a return or record a supplier's credit. The
 * render tree is built by hand, and the `_returns` list is the one state shared by the cards, the
 * table and the dialog handlers. `OnInitializedAsync` fills the list through `InvService` using
 * `Session.ShopId`, and `_loading` decides whether a skeleton or the table is drawn. `New` and
 * `Credit` each open a MudBlazor dialog and reload the whole list only when the dialog returns a
 * result that was not cancelled.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Admin.Shared.Features.Inventory.Components;
using belvaTo.Admin.Shared.Shared.Components.Cards;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Inventory.Pages;

[Route("/admin/inventory/supplier-returns")]
public class SupplierReturnsPage : ComponentBase
{
    /// <summary>
    /// Injected services are set by dependency injection before any lifecycle method runs; the
    /// `null!` initialisers only silence nullable warnings.
    /// </summary>
    [Inject] private IDialogService DialogSvc { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IInventoryService InvService { get; set; } = null!;

    /// <summary>
    /// Starts empty so the summary cards, which are drawn before the loading check, sum to zero on
    /// the first render. `LoadAsync` replaces the whole list and never edits it in place.
    /// </summary>
    private List<SupplierReturnDto> _returns = new();
    /// <summary>
    /// Starts true so the first render shows the skeleton. It is cleared once, in the `finally` of
    /// `OnInitializedAsync`, and later reloads do not set it again.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Sequence numbers are fixed per source position, as Blazor's diffing expects. The same
    /// numbers repeat for every row and every part line, which Blazor allows for code inside loops
    /// and templates.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(2, "Supplier returns — iNdex Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Supplier returns");
        builder.AddComponentParameter(6, "Subtitle", "Faulty, damaged or wrong parts sent back: each return is your debit note to the supplier");
        builder.AddComponentParameter(7, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1s-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm4 12h-4v3l-4.65-4.65c-.2-.2-.2-.51 0-.71L12 8v3h4v4z\"/>");
        // The header's `Actions` fragment holds two buttons: "Movements" navigates through `Href`
        // with no handler, and "New return" runs `New`.
        builder.AddAttribute(8, "Actions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(9);
            b.AddComponentParameter(10, "Variant", Variant.Outlined);
            b.AddComponentParameter(11, "Color", Color.Default);
            b.AddComponentParameter(12, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 17.01V11c0-.55-.45-1-1-1s-1 .45-1 1v6.01h-1.79c-.45 0-.67.54-.35.85l2.79 2.78c.2.19.51.19.71 0l2.79-2.78c.32-.31.09-.85-.35-.85H16zM8.65 3.35L5.86 6.14c-.32.31-.1.85.35.85H8V13c0 .55.45 1 1 1s1-.45 1-1V6.99h1.79c.45 0 .67-.54.35-.85L9.35 3.35c-.19-.19-.51-.19-.7 0z\"/>");
            b.AddComponentParameter(13, "Href", "/admin/inventory");
            b.AddAttribute(14, "ChildContent", (RenderFragment)(b2 => b2.AddContent(15, "Movements")));
            b.CloseComponent();
            b.AddMarkupContent(16, "\n        ");
            b.OpenComponent<MudButton>(17);
            b.AddComponentParameter(18, "Variant", Variant.Filled);
            b.AddComponentParameter(19, "Color", Color.Primary);
            b.AddComponentParameter(20, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>");
            // Creating the callback with `this` as receiver makes Blazor re-render this page after
            // `New` finishes, so a reloaded `_returns` shows up without an explicit
            // `StateHasChanged`.
            b.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, New));
            b.AddAttribute(22, "ChildContent", (RenderFragment)(b2 => b2.AddContent(23, "New return")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\n\n");

        // The cards sit above the `_loading` check, so they render during loading too, showing the
        // sums over the still-empty list.
        builder.OpenComponent<MudGrid>(25);
        builder.AddComponentParameter(26, "Spacing", 3);
        builder.AddComponentParameter(27, "Class", "mb-4");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudItem>(29);
            b.AddComponentParameter(30, "xs", 12);
            b.AddComponentParameter(31, "sm", 6);
            b.AddAttribute(32, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<StatCard>(33);
                b2.AddComponentParameter(34, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M8,2C6.9,2,6,2.9,6,4l0.01,3.18c0,0.53,0.21,1.03,0.58,1.41L10,12l-3.41,3.43c-0.37,0.37-0.58,0.88-0.58,1.41L6,20 c0,1.1,0.9,2,2,2h8c1.1,0,2-0.9,2-2v-3.16c0-0.53-0.21-1.04-0.58-1.41L14,12l3.41-3.4C17.79,8.22,18,7.71,18,7.18V4 c0-1.1-0.9-2-2-2H8z M16,16.91V19c0,0.55-0.45,1-1,1H9c-0.55,0-1-0.45-1-1v-2.09c0-0.27,0.11-0.52,0.29-0.71L12,12.5l3.71,3.71 C15.89,16.39,16,16.65,16,16.91z\"/></g>");
                b2.AddComponentParameter(35, "Color", Color.Warning);
                b2.AddComponentParameter(36, "Label", "Waiting for the supplier's credit");
                // Sums `Total` over returns whose `Status` is exactly "Sent" (an ordinal,
                // case-sensitive string compare). For example, two Sent returns of 40 and 60 give
                // 100, which is passed to `Money.F` with 2. Statuses other than "Sent" and
                // "Credited" count in neither card, though the table still labels them as waiting.
                b2.AddComponentParameter(37, "Value", Money.F(_returns.Where(r => r.Status == "Sent").Sum(r => r.Total), 2));
                b2.CloseComponent();
            }));
            b.CloseComponent();
            b.AddMarkupContent(38, "\n    ");
            b.OpenComponent<MudItem>(39);
            b.AddComponentParameter(40, "xs", 12);
            b.AddComponentParameter(41, "sm", 6);
            b.AddAttribute(42, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<StatCard>(43);
                b2.AddComponentParameter(44, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM9.29 16.29 5.7 12.7c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L10 14.17l6.88-6.88c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41l-7.59 7.59c-.38.39-1.02.39-1.41 0z\"/>");
                b2.AddComponentParameter(45, "Color", Color.Success);
                b2.AddComponentParameter(46, "Label", "Credited");
                // Uses `CreditedAmount` when present and `Total` otherwise. A return with Total
                // 100 credited at 80 adds 80, and one with Total 50 and no credited amount adds
                // 50, so the card gets 130.
                b2.AddComponentParameter(47, "Value", Money.F(_returns.Where(r => r.Status == "Credited").Sum(r => r.CreditedAmount ?? r.Total), 2));
                b2.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // While loading, the skeleton replaces the table and the early return stops the build. The
        // title, header and cards have already been emitted above.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(48);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(49);
        builder.AddComponentParameter(50, "Class", "glass-card");
        builder.AddComponentParameter(51, "Elevation", 0);
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTable<SupplierReturnDto>>(53);
            // The cast matches the table's `IEnumerable` parameter type; the table reads the
            // current list on each render.
            b.AddComponentParameter(54, "Items", (IEnumerable<SupplierReturnDto>)_returns);
            b.AddComponentParameter(55, "Hover", true);
            b.AddComponentParameter(56, "Dense", true);
            // Below the Sm breakpoint MudTable stacks each cell with its `DataLabel`, which is why
            // every data cell sets one.
            b.AddComponentParameter(57, "Breakpoint", Breakpoint.Sm);
            b.AddComponentParameter(58, "Class", "transparent-table");
            b.AddComponentParameter(59, "Elevation", 0);
            b.AddAttribute(60, "HeaderContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudTh>(61);
                b2.AddAttribute(62, "ChildContent", (RenderFragment)(b3 => b3.AddContent(63, "Return")));
                b2.CloseComponent();
                b2.OpenComponent<MudTh>(64);
                b2.AddAttribute(65, "ChildContent", (RenderFragment)(b3 => b3.AddContent(66, "Supplier")));
                b2.CloseComponent();
                b2.OpenComponent<MudTh>(67);
                b2.AddAttribute(68, "ChildContent", (RenderFragment)(b3 => b3.AddContent(69, "Parts")));
                b2.CloseComponent();
                b2.OpenComponent<MudTh>(70);
                b2.AddComponentParameter(71, "Style", "text-align:right");
                b2.AddAttribute(72, "ChildContent", (RenderFragment)(b3 => b3.AddContent(73, "Owed back")));
                b2.CloseComponent();
                b2.OpenComponent<MudTh>(74);
                b2.AddAttribute(75, "ChildContent", (RenderFragment)(b3 => b3.AddContent(76, "Status")));
                b2.CloseComponent();
                // Header cell left empty for the action column, so the header count matches the
                // six cells each row renders.
                b2.OpenComponent<MudTh>(77);
                b2.CloseComponent();
            }));
            // `context` is the row's return DTO. The lambdas below capture it, so each row's
            // button acts on its own return.
            b.AddAttribute(78, "RowTemplate", (RenderFragment<SupplierReturnDto>)(context => b2 =>
            {
                b2.OpenComponent<MudTd>(79);
                b2.AddComponentParameter(80, "DataLabel", "Return");
                b2.AddAttribute(81, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudText>(82);
                    b3.AddComponentParameter(83, "Typo", Typo.body2);
                    b3.AddComponentParameter(84, "Style", "font-weight:600");
                    b3.AddAttribute(85, "ChildContent", (RenderFragment)(b4 => b4.AddContent(86, context.Number)));
                    b3.CloseComponent();
                    b3.AddMarkupContent(87, "\n                    ");
                    b3.OpenComponent<MudText>(88);
                    b3.AddComponentParameter(89, "Typo", Typo.button);
                    b3.AddComponentParameter(90, "Class", "ix-muted");
                    b3.AddAttribute(91, "ChildContent", (RenderFragment)(b4 =>
                    {
                        // `CreatedAt` is converted with `ToLocalTime` before formatting as day,
                        // abbreviated month and four-digit year.
                        b4.AddContent(92, context.CreatedAt.ToLocalTime().ToString("d MMM yyyy"));
                        // The GRN number is appended after a separator only when it is not null.
                        // An empty string is not null, so it would still add the separator.
                        b4.AddContent(93, context.GrnNumber != null ? " · " + context.GrnNumber : "");
                    }));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(94, "\n                ");
                b2.OpenComponent<MudTd>(95);
                b2.AddComponentParameter(96, "DataLabel", "Supplier");
                b2.AddAttribute(97, "ChildContent", (RenderFragment)(b3 => b3.AddContent(98, context.SupplierName)));
                b2.CloseComponent();
                b2.AddMarkupContent(99, "\n                ");
                b2.OpenComponent<MudTd>(100);
                b2.AddComponentParameter(101, "DataLabel", "Parts");
                b2.AddAttribute(102, "ChildContent", (RenderFragment)(b3 =>
                {
                    // One div per returned part, showing quantity, product name and reason. No
                    // `@key` is set, so Blazor matches these divs by position when the lines
                    // change.
                    foreach (var line in context.Lines)
                    {
                        b3.OpenElement(103, "div");
                        b3.AddAttribute(104, "style", "font-size:.85rem");
                        b3.AddContent(105, (object)line.Quantity);
                        b3.AddMarkupContent(106, " × ");
                        b3.AddContent(107, line.ProductName);
                        b3.AddContent(108, " ");
                        b3.OpenElement(109, "span");
                        b3.AddAttribute(110, "class", "ix-muted");
                        b3.AddMarkupContent(111, "· ");
                        b3.AddContent(112, line.Reason);
                        // Marks lines flagged `AlreadyWrittenOff`; otherwise an empty string is
                        // added, leaving the text unchanged.
                        b3.AddContent(113, line.AlreadyWrittenOff ? " · was written off" : "");
                        b3.CloseElement();
                        b3.CloseElement();
                    }
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(114, "\n                ");
                b2.OpenComponent<MudTd>(115);
                b2.AddComponentParameter(116, "DataLabel", "Owed back");
                b2.AddComponentParameter(117, "Style", "text-align:right");
                b2.AddComponentParameter(118, "Class", "ix-num");
                b2.AddAttribute(119, "ChildContent", (RenderFragment)(b3 => b3.AddContent(120, Money.F(context.Total, 2))));
                b2.CloseComponent();
                b2.AddMarkupContent(121, "\n                ");
                b2.OpenComponent<MudTd>(122);
                b2.AddComponentParameter(123, "DataLabel", "Status");
                b2.AddAttribute(124, "ChildContent", (RenderFragment)(b3 =>
                {
                    // A credited return gets a success chip, with the supplier's credit note
                    // number if one is set. The `return` ends this fragment, so every other status
                    // falls through to the warning chip.
                    if (context.Status == "Credited")
                    {
                        b3.OpenComponent<MudChip<string>>(125);
                        b3.AddComponentParameter(126, "Size", (Size?)Size.Small);
                        b3.AddComponentParameter(127, "Color", (Color?)Color.Success);
                        b3.AddComponentParameter(128, "Variant", (Variant?)Variant.Text);
                        b3.AddAttribute(129, "ChildContent", (RenderFragment)(b4 =>
                        {
                            b4.AddContent(130, "Credited");
                            b4.AddContent(131, context.SupplierCreditNoteNumber != null ? " · " + context.SupplierCreditNoteNumber : "");
                        }));
                        b3.CloseComponent();
                        return;
                    }
                    b3.OpenComponent<MudChip<string>>(132);
                    b3.AddComponentParameter(133, "Size", (Size?)Size.Small);
                    b3.AddComponentParameter(134, "Color", (Color?)Color.Warning);
                    b3.AddComponentParameter(135, "Variant", (Variant?)Variant.Text);
                    b3.AddAttribute(136, "ChildContent", (RenderFragment)(b4 => b4.AddContent(137, "Waiting for credit")));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(138, "\n                ");
                b2.OpenComponent<MudTd>(139);
                b2.AddAttribute(140, "ChildContent", (RenderFragment)(b3 =>
                {
                    // The action button appears for any status other than "Credited", matching the
                    // chip logic, so a return already shown as credited offers no second credit
                    // from this table.
                    if (context.Status != "Credited")
                    {
                        b3.OpenComponent<MudButton>(141);
                        b3.AddComponentParameter(142, "Size", Size.Small);
                        b3.AddComponentParameter(143, "Variant", Variant.Outlined);
                        // The lambda passes the captured row to `Credit`; the page is again the
                        // receiver, so it re-renders after the dialog work finishes.
                        b3.AddComponentParameter(144, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Credit(context)));
                        b3.AddAttribute(145, "ChildContent", (RenderFragment)(b4 => b4.AddContent(146, "Supplier credited")));
                        b3.CloseComponent();
                    }
                }));
                b2.CloseComponent();
            }));
            // Shown by MudTable when the loaded list has no items. Its action button reuses `New`,
            // just like the header button.
            b.AddAttribute(147, "NoRecordsContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<EmptyState>(148);
                b2.AddComponentParameter(149, "Compact", true);
                b2.AddComponentParameter(150, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1s-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm4 12h-4v3l-4.65-4.65c-.2-.2-.2-.51 0-.71L12 8v3h4v4z\"/>");
                b2.AddComponentParameter(151, "Title", "No supplier returns yet");
                b2.AddComponentParameter(152, "Message", "When a part is faulty or arrives damaged, send it back here: stock and the supplier's debt are kept right.");
                b2.AddComponentParameter(153, "ActionText", "New return");
                b2.AddComponentParameter(154, "ActionIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>");
                b2.AddComponentParameter(155, "OnAction", EventCallback.Factory.Create(this, New));
                b2.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The `finally` clears `_loading` even if `LoadAsync` throws, so the skeleton does not remain.
    /// The exception is not caught here and still reaches the framework.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try { await LoadAsync(); } finally { _loading = false; }
    }

    /// <summary>
    /// A null `ShopId` is sent as an empty string. The second argument is always null here.
    /// Whatever the call returns becomes the new `_returns`.
    /// </summary>
    private async Task LoadAsync()
    {
        // During a reload `_loading` stays false, so the old table stays visible until the new
        // list is assigned and the page re-renders.
        _returns = await InvService.GetSupplierReturnsAsync(Session.ShopId ?? "", null);
    }

    private async Task New()
    {
        // Opens the creation dialog with no parameters at small maximum width, stretched to full
        // width.
        var dlg = await DialogSvc.ShowAsync<SupplierReturnDialog>("New supplier return",
            new DialogParameters<SupplierReturnDialog>(),
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // `dlg.Result` completes when the dialog closes.
        var r = await dlg.Result;
        // `r?.Canceled == false` holds only when a result exists and was not cancelled. A null
        // result gives null, which is not equal to false, so nothing reloads.
        if (r?.Canceled == false) await LoadAsync();
    }

    /// <summary>
    /// Opens the credit dialog for one return, passing the row DTO as its `Return` parameter. The
    /// title combines the supplier name with the return number.
    /// </summary>
    private async Task Credit(SupplierReturnDto r)
    {
        var dlg = await DialogSvc.ShowAsync<SupplierCreditDialog>($"{r.SupplierName} credited {r.Number}",
            new DialogParameters<SupplierCreditDialog> { { x => x.Return, r } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true });
        var res = await dlg.Result;
        // Same reload rule as in `New`. After a reload, a return whose status came back as
        // "Credited" shows the success chip and loses its button.
        if (res?.Canceled == false) await LoadAsync();
    }
}
