namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The ledger of tabs paid over time.</summary>
public interface ITabLedgerApi
{
}
