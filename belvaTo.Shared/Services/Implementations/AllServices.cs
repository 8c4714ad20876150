using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class AllServices(IQrPaymentService qrPayment) : IAllServices
{
    public IQrPaymentService QrPayment => qrPayment;
}
