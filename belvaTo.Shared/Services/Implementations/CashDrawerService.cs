using System.Text.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

public sealed class CashDrawerService(ICashDrawerApi api, SQLiteAsyncConnection db, UserSession session) : ICashDrawerService
{
    public async Task<CashDrawerDto?> GetActiveAsync(string userId)
    {
        if (string.IsNullOrEmpty(session.ShopId)) return null;
        var res = await api.GetActiveAsync(session.ShopId, userId);
        return res.Success ? res.Data : null;
    }

    public async Task<List<LocalCashMovement>> GetLocalMovementsAsync(string drawerId)
    {
        await db.CreateTableAsync<LocalCashMovement>();
        return await db.Table<LocalCashMovement>().Where(m => m.DrawerId == drawerId).OrderBy(m => m.CreatedAt).ToListAsync();
    }

    public async Task<(bool Ok, string? Error)> RecordMovementOfflineFirstAsync(CashMovementRequest request, string managerId, string managerName)
    {
        if (request.Amount <= 0) return (false, "Enter an amount above zero.");
        if (string.IsNullOrWhiteSpace(request.DrawerId)) return (false, "No drawer is open.");
        var clientRef = request.ClientRef ?? Guid.NewGuid().ToString("N");
        var movement = new LocalCashMovement
        {
            Id = clientRef, ShopId = session.ShopId ?? "", DrawerId = request.DrawerId, MovementType = request.MovementType,
            Amount = request.Amount, IsOutflow = request.IsOutflow, Reason = request.Reason, ByName = managerName,
        };
        await db.CreateTableAsync<LocalCashMovement>();
        await db.CreateTableAsync<SyncQueueEntity>();
        await db.InsertAsync(movement);
        var queued = new SyncQueueEntity
        {
            ShopId = movement.ShopId, EntityType = "CashMovement", EntityId = movement.Id, Operation = "Create",
            PayloadJson = JsonSerializer.Serialize(request with { ClientRef = clientRef }, RefitDefaults.Json),
        };
        await db.InsertAsync(queued);
        try
        {
            var res = await api.RecordMovementAsync(request.DrawerId, request with { ClientRef = clientRef });
            if (res.Success)
            {
                movement.IsSynced = true;
                await db.UpdateAsync(movement);
                await db.DeleteAsync(queued);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or Refit.ApiException)
        {
            // Kept and queued: the sync pass sends it once the server is back.
        }
        return (true, null);
    }
}
