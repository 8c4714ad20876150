using Microsoft.AspNetCore.Components;
using MudBlazor;
using belvaTo.Admin.Shared.Features.Laundry.Dialogs;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.POS.Hybrid.Features.Laundry.Pages;

/// <summary>
/// One laundry order: its ticket number, customer, lines, stage, paid and balance, and the laundry
/// service's actions on it (move on, take payment, hand over, cancel).
/// </summary>
public partial class LaundryOrderPage : ComponentBase
{
    [Parameter] public string Id { get; set; } = "";

    /// <summary>The intake opens the page with ?created=1 after Create order.</summary>
    [SupplyParameterFromQuery(Name = "created")] public string? CreatedFlag { get; set; }

    private bool Created => CreatedFlag == "1";

    private LaundryOrderDto? _order;
    private string? _error;

    protected override async Task OnParametersSetAsync()
    {
        var r = await Laundry.GetOrderAsync(Session.ShopId ?? "", Id);
        if (r.Ok) _order = r.Data; else _error = r.Error;
    }

    private async Task AdvanceAsync()
    {
        var r = await Laundry.AdvanceAsync(Session.ShopId ?? "", Id);
        if (r is { Ok: true, Data: { } o }) { _order = o; Ui.Success($"{o.OrderNumber}: {LaundryStages.Label(o.Status)}"); }
        else Ui.Error(r.Error ?? "Couldn't move the order on");
    }

    /// <summary>Takes a payment, or hands the ready order over (the customer's ticket or phone checked), in the laundry pay dialog.</summary>
    private async Task PayAsync(bool collect)
    {
        var d = await Dialogs.ShowAsync<LaundryPayDialog>(collect ? "Hand over" : "Take payment",
            new DialogParameters<LaundryPayDialog> { { x => x.Order, _order! }, { x => x.Collect, collect } });
        if ((await d.Result) is { Canceled: false, Data: LaundryOrderDto o }) _order = o;
    }

    private async Task CancelAsync()
    {
        var d = await Dialogs.ShowAsync<LaundryCancelDialog>("Cancel the order", new DialogParameters<LaundryCancelDialog> { { x => x.Order, _order! } });
        if ((await d.Result) is { Canceled: false, Data: LaundryOrderDto o }) _order = o;
    }
}
