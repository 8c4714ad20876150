using Microsoft.AspNetCore.Components;
using MudBlazor;
using belvaTo.POS.Hybrid.Infrastructure;
using belvaTo.POS.Hybrid.Shared.Dialogs;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.POS.Hybrid.Features.Tabs.Pages;

/// <summary>One tab: its lines and total, with Add item, a discount (a manager's PIN) and Pay.</summary>
public partial class TabPage : ComponentBase
{
    /// <summary>The tab shown — bound from the <c>{TabId}</c> route template.</summary>
    [Parameter] public string TabId { get; set; } = "";

    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ITabService TabService { get; set; } = default!;
    [Inject] private IProductService Products { get; set; } = default!;
    [Inject] private TabCacheService TabCache { get; set; } = default!;

    private TabDto? _tab;
    private bool _loading = true;
    private bool _busy;

    protected override async Task OnParametersSetAsync()
    {
        _tab = await TabService.GetByIdAsync(TabId);
        _loading = false;
    }

    /// <summary>Picks a product in AddTabItemDialog (from the tab cache's products) and adds one of it to the tab.</summary>
    private async Task AddItemAsync()
    {
        _busy = true;
        try
        {
            if (!TabCache.ProductsLoaded) TabCache.SetProducts(await Products.GetAllAsync(Session.ShopId ?? "", "Active"));
            var dialog = await Dialog.ShowAsync<AddTabItemDialog>("Add item to tab", new DialogParameters<AddTabItemDialog> { { x => x.TabId, TabId } });
            if ((await dialog.Result) is { Canceled: false, Data: ProductDto product })
            {
                var (tab, error) = await TabService.AddItemAsync(TabId, product.Id);
                if (tab is null) Snackbar.Add(error ?? "Couldn't add the item", Severity.Error);
                else { _tab = tab; Snackbar.Add($"{product.Name} added", Severity.Success); }
            }
        }
        catch (Exception ex) { Snackbar.Add(ex.ToUserMessage(), Severity.Error); }
        _busy = false;
    }

    /// <summary>TabDiscountDialog takes the manager's PIN; the discount is on the tab before any discount.</summary>
    private async Task DiscountAsync()
    {
        var dialog = await Dialog.ShowAsync<TabDiscountDialog>("Apply discount", new DialogParameters<TabDiscountDialog>
        {
            { x => x.TabId, TabId },
            { x => x.TabTotal, _tab!.TotalAmount + _tab.DiscountAmount },
        });
        if ((await dialog.Result) is { Canceled: false, Data: TabDto tab }) _tab = tab;
    }
}
