using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

/// <summary>
/// Bundles the QrPayment and Laybye services into one injectable object that hands both out
/// unchanged.
/// </summary>
public sealed class AllServices(IQrPaymentService qrPayment, ILaybyeService laybye) : IAllServices
{
    public IQrPaymentService QrPayment => qrPayment;
    public ILaybyeService Laybye => laybye;
}
