/*
 * Replaces the device's local copy of a shop's staff with the cloud list, storing each profile as
 * JSON.
 */
using System.Text.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

public sealed class StaffDirectory(IStaffApi api, SQLiteAsyncConnection db) : IStaffDirectory
{
    public async Task SyncWithCloudAsync(string shopId)
    {
        var res = await api.GetByShopAsync(shopId);
        // A failed fetch or missing Data returns before the table is touched, so the last stored
        // copy stays.
        if (!res.Success || res.Data is null) return;
        await db.CreateTableAsync<LocalStaffProfile>();
        var now = DateTime.UtcNow;
        // The delete and the inserts share one transaction, so if an insert throws, the delete is
        // rolled back as well.
        await db.RunInTransactionAsync(c =>
        {
            c.Execute("DELETE FROM LocalStaffProfile WHERE ShopId = ?", shopId);
            foreach (var s in res.Data)
                c.Insert(new LocalStaffProfile { Id = s.Id, ShopId = shopId, Json = JsonSerializer.Serialize(s), UpdatedAt = now });
        });
    }
}
