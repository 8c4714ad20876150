/*
 * Shows an expense's receipt photo in a dialog and lets the user save it as a JPEG. On
 * initialization the photo bytes are fetched once for the session's shop, cached in _jpeg and
 * turned into a data URL in _url. Rendering reads only these fields: a spinner while loading, a
 * warning when no bytes came back, otherwise the image and a caption. The save button reuses the
 * cached bytes.
 */
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Expenses.Dialogs;

/// <summary>
/// Full-size view of an expense's slip + a local save. A photo that
/// didn't load must be visible as a warning.
/// </summary>
public class ReceiptPhotoDialog : ComponentBase
{
    private const string DownloadIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.59 9H15V4c0-.55-.45-1-1-1h-4c-.55 0-1 .45-1 1v5H7.41c-.89 0-1.34 1.08-.71 1.71l4.59 4.59c.39.39 1.02.39 1.41 0l4.59-4.59c.63-.63.19-1.71-.7-1.71zM5 19c0 .55.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1H6c-.55 0-1 .45-1 1z\"/>";

    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Parameter] public ExpenseDto Expense { get; set; } = null!;
    [Inject] private IFileSaver Files { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IExpenseService Expenses { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render, which happens before the fetch completes, shows the
    /// spinner; Blazor renders again once OnInitializedAsync finishes.
    /// </summary>
    private bool _loading = true;
    private string? _url;
    private byte[]? _jpeg;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        // Sequence numbers for the actions start at 24 so they stay clear of the 2–23 range used
        // by the content fragment.
        builder.AddComponentParameter(24, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        if (_loading)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex justify-center pa-6");
            builder.OpenComponent<MudProgressCircular>(4);
            builder.AddComponentParameter(5, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // Covers both an expense with no photo id and a fetch that returned null; each shows the
        // same warning.
        if (_url is null)
        {
            builder.OpenComponent<MudAlert>(6);
            builder.AddComponentParameter(7, "Severity", Severity.Warning);
            builder.AddComponentParameter(8, "Dense", true);
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(b =>
                b.AddContent(10, "The photo didn't load. Check the connection and try again.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(11, "img");
        builder.AddAttribute(12, "src", _url);
        builder.AddAttribute(13, "alt", "Slip for " + Expense.Description);
        builder.AddAttribute(14, "style", "display:block;max-width:100%;max-height:70vh;margin:0 auto;border-radius:8px");
        builder.CloseElement();

        builder.OpenComponent<MudText>(16);
        builder.AddComponentParameter(17, "Typo", Typo.caption);
        builder.AddComponentParameter(18, "Class", "ix-muted d-block mt-2");
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(20, Expense.Description);
            b.AddMarkupContent(21, " · ");
            b.AddContent(22, Money.F(Expense.Amount, 2));
            // The vendor segment is appended only when the name is not blank, so "Paint", amount
            // and an empty vendor render as "Paint · amount".
            b.AddContent(23, string.IsNullOrWhiteSpace(Expense.VendorName) ? "" : " · " + Expense.VendorName);
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // The save button appears only after a photo loaded, which is why Save can assume _jpeg is
        // not null.
        if (_url is not null)
        {
            builder.OpenComponent<MudButton>(25);
            builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddComponentParameter(27, "StartIcon", DownloadIcon);
            builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(b => b.AddContent(29, "Save photo")));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudButton>(30);
        builder.AddComponentParameter(31, "Variant", Variant.Filled);
        builder.AddComponentParameter(32, "Color", Color.Primary);
        // The dialog instance is cascaded in by the MudBlazor dialog host that opened this
        // component.
        builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Close()));
        builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(b => b.AddContent(35, "Close")));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        _jpeg = Expense.ReceiptPhotoId is { } id
            ? await Expenses.GetReceiptPhotoAsync(Session.ShopId ?? "", id)
            : null;
        // The base64 data URL embeds the bytes directly in the img tag, at about 4/3 of their
        // size, so 300 KB of JPEG becomes a 400 KB string.
        _url = _jpeg is null ? null : "data:image/jpeg;base64," + Convert.ToBase64String(_jpeg);
        _loading = false;
    }

    /// <summary>
    /// The file name uses the expense date in local time, giving a name such as
    /// slip-YYYY-MM-DD.jpg.
    /// </summary>
    private Task Save() => Files.SaveAsync(
        $"slip-{Expense.ExpenseDate.ToLocalTime():yyyy-MM-dd}.jpg",
        "image/jpeg", _jpeg!);
}
