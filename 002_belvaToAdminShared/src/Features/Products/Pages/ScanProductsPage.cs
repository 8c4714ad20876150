/*
 * Builds a list of products by barcode and creates them all with one bulk request. Camera and
 * typed codes both go through AddCodeAsync, which adds or counts the code in the ScanToAddList,
 * saves the list and, for a new code, starts a background LookupAsync. At most four lookups run at
 * once, and each applies its result on the renderer's context. Card edits change the item and save
 * it, and AddAllAsync sends the ready items and moves the created ones into a banner. The stored
 * list loads after the first render, and SaveAsync writes nothing before then, so the empty
 * starting list never overwrites it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Scanning;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Products.Pages;

/// <summary>
/// Bulk-add products by scanning their barcodes, either with the device camera or with a
/// USB/Bluetooth scanner typing into the code box.
///
/// Each scan becomes a card at once and is looked up on the server in the background
/// (barcode → name, suggested price, category, emoji) while scanning goes on. Nothing is
/// created until the shop taps "Add products", so the owner sees and edits the full list first.
///
/// The list is written to storage as it changes, so it survives leaving the page and coming back.
/// </summary>
[Route("/admin/products/scan")]
public class ScanProductsPage : ComponentBase, IDisposable
{
    /// <summary>Lookups in flight at once, so the burst a whole shelf makes doesn't hit the
    /// server all together.</summary>
    private const int ParallelLookups = 4;

    /// <summary>
    /// Empty until the first render swaps in the stored list. While _ready is false, SaveAsync
    /// ignores it, because saving an empty list would delete the stored one.
    /// </summary>
    private ScanToAddList _list = new();
    /// <summary>
    /// Active categories as (Id, Name) pairs sorted by name, shared by every card's picker. It
    /// stays empty if loading them fails.
    /// </summary>
    private List<(string Id, string Name)> _categories = new();

    /// <summary>Recently created, newest first — shown in the banner above the list.</summary>
    private readonly List<ScanBulkItemResultDto> _added = [];

    /// <summary>
    /// Dispose cancels this. LookupAsync checks it to stop once the page is left, and SaveAsync
    /// stops writing after it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts with ParallelLookups slots. A lookup waits here before calling the server and
    /// releases its slot only after it has applied its result.
    /// </summary>
    private readonly SemaphoreSlim _lookupGate = new(ParallelLookups);
    /// <summary>
    /// A single slot, so storage writes run one after another. Each write serializes the list
    /// inside the gate, so the last writer stores the current state.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1);

    [Inject] private IDialogService DialogSvc { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    /// <summary>
    /// IsSupported decides between camera mode and the typed-only layout everywhere in rendering.
    /// </summary>
    [Inject] private IBarcodeScanner Scanner { get; set; } = null!;
    [Inject] private IStorageService Storage { get; set; } = null!;
    [Inject] private ICategoryService CategoryService { get; set; } = null!;
    [Inject] private IProductApi ProductApi { get; set; } = null!;

    /// <summary>
    /// Captured when the code box renders; AddTypedAsync uses it to put focus back after each
    /// entry.
    /// </summary>
    private MudTextField<string>? _codeField;
    /// <summary>
    /// Text in the code box. The field is Immediate, so this is updated on every keystroke, and
    /// both the Add button and Enter read it.
    /// </summary>
    private string? _typed;
    /// <summary>
    /// False until the stored list is loaded. It controls the skeleton, whether the scan inputs are
    /// enabled, and whether SaveAsync writes.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while the bulk request is in flight. It disables the "Add products" button and stops a
    /// second AddAllAsync from starting.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// A missing shop id becomes an empty string, which is then used for the storage key and for
    /// every server call.
    /// </summary>
    private string ShopId => Session.ShopId ?? "";
    /// <summary>
    /// Re-evaluated on each read, so every render sees the current number of items ScanToAddList
    /// reports as ready.
    /// </summary>
    private int ReadyCount => _list.Ready.Count();

    // ------------------------------------------------------------------- icons

    private const string ScanIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M9.5,6.5v3h-3v-3H9.5 M11,5H5v6h6V5L11,5z M9.5,14.5v3h-3v-3H9.5 M11,13H5v6h6V13L11,13z M17.5,6.5v3h-3v-3H17.5 M19,5h-6v6 h6V5L19,5z M13,13h1.5v1.5H13V13z M14.5,14.5H16V16h-1.5V14.5z M16,13h1.5v1.5H16V13z M13,16h1.5v1.5H13V16z M14.5,17.5H16V19h-1.5 V17.5z M16,16h1.5v1.5H16V16z M17.5,14.5H19V16h-1.5V14.5z M17.5,17.5H19V19h-1.5V17.5z M21,7L21,7c-0.55,0-1-0.45-1-1V4h-2 c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h3c0.55,0,1,0.45,1,1v3C22,6.55,21.55,7,21,7z M22,21v-3c0-0.55-0.45-1-1-1h0 c-0.55,0-1,0.45-1,1v2h-2c-0.55,0-1,0.45-1,1v0c0,0.55,0.45,1,1,1h3C21.55,22,22,21.55,22,21z M3,22h3c0.55,0,1-0.45,1-1v0 c0-0.55-0.45-1-1-1H4v-2c0-0.55-0.45-1-1-1h0c-0.55,0-1,0.45-1,1v3C2,21.55,2.45,22,3,22z M2,3v3c0,0.55,0.45,1,1,1h0 c0.55,0,1-0.45,1-1V4h2c0.55,0,1-0.45,1-1v0c0-0.55-0.45-1-1-1H3C2.45,2,2,2.45,2,3z\"/>";

    private const string BackIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";

    private const string CodeIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><path d=\"M15,21h-2v-2h2V21z M13,14h-2v5h2V14z M21,12h-2v4h2V12z M19,10h-2v2h2V10z M7,12H5v2h2V12z M5,10H3v2h2V10z M12,5h2V3h-2V5 z M4.5,4.5v3h3v-3H4.5z M8,9H4C3.45,9,3,8.55,3,8V4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C9,8.55,8.55,9,8,9z M4.5,16.5v3h3v-3 H4.5z M8,21H4c-0.55,0-1-0.45-1-1v-4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C9,20.55,8.55,21,8,21z M16.5,4.5v3h3v-3H16.5z M20,9 h-4c-0.55,0-1-0.45-1-1V4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C21,8.55,20.55,9,20,9z M19,19v-3l-4,0v2h2v3h4v-2H19z M17,12 l-4,0v2h4V12z M13,10H7v2h2v2h2v-2h2V10z M14,9V7h-2V5h-2v4L14,9z M6.75,5.25h-1.5v1.5h1.5V5.25z M6.75,17.25h-1.5v1.5h1.5V17.25z M18.75,5.25h-1.5v1.5h1.5V5.25z\"/>";

    private const string ClearIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 16h2c.55 0 1 .45 1 1s-.45 1-1 1h-2c-.55 0-1-.45-1-1s.45-1 1-1zm0-8h5c.55 0 1 .45 1 1s-.45 1-1 1h-5c-.55 0-1-.45-1-1s.45-1 1-1zm0 4h4c.55 0 1 .45 1 1s-.45 1-1 1h-4c-.55 0-1-.45-1-1s.45-1 1-1zM3 18c0 1.1.9 2 2 2h6c1.1 0 2-.9 2-2V8H3v10zM13 5h-2l-.71-.71c-.18-.18-.44-.29-.7-.29H6.41c-.26 0-.52.11-.7.29L5 5H3c-.55 0-1 .45-1 1s.45 1 1 1h10c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";

    private const string RemoveIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18.3 5.71c-.39-.39-1.02-.39-1.41 0L12 10.59 7.11 5.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41L10.59 12 5.7 16.89c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L12 13.41l4.89 4.89c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L13.41 12l4.89-4.89c.38-.38.38-1.02 0-1.4z\"/>";

    private const string DoneIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 16.17L5.53 12.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.18 4.18c.39.39 1.02.39 1.41 0L20.29 7.71c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L9 16.17z\"/>";

    // ------------------------------------------------------------------- layout

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Scan to add products — iNdex Admin")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Scan to add products");
        builder.AddComponentParameter(4, "Icon", ScanIcon);
        builder.AddComponentParameter(5, "Subtitle", "Scan each product's barcode. We fill in the name and a suggested price while you keep scanning.");
        // Actions is a render fragment with its own builder, so its sequence numbers restart at
        // zero.
        builder.AddAttribute(6, "Actions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(0);
            b.AddComponentParameter(1, "Variant", Variant.Outlined);
            b.AddComponentParameter(2, "Color", Color.Default);
            b.AddComponentParameter(3, "StartIcon", BackIcon);
            b.AddComponentParameter(4, "Href", "/admin/products");
            b.AddAttribute(5, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Products")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "ix-scan-page");

        // A region gives RenderScanBox its own sequence-number space, so its numbers starting from
        // zero don't collide with this method's numbers.
        builder.OpenRegion(9);
        RenderScanBox(builder);
        builder.CloseRegion();

        // The banner stays up after the list empties, until its close icon clears _added.
        if (_added.Count > 0)
        {
            builder.OpenRegion(10);
            RenderAdded(builder);
            builder.CloseRegion();
        }

        // Until the stored list is loaded, a three-row skeleton stands in for the cards.
        if (!_ready)
        {
            builder.OpenComponent<DataTableSkeleton>(11);
            builder.AddComponentParameter(12, "Rows", 3);
            builder.CloseComponent();
        }
        else if (_list.Items.Count == 0)
        {
            // With an empty list, the empty state shows only while nothing has been added yet.
            // After a successful add, the banner alone fills the page.
            if (_added.Count == 0)
            {
                builder.OpenComponent<MudPaper>(13);
                builder.AddComponentParameter(14, "Class", "glass-card");
                builder.AddComponentParameter(15, "Elevation", 0);
                builder.AddAttribute(16, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenComponent<EmptyState>(0);
                    b.AddComponentParameter(1, "Icon", ScanIcon);
                    b.AddComponentParameter(2, "Title", "Scan your stock");
                    // The hint follows the input mode: camera instructions when Scanner supports
                    // it, typing instructions otherwise.
                    b.AddComponentParameter(3, "Subtitle", Scanner.IsSupported
                        ? "Tap Scan products and point the camera at each barcode. When you're done, check the prices and add them all at once."
                        : "Scan each barcode into the box above (or type it). When you're done, check the prices and add them all at once.");
                    b.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }
        else
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "ix-scan-status");
            // A polite live region, so screen readers announce ListLine as the totals change.
            builder.AddAttribute(19, "role", "status");
            builder.AddAttribute(20, "aria-live", "polite");
            builder.OpenElement(21, "span");
            builder.AddContent(22, ListLine());
            builder.CloseElement();
            builder.OpenComponent<MudButton>(23);
            builder.AddComponentParameter(24, "Variant", Variant.Text);
            builder.AddComponentParameter(25, "Size", Size.Small);
            builder.AddComponentParameter(26, "Color", Color.Default);
            builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAllAsync));
            builder.AddComponentParameter(28, "StartIcon", ClearIcon);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Clear list")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "ix-scan-list");
            // One region per card, so RenderCard's fixed sequence numbers can repeat inside the
            // loop.
            foreach (var item in _list.Items)
            {
                builder.OpenRegion(32);
                RenderCard(builder, item);
                builder.CloseRegion();
            }
            builder.CloseElement();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "ix-scan-bar");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "ix-scan-bar-text");
            builder.AddContent(37, BarText());
            builder.CloseElement();
            builder.OpenComponent<MudButton>(38);
            builder.AddComponentParameter(39, "Variant", Variant.Filled);
            builder.AddComponentParameter(40, "Color", Color.Primary);
            builder.AddComponentParameter(41, "Size", Size.Large);
            builder.AddComponentParameter(42, "StartIcon", DoneIcon);
            builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAllAsync));
            // Disabled while a request is running or when nothing is ready. AddAllAsync checks
            // again on its own.
            builder.AddComponentParameter(44, "Disabled", _saving || ReadyCount == 0);
            builder.AddComponentParameter(45, "Class", "ix-scan-go");
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(b => b.AddContent(0,
                _saving ? "Adding…" : ReadyCount == 0 ? "Add products" : $"Add {Plural(ReadyCount, "product")}")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>The camera button (where there is one) and the box a scanner types into.</summary>
    private void RenderScanBox(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "glass-card pa-4 mb-3");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b =>
        {
            // The camera button and its caption appear only when the scanner reports support.
            if (Scanner.IsSupported)
            {
                b.OpenComponent<MudButton>(0);
                b.AddComponentParameter(1, "Variant", Variant.Filled);
                b.AddComponentParameter(2, "Color", Color.Primary);
                b.AddComponentParameter(3, "Size", Size.Large);
                b.AddComponentParameter(4, "FullWidth", true);
                b.AddComponentParameter(5, "StartIcon", ScanIcon);
                b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanWithCameraAsync));
                // Disabled until the stored list is loaded, so no scan lands in the placeholder
                // list just before OnAfterRenderAsync replaces it.
                b.AddComponentParameter(7, "Disabled", !_ready);
                b.AddComponentParameter(8, "Class", "ix-scan-big");
                b.AddAttribute(9, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Scan products")));
                b.CloseComponent();

                b.OpenComponent<MudText>(10);
                b.AddComponentParameter(11, "Typo", Typo.caption);
                b.AddComponentParameter(12, "Class", "ix-muted d-block mt-2");
                b.AddComponentParameter(13, "Align", Align.Center);
                b.AddAttribute(14, "ChildContent", (RenderFragment)(c =>
                    c.AddContent(0, "The camera stays open: scan one product after another, then tap Done.")));
                b.CloseComponent();
            }

            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "ix-scan-type " + (Scanner.IsSupported ? "mt-3" : ""));

            b.OpenComponent<MudTextField<string>>(17);
            // Immediate pushes every keystroke into _typed, so Enter and the Add button see the
            // text at once.
            b.AddComponentParameter(18, "Immediate", true);
            // OnKeyDown lets the Enter that a keyboard-wedge scanner sends after each code submit
            // that code.
            b.AddComponentParameter(19, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnCodeKeyAsync));
            b.AddComponentParameter(20, "Label", Scanner.IsSupported ? "Or type a barcode" : "Scan or type a barcode");
            b.AddComponentParameter(21, "HelperText", Scanner.IsSupported
                ? null
                : "A USB or Bluetooth scanner works here — each scan adds a product. Press Enter after typing.");
            b.AddComponentParameter(22, "Variant", Variant.Outlined);
            b.AddComponentParameter(23, "Margin", Margin.Dense);
            b.AddComponentParameter(24, "MaxLength", 64);
            b.AddComponentParameter(25, "Disabled", !_ready);
            // A numeric keypad on camera devices, and a full keyboard where typing is the main
            // input.
            b.AddComponentParameter(26, "InputMode", Scanner.IsSupported ? InputMode.numeric : InputMode.text);
            b.AddComponentParameter(27, "Adornment", Adornment.Start);
            b.AddComponentParameter(28, "AdornmentIcon", CodeIcon);
            // Focused on load only when there is no camera, so a hardware scanner can type
            // straight into the box.
            b.AddComponentParameter(29, "AutoFocus", !Scanner.IsSupported);
            b.AddComponentParameter(30, "Class", "flex-grow-1");
            b.AddAttribute(31, "aria-label", "Barcode");
            b.AddComponentParameter(32, "Value", _typed);
            b.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => { _typed = v; }));
            // Keeps a reference to the field so focus can be restored after each entry.
            b.AddComponentReferenceCapture(34, r => _codeField = (MudTextField<string>)r);
            b.CloseComponent();

            b.OpenComponent<MudButton>(35);
            b.AddComponentParameter(36, "Variant", Variant.Outlined);
            b.AddComponentParameter(37, "Color", Color.Primary);
            b.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddTypedAsync));
            // Blank or whitespace-only text leaves Add disabled; AddTypedAsync ignores such text
            // anyway.
            b.AddComponentParameter(39, "Disabled", !_ready || string.IsNullOrWhiteSpace(_typed));
            b.AddComponentParameter(40, "Class", "ix-scan-add");
            b.AddAttribute(41, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Add")));
            b.CloseComponent();

            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>The banner listing what the last "Add products" created.</summary>
    private void RenderAdded(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Success);
        builder.AddComponentParameter(2, "Variant", Variant.Text);
        builder.AddComponentParameter(3, "Class", "mb-3");
        builder.AddComponentParameter(4, "ShowCloseIcon", true);
        // Clearing _added hides the whole banner on the next render, because BuildRenderTree
        // renders it only while _added has items.
        builder.AddComponentParameter(5, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => _added.Clear()));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "ix-scan-added-title");
            b.AddContent(2, "Added ");
            b.AddContent(3, Plural(_added.Count, "product"));
            b.AddContent(4, ". Your tills pick them up automatically.");
            b.CloseElement();

            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "ix-scan-added");
            // At most 12 links. With 15 added, 12 links show, followed by "and 3 more".
            foreach (var added in _added.Take(12))
            {
                b.OpenComponent<MudLink>(7);
                // Each link opens the created product's edit page by the id the server returned.
                b.AddComponentParameter(8, "Href", $"/admin/products/{added.ProductId}/edit");
                b.AddComponentParameter(9, "Typo", Typo.body2);
                b.AddAttribute(10, "ChildContent", (RenderFragment)(c => c.AddContent(0, added.Name)));
                b.CloseComponent();
            }
            if (_added.Count > 12)
            {
                b.OpenElement(11, "span");
                b.AddAttribute(12, "class", "ix-muted");
                b.AddContent(13, "and ");
                b.AddContent(14, _added.Count - 12);
                b.AddContent(15, " more");
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenComponent<MudLink>(16);
            b.AddComponentParameter(17, "Href", "/admin/products");
            b.AddComponentParameter(18, "Typo", Typo.body2);
            b.AddComponentParameter(19, "Class", "mt-1 d-inline-block");
            b.AddAttribute(20, "ChildContent", (RenderFragment)(c => c.AddContent(0, "See all products")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>One scanned product: its header, then either the "already yours" note or the
    /// fields to fill in.</summary>
    private void RenderCard(RenderTreeBuilder builder, ScannedItem item)
    {
        // done marks a code the shop already sells. Its card is read-only and links to the
        // existing product instead of showing fields.
        var done = item.Status == ScanItemStatus.AlreadyExists;
        // Computed once here and shown only when there is no Error and the lookup is no longer
        // pending.
        var problem = ScanToAddList.Problem(item);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ix-scan-card " + (done ? "is-done" : ""));
        // Keying by item.Key keeps each card's inputs tied to its item, so removing one card
        // doesn't move typed values onto its neighbour.
        builder.SetKey(item.Key);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ix-scan-head");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ix-scan-emoji");
        builder.AddAttribute(6, "aria-hidden", "true");
        // A blank emoji falls back to a package glyph.
        builder.AddContent(7, string.IsNullOrWhiteSpace(item.Emoji) ? "📦" : item.Emoji);
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "ix-scan-title");
        if (done)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "ix-scan-name");
            // Prefers the existing product's name over the looked-up name.
            builder.AddContent(12, item.ExistingName ?? item.Name);
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<MudTextField<string>>(13);
            builder.AddComponentParameter(14, "Value", item.Name);
            // Changes go through SetNameAsync, which marks the name as edited, clears Error and
            // saves.
            builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => SetNameAsync(item, v)));
            builder.AddComponentParameter(16, "Label", "Product name");
            builder.AddComponentParameter(17, "Variant", Variant.Outlined);
            builder.AddComponentParameter(18, "Margin", Margin.Dense);
            builder.AddComponentParameter(19, "MaxLength", 120);
            // While the lookup is pending, the empty name field says it is being looked up;
            // otherwise it shows an example name.
            builder.AddComponentParameter(20, "Placeholder", item.Status == ScanItemStatus.Pending ? "Looking it up…" : "e.g. Coca-Cola 2L");
            builder.CloseComponent();
        }

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "ix-scan-meta");
        // Each lookup state has its own pill. AlreadyExists is handled here too, although its card
        // shows no fields.
        switch (item.Status)
        {
            case ScanItemStatus.Pending:
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "ix-scan-pill");
                builder.OpenComponent<MudProgressCircular>(25);
                builder.AddComponentParameter(26, "Size", Size.Small);
                builder.AddComponentParameter(27, "Indeterminate", true);
                builder.AddComponentParameter(28, "Class", "ix-scan-spin");
                builder.CloseComponent();
                builder.AddContent(29, "Looking up…");
                builder.CloseElement();
                break;
            case ScanItemStatus.Found:
                builder.AddMarkupContent(30, "<span class=\"ix-scan-pill is-ok\">Found</span>");
                break;
            case ScanItemStatus.NotFound:
                builder.AddMarkupContent(31, "<span class=\"ix-scan-pill\">Not found — type the details</span>");
                break;
            case ScanItemStatus.AlreadyExists:
                builder.AddMarkupContent(32, "<span class=\"ix-scan-pill is-info\">Already in your products</span>");
                break;
            case ScanItemStatus.Failed:
                builder.AddMarkupContent(33, "<span class=\"ix-scan-pill is-warn\">Couldn't look it up</span>");
                break;
        }
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "ix-mono ix-scan-code");
        builder.AddContent(36, item.Code);
        builder.CloseElement();
        // The repeat badge appears from the second scan on. Scanned three times reads ×3, with the
        // full count in the tooltip.
        if (item.Count > 1)
        {
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "ix-scan-pill is-count");
            builder.AddAttribute(39, "title", $"Scanned {item.Count} times");
            builder.AddContent(40, "×");
            builder.AddContent(41, item.Count);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenComponent<MudIconButton>(42);
        builder.AddComponentParameter(43, "Icon", RemoveIcon);
        builder.AddComponentParameter(44, "Size", Size.Small);
        builder.AddAttribute(45, "aria-label", $"Remove {item.Code} from the list");
        // Removal goes by key, so it works wherever the card sits in the list.
        builder.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(item)));
        builder.CloseComponent();

        builder.CloseElement();

        if (done)
        {
            builder.OpenComponent<MudText>(47);
            builder.AddComponentParameter(48, "Typo", Typo.body2);
            builder.AddComponentParameter(49, "Class", "ix-muted mt-1");
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(0, "You already sell this");
                // The price part of the sentence is left out when ExistingPrice is null.
                b.AddContent(1, item.ExistingPrice is { } existing ? $" for {Money.F(existing)}" : "");
                b.AddContent(2, ". ");
                b.OpenComponent<MudLink>(3);
                b.AddComponentParameter(4, "Href", $"/admin/products/{item.ExistingProductId}/edit");
                b.AddComponentParameter(5, "Typo", Typo.body2);
                b.AddAttribute(6, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Open it")));
                b.CloseComponent();
                b.AddContent(7, " to change its price or stock.");
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "ix-scan-fields");

            builder.OpenElement(53, "div");
            builder.OpenComponent<MudNumericField<decimal?>>(54);
            builder.AddComponentParameter(55, "Value", item.Price);
            builder.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, (decimal? v) => SetPriceAsync(item, v)));
            builder.AddComponentParameter(57, "Label", "Selling price");
            builder.AddComponentParameter(58, "Variant", Variant.Outlined);
            builder.AddComponentParameter(59, "Margin", Margin.Dense);
            builder.AddComponentParameter(60, "Adornment", Adornment.Start);
            builder.AddComponentParameter(61, "AdornmentText", Money.Symbol);
            builder.AddComponentParameter(62, "HideSpinButtons", true);
            builder.AddComponentParameter(63, "Min", (decimal?)0m);
            // The 0.## format shows up to two decimals and drops trailing zeros, so 2.50 displays
            // as 2.5.
            builder.AddComponentParameter(64, "Format", "0.##");
            builder.AddComponentParameter(65, "InputMode", InputMode.@decimal);
            builder.CloseComponent();
            // PriceHint explains where a suggested price came from; AI estimates get the is-ai
            // style.
            var hint = PriceHint(item);
            if (hint is not null)
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "ix-scan-hint " + (item.IsAiPrice ? "is-ai" : ""));
                builder.AddContent(68, hint);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(69, "div");
            builder.OpenComponent<MudNumericField<decimal?>>(70);
            builder.AddComponentParameter(71, "Value", item.CostPrice);
            builder.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, (decimal? v) => SetCostAsync(item, v)));
            builder.AddComponentParameter(73, "Label", "Cost price");
            builder.AddComponentParameter(74, "Placeholder", "Optional");
            builder.AddComponentParameter(75, "Variant", Variant.Outlined);
            builder.AddComponentParameter(76, "Margin", Margin.Dense);
            builder.AddComponentParameter(77, "Adornment", Adornment.Start);
            builder.AddComponentParameter(78, "AdornmentText", Money.Symbol);
            builder.AddComponentParameter(79, "HideSpinButtons", true);
            builder.AddComponentParameter(80, "Min", (decimal?)0m);
            builder.AddComponentParameter(81, "Format", "0.##");
            builder.AddComponentParameter(82, "InputMode", InputMode.@decimal);
            builder.CloseComponent();
            // The profit line needs both prices to be positive and cost to be below price. A price
            // of 2.50 and a cost of 1.80 give a profit of 0.70, formatted by Money.F.
            if (item.Price is { } price && price > 0 && item.CostPrice is { } cost && cost > 0 && cost < price)
            {
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "ix-scan-hint");
                builder.AddContent(85, "Profit ");
                builder.AddContent(86, Money.F(price - cost));
                builder.AddContent(87, " each");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "ix-scan-span2");
            builder.OpenComponent<MudSelect<string>>(90);
            // CategoryValue encodes the card's choice as a single string, and SetCategoryAsync
            // decodes it.
            builder.AddComponentParameter(91, "Value", CategoryValue(item));
            builder.AddComponentParameter(92, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => SetCategoryAsync(item, v)));
            builder.AddComponentParameter(93, "Label", "Category");
            builder.AddComponentParameter(94, "Variant", Variant.Outlined);
            builder.AddComponentParameter(95, "Margin", Margin.Dense);
            builder.AddAttribute(96, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudSelectItem<string>>(0);
                b.AddComponentParameter(1, "Value", "");
                b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "No category")));
                b.CloseComponent();

                // The "New:" option exists only while the card names a new category and has no
                // existing one picked. Choosing any other option clears NewCategoryName, so this
                // option then disappears.
                if (!string.IsNullOrEmpty(item.NewCategoryName) && string.IsNullOrEmpty(item.CategoryId))
                {
                    b.OpenComponent<MudSelectItem<string>>(3);
                    b.AddComponentParameter(4, "Value", $"new:{item.NewCategoryName}");
                    b.AddAttribute(5, "ChildContent", (RenderFragment)(c =>
                    {
                        c.AddContent(0, "New: ");
                        c.AddContent(1, item.NewCategoryName);
                    }));
                    b.CloseComponent();
                }

                foreach (var category in _categories)
                {
                    b.OpenComponent<MudSelectItem<string>>(6);
                    b.AddComponentParameter(7, "Value", category.Id);
                    b.AddAttribute(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, category.Name)));
                    b.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(97, "div");
            builder.OpenComponent<MudNumericField<int?>>(98);
            builder.AddComponentParameter(99, "Value", item.Stock);
            builder.AddComponentParameter(100, "ValueChanged", EventCallback.Factory.Create<int?>(this, (int? v) => SetStockAsync(item, v)));
            builder.AddComponentParameter(101, "Label", "Opening stock");
            builder.AddComponentParameter(102, "Placeholder", "Optional");
            builder.AddComponentParameter(103, "Variant", Variant.Outlined);
            builder.AddComponentParameter(104, "Margin", Margin.Dense);
            builder.AddComponentParameter(105, "HideSpinButtons", true);
            // A minimum of 0 keeps negative opening stock out of the field.
            builder.AddComponentParameter(106, "Min", (int?)0);
            builder.AddComponentParameter(107, "InputMode", InputMode.numeric);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(108, "div");
            builder.OpenComponent<MudTextField<string>>(109);
            builder.AddComponentParameter(110, "Value", item.Emoji);
            builder.AddComponentParameter(111, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => SetEmojiAsync(item, v)));
            builder.AddComponentParameter(112, "Label", "Picture");
            builder.AddComponentParameter(113, "Placeholder", "Emoji");
            builder.AddComponentParameter(114, "Variant", Variant.Outlined);
            builder.AddComponentParameter(115, "Margin", Margin.Dense);
            builder.AddComponentParameter(116, "MaxLength", 16);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // An Error takes precedence over the Problem text. "Try again" is offered only when
            // the lookup itself failed.
            if (!string.IsNullOrEmpty(item.Error))
            {
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "ix-scan-problem is-error");
                builder.AddAttribute(119, "role", "alert");
                builder.AddContent(120, item.Error);
                if (item.Status == ScanItemStatus.Failed)
                {
                    builder.OpenComponent<MudButton>(121);
                    builder.AddComponentParameter(122, "Variant", Variant.Text);
                    builder.AddComponentParameter(123, "Size", Size.Small);
                    builder.AddComponentParameter(124, "Color", Color.Primary);
                    builder.AddComponentParameter(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RetryAsync(item)));
                    builder.AddAttribute(126, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Try again")));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            else if (problem is not null && item.Status != ScanItemStatus.Pending)
            {
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "ix-scan-problem");
                builder.AddContent(129, problem);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    // ---------------------------------------------------------------- lifecycle

    protected override async Task OnInitializedAsync()
    {
        // Every active category, children included, for the picker on each card.
        try
        {
            // The service returns a tree; Flatten walks it so that child categories are selectable
            // too.
            var tree = await CategoryService.GetAllAsync(ShopId);
            // Duplicate ids are dropped, then inactive categories are filtered out, then the rest
            // are sorted by name. Filtering happens after flattening, so an active child under an
            // inactive parent is still listed.
            _categories = Flatten(tree)
                .DistinctBy(c => c.Id)
                .Where(c => c.IsActive)
                .Select(c => (c.Id, c.Name))
                .OrderBy(c => c.Name)
                .ToList();
        }
        catch
        {
            // Non-essential: every card can still save without one.
        }
    }

    /// <summary>
    /// Storage is read only after the first render; until then the skeleton shows and the inputs
    /// are disabled.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        // Replaces the placeholder list with the one stored under this shop's key.
        _list = ScanToAddList.Deserialize(
            await Storage.GetAsync(ScanToAddList.StorageKey(ShopId)));
        // From now on SaveAsync may write, since _list holds the stored items.
        _ready = true;
        StateHasChanged();

        // Items stored as Pending had their lookups cut off when the page was left, so those
        // lookups start again. The loop runs over a copy of the matching items.
        foreach (var item in _list.Items.Where(i => i.Status == ScanItemStatus.Pending).ToList())
            _ = LookupAsync(item.Key);
    }

    /// <summary>
    /// Depth-first, with each parent before its children; a null Children list counts as empty.
    /// </summary>
    private static IEnumerable<CategoryDto> Flatten(IEnumerable<CategoryDto> list) =>
        list.SelectMany(c => new[] { c }.Concat(Flatten(c.Children ?? [])));

    // ----------------------------------------------------------------- scanning

    /// <summary>Camera mode: the overlay stays up and feeds every scan into the list.</summary>
    private async Task ScanWithCameraAsync()
    {
        // Returns once the continuous scan ends; every code read in between goes through
        // OnCameraCodeAsync.
        await Scanner.ScanContinuousAsync(OnCameraCodeAsync, "Scan products");
        // InvokeAsync runs the final render on the renderer's context, wherever the scan
        // completes.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Called from the scanner's callback, so the work hops onto the renderer's
    /// synchronisation context.</summary>
    private async Task<string?> OnCameraCodeAsync(string code)
    {
        // Filled inside the dispatched work and handed back to the scanner once that work
        // finishes.
        string? reply = null;
        await InvokeAsync(async () =>
        {
            // Uses the same path as typed codes, so camera and keyboard scans share counting,
            // saving and lookups.
            reply = await AddCodeAsync(code);
            StateHasChanged();
        });
        return reply;
    }

    /// <summary>For a hardware scanner in keyboard-wedge mode: it types and Enter.</summary>
    private async Task OnCodeKeyAsync(KeyboardEventArgs e)
    {
        // Both Enter keys count, so a scanner set to send either one works.
        if (e.Key is "Enter" or "NumpadEnter")
            await AddTypedAsync();
    }

    private async Task AddTypedAsync()
    {
        // Takes the text and clears the box first, so the next scan starts from an empty field
        // even if this one is rejected.
        var typed = _typed;
        _typed = "";
        if (string.IsNullOrWhiteSpace(typed))
            return;

        // A null reply means ScanToAddList rejected the code.
        if (await AddCodeAsync(typed) is null)
            Snackbar.Add("That doesn't look like a barcode.", Severity.Warning);

        // Keep the hand on the keyboard for the next scan.
        if (_codeField is not null)
        {
            // A focus failure is ignored, because the entry is already recorded.
            try { await _codeField.FocusAsync(); }
            catch { }
        }
    }

    /// <summary>Null when the code is unusable (garbled read); otherwise a confirmation line
    /// for the toast, so a fast scan isn't silent but isn't a wall either.</summary>
    private async Task<string?> AddCodeAsync(string? code)
    {
        // Add returns a null item for an unusable code, and isNew is false when the code is
        // already on the list.
        var (item, isNew) = _list.Add(code);
        if (item is null)
            return null;

        // The list is saved before the lookup starts, so a scan survives even if the page is left
        // during its lookup.
        await SaveAsync();
        // Only a new code is looked up; a repeat only updates the existing card.
        if (isNew)
            _ = LookupAsync(item.Key);

        // Example: a found product with Count 2 returns "Cola ×2", then a newline and StatusLine,
        // such as "Added 4 • 1 looking up".
        var what = string.IsNullOrWhiteSpace(item.Name) ? item.Code : item.Name;
        return (isNew ? $"Added {what}" : $"{what} ×{item.Count}") + "\n" + StatusLine();
    }

    /// <summary>Running totals for the speaking live region — screen readers hear scans as
    /// they land instead of only when the user reads the list.</summary>
    private string ListLine()
    {
        // Example: 3 cards from 5 scans read "3 products in the list • 5 scanned". The suffix
        // appears only when scans outnumber cards.
        var shown = _list.Items.Count;
        var scanned = _list.ScannedCount;
        return $"{Plural(shown, "product")} in the list{(scanned > shown ? $" • {scanned} scanned" : "")}";
    }

    private string StatusLine()
    {
        var shown = _list.Items.Count;
        var busy = _list.LookingUpCount;
        // Counts cards on the list, not scans. With no lookups running, the line is just "Added
        // 4".
        var line = $"Added {shown}";
        return busy <= 0 ? line : $"{line} • {busy} looking up";
    }

    // ----------------------------------------------------------------- lookups

    /// <summary>Runs behind the card so the next barcode never waits on this one. A semaphore
    /// bounds how many lookups run at once; whatever comes back, the card is handed to the
    /// shop to finish by hand — a failed lookup must never leave a scan a dead end.</summary>
    private async Task LookupAsync(string key)
    {
        // The token is read once up front, so every later check uses the same one.
        var ct = _cts.Token;
        try
        {
            // Waiting here queues the lookup. Cancellation while queued throws before the inner
            // try, so Release is never called for a slot that was never taken.
            await _lookupGate.WaitAsync(ct);
            try
            {
                // Found by key again after the wait, because the card may have been removed, or
                // the list cleared, in the meantime.
                var item = _list.Items.FirstOrDefault(i => i.Key == key);
                if (item is null)
                    return; // removed while queued
                var response = await ProductApi.LookupBarcodeAsync(item.Code, ShopId, ct);
                // A response that arrives after the page is left is dropped.
                if (ct.IsCancellationRequested)
                    return;

                // The result is applied on the renderer's context, the same place UI events change
                // the list, rather than on the thread the lookup finished on.
                await InvokeAsync(async () =>
                {
                    // On success with data, ApplyLookup fills the card and receives _categories.
                    // Any other response marks the card failed with the server's message, or with
                    // a fallback asking for manual entry.
                    if (response.Success && response.Data is not null)
                        _list.ApplyLookup(key, response.Data, _categories);
                    else
                        _list.LookupFailed(key, string.IsNullOrWhiteSpace(response.Message)
                            ? "Type the name and price yourself."
                            : response.Message);
                    await SaveAsync();
                    StateHasChanged();
                });
            }
            finally
            {
                // Released only after the result is applied, so one slot covers the whole lookup.
                _lookupGate.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Page left.
        }
        catch (ObjectDisposedException)
        {
            // Same.
        }
        catch (Exception ex)
        {
            // Errors raised after the page is left are ignored.
            if (ct.IsCancellationRequested)
                return;
            await InvokeAsync(async () =>
            {
                // Any other error still marks the card failed, so the shop can type the details or
                // press "Try again".
                _list.LookupFailed(key, UserMessages.ToUserMessage(ex) +
                    " You can type the name and price yourself.");
                await SaveAsync();
                StateHasChanged();
            });
        }
    }

    /// <summary>Give a failed lookup another go.</summary>
    private async Task RetryAsync(ScannedItem item)
    {
        // Set back to Pending so the card shows the spinner. It is saved first, so a reload
        // restarts this lookup from OnAfterRenderAsync.
        item.Status = ScanItemStatus.Pending;
        item.Error = null;
        await SaveAsync();
        // Runs in the background, queued behind the same four-slot gate.
        _ = LookupAsync(item.Key);
    }

    // --------------------------------------------------------------- card edits

    private async Task SetNameAsync(ScannedItem item, string? v)
    {
        // A null from the field is stored as an empty string. NameEdited is set even when the name
        // is cleared.
        item.Name = v ?? "";
        item.NameEdited = true;
        // Clearing Error lets the Problem text, if any, replace the old message on the next
        // render.
        item.Error = null;
        await SaveAsync();
    }

    private async Task SetPriceAsync(ScannedItem item, decimal? v)
    {
        item.Price = v;
        item.PriceEdited = true;
        item.Error = null;
        await SaveAsync();
    }

    private async Task SetCostAsync(ScannedItem item, decimal? v)
    {
        // Only the value changes here: no edited flag is set, and Error is left as it is.
        item.CostPrice = v;
        await SaveAsync();
    }

    private async Task SetStockAsync(ScannedItem item, int? v)
    {
        item.Stock = v;
        // StockEdited records a manual value, including a cleared one.
        item.StockEdited = true;
        await SaveAsync();
    }

    private async Task SetEmojiAsync(ScannedItem item, string v)
    {
        // Trimmed; blank input becomes null, so the card header falls back to the package glyph.
        item.Emoji = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        item.EmojiEdited = true;
        await SaveAsync();
    }

    /// <summary>"" is none; "new:Name" carries a new category named on the card.</summary>
    private static string CategoryValue(ScannedItem i) =>
        string.IsNullOrEmpty(i.CategoryId)
            ? string.IsNullOrEmpty(i.NewCategoryName) ? "" : $"new:{i.NewCategoryName}"
            : i.CategoryId!;

    /// <summary>
    /// Decodes the picker value. An empty string clears both fields. "new:Drinks" keeps CategoryId
    /// null and sets NewCategoryName to "Drinks". Anything else is an existing id and drops any new
    /// name. CategoryEdited is set in all three cases.
    /// </summary>
    private async Task SetCategoryAsync(ScannedItem item, string v)
    {
        item.CategoryEdited = true;
        if (string.IsNullOrEmpty(v))
        {
            item.CategoryId = null;
            item.NewCategoryName = null;
        }
        else if (v.StartsWith("new:", StringComparison.Ordinal))
        {
            item.CategoryId = null;
            // Drops the four-character prefix.
            item.NewCategoryName = v[4..];
        }
        else
        {
            item.CategoryId = v;
            item.NewCategoryName = null;
        }

        await SaveAsync();
    }

    /// <summary>Where a suggested price came from, for the small line under the field. An
    /// AI estimate is flagged as one.</summary>
    private static string? PriceHint(ScannedItem i)
    {
        // No suggested price means no hint line.
        if (i.SuggestedPrice is not { } price)
            return null;
        // Example: an AI range of 2 to 3 shows both ends. If either end is missing, or the high
        // end is not above the low end, the single suggested price shows instead.
        if (i.IsAiPrice)
            return i.PriceLow is { } low && i.PriceHigh is { } high && high > low
                ? $"AI estimate {Money.F(low)}–{Money.F(high)} — check it"
                : $"AI estimate {Money.F(price)} — check it";
        // The first letter of PriceBasis is lowercased so it reads on after the dot: "Shop
        // average" becomes " · shop average".
        var from = string.IsNullOrWhiteSpace(i.PriceBasis) ? "" : $" · {char.ToLowerInvariant(i.PriceBasis![0])}{i.PriceBasis[1..]}";
        return $"Suggested {Money.F(price)}{from}";
    }

    // -------------------------------------------------------------------- list

    private async Task RemoveAsync(ScannedItem item)
    {
        // Removed by key; a lookup still queued for this card then finds nothing and returns.
        _list.Remove(item.Key);
        await SaveAsync();
    }

    private async Task ClearAllAsync()
    {
        // Only an explicit Clear, which returns true, goes on; Keep or dismissing the dialog
        // returns without changes.
        var sure = await DialogSvc.ShowMessageBoxAsync(
            "Clear the list?",
            $"The {Plural(_list.Items.Count, "scanned product")} not added yet will be removed from this list.",
            "Clear", null, "Keep");
        if (sure != true)
            return;

        // Clearing leaves an empty list, so SaveAsync removes the stored entry.
        _list.Clear();
        await SaveAsync();
    }

    // ------------------------------------------------------------------- save

    private string BarText()
    {
        var looking = _list.LookingUpCount;
        // Cards still looking up or already sold are left out. Each of the rest counts when
        // Problem reports something missing.
        var needDetails = _list.Items.Count(i => i.Status is not (ScanItemStatus.Pending or ScanItemStatus.AlreadyExists)
            && ScanToAddList.Problem(i) is not null);

        var parts = new List<string>();
        if (looking > 0) parts.Add($"{looking} looking up");
        if (needDetails > 0) parts.Add($"{needDetails} need a name or price");
        // Example: 2 lookups running and 1 card missing its price read "2 looking up • 1 need a
        // name or price".
        if (parts.Count > 0)
            return string.Join(" • ", parts);

        return ReadyCount > 0
            ? "Check the prices, then add."
            : "Nothing to add yet.";
    }

    private async Task AddAllAsync()
    {
        // ToRequest decides which cards are sent. Nothing is sent when none are ready or a request
        // is already running.
        var items = _list.ToRequest();
        if (items.Count == 0 || _saving)
            return;

        // Set before the await, so the button shows "Adding…" while the request runs; the finally
        // block resets it on every path.
        _saving = true;
        try
        {
            var response = await ProductApi.BulkFromScanAsync(new BulkFromScanRequest(ShopId, items));
            if (!response.Success || response.Data is null)
            {
                // A failed response leaves the list untouched, so the shop can try again.
                Snackbar.Add(response.Message ?? "The products could not be added. Try again.", Severity.Error);
                return;
            }

            // ApplyResults returns the created items. They go to the front of _added, so the
            // newest show first.
            var created = _list.ApplyResults(response.Data);
            _added.InsertRange(0, created);
            // Saves the list as ApplyResults left it.
            await SaveAsync();

            // Example: 3 created and 1 skipped read "Added 3 products. 1 already in your
            // products." as Info. With none created, the same kind of message is a Warning.
            if (response.Data.Failed > 0 || response.Data.Skipped > 0)
            {
                var bits = new List<string>();
                if (response.Data.Skipped > 0) bits.Add($"{response.Data.Skipped} already in your products");
                if (response.Data.Failed > 0) bits.Add($"{response.Data.Failed} need fixing (see the list)");
                Snackbar.Add(
                    $"Added {Plural(created.Count, "product")}. {string.Join(", ", bits)}.",
                    created.Count > 0 ? Severity.Info : Severity.Warning);
            }
            else
            {
                // Reached only when nothing failed and nothing was skipped.
                Snackbar.Add($"Added {Plural(created.Count, "product")}.", Severity.Success);
            }
        }
        catch (Exception ex)
        {
            // An exception is shown as a message instead of escaping the click handler.
            Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task SaveAsync()
    {
        // Skipped before the stored list is loaded, so the empty placeholder never deletes it, and
        // skipped again after Dispose.
        if (!_ready || _cts.IsCancellationRequested)
            return;

        // The wait takes no token, so a write that is already queued still runs after
        // cancellation.
        await _saveGate.WaitAsync();
        try
        {
            var key = ScanToAddList.StorageKey(ShopId);
            // An empty list removes the key instead of storing an empty list.
            if (_list.Items.Count == 0)
                await Storage.RemoveAsync(key);
            else
                await Storage.SetAsync(key, _list.Serialize());
        }
        catch
        {
            // Losing a write beats crashing the page.
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Example: 0 gives "0 products", 1 gives "1 product" and 3 gives "3 products"; the word only
    /// gains an s.
    /// </summary>
    private static string Plural(int n, string word) => n == 1 ? $"1 {word}" : $"{n} {word}s";

    public void Dispose()
    {
        // Cancelling stops queued and running lookups and turns every later SaveAsync into a
        // no-op.
        _cts.Cancel();
    }
}
