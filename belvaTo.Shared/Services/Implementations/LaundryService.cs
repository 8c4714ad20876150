/*
 * Wraps the laundry API, turning every call into a CreditResult through ApiCalls.ResultAsync.
 * Orders are read either one by one or as a paged list. They move on through advance, pay, collect
 * and cancel calls. The shop's services and message settings are read and saved through their own
 * calls.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class LaundryService(ILaundryApi api) : ILaundryService
{
    /// <summary>
    /// This overload filters by customer and pages by page number and page size, starting at page
    /// 0.
    /// </summary>
    public Task<CreditResult<PagedResult<LaundryOrderDto>>> GetOrdersAsync(string shopId, string? customerId = null, int page = 0, int pageSize = 50) =>
        ApiCalls.ResultAsync(() => api.GetOrdersAsync(shopId, customerId, page, pageSize));

    /// <summary>
    /// This overload filters by status, search and overdue. It always asks for page 0 with no
    /// customer and uses take as the page size. An empty search becomes null, so the API gets no
    /// search term rather than an empty one.
    /// </summary>
    public Task<CreditResult<PagedResult<LaundryOrderDto>>> GetOrdersAsync(string shopId, string? status = null, string? search = null, int take = 50, bool overdueOnly = false) =>
        ApiCalls.ResultAsync(() => api.GetOrdersAsync(shopId, null, 0, take, status, string.IsNullOrEmpty(search) ? null : search, overdueOnly));

    public Task<CreditResult<LaundrySummaryDto>> GetSummaryAsync(string shopId, DateOnly from, DateOnly to) =>
        ApiCalls.ResultAsync(() => api.GetSummaryAsync(shopId, from, to));

    public Task<CreditResult<LaundryOrderDto>> GetOrderAsync(string shopId, string id) => ApiCalls.ResultAsync(() => api.GetOrderAsync(shopId, id));

    public Task<CreditResult<LaundryOrderDto>> CreateAsync(string shopId, LaundryCreateInput input) => ApiCalls.ResultAsync(() => api.CreateAsync(shopId, input));

    /// <summary>
    /// Only the order id is sent; the call carries no input about what the next state is.
    /// </summary>
    public Task<CreditResult<LaundryOrderDto>> AdvanceAsync(string shopId, string id) => ApiCalls.ResultAsync(() => api.AdvanceAsync(shopId, id));

    /// <summary>
    /// A null payment is passed through unchanged.
    /// </summary>
    public Task<CreditResult<LaundryOrderDto>> PayAsync(string shopId, string id, LaundryPaymentInput? payment) =>
        ApiCalls.ResultAsync(() => api.PayAsync(shopId, id, payment));

    public Task<CreditResult<LaundryOrderDto>> CollectAsync(string shopId, string id, LaundryCollectInput input) =>
        ApiCalls.ResultAsync(() => api.CollectAsync(shopId, id, input));

    public Task<CreditResult<LaundryOrderDto>> CancelAsync(string shopId, string id, LaundryCancelInput input) =>
        ApiCalls.ResultAsync(() => api.CancelAsync(shopId, id, input));

    public Task<CreditResult<List<LaundryServiceDto>>> GetServicesAsync(string shopId, bool activeOnly = false) =>
        ApiCalls.ResultAsync(() => api.GetServicesAsync(shopId, activeOnly));

    public Task<CreditResult<LaundryMessagesDto>> GetMessagesAsync(string shopId) => ApiCalls.ResultAsync(() => api.GetMessagesAsync(shopId));

    public Task<CreditResult<LaundryMessagesDto>> SaveMessagesAsync(string shopId, LaundryMessagesInput input) =>
        ApiCalls.ResultAsync(() => api.SaveMessagesAsync(shopId, input));
}
