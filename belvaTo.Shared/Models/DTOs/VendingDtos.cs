namespace belvaTo.Shared.Models.DTOs;

/// <summary>Airtime for a phone on a network; the dialling code is left off the number.</summary>
public record SellAirtimeRequest(string CustomerPhone, string Network, decimal AmountRand, string? SaleItemId);

/// <summary>An electricity token for a prepaid meter.</summary>
public record SellElectricityRequest(string MeterNumber, decimal AmountRand, string? SaleItemId);

/// <summary>What the provider gave back: its reference, and the voucher PIN or electricity token for the customer.</summary>
public class VendingSaleDto
{
    public string ProviderReference { get; set; } = "";
    public string? VoucherPin { get; set; }
    public string? ElectricityToken { get; set; }
}
