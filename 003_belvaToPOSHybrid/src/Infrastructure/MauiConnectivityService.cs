/*
 * Reports whether the device has internet access through MAUI's connectivity API, and forwards
 * each platform change as a bool.
 */
using belvaTo.Shared.Services.Interfaces;
using Microsoft.Maui.Networking;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>Internet access as the platform reports it, and its changes.</summary>
public sealed class MauiConnectivityService : IConnectivityService
{
    public MauiConnectivityService()
    {
        // True only when access is full Internet; limited or local access reports false.
        Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged += (_, e) =>
            OnConnectivityChanged?.Invoke(e.NetworkAccess == NetworkAccess.Internet);
    }

    public bool IsOnline => Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == NetworkAccess.Internet;

    public event Action<bool>? OnConnectivityChanged;
}
