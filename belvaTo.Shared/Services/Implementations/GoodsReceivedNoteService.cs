using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class GoodsReceivedNoteService(IGoodsReceivedNoteApi api) : IGoodsReceivedNoteService
{
    public async Task<List<GoodsReceivedNoteDto>> GetByShopAsync(string shopId) => (await api.GetByShopAsync(shopId)).Data ?? [];

    public async Task<GoodsReceivedNoteDto?> CreateAsync(CreateGrnRequest request)
    {
        try { return (await api.CreateAsync(request)).Data; }
        catch (Refit.ApiException) { return null; }
    }

    public async Task<bool> ConfirmAsync(string grnId)
    {
        try { return (await api.ConfirmAsync(grnId)).Success; }
        catch (Refit.ApiException) { return false; }
    }
}
