namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The ledger of tabs paid over time.</summary>
public interface ITabLedgerService
{
}
