namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Receipts of sales: view, send, print.</summary>
public interface IReceiptApi
{
}
