namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Mobile-money payments.</summary>
public interface IMobileMoneyService
{
}
