namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Receipts of sales.</summary>
public interface IReceiptService
{
}
