using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Printing;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Admin.Shared.Shared.Layouts;

namespace belvaTo.Admin.Shared.Features.Laundry.Pages;

[Layout(typeof(EmptyLayout))]                // full pages own their chrome — printed output must not carry the app sidebar
public partial class LaundryPrintPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ILaundryService Laundry { get; set; } = default!;

    [Parameter] public string Id { get; set; } = "";

    /// <summary>
    /// "ticket" (default) = the customer's receipt; "tags" = garment bag tags.
    /// </summary>
    [SupplyParameterFromQuery] public string? What { get; set; }

    private LaundryOrderDto? _o;
    private string? _error;
    private bool _printed;

    /// <summary>
    /// Builds a class list such as "pl-c pl-b " for a centred bold line, or an empty string for a
    /// plain one.
    /// </summary>
    private static string Css(PrintLine l) =>
        (l.Align == PrintAlign.Center ? "pl-c " : "") + (l.Bold ? "pl-b " : "") + (l.Large ? "pl-big" : "");

    /// <summary>The 80 mm printer's font A, and a 58 mm bag tag.</summary>
    private const int TicketColumns = 42, TagColumns = 32;

    protected override async Task OnParametersSetAsync()
    {
        // A missing shop id is passed as an empty string.
        var r = await Laundry.GetOrderAsync(Session.ShopId ?? "", Id);
        if (r.Ok) _o = r.Data; else _error = r.Error;
        _printed = false;   // Id changes when the print page opens a different order
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Printing waits until an order has loaded, then runs once per parameter set.
        if (_o is null || _printed) return;
        // Set before awaiting, because the print call can trigger another render; clearing it only
        // after the await would open a second dialog.
        _printed = true;
        await PrintAsync();   // dialog opens already laid out
    }

    // A second Print click after cancelling one must still work, so no once-
    // per-page latch is added — OnAfterRenderAsync guards the automatic path.
    private async Task PrintAsync()
    {
        // Any failure of the print call is swallowed, so the page stays as rendered.
        try { await JS.InvokeVoidAsync("print"); } catch { }
    }

    // Goes back to the order this page was opened for.
    private void Back() => Nav.NavigateTo("/admin/laundry/" + Id);
}
