/*
 * Sends dine events from server code through the hub context, to the same per-shop group and
 * client method that SmartDineHub uses, without needing a hub connection.
 */
using Microsoft.AspNetCore.SignalR;
using belvaTo.Admin.Shared.Hubs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Infrastructure;

public class SmartDineHubNotifier : ISmartDineHubNotifier
{
    private readonly IHubContext<SmartDineHub> _hubContext;

    public SmartDineHubNotifier(IHubContext<SmartDineHub> hubContext)
    {
        _hubContext = hubContext;
    }

    public Task NotifyAsync(string shopId, string eventType, string orderJson)
    {
        return _hubContext.Clients.Group($"shop:{shopId}")
            .SendAsync("ReceiveDineEvent", eventType, orderJson);
    }
}
