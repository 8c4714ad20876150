namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's services in one place, for pages that use many of them.</summary>
public interface IAllServices
{
    IQrPaymentService QrPayment { get; }
    ILaybyeService Laybye { get; }
}
