namespace belvaTo.Admin.Shared.Features.SupplierPayments;

/// <summary>How a supplier is paid; till cash comes out of an open drawer.</summary>
public static class SupplierPaymentMethods
{
    public static readonly (string Value, string Label)[] All =
    [
        ("Bank", "Bank transfer (EFT)"),
        ("TillCash", "Cash from a till drawer"),
        ("Cash", "Cash from the safe"),
        ("Card", "Card"),
    ];
}
