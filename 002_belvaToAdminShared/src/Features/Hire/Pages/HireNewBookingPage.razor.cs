/*
 * Creates a hire booking from a Blazor page: the user picks a customer, a date range and free
 * assets, sets delivery, waiver, discount and an optional deposit, then submits. Availability is
 * re-read from the hire service whenever a date changes, and each read drops picks that are no
 * longer free for the whole period. Prices are computed properties, so they are recalculated from
 * the picked assets and form fields on every render. One operation id per page instance is sent
 * with the booking and prefixes the deposit's id.
 */
using belvaTo.Admin.Shared.Features.Customers.Dialogs;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Pages;

public partial class HireNewBookingPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private ICustomerService Customers { get; set; } = null!;
    [Inject] private IHireService Hire { get; set; } = null!;

    /// <summary>An asset picked on the availability page arrives preselected when it is free.</summary>
    [SupplyParameterFromQuery] public string? Asset { get; set; }
    [SupplyParameterFromQuery] public string? CustomerId { get; set; }

    private List<CustomerDto> _found = new();
    private CustomerDto? _customer;
    private string _custQuery = "";

    private DateTime? _start = DateTime.Today;
    private DateTime? _end = DateTime.Today;
    private string _address = "";
    private List<HireAvailabilityDto>? _avail;
    private readonly HashSet<string> _picked = new();
    /// <summary>
    /// Made once per page instance, so repeated submits from the same page send the same operation
    /// id, and the deposit id is always "&lt;op&gt;:deposit".
    /// </summary>
    private readonly string _op = Guid.NewGuid().ToString("N");

    private decimal _delivery;
    private decimal _discount;
    private string _discountReason = "";
    private decimal _deposit;
    private string _method = "Cash";
    private decimal _waiverPercent;
    private bool _waiver;

    private bool _saving;
    private string? _availError, _formError;

    private string ShopId => Session.ShopId ?? "";

    /// <summary>Payment methods a deposit can be paid with, leaving out on-account.</summary>
    private IEnumerable<PaymentMethodDto> Methods =>
        PosLocale.Current.PaymentMethodsOrDefault.Where(m => m.Category != "OnAccount");

    /// <summary>Calendar days, inclusive.</summary>
    private int Days =>
        _start is { } a && _end is { } b && b >= a ? (int)(b.Date - a.Date).TotalDays + 1 : 1;

    /// <summary>
    /// Picks are stored as ids, so an id missing from the current availability list adds nothing to
    /// the prices.
    /// </summary>
    private IEnumerable<HireAvailabilityDto> PickedAssets =>
        (_avail ?? []).Where(a => _picked.Contains(a.AssetId));

    /// <summary>Rent before extras and discount.</summary>
    private decimal Rental => PickedAssets.Sum(a => a.DailyRate * Days);
    /// <summary>
    /// Only the rent is charged waiver, and halves round up: a rent of 12.25 at 10% gives 1.225,
    /// which becomes 1.23.
    /// </summary>
    private decimal Waiver => _waiver ? Math.Round(Rental * _waiverPercent / 100m, 2, MidpointRounding.AwayFromZero) : 0m;
    private decimal Subtotal => Rental + Waiver + _delivery;
    /// <summary>
    /// The discount is capped at the subtotal, so a subtotal of 80 with a discount of 100 gives 0.
    /// </summary>
    private decimal Total => Math.Max(0m, Subtotal - Math.Min(_discount, Subtotal));
    /// <summary>
    /// Uses the default rounding to even, unlike the waiver: a total of 0.25 halves to 0.125, which
    /// rounds to 0.12.
    /// </summary>
    private decimal Half => Math.Round(Total / 2m, 2);

    private static bool Free(HireAvailabilityDto a) => a.FreeAllPeriod;

    /// <summary>
    /// Workshop status takes priority over bookings; otherwise the first held day and its booking
    /// number are shown, and the status label is used when nothing is held.
    /// </summary>
    private static string WhyBusy(HireAvailabilityDto a)
    {
        if (a.Status == "Workshop") return "In the workshop";
        var first = a.Held.FirstOrDefault();
        return first is null ? a.StatusLabel : $"Booked {first.Day:d MMM} ({first.BookingNumber})";
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The deposit method starts as the first method that isn't on-account, or Cash if there
        // are none.
        _method = Methods.FirstOrDefault()?.Name ?? "Cash";
        if (!string.IsNullOrEmpty(CustomerId))
            _customer = await Customers.GetByIdAsync(CustomerId);

        var settings = await Hire.GetSettingsAsync(ShopId);
        // If the settings read fails, the waiver stays at 0 percent and the page still loads.
        _waiverPercent = settings.Data?.WaiverPercent ?? 0m;
        // Availability must be loaded before the preselect below, because that step looks up the
        // asset in it.
        await LoadAvailabilityAsync();

        // Arriving from availability with one pick — preselect it if it is free.
        if (!string.IsNullOrEmpty(Asset) &&
            _avail?.FirstOrDefault(a => a.AssetId == Asset) is { } one && Free(one))
            _picked.Add(one.AssetId);
    }

    private async Task StartChanged(DateTime? d)
    {
        _start = d;
        // Moves the end forward to the start so the range can't be reversed from this side.
        if (_end is { } e && d is { } s && e < s) _end = d;
        await LoadAvailabilityAsync();
    }

    /// <summary>
    /// This handler doesn't check the order; Days treats a reversed range as one day.
    /// </summary>
    private async Task EndChanged(DateTime? d) { _end = d; await LoadAvailabilityAsync(); }

    /// <summary>Re-read the picture once both dates are set, and drop a pick that no longer fits.</summary>
    private async Task LoadAvailabilityAsync()
    {
        // Until both dates are set, the previous list and picks stay as they are.
        if (_start is null || _end is null) return;
        _availError = null;
        var r = await Hire.GetAvailabilityAsync(
            ShopId, DateOnly.FromDateTime(_start.Value), DateOnly.FromDateTime(_end.Value));
        if (!r.Ok) { _availError = r.Error; return; }
        _avail = r.Data ?? [];
        // Keeps an id only if it is still listed and free for the whole period.
        _picked.RemoveWhere(id => _avail.FirstOrDefault(a => a.AssetId == id) is not { FreeAllPeriod: true });
    }

    private void Toggle(HireAvailabilityDto a)
    {
        // A picked asset is always removed, but an asset is added only when it is free, so a busy
        // asset can be unpicked but never picked.
        if (!_picked.Remove(a.AssetId) && Free(a))
            _picked.Add(a.AssetId);
    }

    private async Task FindCustomerAsync()
    {
        var q = _custQuery.Trim();
        if (q.Length < 2) { _found.Clear(); return; }
        try
        {
            var digits = new string(q.Where(char.IsDigit).ToArray());
            // The query counts as a phone number when it has at least four digits and no letters,
            // so "0412 345" searches by phone and "Ann 12" searches by name. A phone search
            // returns at most one customer, and results are capped at six.
            _found = (digits.Length >= 4 && digits.Length == q.Count(char.IsLetterOrDigit)
                    ? (await Customers.SearchByPhoneAsync(q, ShopId) is { } c ? new() { c } : [])
                    : await Customers.SearchByNameAsync(q, ShopId))
                .Take(6).ToList();
        }
        catch { _found = []; }
    }

    private async Task NewCustomerAsync()
    {
        var dialog = await Dialogs.ShowAsync<CustomerFormDialog>("New customer",
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        // Cancelling or closing the dialog keeps the current customer.
        if (result is { Canceled: false } && result.Data is CustomerDto c)
            _customer = c;
    }

    private async Task CreateAsync()
    {
        _formError = null;
        // Returns without a message when required inputs are missing.
        if (_customer is null || _picked.Count == 0 || _start is null || _end is null) return;
        if (_discount > 0m && string.IsNullOrWhiteSpace(_discountReason))
        { _formError = "Say why there is a discount."; return; }
        if (_deposit > Total) { _formError = "The deposit is more than the booking."; return; }

        _saving = true;
        // A deposit of zero or less sends no payment.
        var payment = _deposit <= 0m ? null
            : new HirePaymentInput($"{_op}:deposit", _deposit, _method, null, Session.ActiveDrawerId);
        var r = await Hire.CreateAsync(ShopId, new HireCreateInput(
            _op, _customer.Id,
            DateOnly.FromDateTime(_start.Value), DateOnly.FromDateTime(_end.Value),
            [.. _picked],
            string.IsNullOrWhiteSpace(_address) ? null : _address.Trim(),
            null, null,
            _delivery, _waiver,
            _discount, _discount > 0m ? _discountReason.Trim() : null,
            payment, null));
        _saving = false;

        if (!r.Ok || r.Data is null)
        {
            _formError = r.Error ?? "The booking wasn't saved.";
            // Reloads availability so assets that became busy drop out of the picks before the
            // next attempt.
            await LoadAvailabilityAsync();
            return;
        }
        Snackbar.Add($"Booked {r.Data.BookingNumber} for {r.Data.CustomerName}",
            Severity.Success);
        Nav.NavigateTo($"/admin/hire/bookings/{r.Data.Id}?created=1");
    }
}
