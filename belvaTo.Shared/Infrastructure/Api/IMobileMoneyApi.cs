namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Mobile-money payments at the till.</summary>
public interface IMobileMoneyApi
{
}
