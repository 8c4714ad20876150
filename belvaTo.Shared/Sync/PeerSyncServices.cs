using System.Text.Json;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace belvaTo.Shared.Sync;

/// <summary>Runs device-to-device sync sessions and tells listeners what each moved.</summary>
public sealed class PeerSyncService : IPeerSyncService
{
    public event Action<PeerSyncResult>? OnSessionCompleted;

    /// <summary>Reports a finished session to the listeners.</summary>
    public void Completed(PeerSyncResult result) => OnSessionCompleted?.Invoke(result);
}

/// <summary>Tells listeners about each peer-sync session once started.</summary>
public sealed class PeerSyncCoordinator(PeerSyncService sessions) : IPeerSyncCoordinator
{
    public bool IsRunning { get; private set; }
    public event Action<PeerSyncResult>? OnSynced;

    public Task StartAsync()
    {
        if (IsRunning) return Task.CompletedTask;
        IsRunning = true;
        sessions.OnSessionCompleted += r => OnSynced?.Invoke(r);
        return Task.CompletedTask;
    }
}

/// <summary>Keeps the shop's locale in the device store and applies its money symbol.</summary>
public sealed class SyncBootstrapper(IStorageService storage, UserSession session) : ISyncBootstrapper
{
    public const string LocaleKey = "shop_locale";

    public async Task PublishLocaleAsync(ShopLocaleDto locale)
    {
        await storage.SetAsync(LocaleKey, JsonSerializer.Serialize(locale));
        session.Locale = locale;
        PosLocale.Current = locale;
        AppCulture.Apply(locale.CurrencySymbol);
    }
}

/// <summary>Keep-alive for platforms that need no foreground service: keeps the last status line.</summary>
public sealed class NoSyncKeepAlive : ISyncKeepAlive
{
    public string? Status { get; private set; }
    public void Update(string status) => Status = status;
}

public static class PeerSyncServiceCollectionExtensions
{
    /// <summary>Registers peer sync, the cloud-sync policy and the locale bootstrapper.</summary>
    public static IServiceCollection AddPeerSync(this IServiceCollection services, ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
        services.AddSingleton<PeerSyncService>();
        services.AddSingleton<IPeerSyncService>(sp => sp.GetRequiredService<PeerSyncService>());
        services.AddSingleton<IPeerSyncCoordinator, PeerSyncCoordinator>();
        services.Add(new ServiceDescriptor(typeof(ISyncBootstrapper), typeof(SyncBootstrapper), lifetime));
        services.AddSingleton<ICloudSyncPolicy, CloudSyncPolicy>();
        services.AddSingleton<ISyncKeepAlive, NoSyncKeepAlive>();
        return services;
    }
}
