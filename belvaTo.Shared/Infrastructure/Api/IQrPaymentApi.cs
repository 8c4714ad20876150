namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>QR-code payments at the till.</summary>
public interface IQrPaymentApi
{
}
