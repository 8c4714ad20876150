using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using SQLite;

namespace belvaTo.Shared.Services.Realtime;

/// <summary>One entry in the till's notification bell, kept on the device.</summary>
public class LocalNotification
{
    [PrimaryKey] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [Indexed] public string ShopId { get; set; } = "";
    /// <summary>"notice" (from a manager), "catalog" (products changed) or "stock".</summary>
    public string Kind { get; set; } = "notice";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>"normal" or "urgent".</summary>
    public string Priority { get; set; } = "normal";
    /// <summary>For catalogue changes: the products' names, comma-separated.</summary>
    public string? ProductNames { get; set; }
    /// <summary>Who caused it (the manager who sent a notice), when known.</summary>
    public string? ActorName { get; set; }
    public bool IsRead { get; set; }
    public DateTime OccurredAt { get; set; } = DateTime.UtcNow;
}

/// <summary>The till's notification bell: what arrived, what is unread.</summary>
public interface IPosNotificationCenter
{
    int UnreadCount { get; }
    /// <summary>Raised when a notification arrives.</summary>
    event Action<LocalNotification>? Arrived;
    /// <summary>Raised on any change, reads included.</summary>
    event Action? Changed;
    Task InitializeAsync(string shopId);
    Task AddAsync(LocalNotification notification);
    Task<List<LocalNotification>> ListAsync(int take);
    Task MarkReadAsync(string id);
    Task MarkAllReadAsync();
}

/// <summary>Keeps the bell's notifications in the device database, per shop.</summary>
public sealed class PosNotificationCenter(SQLiteAsyncConnection db) : IPosNotificationCenter
{
    private string _shopId = "";

    public int UnreadCount { get; private set; }
    public event Action<LocalNotification>? Arrived;
    public event Action? Changed;

    /// <summary>A manager's notice as a bell entry; the same notice always maps to the same entry.</summary>
    public static LocalNotification FromNotice(NoticeDto n) => new()
    {
        Id = "notice-" + n.Id, ShopId = n.ShopId, Kind = "notice", Title = n.Title, Body = n.Body,
        Priority = n.Priority, ActorName = n.AuthorName, OccurredAt = n.CreatedAt,
    };

    public async Task InitializeAsync(string shopId)
    {
        _shopId = shopId;
        await db.CreateTableAsync<LocalNotification>();
        await CountAsync();
    }

    /// <summary>Adds a notification once; one already kept (the same id) is left as it is.</summary>
    public async Task AddAsync(LocalNotification notification)
    {
        await db.CreateTableAsync<LocalNotification>();
        if (string.IsNullOrEmpty(notification.ShopId)) notification.ShopId = _shopId;
        if (await db.FindAsync<LocalNotification>(notification.Id) is not null) return;
        await db.InsertAsync(notification);
        await CountAsync();
        Arrived?.Invoke(notification);
    }

    public async Task<List<LocalNotification>> ListAsync(int take)
    {
        await db.CreateTableAsync<LocalNotification>();
        return await db.Table<LocalNotification>().Where(n => n.ShopId == _shopId)
            .OrderByDescending(n => n.OccurredAt).Take(take).ToListAsync();
    }

    public async Task MarkReadAsync(string id)
    {
        await db.ExecuteAsync("UPDATE LocalNotification SET IsRead = 1 WHERE Id = ?", id);
        await CountAsync();
    }

    public async Task MarkAllReadAsync()
    {
        await db.ExecuteAsync("UPDATE LocalNotification SET IsRead = 1 WHERE ShopId = ?", _shopId);
        await CountAsync();
    }

    private async Task CountAsync()
    {
        UnreadCount = await db.Table<LocalNotification>().Where(n => n.ShopId == _shopId && !n.IsRead).CountAsync();
        Changed?.Invoke();
    }
}
