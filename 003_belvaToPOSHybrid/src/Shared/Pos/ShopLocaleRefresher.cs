using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Sync;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>Reads the shop's locale (money, tax) from the cloud and puts it in force on the till.</summary>
public sealed class ShopLocaleRefresher(IAuthApi api, ISyncBootstrapper bootstrapper, UserSession session, AppState state)
{
    /// <summary>Raised when a fresh locale (payment methods, tax) is in force.</summary>
    public event Action? Changed;

    public async Task RefreshAsync()
    {
        if (!session.IsAuthenticated || !state.IsOnline) return;
        try
        {
            var res = await api.GetLocaleAsync();
            if (!res.Success || res.Data is null) return;
            await bootstrapper.PublishLocaleAsync(res.Data);
            state.NotifyStateChanged();
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or Refit.ApiException)
        {
            // Offline or the server is away: the locale already in force stays.
        }
    }
}
