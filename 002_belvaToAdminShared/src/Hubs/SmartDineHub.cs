using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace belvaTo.Admin.Shared.Hubs;

public class SmartDineHub : Hub
{
    /// <summary>
    /// Only a signed-in caller may send; the shop's screens join without signing in, and the
    /// server's own events go out through <see cref="Infrastructure.SmartDineHubNotifier"/>.
    /// </summary>
    [Authorize]
    public async Task BroadcastDineEvent(string shopId, string eventType, string orderJson)
    {
        await Clients.Group($"shop:{shopId}")
            .SendAsync("ReceiveDineEvent", eventType, orderJson);
    }

    public async Task JoinShop(string shopId)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, $"shop:{shopId}");
    }

    public async Task LeaveShop(string shopId)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, $"shop:{shopId}");
    }
}
