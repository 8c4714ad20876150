/*
 * Admin page that loads QR stickers for the current shop and lays them out as a printable sheet,
 * one card per item with its QR SVG, asset number, name and shop name. OnInitializedAsync fetches
 * the stickers once, optionally filtered by the comma-separated Ids query value, and stores either
 * the list or an error message. BuildRenderTree then picks one of four states from those two
 * fields: loading skeleton, error, empty, or the sheet. The Print button in the header calls the
 * browser's print, and the embedded print CSS hides the header and app chrome so only the sticker
 * grid reaches paper.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Hire.Pages;

/// <summary>QR stickers — print sheet, stick one on each table.</summary>
[Route("/admin/hire/stickers")]
public class HireStickersPage : ComponentBase
{
    /// <summary>
    /// The icon constants are inline SVG markup strings, passed as the Icon or StartIcon parameter
    /// of PageHeader, EmptyState and MudButton.
    /// </summary>
    private const string QrIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><path d=\"M15,21h-2v-2h2V21z M13,14h-2v5h2V14z M21,12h-2v4h2V12z M19,10h-2v2h2V10z M7,12H5v2h2V12z M5,10H3v2h2V10z M12,5h2V3h-2V5 z M4.5,4.5v3h3v-3H4.5z M8,9H4C3.45,9,3,8.55,3,8V4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C9,8.55,8.55,9,8,9z M4.5,16.5v3h3v-3 H4.5z M8,21H4c-0.55,0-1-0.45-1-1v-4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C9,20.55,8.55,21,8,21z M16.5,4.5v3h3v-3H16.5z M20,9 h-4c-0.55,0-1-0.45-1-1V4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C21,8.55,20.55,9,20,9z M19,19v-3l-4,0v2h2v3h4v-2H19z M17,12 l-4,0v2h4V12z M13,10H7v2h2v2h2v-2h2V10z M14,9V7h-2V5h-2v4L14,9z M6.75,5.25h-1.5v1.5h1.5V5.25z M6.75,17.25h-1.5v1.5h1.5V17.25z M18.75,5.25h-1.5v1.5h1.5V5.25z\"/>";

    private const string BackIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";

    private const string PrintIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.660-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>";

    private const string CloudOffIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M24 15c0-2.64-2.05-4.78-4.65-4.96C18.67 6.59 15.64 4 12 4c-1.33 0-2.57.36-3.65.97l1.49 1.49C10.51 6.17 11.23 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 .99-.48 1.85-1.21 2.4l1.41 1.41c1.09-.92 1.8-2.27 1.8-3.81zM3.71 4.56c-.39.39-.39 1.02 0 1.41l2.06 2.06h-.42c-3.28.35-5.76 3.34-5.290 6.79C.46 17.84 3.19 20 6.22 20h11.51l1.29 1.29c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L5.12 4.56c-.39-.39-1.02-.39-1.41 0zM6 18c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73l8 8H6z\"/>";

    /// <summary>
    /// Emitted as raw markup on every render. On screen the grid fits as many columns of at least
    /// 260px as the width allows. Under print media it hides hs-noprint and the layout chrome and
    /// fixes three columns, and break-inside: avoid keeps a sticker from being split across pages.
    /// </summary>
    private const string Styles = """
<style>
    .hs-sheet { display: grid; grid-template-columns: repeat(auto-fill, minmax(260px, 1fr)); gap: 10px; }
    .hs-sticker { display: flex; gap: 12px; align-items: center; padding: 12px; border: 1.5px dashed #9aa5b4; border-radius: 10px; background: #fff; color: #111; break-inside: avoid; }
    .hs-qr { width: 110px; height: 110px; flex: 0 0 110px; }
    .hs-qr svg { width: 100%; height: 100%; display: block; }
    .hs-text { min-width: 0; }
    .hs-num { font-family: var(--ix-font-mono, monospace); font-size: 1.7rem; font-weight: 800; letter-spacing: .03em; line-height: 1.1; }
    .hs-name { font-weight: 700; font-size: .95rem; overflow-wrap: anywhere; }
    .hs-shop { font-size: .8rem; color: #444; }
    .hs-hint { font-size: .7rem; color: #666; margin-top: 4px; text-transform: uppercase; letter-spacing: .06em; }
    @media print {
        .hs-noprint, header, nav, .mud-appbar, .mud-drawer, .ix-bottom-nav, .ix-fab { display: none !important; }
        .mud-main-content { padding: 0 !important; margin: 0 !important; }
        .hs-sheet { grid-template-columns: repeat(3, 1fr); gap: 4mm; }
        .hs-sticker { border-color: #bbb; }
        body { background: #fff !important; }
    }
</style>
""";

    [Inject] private IJSRuntime               JS      { get; set; } = default!;
    [Inject] private UserSession              Session { get; set; } = default!;
    [Inject] private IHireService             Hire    { get; set; } = default!;

    /// <summary>
    /// Read only in OnInitializedAsync, which runs once per component instance, so changing the
    /// query while this page stays mounted does not refetch.
    /// </summary>
    [SupplyParameterFromQuery] public string? Ids { get; set; }

    /// <summary>
    /// Null with no error means loading, null with an error means the fetch failed, an empty list
    /// means nothing to print, and a non-empty list renders the sheet.
    /// </summary>
    private List<HireStickerDto>? _stickers;
    private string? _error;

    /// <summary>
    /// False both while loading or failed (null) and when empty. It gates the count line and the
    /// Print button.
    /// </summary>
    private bool HasStickers => _stickers is { Count: > 0 };

    /// <summary>
    /// Sequence numbers are fixed per source location so Blazor's diff can match frames. Inside the
    /// loop, 28–44 repeat for every sticker, which is the expected pattern for loop bodies.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Stickers — iNdex Admin")));
        builder.CloseComponent();

        // The hs-noprint wrapper holds the header and the count line, so the print CSS strips both
        // from the printed sheet.
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "hs-noprint");
        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", "QR stickers");
        builder.AddComponentParameter(7, "Icon", QrIcon);
        builder.AddComponentParameter(8, "Subtitle", "Stick one on each table. Scan it to open the table: its bookings, where it is, what it earned");
        builder.AddComponentParameter(9, "Actions", (RenderFragment)BuildActions);
        builder.CloseComponent();

        if (HasStickers)
        {
            builder.OpenComponent<MudText>(10);
            builder.AddComponentParameter(11, "Typo", Typo.body2);
            builder.AddComponentParameter(12, "Class", "ix-muted mb-3");
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(b =>
                b.AddContent(14, $"{_stickers!.Count} sticker{(_stickers.Count == 1 ? "" : "s")} · prints on A4, cut along the lines. Laminate or use outdoor sticker paper for tables at venues.")));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The error check is nested under the null check because a failed fetch leaves _stickers
        // null.
        if (_stickers is null)
        {
            if (_error is not null)
            {
                builder.OpenComponent<EmptyState>(15);
                builder.AddComponentParameter(16, "IsError", true);
                builder.AddComponentParameter(17, "Icon", CloudOffIcon);
                builder.AddComponentParameter(18, "Title", "Couldn't make the stickers");
                builder.AddComponentParameter(19, "Message", _error);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<DataTableSkeleton>(20);
                builder.AddComponentParameter(21, "Rows", 4);
                builder.CloseComponent();
            }
        }
        else if (_stickers.Count == 0)
        {
            builder.OpenComponent<EmptyState>(22);
            builder.AddComponentParameter(23, "Icon", QrIcon);
            builder.AddComponentParameter(24, "Title", "No equipment yet");
            builder.AddComponentParameter(25, "Message", "Add equipment first; each piece gets its own sticker.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "hs-sheet");
            foreach (var sticker in _stickers)
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "hs-sticker");

                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "hs-qr");
                // MarkupString inserts the service's Svg string as raw HTML rather than escaped
                // text, which is what lets the QR code render as an image.
                builder.AddContent(32, new MarkupString(sticker.Svg));
                builder.CloseElement();

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "hs-text");

                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "hs-num");
                builder.AddContent(37, sticker.AssetNumber);
                builder.CloseElement();

                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "hs-name");
                builder.AddContent(40, sticker.Name);
                builder.CloseElement();

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "hs-shop");
                // Every sticker shows the same shop name from the session, not a per-item value.
                builder.AddContent(43, Session.ShopName);
                builder.CloseElement();

                builder.AddMarkupContent(44, "<div class=\"hs-hint\">Scan to open</div>");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Added after every branch, so the styles are present in all four states.
        builder.AddMarkupContent(45, Styles);
    }

    /// <summary>
    /// Rendered inside PageHeader's Actions slot as a separate fragment, so its sequence numbers
    /// restart at 0 independently of BuildRenderTree.
    /// </summary>
    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "StartIcon", BackIcon);
        builder.AddComponentParameter(3, "Href", "/admin/hire/equipment");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b => b.AddContent(5, "Equipment")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(6);
        builder.AddComponentParameter(7, "Variant", Variant.Filled);
        builder.AddComponentParameter(8, "Color", Color.Primary);
        builder.AddComponentParameter(9, "StartIcon", PrintIcon);
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
        // Recomputed on each render, so the button is disabled while loading, after an error and
        // when the list is empty, and enabled once stickers arrive.
        builder.AddComponentParameter(11, "Disabled", !HasStickers);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(b => b.AddContent(13, "Print")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Example: Ids " a, ,b " trims and drops empties to ["a","b"]. A missing or blank Ids gives a
    /// null filter, which is passed on to the service as is.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var filter = string.IsNullOrWhiteSpace(Ids)
            ? null
            : Ids.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // A missing ShopId is sent as an empty string rather than null.
        var r = await Hire.GetStickersAsync(Session.ShopId ?? "", filter);
        // On failure _stickers stays null, so the render shows the error EmptyState instead of the
        // skeleton.
        if (!r.Ok) { _error = r.Error; return; }
        // A successful result with null Data becomes an empty list, which selects the "No
        // equipment yet" state rather than the loading state.
        _stickers = r.Data ?? new();
    }

    private async Task PrintAsync()
    {
        // Invokes the global print function through JS interop. Any exception is swallowed, so a
        // failed call leaves the page unchanged with no message.
        try { await JS.InvokeVoidAsync("print"); } catch { /* pre-render / JS not ready */ }
    }
}
