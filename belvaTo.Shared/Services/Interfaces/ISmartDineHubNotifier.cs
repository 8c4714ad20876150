namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Tells a shop's kitchen and floor screens that a dine order changed.</summary>
public interface ISmartDineHubNotifier
{
    Task NotifyAsync(string shopId, string eventType, string orderJson);
}
