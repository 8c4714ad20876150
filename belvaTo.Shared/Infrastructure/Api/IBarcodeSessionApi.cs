namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Phone-as-scanner sessions that send barcodes to a till.</summary>
public interface IBarcodeSessionApi
{
}
