/*
 * Shows one hire booking and moves it through its steps. The page loads the booking by the route
 * Id for the session's shop and draws it with a hand-written render tree. It offers only the
 * actions that fit the booking's current status. Delivery and reminders call the hire service
 * directly; return, payment and cancellation open a dialog that hands back an updated booking. In
 * every case the returned booking replaces _b and the next render redraws the page from it, so _b,
 * _error and _busy make up the page's whole state.
 */
using System.Linq;
using belvaTo.Admin.Shared.Features.Hire.Components;
using belvaTo.Admin.Shared.Features.Hire.Dialogs;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Pages;

/// <summary>
/// One hire booking: mark it delivered, book it back in, take payment,
/// remind the customer of what's owed, or cancel it.
/// </summary>
[Route("/admin/hire/bookings/{Id}")]
public class HireBookingPage : ComponentBase
{
    /// <summary>
    /// The booking being shown; null until the first successful load. Actions overwrite it with the
    /// booking that the service or a dialog returns, instead of reloading it.
    /// </summary>
    private HireBookingDto? _b;
    /// <summary>
    /// True while OutAsync or RemindAsync waits on the service. Buttons that read it are disabled
    /// so a second tap can't start another call. Blazor re-renders when an event handler first
    /// yields, so the disabled state shows while the call runs. The dialog-based actions never set
    /// it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Load error message. It only shows while _b is still null. A failed reload after an earlier
    /// success leaves the old booking on screen and the message unseen.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Booking id from the route. Every load and action sends it to the hire service together with
    /// ShopId.
    /// </summary>
    [Parameter] public string Id { get; set; } = "";
    /// <summary>
    /// Read from the created query parameter in the URL. Only the exact value "1" counts; "true" or
    /// a missing parameter both leave Created false.
    /// </summary>
    [SupplyParameterFromQuery(Name = "created")] public string? CreatedFlag { get; set; }
    /// <summary>
    /// Device location source. OutAsync asks it once per delivery and treats a null result as
    /// having no location.
    /// </summary>
    [Inject] private ILocationProvider Location { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Supplies the shop id used for every service call and the manager flag that gates
    /// cancellation.
    /// </summary>
    [Inject] private UserSession Session { get; set; } = default!;
    /// <summary>
    /// All reads and writes of the booking go through this service, each scoped by ShopId and Id.
    /// </summary>
    [Inject] private belvaTo.Shared.Services.Interfaces.IHireService Hire { get; set; } = default!;

    private bool Created => CreatedFlag == "1";
    /// <summary>
    /// Falls back to an empty string when the session has no shop, so service calls always receive
    /// a non-null shop id.
    /// </summary>
    private string ShopId => Session.ShopId ?? "";

    /// <summary>
    /// Heading of the next-step card, chosen by the status string. With no booking, the switch
    /// input is null and falls to the last arm, giving an empty string. The other arms can
    /// dereference _b because a non-null status means a booking is loaded. "Booked" compares
    /// StartDate with today's date on the device's local clock, so a start date today or already
    /// past both read "Goes out today". "Returned" with a balance of zero or below reads just
    /// "Back". An unknown status gives an empty heading.
    /// </summary>
    private string NextTitle => _b?.Status switch
    {
        "Booked" => _b.StartDate <= DateOnly.FromDateTime(System.DateTime.Now) ? "Goes out today" : $"Goes out {_b.StartDate:ddd d MMM}",
        "Out" => _b.DueBack ? "Due back — book it in" : $"Out until {_b.EndDate:ddd d MMM}",
        "Returned" => _b.Balance > 0 ? "Back — waiting for payment" : "Back",
        "Closed" => "Closed — paid in full",
        "Cancelled" => "Cancelled" + (_b.CancelReason is null ? "" : ": " + _b.CancelReason),
        _ => ""
    };

    /// <summary>
    /// Runs on first render and again whenever parameters are set, for example when the route Id or
    /// the created query changes. Navigating from one booking straight to another therefore reloads
    /// for the new Id.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await LoadAsync();

    /// <summary>
    /// Clears the error first. When this is retried from the error card, the page then drops back
    /// to the loading skeleton while it waits. Success replaces _b. Failure stores the message and
    /// leaves any earlier booking in place.
    /// </summary>
    private async Task LoadAsync()
    {
        _error = null;
        var r = await Hire.GetBookingAsync(ShopId, Id);
        if (r.Ok) _b = r.Data; else _error = r.Error;
    }

    /// <summary>
    /// A WhatsApp “your balance is due” link for the customer, or null when
    /// the number doesn't look valid.
    /// </summary>
    private static string? WhatsApp(HireBookingDto b)
    {
        // Converts the stored phone number to international form using the country code of the
        // current locale. A null conversion, or a number that fails the validity check, returns
        // null, and the render then leaves out only the WhatsApp button.
        var chat = PhoneNumbers.ToInternational(b.CustomerPhone, PosLocale.Current.CountryIsoCode);
        if (chat is null || !PhoneNumbers.LooksValid(chat)) return null;
        // The first name is the first space-separated word, with repeated spaces skipped, so "
        // Ana  Lima" gives "Ana". A blank name has no words, so FirstOrDefault returns null and
        // the whole name is used instead. Only the space character splits; a tab does not.
        var first = b.CustomerName.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? b.CustomerName;
        // The message carries the booking number, the date text and the balance formatted by
        // Money.F, all taken from the booking as last loaded or returned by an action.
        return PhoneNumbers.WhatsAppLink(chat,
            $"Hi {first}, your hire {b.BookingNumber} ({b.DatesText}) has {Money.F(b.Balance, 2)} still to pay. Please settle it or let us know when. Thank you!");
    }

    /// <summary>
    /// Marks the booking delivered. The location is read before the service call so the coordinates
    /// go in the same request. With no location, no location object is sent at all, and the event
    /// address is then not sent either, since it travels only inside that object. On failure the
    /// booking stays as it was; on success the returned booking replaces _b.
    /// </summary>
    private async Task OutAsync()
    {
        _busy = true;
        // Awaited while _busy is already true, so the Delivered button stays disabled through the
        // location request as well as the save.
        var here = await Location.GetCurrentAsync();
        var res = await Hire.OutAsync(ShopId, Id, new HireOutInput(
            here is null ? null : new HireLocationInput(here.Latitude, here.Longitude, _b?.EventAddress), null));
        _busy = false;
        // A response marked Ok but carrying no data is also treated as a failure, because there
        // would be no booking to show. The message falls back to "Not saved" when the service
        // gives no error text.
        if (!res.Ok || res.Data is null) { Snackbar.Add(res.Error ?? "Not saved", Severity.Error); return; }
        _b = res.Data;
        // The message says whether a map pin was recorded. It goes by whether this page obtained a
        // location, not by what was stored.
        Snackbar.Add(here is null ? "Out with the customer (no location — pin it later from the piece's page)" : "Out with the customer — pinned on the map", Severity.Success);
    }

    /// <summary>
    /// Opens the return dialog with the current booking. The page makes no service call of its own
    /// and only adopts the booking the dialog returns. A cancelled or closed dialog, or a result
    /// whose data isn't a booking, changes nothing and shows no message.
    /// </summary>
    private async Task ReturnAsync()
    {
        var dialog = await Dialogs.ShowAsync<HireReturnDialog>("Book it back in",
            new DialogParameters<HireReturnDialog> { { d => d.Booking, _b } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Awaiting the result suspends this handler until the dialog closes; the page keeps
        // rendering meanwhile.
        var result = await dialog.Result;
        if (result is null || result.Canceled) return;
        if (result.Data is HireBookingDto b)
        {
            _b = b;
            // A "Closed" status means the return also settled the bill. Any other status quotes
            // the remaining balance after "Back in — ".
            Snackbar.Add(b.Status == "Closed"
                ? "Back in and closed — paid in full"
                : "Back in — " + Money.F(b.Balance, 2) + " still to pay", Severity.Success);
        }
    }

    /// <summary>
    /// Same dialog pattern as ReturnAsync, used to take a payment against the current booking.
    /// </summary>
    private async Task PayAsync()
    {
        var dialog = await Dialogs.ShowAsync<HirePayDialog>("Take payment",
            new DialogParameters<HirePayDialog> { { d => d.Booking, _b } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        if (result is null || result.Canceled) return;
        if (result.Data is HireBookingDto b)
        {
            _b = b;
            // "Closed" is reported as full payment having closed the booking and recorded the
            // sale. Any other status reports the balance still owed.
            Snackbar.Add(b.Status == "Closed"
                ? "Paid in full — booking closed, sale recorded"
                : "Payment taken — " + Money.F(b.Balance, 2) + " still to pay", Severity.Success);
        }
    }

    /// <summary>
    /// Asks the service to send a payment reminder. A failed call shows a warning rather than an
    /// error and leaves _b unchanged. On success the returned booking replaces _b, and the message
    /// is built from that booking's reminders.
    /// </summary>
    private async Task RemindAsync()
    {
        _busy = true;
        var res = await Hire.RemindAsync(ShopId, Id);
        _busy = false;
        if (!res.Ok || res.Data is null) { Snackbar.Add(res.Error ?? "Not sent", Severity.Warning); return; }
        _b = res.Data;
        // The outcome shown is that of the newest reminder by At.
        var last = res.Data.Reminders.OrderByDescending(r => r.At).FirstOrDefault();
        // The message reports success only when that newest reminder has Ok set. With no reminders
        // at all, last is null, so the message is "Not sent: " with nothing after it, shown as a
        // warning.
        Snackbar.Add(last is { Ok: true } ? "Reminder sent by " + last.Channel : "Not sent: " + last?.Error,
            last is { Ok: true } ? Severity.Success : Severity.Warning);
    }

    /// <summary>
    /// Follows the dialog pattern. The button that opens it only renders for a "Booked" booking in
    /// a manager session, but this method checks neither condition.
    /// </summary>
    private async Task CancelAsync()
    {
        var dialog = await Dialogs.ShowAsync<HireCancelDialog>("Cancel booking",
            new DialogParameters<HireCancelDialog> { { d => d.Booking, _b } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        if (result is null || result.Canceled) return;
        if (result.Data is HireBookingDto b)
        {
            _b = b;
            // Any booking returned by the cancel dialog is reported as cancelled; its status isn't
            // checked first.
            Snackbar.Add("Booking cancelled — the dates are free again", Severity.Success);
        }
    }

    /// <summary>
    /// SVG path markup passed to MudBlazor components as icon content; only the render methods
    /// below use these constants.
    /// </summary>
    private const string CloudOffIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M24 15c0-2.64-2.05-4.78-4.65-4.96C18.67 6.59 15.64 4 12 4c-1.33 0-2.57.36-3.65.97l1.49 1.49C10.51 6.17 11.23 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 .99-.48 1.85-1.21 2.4l1.41 1.41c1.09-.92 1.8-2.27 1.8-3.81zM3.71 4.56c-.39.39-.39 1.02 0 1.41l2.06 2.06h-.42c-3.28.35-5.76 3.34-5.29 6.79C.46 17.84 3.19 20 6.22 20h11.51l1.29 1.29c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L5.12 4.56c-.39-.39-1.02-.39-1.41 0zM6 18c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73l8 8H6z\"/>";
    private const string BookingIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 10H8c-.55 0-1 .45-1 1s.45 1 1 1h8c.55 0 1-.45 1-1s-.45-1-1-1zm3-7h-1V2c0-.55-.45-1-1-1s-1 .45-1 1v1H8V2c0-.55-.45-1-1-1s-1 .45-1 1v1H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-1 16H6c-.55 0-1-.45-1-1V8h14v10c0 .55-.45 1-1 1zm-5-5H8c-.55 0-1 .45-1 1s.45 1 1 1h5c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";
    private const string BackIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";
    private const string DeliveryIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.5 8H17V6c0-1.1-.9-2-2-2H3c-1.1 0-2 .9-2 2v9c0 1.1.9 2 2 2 0 1.66 1.34 3 3 3s3-1.34 3-3h6c0 1.66 1.34 3 3 3s3-1.34 3-3h1c.55 0 1-.45 1-1v-3.33c0-.43-.14-.85-.4-1.2L20.3 8.4c-.19-.25-.49-.4-.8-.4zM6 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm13.5-8.5l1.96 2.5H17V9.5h2.5zM18 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1z\"/>";
    private const string ReturnIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1s-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm4 12h-4v3l-4.65-4.65c-.2-.2-.2-.51 0-.71L12 8v3h4v4z\"/>";
    private const string PaymentIcon = "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>";
    private const string WhatsAppIcon = "<path d=\"M16.75 13.96c.25.13.41.2.46.3.06.11.04.61-.21 1.18-.2.56-1.24 1.1-1.7 1.12-.46.02-.47.36-2.96-.73-2.49-1.09-3.99-3.75-4.11-3.92-.12-.17-.96-1.38-.92-2.61.05-1.22.69-1.8.95-2.04.24-.26.51-.29.68-.26h.47c.15 0 .36-.06.55.45l.69 1.87c.06.13.1.28.01.44l-.27.41-.39.42c-.12.12-.26.25-.12.5.12.26.62 1.09 1.32 1.78.91.88 1.71 1.17 1.95 1.3.24.14.39.12.54-.04l.81-.94c.19-.25.35-.19.58-.11l1.67.88M12 2a10 10 0 0 1 10 10 10 10 0 0 1-10 10c-1.970-3.8-.57-5.35-1.55L2 22l1.55-4.65A9.969 9.969 0 0 1 2 12 10 10 0 0 1 12 2m0 2a8 8 0 0 0-8 8c0 1.72.54 3.31 1.46 4.61L4.5 19.5l2.89-.96A7.95 7.95 0 0 0 12 20a8 8 0 0 0 8-8 8 8 0 0 0-8-8z\"/>";
    private const string ReminderIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 16v-5c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.68-1.5-1.51-1.5S10.5 3.17 10.5 4v.68C7.63 5.36 6 7.92 6 11v5l-1.3 1.29c-.63.63-.19 1.71.7 1.71h13.17c.89 0 1.34-1.08.71-1.71L18 16zm-6.01 6c1.1 0 2-.9 2-2h-4c0 1.1.89 2 2 2zM6.77 4.73c.42-.38.43-1.03.03-1.43-.38-.38-1-.39-1.39-.02C3.7 4.84 2.52 6.96 2.14 9.34c-.09.61.38 1.16 1 1.16.48 0 .9-.35.98-.83.3-1.94 1.26-3.67 2.65-4.94zM18.6 3.28c-.4-.37-1.02-.36-1.4.02-.4.4-.38 1.04.03 1.42 1.38 1.27 2.35 3 2.65 4.94.07.48.49.83.98.83.61 0 1.09-.55.99-1.16-.38-2.37-1.55-4.48-3.25-6.05z\"/>";
    private const string PhoneIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.23 15.26l-2.54-.29c-.61-.07-1.21.14-1.64.57l-1.84 1.84c-2.83-1.44-5.15-3.75-6.59-6.59l1.85-1.85c.43-.43.64-1.03.57-1.64l-.29-2.52c-.12-1.01-.97-1.77-1.99-1.77H5.03c-1.13 0-2.07.94-2 2.07.53 8.54 7.36 15.36 15.89 15.89 1.13.07 2.07-.87 2.07-2v-1.73c.01-1.01-.75-1.86-1.76-1.98z\"/>";
    private const string PinIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M12 2c-4.2 0-8 3.22-8 8.2 0 3.18 2.45 6.92 7.34 11.23.38.33.95.33 1.33 0C17.55 17.12 20 13.38 20 10.2 20 5.22 16.2 2 12 2zm0 10c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\" enable-background=\"new\"/></g>";
    private const string ReceiptIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 2.21c-.13 0-.26.05-.35.15l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.8-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.09-.09-.22-.14-.35-.14V21.8c.13 0 .26-.05.35-.15l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.1.1.23.15.35.15V2.21zM17 17H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string ChevronIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.29 6.71c-.39.39-.39 1.02 0 1.41L13.17 12l-3.88 3.88c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0l4.59-4.59c.39-.39.39-1.02 0-1.41L10.7 6.7c-.38-.38-1.02-.38-1.41.01z\"/>";

    /// <summary>
    /// Page-scoped CSS, emitted as raw markup at the end of every render. The hk- classes it
    /// defines are used by the equipment, history and money cards. The \r\n sequences are only
    /// whitespace inside the style block.
    /// </summary>
    private const string PageStyles = "<style>\r\n    .hk-line { display: flex; align-items: center; gap: 10px; padding: 10px 0; border-bottom: 1px solid var(--mud-palette-lines-default); }\r\n    .hk-num { font-family: var(--ix-font-mono, monospace); font-weight: 700; color: inherit; }\r\n    .hk-small { font-size: .8rem; }\r\n    .hk-where { display: flex; align-items: center; gap: 6px; color: var(--mud-palette-info); }\r\n    .hk-hist { padding: 8px 0; border-bottom: 1px solid var(--mud-palette-lines-default); }\r\n    .hk-row { display: flex; justify-content: space-between; gap: 12px; padding: 5px 0; }\r\n    .hk-charge { color: var(--mud-palette-error); }\r\n    .hk-total { font-size: 1.25rem; font-weight: 800; border-top: 1px solid var(--mud-palette-lines-default); margin-top: 6px; padding-top: 8px; }\r\n    .hk-bal { font-weight: 700; font-size: 1.05rem; }\r\n    .hk-owe { color: var(--mud-palette-error); }\r\n    .hk-paid { color: var(--mud-palette-success); }\r\n</style>";

    /// <summary>
    /// Builds the page as a hand-written render tree. Each integer argument is a Blazor sequence
    /// number: it must be a fixed literal tied to its call site, never computed, because the diff
    /// matches frames by it. Numbers legitimately repeat inside loops. The page has three states:
    /// an error card (no booking, message set), a loading skeleton (neither set) and the full page.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Tab title shows the booking number once loaded, and "Booking" while loading or after an
        // error.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _b?.BookingNumber ?? "Booking");
            title.AddMarkupContent(3, " — iNdex Admin");
        }));
        builder.CloseComponent();

        // With no booking yet, the error card shows if the last load failed; otherwise a skeleton
        // shows while the first load runs.
        if (_b is null)
        {
            if (_error is not null)
            {
                builder.OpenComponent<EmptyState>(4);
                builder.AddComponentParameter(5, "IsError", true);
                builder.AddComponentParameter(6, "Icon", CloudOffIcon);
                builder.AddComponentParameter(7, "Title", "Couldn't load this booking");
                builder.AddComponentParameter(8, "Message", _error);
                builder.AddComponentParameter(9, "ActionText", "Try again");
                // The retry button reruns LoadAsync. Because that method clears _error first, the
                // card turns into the skeleton until the new result arrives.
                builder.AddComponentParameter(10, "OnAction", EventCallback.Factory.Create(this, LoadAsync));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<DataTableSkeleton>(11);
                builder.AddComponentParameter(12, "Rows", 6);
                builder.CloseComponent();
            }
        }
        else
        {
            // A local copy, so the fragments below, which run later during rendering, use the
            // booking checked as non-null here instead of reading the field again.
            var b = _b;
            builder.OpenComponent<PageHeader>(13);
            builder.AddComponentParameter(14, "Title", b.BookingNumber + " · " + b.CustomerName);
            builder.AddComponentParameter(15, "Icon", BookingIcon);
            // The subtitle reads, for example, DatesText then " · 3 days", or "1 day" when Days is
            // 1. It ends with " · " and the event address only when one is set.
            builder.AddComponentParameter(16, "Subtitle",
                $"{b.DatesText} · {b.Days} day{(b.Days == 1 ? "" : "s")}{(b.EventAddress is { } address ? " · " + address : "")}");
            builder.AddAttribute(17, "TitleAddon", (RenderFragment)(addon =>
            {
                // The chip receives both the raw status and the display label from the booking.
                addon.OpenComponent<HireStatusChip>(18);
                addon.AddComponentParameter(19, "Status", b.Status);
                addon.AddComponentParameter(20, "Text", b.StatusLabel);
                addon.CloseComponent();
            }));
            // The header's only action is a link back to the bookings list.
            builder.AddAttribute(21, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(22);
                actions.AddComponentParameter(23, "Variant", Variant.Outlined);
                actions.AddComponentParameter(24, "StartIcon", BackIcon);
                actions.AddComponentParameter(25, "Href", "/admin/hire/bookings");
                actions.AddAttribute(26, "ChildContent", (RenderFragment)(c => c.AddContent(27, "Bookings")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();

            // The banner shows on every render while created=1 stays in the URL, not just once.
            if (Created)
            {
                builder.OpenComponent<MudAlert>(28);
                builder.AddComponentParameter(29, "Severity", Severity.Success);
                builder.AddComponentParameter(30, "Dense", true);
                builder.AddComponentParameter(31, "Class", "mb-3");
                builder.AddAttribute(32, "ChildContent", (RenderFragment)(c =>
                    c.AddMarkupContent(33, "Booked. The equipment is held for these dates — nobody else can book it.")));
                builder.CloseComponent();
            }

            // From the md breakpoint the page has two columns of 7 and 5 out of 12. Below md each
            // item takes all 12, and the right column stacks under the left.
            builder.OpenComponent<MudGrid>(34);
            builder.AddComponentParameter(35, "Spacing", 3);
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(37);
                grid.AddComponentParameter(38, "xs", 12);
                grid.AddComponentParameter(39, "md", 7);
                grid.AddAttribute(40, "ChildContent", (RenderFragment)(left =>
                {
                    // Left column, in order: next step, equipment, history.
                    RenderNextStep(left, b);
                    RenderEquipment(left, b);
                    RenderHistory(left, b);
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(182);
                grid.AddComponentParameter(183, "xs", 12);
                grid.AddComponentParameter(184, "md", 5);
                grid.AddAttribute(185, "ChildContent", (RenderFragment)(right =>
                {
                    // Right column: money, then customer details.
                    RenderMoney(right, b);
                    RenderCustomer(right, b);
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Emitted in all three states, so the styles are present on the skeleton and error views
        // as well.
        builder.AddMarkupContent(305, PageStyles);
    }

    /// <summary>
    /// Card holding the next-step heading and the buttons that fit the status. It isn't static
    /// because it reads NextTitle, _busy and Session and binds this page's handlers. Several
    /// buttons can show at once. For example, an "Out" booking that is open, has a positive balance
    /// and is flagged as owing gets "Book it back in", "Take payment", WhatsApp and "Send
    /// reminder".
    /// </summary>
    private void RenderNextStep(RenderTreeBuilder builder, HireBookingDto b)
    {
        builder.OpenComponent<MudPaper>(41);
        builder.AddComponentParameter(42, "Class", "glass-card pa-5 mb-3");
        builder.AddComponentParameter(43, "Elevation", 0);
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(45, "h2");
            card.AddAttribute(46, "class", "ix-section-title");
            // NextTitle reads the field _b, not the b parameter passed in.
            card.AddContent(47, NextTitle);
            card.CloseElement();

            card.OpenElement(49, "div");
            card.AddAttribute(50, "class", "d-flex gap-2 flex-wrap");
            if (b.Status == "Booked")
            {
                card.OpenComponent<MudButton>(51);
                card.AddComponentParameter(52, "Variant", Variant.Filled);
                card.AddComponentParameter(53, "Color", Color.Primary);
                card.AddComponentParameter(54, "StartIcon", DeliveryIcon);
                // OutAsync ignores the mouse event; this factory overload wraps the parameterless
                // handler as MudButton's click callback.
                card.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OutAsync));
                card.AddComponentParameter(56, "Disabled", _busy);
                card.AddAttribute(57, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(58, "Delivered — it's here")));
                card.CloseComponent();
            }
            if (b.Status == "Out")
            {
                card.OpenComponent<MudButton>(59);
                card.AddComponentParameter(60, "Variant", Variant.Filled);
                card.AddComponentParameter(61, "Color", Color.Primary);
                card.AddComponentParameter(62, "StartIcon", ReturnIcon);
                card.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReturnAsync));
                card.AddComponentParameter(64, "Disabled", _busy);
                card.AddAttribute(65, "ChildContent", (RenderFragment)(c => c.AddContent(66, "Book it back in")));
                card.CloseComponent();
            }
            // Payment is offered whenever the booking is open and something is due, whatever the
            // status. It is the filled, main button once the status is "Returned", and outlined in
            // every other status.
            if (b.IsOpen && b.Balance > 0)
            {
                card.OpenComponent<MudButton>(67);
                card.AddComponentParameter(68, "Variant", b.Status == "Returned" ? Variant.Filled : Variant.Outlined);
                card.AddComponentParameter(69, "Color", Color.Primary);
                card.AddComponentParameter(70, "StartIcon", PaymentIcon);
                card.AddComponentParameter(71, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PayAsync));
                card.AddComponentParameter(72, "Disabled", _busy);
                card.AddAttribute(73, "ChildContent", (RenderFragment)(c => c.AddContent(74, "Take payment")));
                card.CloseComponent();
            }
            // Owing is a flag on the booking itself, separate from Balance > 0. This page never
            // derives it, so the WhatsApp and reminder buttons follow whatever value the booking
            // carries.
            if (b.Owing)
            {
                // The link is rebuilt on each render. A number that can't be converted or
                // validated hides only the WhatsApp button; the reminder button still appears.
                var link = WhatsApp(b);
                if (link is not null)
                {
                    card.OpenComponent<MudButton>(75);
                    card.AddComponentParameter(76, "Variant", Variant.Outlined);
                    card.AddComponentParameter(77, "Color", Color.Success);
                    card.AddComponentParameter(78, "StartIcon", WhatsAppIcon);
                    card.AddComponentParameter(79, "Href", link);
                    // Opens in a new tab so the booking page stays open.
                    card.AddComponentParameter(80, "Target", "_blank");
                    card.AddAttribute(81, "ChildContent", (RenderFragment)(c => c.AddContent(82, "WhatsApp them")));
                    card.CloseComponent();
                }
                card.OpenComponent<MudButton>(83);
                card.AddComponentParameter(84, "Variant", Variant.Outlined);
                card.AddComponentParameter(85, "StartIcon", ReminderIcon);
                card.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RemindAsync));
                // Disabled while busy. The link buttons (WhatsApp, Call) have no Disabled
                // parameter and stay active during a call.
                card.AddComponentParameter(87, "Disabled", _busy);
                card.AddAttribute(88, "ChildContent", (RenderFragment)(c => c.AddContent(89, "Send reminder")));
                card.CloseComponent();
            }
            if (!string.IsNullOrWhiteSpace(b.CustomerPhone))
            {
                card.OpenComponent<MudButton>(90);
                card.AddComponentParameter(91, "Variant", Variant.Text);
                card.AddComponentParameter(92, "StartIcon", PhoneIcon);
                // The tel: link uses the raw stored number, not the international form built for
                // WhatsApp.
                card.AddComponentParameter(93, "Href", "tel:" + b.CustomerPhone);
                card.AddAttribute(94, "ChildContent", (RenderFragment)(c => c.AddContent(95, "Call")));
                card.CloseComponent();
            }
            // Cancelling is offered only before delivery, and only to sessions flagged as manager.
            if (b.Status == "Booked" && Session.IsManager)
            {
                card.OpenComponent<MudButton>(96);
                card.AddComponentParameter(97, "Variant", Variant.Text);
                card.AddComponentParameter(98, "Color", Color.Error);
                card.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
                card.AddComponentParameter(100, "Disabled", _busy);
                card.AddAttribute(101, "ChildContent", (RenderFragment)(c => c.AddContent(102, "Cancel booking")));
                card.CloseComponent();
            }
            card.CloseElement();

            // The delivery hint shows only before delivery and describes the location pin taken by
            // OutAsync.
            if (b.Status == "Booked")
            {
                card.OpenComponent<MudText>(103);
                card.AddComponentParameter(104, "Typo", Typo.caption);
                card.AddComponentParameter(105, "Class", "ix-muted d-block mt-2");
                card.AddAttribute(106, "ChildContent", (RenderFragment)(c =>
                    c.AddMarkupContent(107, "At the event, tap “Delivered”: the phone pins where the equipment is, so it shows on the map.")));
                card.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Equipment card: one row per booking line, then the event location and the notes. It is
    /// static, so everything shown comes from b.
    /// </summary>
    private static void RenderEquipment(RenderTreeBuilder builder, HireBookingDto b)
    {
        builder.OpenComponent<MudPaper>(109);
        builder.AddComponentParameter(110, "Class", "glass-card pa-5 mb-3");
        builder.AddComponentParameter(111, "Elevation", 0);
        builder.AddAttribute(112, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(113, "<h2 class=\"ix-section-title\">Equipment</h2>");
            // Each row shows the asset number linking to that piece's equipment page, the name
            // with rate and day count beneath it, a Damaged chip when flagged, and the line total.
            // The sequence numbers inside the loop are the same on every pass, which is what
            // Blazor expects.
            foreach (var line in b.Lines)
            {
                card.OpenElement(114, "div");
                card.AddAttribute(115, "class", "hk-line");
                card.OpenElement(116, "a");
                card.AddAttribute(117, "class", "hk-num");
                card.AddAttribute(118, "href", "/admin/hire/equipment/" + line.AssetId);
                card.AddContent(119, line.AssetNumber);
                card.CloseElement();
                card.OpenElement(121, "span");
                card.AddAttribute(122, "class", "flex-grow-1");
                card.AddAttribute(123, "style", "min-width:0");
                card.AddContent(124, line.Name);
                card.OpenElement(125, "span");
                card.AddAttribute(126, "class", "ix-muted hk-small d-block");
                // Shows the formatted daily rate, " × 3 days" (or "1 day"), then " · " and the
                // return note when there is one. The line total is not computed here; it is read
                // from LineTotal.
                card.AddContent(127, Money.F(line.DailyRate, 2));
                // AddMarkupContent is used only for fixed text. Data such as names and notes goes
                // through AddContent, which Blazor HTML-encodes, so customer text must stay on
                // that path.
                card.AddMarkupContent(128, " × ");
                card.AddContent(129, line.Days);
                card.AddContent(130, " day");
                card.AddContent(131, line.Days == 1 ? "" : "s");
                card.AddContent(132, line.ReturnNote is { } note ? " · " + note : "");
                card.CloseElement();
                card.CloseElement();
                if (line.Damaged)
                {
                    card.OpenComponent<MudChip<string>>(133);
                    card.AddComponentParameter(134, "Size", Size.Small);
                    card.AddComponentParameter(135, "Color", Color.Error);
                    card.AddComponentParameter(136, "Variant", Variant.Text);
                    card.AddAttribute(137, "ChildContent", (RenderFragment)(c => c.AddContent(138, "Damaged")));
                    card.CloseComponent();
                }
                card.OpenElement(139, "span");
                card.AddAttribute(140, "class", "ix-num");
                card.AddContent(141, Money.F(line.LineTotal, 2));
                card.CloseElement();
                card.CloseElement();
            }

            // The location row shows when a location was recorded, and also for any "Out" booking
            // without one.
            if (b.EventLocation is not null || b.Status == "Out")
            {
                card.OpenElement(142, "div");
                card.AddAttribute(143, "class", "hk-where mt-3");
                card.OpenComponent<MudIcon>(144);
                card.AddComponentParameter(145, "Icon", PinIcon);
                card.AddComponentParameter(146, "Size", Size.Small);
                card.CloseComponent();
                card.AddContent(147, " ");
                // The label falls back in order: recorded location label, then event address, then
                // "Pinned when delivered". A stored location with a null Label therefore shows the
                // address.
                card.AddContent(148, b.EventLocation?.Label ?? b.EventAddress ?? "Pinned when delivered");
                card.CloseElement();
            }

            // Notes that are null, empty or whitespace only are not shown.
            if (!string.IsNullOrWhiteSpace(b.Notes))
            {
                card.OpenComponent<MudText>(149);
                card.AddComponentParameter(150, "Typo", Typo.body2);
                card.AddComponentParameter(151, "Class", "mt-2");
                card.AddAttribute(152, "ChildContent", (RenderFragment)(c => c.AddContent(153, b.Notes)));
                card.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// History card: status history entries newest first, then reminder attempts newest first. The
    /// two lists are not merged, so every reminder sits below every history entry, even one that is
    /// newer than them.
    /// </summary>
    private static void RenderHistory(RenderTreeBuilder builder, HireBookingDto b)
    {
        builder.OpenComponent<MudPaper>(155);
        builder.AddComponentParameter(156, "Class", "glass-card pa-5");
        builder.AddComponentParameter(157, "Elevation", 0);
        builder.AddAttribute(158, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(159, "<h2 class=\"ix-section-title\">History</h2>");
            foreach (var entry in b.History.OrderByDescending(h => h.At))
            {
                card.OpenElement(160, "div");
                card.AddAttribute(161, "class", "hk-hist");
                card.OpenElement(162, "strong");
                card.AddContent(163, entry.Label);
                card.CloseElement();
                card.AddContent(164, entry.Note is { } note ? " — " + note : "");
                card.OpenElement(165, "span");
                card.AddAttribute(166, "class", "ix-muted hk-small d-block");
                // Converted to the device's local time and formatted with the current culture as
                // weekday, day, short month and a 24-hour time.
                card.AddContent(167, entry.At.ToLocalTime().ToString("ddd d MMM, HH:mm"));
                card.AddMarkupContent(168, " · ");
                card.AddContent(169, entry.ByName);
                card.CloseElement();
                card.CloseElement();
            }
            foreach (var reminder in b.Reminders.OrderByDescending(r => r.At))
            {
                card.OpenElement(170, "div");
                card.AddAttribute(171, "class", "hk-hist");
                card.OpenElement(172, "strong");
                card.AddContent(173, "Reminder ");
                // A failed reminder reads "Reminder not sent" followed by its stored error; a
                // successful one names the channel in brackets.
                card.AddContent(174, reminder.Ok ? "sent (" + reminder.Channel + ")" : "not sent");
                card.CloseElement();
                card.AddContent(175, reminder.Error is { } error ? " — " + error : "");
                card.OpenElement(176, "span");
                card.AddAttribute(177, "class", "ix-muted hk-small d-block");
                card.AddContent(178, reminder.At.ToLocalTime().ToString("ddd d MMM, HH:mm"));
                card.AddMarkupContent(179, " · ");
                card.AddContent(180, reminder.ByName);
                card.CloseElement();
                card.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Money card. Only the hire subtotal is computed here, as the sum of the line totals. Waiver,
    /// delivery, charges, discount, total, tax, paid and balance are all shown exactly as the
    /// booking carries them and are not recomputed on this page.
    /// </summary>
    private static void RenderMoney(RenderTreeBuilder builder, HireBookingDto b)
    {
        builder.OpenComponent<MudPaper>(186);
        builder.AddComponentParameter(187, "Class", "glass-card pa-5 mb-3");
        builder.AddComponentParameter(188, "Elevation", 0);
        builder.AddAttribute(189, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(190, "<h2 class=\"ix-section-title\">Money</h2>");
            card.OpenElement(191, "div");
            card.AddAttribute(192, "class", "hk-row");
            card.AddMarkupContent(193, "<span>Hire</span>");
            card.OpenElement(194, "span");
            card.AddAttribute(195, "class", "ix-num");
            // For example, two lines with totals of 60 and 45 give a Hire row of 105, formatted by
            // Money.F.
            card.AddContent(196, Money.F(b.Lines.Sum(l => l.LineTotal), 2));
            card.CloseElement();
            card.CloseElement();

            // The waiver, delivery and discount rows appear only for amounts above zero; a zero or
            // negative amount hides the row.
            if (b.WaiverAmount > 0)
            {
                card.OpenElement(197, "div");
                card.AddAttribute(198, "class", "hk-row");
                card.OpenElement(199, "span");
                card.AddContent(200, "Damage waiver (");
                // The "0.##" format drops trailing zeros, so 10 shows as "10%" and 12.5 as
                // "12.5%".
                card.AddContent(201, b.WaiverPercent.ToString("0.##"));
                card.AddContent(202, "%)");
                card.CloseElement();
                card.OpenElement(203, "span");
                card.AddAttribute(204, "class", "ix-num");
                card.AddContent(205, Money.F(b.WaiverAmount, 2));
                card.CloseElement();
                card.CloseElement();
            }

            if (b.DeliveryFee > 0)
            {
                card.OpenElement(206, "div");
                card.AddAttribute(207, "class", "hk-row");
                card.AddMarkupContent(208, "<span>Delivery &amp; collection</span>");
                card.OpenElement(209, "span");
                card.AddAttribute(210, "class", "ix-num");
                card.AddContent(211, Money.F(b.DeliveryFee, 2));
                card.CloseElement();
                card.CloseElement();
            }

            // Each extra charge gets its own row with its reason. No amount is checked, so every
            // charge in the list shows.
            foreach (var charge in b.Charges)
            {
                card.OpenElement(212, "div");
                card.AddAttribute(213, "class", "hk-row hk-charge");
                card.OpenElement(214, "span");
                card.AddContent(215, charge.Reason);
                card.CloseElement();
                card.OpenElement(216, "span");
                card.AddAttribute(217, "class", "ix-num");
                card.AddContent(218, Money.F(charge.Amount, 2));
                card.CloseElement();
                card.CloseElement();
            }

            if (b.DiscountAmount > 0)
            {
                card.OpenElement(219, "div");
                card.AddAttribute(220, "class", "hk-row");
                card.OpenElement(221, "span");
                card.AddContent(222, "Discount");
                card.AddContent(223, b.DiscountReason is { } reason ? " · " + reason : "");
                card.CloseElement();
                card.OpenElement(224, "span");
                card.AddAttribute(225, "class", "ix-num");
                // A positive DiscountAmount displays as a minus sign followed by the formatted
                // amount.
                card.AddMarkupContent(226, "−");
                card.AddContent(227, Money.F(b.DiscountAmount, 2));
                card.CloseElement();
                card.CloseElement();
            }

            card.OpenElement(228, "div");
            card.AddAttribute(229, "class", "hk-row hk-total");
            card.AddMarkupContent(230, "<span>Total</span>");
            card.OpenElement(231, "span");
            card.AddAttribute(232, "class", "ix-num");
            card.AddContent(233, Money.F(b.Total, 2));
            card.CloseElement();
            card.CloseElement();

            card.OpenElement(235, "div");
            card.AddAttribute(236, "class", "hk-row ix-muted hk-small");
            card.OpenElement(237, "span");
            // With tax-inclusive pricing the label is the tax name plus " included"; otherwise it
            // is just the tax name, or empty when the locale has none. The amount shows even when
            // it is zero.
            card.AddContent(238, PosLocale.Current.TaxInclusive
                ? PosLocale.Current.TaxName + " included"
                : PosLocale.Current.TaxName ?? "");
            card.CloseElement();
            card.OpenElement(239, "span");
            card.AddAttribute(240, "class", "ix-num");
            card.AddContent(241, Money.F(b.TaxAmount, 2));
            card.CloseElement();
            card.CloseElement();

            card.OpenElement(243, "div");
            card.AddAttribute(244, "class", "hk-row");
            card.AddMarkupContent(245, "<span>Paid</span>");
            card.OpenElement(246, "span");
            card.AddAttribute(247, "class", "ix-num");
            card.AddContent(248, Money.F(b.AmountPaid, 2));
            card.CloseElement();
            card.CloseElement();

            card.OpenElement(250, "div");
            // Colour class: the owing style when the booking is flagged as owing; the paid style
            // when the balance is zero or below; neither for a positive balance that is not
            // flagged as owing.
            card.AddAttribute(251, "class", "hk-row hk-bal " + (b.Owing ? "hk-owe" : b.Balance <= 0 ? "hk-paid" : ""));
            card.OpenElement(252, "span");
            // With DaysLate 2 and a positive balance the label reads "Owing · 2 days late", and
            // DaysLate 1 gives "1 day late". Otherwise it reads "Still to pay", even when the
            // balance is zero.
            card.AddContent(253, b.DaysLate > 0 && b.Balance > 0
                ? $"Owing · {b.DaysLate} day{(b.DaysLate == 1 ? "" : "s")} late"
                : "Still to pay");
            card.CloseElement();
            card.OpenElement(254, "span");
            card.AddAttribute(255, "class", "ix-num");
            card.AddContent(256, Money.F(b.Balance, 2));
            card.CloseElement();
            card.CloseElement();

            // Payments are listed oldest first, unlike the history card. A refund is labelled
            // "Refund" and its amount gets a leading minus; any other payment uses its note, or
            // "Payment" when it has none.
            foreach (var payment in b.Payments.OrderBy(p => p.At))
            {
                card.OpenElement(257, "div");
                card.AddAttribute(258, "class", "hk-row hk-small ix-muted");
                card.OpenElement(259, "span");
                card.AddContent(260, payment.IsRefund ? "Refund" : payment.Note ?? "Payment");
                card.AddMarkupContent(261, " · ");
                card.AddContent(262, payment.Method);
                card.AddMarkupContent(263, " · ");
                // Shows the date only, in local time; the time of day is not shown.
                card.AddContent(264, payment.At.ToLocalTime().ToString("d MMM"));
                card.CloseElement();
                card.OpenElement(265, "span");
                card.AddAttribute(266, "class", "ix-num");
                card.AddContent(267, payment.IsRefund ? "−" : "");
                card.AddContent(268, Money.F(payment.Amount, 2));
                card.CloseElement();
                card.CloseElement();
            }

            // Link to the sale record, shown once the booking has a sale id. The label uses the
            // sale number and the link uses the id.
            if (b.SaleTransactionId is { } saleId)
            {
                card.OpenComponent<MudButton>(269);
                card.AddComponentParameter(270, "Variant", Variant.Text);
                card.AddComponentParameter(271, "Size", Size.Small);
                card.AddComponentParameter(272, "Href", "/admin/transactions/" + saleId);
                card.AddComponentParameter(273, "StartIcon", ReceiptIcon);
                card.AddComponentParameter(274, "Class", "mt-2");
                card.AddAttribute(275, "ChildContent", (RenderFragment)(c =>
                {
                    c.AddContent(276, "Sale ");
                    c.AddContent(277, b.SaleTransactionNumber);
                }));
                card.CloseComponent();
            }

            card.OpenComponent<MudText>(278);
            card.AddComponentParameter(279, "Typo", Typo.caption);
            card.AddComponentParameter(280, "Class", "ix-muted d-block mt-2");
            card.AddAttribute(281, "ChildContent", (RenderFragment)(c =>
                c.AddContent(282, "The booking becomes a sale when the equipment is back and paid in full. Money before that is a deposit: in the drawer, not revenue yet.")));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Customer card: name, phone (or "No phone" when null, while an empty string shows blank), and
    /// a link to the customer's profile page by CustomerId.
    /// </summary>
    private static void RenderCustomer(RenderTreeBuilder builder, HireBookingDto b)
    {
        builder.OpenComponent<MudPaper>(284);
        builder.AddComponentParameter(285, "Class", "glass-card pa-5");
        builder.AddComponentParameter(286, "Elevation", 0);
        builder.AddAttribute(287, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(288, "<h2 class=\"ix-section-title\">Customer</h2>");
            card.OpenElement(289, "div");
            card.AddAttribute(290, "class", "fw-700");
            card.AddContent(291, b.CustomerName);
            card.CloseElement();
            card.OpenElement(293, "div");
            card.AddAttribute(294, "class", "ix-muted");
            card.AddContent(295, b.CustomerPhone ?? "No phone");
            card.CloseElement();
            card.OpenComponent<MudButton>(297);
            card.AddComponentParameter(298, "Variant", Variant.Text);
            card.AddComponentParameter(299, "Size", Size.Small);
            card.AddComponentParameter(300, "Href", "/admin/customers/" + b.CustomerId);
            card.AddComponentParameter(301, "EndIcon", ChevronIcon);
            card.AddComponentParameter(302, "Class", "mt-1 ml-n2");
            card.AddAttribute(303, "ChildContent", (RenderFragment)(c => c.AddContent(304, "Customer profile")));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
