// Stand-in for the cloud API's realtime hub: shops' devices join their shop's group and hear its events.
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.SignalR;

namespace belvaTo.Stubs.CloudApi;

public sealed class PosHub(Store store) : Hub
{
    public static string Group(string shopId) => $"shop:{shopId}";

    public override Task OnConnectedAsync()
    {
        var user = Api.FindCaller(store, Context.GetHttpContext()!);
        if (user is null)
        {
            Context.Abort();
            return Task.CompletedTask;
        }
        Context.Items["user"] = user;
        return base.OnConnectedAsync();
    }

    public Task JoinShop(string shopId)
    {
        var user = (StoredUser)Context.Items["user"]!;
        if (!user.IsPlatformAdmin && user.ShopId != shopId) throw new HubException("You don't have access to this shop.");
        return Groups.AddToGroupAsync(Context.ConnectionId, Group(shopId));
    }

    public Task LeaveShop(string shopId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, Group(shopId));

    /// <summary>A till's screen changed: kept as its latest, and sent on to the shop's group.</summary>
    public async Task PublishTillCart(TillCartSnapshotDto snapshot)
    {
        var user = (StoredUser)Context.Items["user"]!;
        if (user.ShopId is null) return;
        snapshot.ShopId = user.ShopId;
        snapshot.TillId = user.Id;
        lock (store.Gate) store.Shops[user.ShopId].TillCarts[snapshot.RegisterName] = snapshot;
        await Clients.Group(Group(user.ShopId)).SendAsync("ReceiveEvent", new { eventType = "till.cart", shopId = user.ShopId, payload = snapshot, at = DateTime.UtcNow });
    }

    /// <summary>The shop's tills as they last showed.</summary>
    public List<TillCartSnapshotDto> GetTillCarts()
    {
        var user = (StoredUser)Context.Items["user"]!;
        lock (store.Gate)
            return user.ShopId is { } id && store.Shops.TryGetValue(id, out var shop) ? [.. shop.TillCarts.Values] : [];
    }
}

/// <summary>Sends an event to everyone in a shop's group, in the envelope the apps read.</summary>
public sealed class ShopEvents(IHubContext<PosHub> hub)
{
    public Task PublishAsync(string shopId, string eventType, object payload) =>
        hub.Clients.Group(PosHub.Group(shopId)).SendAsync("ReceiveEvent", new { eventType, shopId, payload, at = DateTime.UtcNow });
}
