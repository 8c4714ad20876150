namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Whether the device has internet, and when that changes.</summary>
public interface IConnectivityService
{
    bool IsOnline { get; }
    event Action<bool>? OnConnectivityChanged;
}
