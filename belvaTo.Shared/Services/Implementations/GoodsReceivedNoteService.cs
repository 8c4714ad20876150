/*
 * Wraps the goods-received-note API: listing turns a null payload into an empty list, creation
 * returns the note or null, and confirmation returns the server's success flag.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class GoodsReceivedNoteService(IGoodsReceivedNoteApi api) : IGoodsReceivedNoteService
{
    public async Task<List<GoodsReceivedNoteDto>> GetByShopAsync(string shopId) => (await api.GetByShopAsync(shopId)).Data ?? [];

    public Task<GoodsReceivedNoteDto?> CreateAsync(CreateGrnRequest request) => ApiCalls.DataOrNullAsync(() => api.CreateAsync(request));

    public async Task<bool> ConfirmAsync(string grnId)
    {
        // A Refit ApiException, raised for an error status, becomes false; any other exception
        // still reaches the caller.
        try { return (await api.ConfirmAsync(grnId)).Success; }
        catch (Refit.ApiException) { return false; }
    }
}
