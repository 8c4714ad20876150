namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Card machines paired to tills.</summary>
public interface ICardMachineApi
{
}
