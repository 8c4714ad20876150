namespace belvaTo.Shared.Payments;

/// <summary>Takes a card payment on the card machine paired to this till.</summary>
public sealed class CardMachineClient
{
}
