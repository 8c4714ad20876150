using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace belvaTo.Shared.Services.Implementations;

/// <summary>Lives for the app; each pass borrows the sync queue's scoped service.</summary>
public sealed class OfflineSyncService(IServiceScopeFactory scopes, UserSession session) : IOfflineSyncService
{
    public async Task<int> SyncAllAsync()
    {
        using var scope = scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ISyncService>().SyncAsync(session.ShopId);
    }
}
