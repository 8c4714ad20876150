using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Laundry orders.</summary>
public interface ILaundryService
{
    /// <summary>A page of the shop's orders, newest first; one customer's where <paramref name="customerId"/> is given.</summary>
    Task<CreditResult<PagedResult<LaundryOrderDto>>> GetOrdersAsync(string shopId, string? customerId = null, int page = 0, int pageSize = 50);

    /// <summary>The first <paramref name="take"/> orders at one stage, or "open" ones, matching a ticket number, name or phone.</summary>
    Task<CreditResult<PagedResult<LaundryOrderDto>>> GetOrdersAsync(string shopId, string? status = null, string? search = null, int take = 50, bool overdueOnly = false);

    /// <summary>The counts for the days from <paramref name="from"/> to <paramref name="to"/>.</summary>
    Task<CreditResult<LaundrySummaryDto>> GetSummaryAsync(string shopId, DateOnly from, DateOnly to);

    Task<CreditResult<LaundryOrderDto>> GetOrderAsync(string shopId, string id);

    /// <summary>Takes an order in; a repeat of the same operation gives back the order first made.</summary>
    Task<CreditResult<LaundryOrderDto>> CreateAsync(string shopId, LaundryCreateInput input);

    /// <summary>Moves the order on to its next stage (<see cref="LaundryStages.Next"/>).</summary>
    Task<CreditResult<LaundryOrderDto>> AdvanceAsync(string shopId, string id);

    Task<CreditResult<LaundryOrderDto>> PayAsync(string shopId, string id, LaundryPaymentInput? payment);

    Task<CreditResult<LaundryOrderDto>> CollectAsync(string shopId, string id, LaundryCollectInput input);

    Task<CreditResult<LaundryOrderDto>> CancelAsync(string shopId, string id, LaundryCancelInput input);

    Task<CreditResult<List<LaundryServiceDto>>> GetServicesAsync(string shopId, bool activeOnly = false);

    Task<CreditResult<LaundryMessagesDto>> GetMessagesAsync(string shopId);

    Task<CreditResult<LaundryMessagesDto>> SaveMessagesAsync(string shopId, LaundryMessagesInput input);
}
