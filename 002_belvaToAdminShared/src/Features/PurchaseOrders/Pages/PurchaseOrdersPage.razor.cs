/*
 * Loads a shop's purchase orders through the injected service when the page initializes and keeps
 * the full list. A filtered view is derived from it by exact status and by a case-insensitive
 * search over order number and supplier name. The overdue count comes from the full list, so
 * filters never change it. The overdue shortcut replaces the filtered view directly instead of
 * going through ApplyFilter.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using MudBlazor;

using belvaTo.Shared.Infrastructure.State;
using belvaTo.Admin.Shared.Shared.Components.Common;

namespace belvaTo.Admin.Shared.Features.PurchaseOrders.Pages;

public partial class PurchaseOrdersPage
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IPurchaseOrderService PurchaseOrderService { get; set; } = null!;

    private List<PurchaseOrderListItemDto> _all = [];
    private List<PurchaseOrderListItemDto> _filtered = [];
    private bool _loading = true;
    private string _search = "";
    private string _statusFilter = "";
    private int _overdueCount;

    /// <summary>
    /// With no shop in the session, an empty id is passed to the service.
    /// </summary>
    private string ShopId => Session.ShopId ?? "";

    /// <summary>
    /// For example, one filtered order and two overdue shows "1 order · 2 overdue"; zero overdue
    /// drops the suffix.
    /// </summary>
    private string HeaderSubtitle => _loading ? "Loading…" :
        $"{_filtered.Count} order{(_filtered.Count == 1 ? "" : "s")}" + (_overdueCount > 0 ? $" · {_overdueCount} overdue" : "");

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        _all = await PurchaseOrderService.GetByShopAsync(ShopId, null);
        _overdueCount = _all.Count(o => o.IsOverdue);
        ApplyFilter();
        _loading = false;
    }

    private void ApplyFilter()
    {
        _filtered = _all.Where(o =>
            (string.IsNullOrEmpty(_statusFilter) || o.Status == _statusFilter) &&
            (string.IsNullOrWhiteSpace(_search) ||
             o.OrderNumber.Contains(_search, StringComparison.OrdinalIgnoreCase) ||
             o.SupplierName.Contains(_search, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Dates in year 1, such as default(DateTime), display as "Not set".
    /// </summary>
    private static string FormatDate(DateTime d) => d.Year > 1 ? d.ToString("dd MMM yyyy") : "Not set";

    private void ShowOverdueOnly()
    {
        // Inputs are cleared because this view ignores them; the next ApplyFilter call rebuilds
        // from the full list.
        _statusFilter = "";
        _search = "";
        _filtered = _all.Where(o => o.IsOverdue).ToList();
    }
}
