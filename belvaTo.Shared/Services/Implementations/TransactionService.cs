/*
 * Records sales local-first. A sale goes to the cloud, and if the server cannot be reached it is
 * built on the till, stored in LocalTransaction and queued for a later sync. Accepted sales are
 * stored too and marked synced, and voids refresh the stored copy, so GetLocalAsync can list the
 * till's sales without the network. Listing, lookup and refunds go straight to the API.
 */
using System.Text.Json;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using Refit;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

public sealed class TransactionService(SQLiteAsyncConnection db, ITransactionApi api) : ITransactionService
{
    public async Task<LocalFirstResult> ProcessLocalFirstAsync(ProcessTransactionRequest request)
    {
        // Numbers the sale when the caller did not: T, then the UTC time as yyMMdd-HHmmss, then a
        // random 000–999. The number is fixed before the API call, so the queued copy carries the
        // same one.
        request = request with { TransactionNumber = request.TransactionNumber ?? $"T{DateTime.UtcNow:yyMMdd-HHmmss}-{Random.Shared.Next(1000):000}" };
        // The draft is built before the call so that both failure paths can return it.
        var tx = Draft(request);
        try
        {
            var res = await api.ProcessAsync(request);
            // On success, only the server's version is stored, marked synced.
            if (res.Success && res.Data is { } saved)
            {
                await KeepAsync(saved, true);
                return new(saved, true, null);
            }
            // A reply without success is neither stored nor queued, and the draft comes back with
            // the server's message or a fallback.
            return new(tx, false, res.Message ?? "The sale was refused.");
        }
        catch (ApiException ex) when ((int)ex.StatusCode is >= 400 and < 500)
        {
            // Only ApiExceptions with a 4xx status land here, and the sale is neither stored nor
            // queued. Other status codes fall to the next catch and are treated as the server
            // being away.
            return new(tx, false, ex.ToUserMessage());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            // Offline or the server is away: the sale stands on the till and goes with the next sync.
            await KeepAsync(tx, false);
            // Queues the request itself, not the draft, under the draft's Id, which is the
            // request's Id, so the later push carries the same Id and number the till already
            // shows.
            await LocalCache.QueueAsync(db, request.ShopId, "Transaction", tx.Id, "Create", JsonSerializer.Serialize(request, RefitDefaults.Json));
            // False with a null error tells the caller the sale stands offline rather than being
            // refused.
            return new(tx, false, null);
        }
    }

    /// <summary>The sale as the till sees it before the cloud has it.</summary>
    private static TransactionDto Draft(ProcessTransactionRequest r)
    {
        // Quantity is rounded up for the item DTO, but the line total uses the exact quantity.
        // Example: 1.5 at 10.00 with a 1.00 discount per unit gives Quantity 2 and LineTotal (10 −
        // 1) × 1.5 = 13.50.
        var items = r.Items.Select(i => new TransactionItemDto
        {
            Id = Guid.NewGuid().ToString("N"), ProductId = i.ProductId, ProductName = i.ProductName, Quantity = (int)Math.Ceiling(i.Quantity),
            UnitPrice = i.UnitPrice, LineTotal = (i.UnitPrice - i.DiscountAmount) * i.Quantity,
        }).ToList();
        var total = items.Sum(i => i.LineTotal);
        // paid feeds the change amount: paying 50 on a 43.50 total gives 6.50 change, and
        // underpaying gives 0 rather than a negative.
        var paid = r.Payments.Sum(p => p.Amount);
        // A shop not registered for tax gets rate 0 and therefore no tax amount.
        var rate = PosLocale.Current.TaxRegistered ? PosLocale.Current.TaxRate : 0;
        // Tax is taken as included in the total: at 15, a total of 115.00 holds 115 × 15 / 115 =
        // 15.00. A paper-sale date, when set, replaces the transaction date, and more than one
        // payment shows as Split.
        return new TransactionDto
        {
            Id = r.Id, ShopId = r.ShopId, TransactionNumber = r.TransactionNumber!, TransactionDate = r.PaperSaleDate ?? r.TransactionDate,
            CustomerId = r.CustomerId, CashierId = r.UserId, CashierName = r.CashierName, Status = "Completed",
            PaymentMethod = r.Payments.Count == 1 ? r.Payments[0].PaymentMethod : "Split",
            Payments = r.Payments.Select(p => new PaymentDto { Method = p.PaymentMethod, Amount = p.Amount, Reference = p.Reference }).ToList(),
            ChangeAmount = Math.Max(0, paid - total), Subtotal = items.Sum(i => i.UnitPrice * i.Quantity), DiscountAmount = r.Items.Sum(i => i.DiscountAmount * i.Quantity),
            TotalAmount = total, TaxAmount = rate <= 0 ? 0 : Math.Round(total * rate / (100 + rate), 2), Items = items,
        };
    }

    /// <summary>
    /// InsertOrReplace means that saving the same sale again, as VoidAsync does after a sale was
    /// stored, replaces the row with that primary key rather than failing.
    /// </summary>
    private async Task KeepAsync(TransactionDto tx, bool synced)
    {
        await db.CreateTableAsync<LocalTransaction>();
        await db.InsertOrReplaceAsync(new LocalTransaction
        {
            Id = tx.Id, ShopId = tx.ShopId, TransactionDate = tx.TransactionDate, Json = JsonSerializer.Serialize(tx, RefitDefaults.Json),
            IsSynced = synced, UpdatedAt = DateTime.UtcNow,
        });
    }

    /// <summary>
    /// A failed or empty fetch gives a new, empty PagedResult instead of null.
    /// </summary>
    public async Task<PagedResult<TransactionDto>> GetByShopAsync(string shopId, DateTime? from = null, DateTime? to = null, int page = 1, int pageSize = 50)
        => await ApiCalls.DataOrNullAsync(() => api.GetByShopAsync(shopId, from, to, page: page, pageSize: pageSize)) ?? new();

    public Task<TransactionDto?> GetByIdAsync(string id) => ApiCalls.DataOrNullAsync(() => api.GetByIdAsync(id));

    public Task<(RefundResultDto? Result, string? Error)> RefundAsync(string transactionId, RefundRequest request)
        => ApiCalls.TryAsync(() => api.RefundAsync(transactionId, request));

    /// <summary>
    /// Searches by number through the shop listing and returns at most the first page of 50
    /// matches.
    /// </summary>
    public async Task<List<TransactionDto>> FindByNumberAsync(string shopId, string number)
        => (await ApiCalls.DataOrNullAsync(() => api.GetByShopAsync(shopId, number: number, pageSize: 50)))?.Items ?? [];

    public async Task<(bool Ok, string? Error)> VoidAsync(string transactionId, VoidRequest request)
    {
        var (voided, error) = await ApiCalls.TryAsync(() => api.VoidAsync(transactionId, request));
        if (voided is not null) await KeepAsync(voided, true); // the till's own copy, which its sales and cash-up read
        // Ok is true only when the API returned the voided sale, in which case the local copy has
        // already been refreshed.
        return (voided is not null, error);
    }

    /// <summary>
    /// Reads only this device's stored copies, newest first. With no fromDate every date qualifies,
    /// and take defaults to all rows.
    /// </summary>
    public async Task<List<TransactionDto>> GetLocalAsync(string shopId, DateTime? fromDate = null, int take = int.MaxValue)
    {
        await db.CreateTableAsync<LocalTransaction>();
        var from = fromDate ?? DateTime.MinValue;
        var rows = await db.Table<LocalTransaction>().Where(t => t.ShopId == shopId && t.TransactionDate >= from)
            .OrderByDescending(t => t.TransactionDate).Take(take).ToListAsync();
        return rows.Select(r =>
        {
            var tx = JsonSerializer.Deserialize<TransactionDto>(r.Json, RefitDefaults.Json)!;
            // The row's IsSynced, set by KeepAsync, overrides whatever the stored JSON holds.
            tx.IsSynced = r.IsSynced;
            return tx;
        }).ToList();
    }
}
