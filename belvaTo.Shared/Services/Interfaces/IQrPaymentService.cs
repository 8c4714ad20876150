namespace belvaTo.Shared.Services.Interfaces;

/// <summary>QR-code payments.</summary>
public interface IQrPaymentService
{
}
