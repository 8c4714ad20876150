/*
 * SignalR hub that groups connections per shop under the name "shop:" plus the shop id, so a dine
 * event sent to that group reaches only the connections that joined it.
 */
using Microsoft.AspNetCore.SignalR;

namespace belvaTo.Admin.Shared.Hubs;

public class SmartDineHub : Hub
{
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
