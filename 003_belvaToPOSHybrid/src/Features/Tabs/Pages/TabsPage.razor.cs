using Microsoft.AspNetCore.Components;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.POS.Hybrid.Features.Tabs.Pages;

/// <summary>The open tabs, each with its table and total; a tap opens the tab.</summary>
public partial class TabsPage : ComponentBase
{
    private List<TabDto>? _tabs;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try { _tabs = (await Tabs.GetAllAsync(Session.ShopId ?? "")).Where(t => t.Status == "Open").OrderBy(t => t.OpenedAt).ToList(); }
        catch (Exception ex) { _error = ex.ToUserMessage(); }
    }
}
