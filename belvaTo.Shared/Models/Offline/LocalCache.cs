using SQLite;

namespace belvaTo.Shared.Models.Offline;

/// <summary>Refreshing a device cache table from the cloud's copy.</summary>
public static class LocalCache
{
    /// <summary>
    /// Replaces a shop's rows of <typeparamref name="T"/> with <paramref name="rows"/>. Rows changed
    /// on this device and still queued as <paramref name="entityType"/> stay as they are, so a
    /// pull never undoes an edit that has not been pushed yet.
    /// </summary>
    public static async Task ReplaceShopRowsAsync<T>(SQLiteAsyncConnection db, string shopId, string entityType, IEnumerable<T> rows) where T : new()
    {
        await db.CreateTableAsync<T>();
        await db.CreateTableAsync<SyncQueueEntity>();
        await db.RunInTransactionAsync(c =>
        {
            c.Execute($"DELETE FROM {typeof(T).Name} WHERE ShopId = ? AND Id NOT IN (SELECT EntityId FROM SyncQueueEntity WHERE EntityType = ?)", shopId, entityType);
            // What the delete kept are the queued rows; the cloud's copy of those is skipped.
            foreach (var row in rows) c.Insert(row, "OR IGNORE");
        });
    }

    /// <summary>Queues a record changed on this device for the next sync pass.</summary>
    public static async Task QueueAsync(SQLiteAsyncConnection db, string shopId, string entityType, string entityId, string operation, string payloadJson)
    {
        await db.CreateTableAsync<SyncQueueEntity>();
        await db.InsertAsync(new SyncQueueEntity { ShopId = shopId, EntityType = entityType, EntityId = entityId, Operation = operation, PayloadJson = payloadJson });
    }
}
