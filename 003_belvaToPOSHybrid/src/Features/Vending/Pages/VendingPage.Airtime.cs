using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.POS.Hybrid.Features.Vending.Pages;

/// <summary>
/// Vending — sell airtime or an electricity token to a customer.
///
/// The clerk picks a product, enters the customer's phone number or meter
/// number and an amount, and sells. The result shows the provider reference
/// and, where one is returned, the voucher PIN or electricity token for the
/// clerk to hand over.
/// </summary>
[Route("/vending")]
public partial class VendingPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private UserSession State { get; set; } = default!;
    [Inject] private IVendingService VendingService { get; set; } = default!;

    // ── Airtime ─────────────────────────────────────────────────────────────
    private string _airtimePhone = "";
    /// <summary>
    /// This must equal one of the network option values in the select.
    /// </summary>
    private string _network = "MTN";

    // ── Electricity ─────────────────────────────────────────────────────────
    private string _meterNumber = "";

    // ── Shared ──────────────────────────────────────────────────────────────
    private decimal _airtimeAmount;
    /// <summary>
    /// Both amounts stay 0 until a preset is tapped, and 0 keeps that sell button disabled.
    /// </summary>
    private decimal _electricityAmount;
    private VendResult? _lastResult;
    /// <summary>
    /// 0 shows airtime; any other value shows electricity.
    /// </summary>
    private int _tab;
    private bool _busy;

    protected override void OnInitialized()
    {
        // Vending is only offered in some countries; a shop elsewhere is sent
        // back to the till.
        if (!CountryFeatures.For(State, "vending"))
        {
            Ui.Warn("Airtime and power are not available in your country yet.");
            // replace: true keeps this page out of back-navigation history.
            Nav.NavigateTo("/pos", forceLoad: false, replace: true);
        }
    }

    /// The shop's dialling code, shown in front of the customer-number field,
    /// resolved from the shop's country.
    private PhoneNumbers.Country Dial =>
        PhoneNumbers.For(State.Locale?.CountryIsoCode);

    private string _shopId => State.CurrentShopId ?? "";

    // Airtime
    private async Task SellAirtime()
    {
        // One busy flag covers both products, so a repeated tap, or a sale on the other tab, is
        // dropped while a sale is in flight. This check runs even before the disabled button
        // re-renders.
        if (_busy) return;
        _busy = true;
        try
        {
            // Spaces are stripped, and the dialling code is only shown, never sent.
            var sale = await VendingService.SellAirtimeAsync(_shopId, new SellAirtimeRequest(
                CustomerPhone: _airtimePhone.Replace(" ", ""),
                Network: _network,
                AmountRand: _airtimeAmount,
                SaleItemId: null));

            // A null sale, or a throw, leaves _lastResult unchanged, so any earlier sale's result
            // stays on screen.
            if (sale is not null)
            {
                _lastResult = new VendResult("Airtime", sale.VoucherPin, sale.ProviderReference);
                Ui.Success($"{Money.F0(_airtimeAmount)} {_network} airtime sent to {Dial.DialCode}{_airtimePhone}");
            }
            else
            {
                Ui.Error("Airtime was not sold. Check the connection and try again.");
            }
        }
        catch (Exception ex)
        {
            Ui.Error("Airtime was not sold: " + belvaTo.Shared.Infrastructure.UserMessages.ToUserMessage(ex));
        }
        finally
        {
            // This is reset in finally so the sell buttons come back after a null result or an
            // exception too.
            _busy = false;
        }
    }

    // Electricity
    private async Task SellElectricity()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var sale = await VendingService.SellElectricityAsync(_shopId, new SellElectricityRequest(
                MeterNumber: _meterNumber,
                AmountRand: _electricityAmount,
                SaleItemId: null));

            if (sale is not null)
            {
                _lastResult = new VendResult("Electricity", sale.ElectricityToken, sale.ProviderReference);
                Ui.Success($"Electricity token dispensed for meter {_meterNumber}");
            }
            else
            {
                Ui.Error("Electricity was not sold. Check the meter number and try again.");
            }
        }
        catch (Exception ex)
        {
            Ui.Error("Electricity was not sold: " + belvaTo.Shared.Infrastructure.UserMessages.ToUserMessage(ex));
        }
        finally
        {
            _busy = false;
        }
    }

    // The result shown after a sale. `Token` is the voucher PIN or electricity
    // token to give to the customer.
    private record VendResult(string Type, string? Token, string? Ref);
}
