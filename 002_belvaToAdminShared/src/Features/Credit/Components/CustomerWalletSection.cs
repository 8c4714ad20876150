/*
 * Shows one customer's wallet for a shop as a card with the balance, a button to load money, a
 * short note and a paged list of entries with the balance after each. Rendering reads only the
 * cached `_view`, which `LoadAsync` fills from `ICreditService.GetWalletAsync` whenever parameters
 * are set, after a top-up dialog closes without cancel, and after a successful reversal. While
 * `_view` is null or the wallet is not enabled, nothing is drawn at all. Managers can reverse a
 * top-up that has not yet been reversed, after confirming in a message box; failures show in a
 * snackbar.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Credit.Components;

/// <summary>
/// How much money the customer has loaded into the wallet and what has
/// happened to it. The wallet is shown on its own, never netted out of
/// what the customer owes.
/// </summary>
public class CustomerWalletSection : ComponentBase
{
    /// <summary>
    /// SVG markup handed to the load button as its start icon; it is used as given and not built at
    /// run time.
    /// </summary>
    private const string WalletIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 16V8c0-1.1.89-2 2-2h9V5c0-1.1-.9-2-2-2H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-1h-9c-1.11 0-2-.9-2-2zm3-8c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h9V8h-9zm3 5.5c-.83 0-1.5-.67-1.5-1.5s.67-1.5 1.5-1.5 1.5.67 1.5 1.5-.67 1.5-1.5 1.5z\"/>";

    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ICreditService Credit { get; set; } = default!;

    /// <summary>
    /// Together with `CustomerId`, this is sent as-is to every service call and to the top-up
    /// dialog. Neither value is checked for being empty here.
    /// </summary>
    [Parameter, EditorRequired] public string ShopId { get; set; } = "";
    [Parameter, EditorRequired] public string CustomerId { get; set; } = "";

    /// <summary>
    /// Stays null until the first `LoadAsync` finishes, and becomes null again if a load returns no
    /// `Data`; either way the section renders empty.
    /// </summary>
    private WalletViewDto? _view;

    /// <summary>
    /// The hand-numbered sequence values let Blazor match frames between renders, so each call site
    /// must keep its own fixed number. Gaps in the numbering are harmless, but a number should not
    /// be reused for a different call.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The field is copied into a local so every lambda below reads the same view, even if a
        // reload replaces `_view` later.
        var v = _view;
        if (v is null || !v.Enabled)
        {
            return;
        }

        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "glass-card pa-5 mb-3");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenElement(4, "div");
            paper.AddAttribute(5, "class", "d-flex justify-space-between align-center flex-wrap gap-2 mb-2");
            paper.OpenElement(6, "div");
            paper.AddAttribute(7, "class", "d-flex align-center gap-2");
            paper.AddMarkupContent(8, "<h2 class=\"ix-section-title ma-0\">Wallet</h2>");
            paper.OpenComponent<MudChip<string>>(9);
            paper.AddComponentParameter(10, "Size", (Size?)Size.Small);
            paper.AddComponentParameter(11, "Variant", (Variant?)Variant.Text);
            // A positive balance shows in the success colour; zero or a negative balance falls
            // back to the default colour.
            paper.AddComponentParameter(12, "Color", (Color?)(v.Balance > 0m ? Color.Success : Color.Default));
            paper.AddAttribute(13, "ChildContent", (RenderFragment)(chip => chip.AddContent(14, Money.F(v.Balance))));
            paper.CloseComponent();
            paper.CloseElement();

            paper.OpenComponent<MudButton>(16);
            paper.AddComponentParameter(17, "Variant", Variant.Outlined);
            paper.AddComponentParameter(18, "Size", Size.Small);
            paper.AddComponentParameter(19, "StartIcon", WalletIcon);
            paper.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadWallet));
            paper.AddAttribute(21, "ChildContent", (RenderFragment)(btn => btn.AddContent(22, "Load wallet")));
            paper.CloseComponent();
            // Closes the outer flex row, which holds the title, the chip and the button.
            paper.CloseElement();

            paper.OpenComponent<MudText>(24);
            paper.AddComponentParameter(25, "Typo", Typo.caption);
            paper.AddComponentParameter(26, "Class", "ix-muted d-block mb-2");
            paper.AddAttribute(27, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(28, "Money ");
                text.AddContent(29, v.CustomerName);
                text.AddContent(30, " loaded to spend later. It is not taken off what they owe unless you do it on purpose.");
            }));
            paper.CloseComponent();

            // With no entries, the placeholder text replaces the table. The `return` only leaves
            // this child-content lambda, so the paper still closes normally.
            if (v.Entries.Count == 0)
            {
                paper.OpenComponent<MudText>(31);
                paper.AddComponentParameter(32, "Typo", Typo.body2);
                paper.AddComponentParameter(33, "Class", "ix-muted");
                paper.AddAttribute(34, "ChildContent", (RenderFragment)(text => text.AddContent(35, "Nothing loaded yet.")));
                paper.CloseComponent();
                return;
            }

            paper.OpenComponent<MudTable<WalletEntryDto>>(36);
            // The cast makes the value match the `IEnumerable<WalletEntryDto>` type of MudTable's
            // `Items` parameter.
            paper.AddComponentParameter(37, "Items", (IEnumerable<WalletEntryDto>)v.Entries);
            paper.AddComponentParameter(38, "Dense", true);
            paper.AddComponentParameter(39, "Breakpoint", Breakpoint.Sm);
            paper.AddComponentParameter(40, "Class", "transparent-table");
            paper.AddComponentParameter(41, "Elevation", 0);
            // Eight rows per page; the pager added under `PagerContent` lets the user page through
            // the rest.
            paper.AddComponentParameter(42, "RowsPerPage", 8);
            paper.AddAttribute(43, "HeaderContent", (RenderFragment)(head =>
            {
                head.OpenComponent<MudTh>(44);
                head.AddAttribute(45, "ChildContent", (RenderFragment)(th => th.AddContent(46, "When")));
                head.CloseComponent();
                head.OpenComponent<MudTh>(47);
                head.AddAttribute(48, "ChildContent", (RenderFragment)(th => th.AddContent(49, "What")));
                head.CloseComponent();
                head.OpenComponent<MudTh>(50);
                head.AddComponentParameter(51, "Style", "text-align:right");
                head.AddAttribute(52, "ChildContent", (RenderFragment)(th => th.AddContent(53, "Amount")));
                head.CloseComponent();
                head.OpenComponent<MudTh>(54);
                head.AddComponentParameter(55, "Style", "text-align:right");
                head.AddAttribute(56, "ChildContent", (RenderFragment)(th => th.AddContent(57, "Balance")));
                head.CloseComponent();
                // An empty header sits over the action column, so the header has five cells to
                // match the five row cells.
                head.OpenComponent<MudTh>(58);
                head.CloseComponent();
            }));
            paper.AddAttribute(59, "RowTemplate", (RenderFragment<WalletEntryDto>)(entry => row =>
            {
                row.OpenComponent<MudTd>(60);
                row.AddComponentParameter(61, "DataLabel", "When");
                row.AddComponentParameter(62, "Style", "white-space:nowrap");
                row.AddAttribute(63, "ChildContent", (RenderFragment)(td =>
                    td.AddContent(64, entry.PostedAt.ToLocalTime().ToString("d MMM yyyy HH:mm"))));
                row.CloseComponent();

                row.OpenComponent<MudTd>(66);
                row.AddComponentParameter(67, "DataLabel", "What");
                row.AddAttribute(68, "ChildContent", (RenderFragment)(td =>
                {
                    td.AddContent(69, What(entry));
                    td.OpenElement(70, "div");
                    td.AddAttribute(71, "class", "ix-muted");
                    td.AddAttribute(72, "style", "font-size:.75rem");
                    td.AddContent(73, entry.Number);
                    // The subline joins the entry number, the sale number if there is one, and the
                    // notes if not blank. For example, number N, sale S and notes "cash" give "N ·
                    // sale S · cash".
                    td.AddContent(74, entry.TransactionNumber is { } sale ? " · sale " + sale : "");
                    td.AddContent(75, string.IsNullOrWhiteSpace(entry.Notes) ? "" : " · " + entry.Notes);
                    td.CloseElement();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(77);
                row.AddComponentParameter(78, "DataLabel", "Amount");
                row.AddComponentParameter(79, "Style", "text-align:right");
                row.AddComponentParameter(80, "Class", "ix-num");
                row.AddAttribute(81, "ChildContent", (RenderFragment)(td =>
                {
                    // Only amounts above zero get a "+" prefix here; zero and negative amounts are
                    // shown just as `Money.F` formats them.
                    td.AddContent(82, entry.Amount > 0m ? "+" : "");
                    td.AddContent(83, Money.F(entry.Amount));
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(85);
                row.AddComponentParameter(86, "DataLabel", "Balance");
                row.AddComponentParameter(87, "Style", "text-align:right");
                row.AddComponentParameter(88, "Class", "ix-num");
                row.AddAttribute(89, "ChildContent", (RenderFragment)(td => td.AddContent(90, Money.F(entry.BalanceAfter))));
                row.CloseComponent();

                row.OpenComponent<MudTd>(92);
                // Left blank so the action cell has no label in the stacked small-screen layout.
                row.AddComponentParameter(93, "DataLabel", "");
                row.AddComponentParameter(94, "Style", "text-align:right");
                row.AddAttribute(95, "ChildContent", (RenderFragment)(td =>
                {
                    // The Reverse button needs all three conditions: the entry is a top-up, it has
                    // no reversing entry, and the session user is a manager. A non-manager looking
                    // at an unreversed top-up gets an empty cell.
                    if (entry.Type == "TopUp" && entry.ReversedByEntryId == null && Session.IsManager)
                    {
                        td.OpenComponent<MudButton>(96);
                        td.AddComponentParameter(97, "Size", Size.Small);
                        td.AddComponentParameter(98, "Variant", Variant.Text);
                        td.AddComponentParameter(99, "Color", Color.Error);
                        // The lambda captures this row's `entry`, so each button reverses its own
                        // top-up. Because the callback's receiver is this component, it re-renders
                        // after `Reverse` finishes.
                        td.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reverse(entry)));
                        td.AddAttribute(101, "ChildContent", (RenderFragment)(btn => btn.AddContent(102, "Reverse")));
                        td.CloseComponent();
                        return;
                    }

                    // Any reversed entry gets the "Reversed" chip, whatever its type, as long as
                    // the button branch above did not return first.
                    if (entry.ReversedByEntryId != null)
                    {
                        td.OpenComponent<MudChip<string>>(103);
                        td.AddComponentParameter(104, "Size", (Size?)Size.Small);
                        td.AddComponentParameter(105, "Variant", (Variant?)Variant.Text);
                        td.AddAttribute(106, "ChildContent", (RenderFragment)(chip => chip.AddContent(107, "Reversed")));
                        td.CloseComponent();
                    }
                }));
                row.CloseComponent();
            }));
            paper.AddAttribute(108, "PagerContent", (RenderFragment)(pager =>
            {
                pager.OpenComponent<MudTablePager>(109);
                pager.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Reloads on every parameter set, including re-renders started by the parent, so a new shop or
    /// customer is picked up right away.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Keeps only the result's `Data`; any error the result carries is dropped without being shown.
    /// </summary>
    private async Task LoadAsync()
        => _view = (await Credit.GetWalletAsync(ShopId, CustomerId)).Data;

    private async Task LoadWallet()
    {
        var parameters = new DialogParameters<WalletTopUpDialog>
        {
            { x => x.ShopId, ShopId },
            { x => x.CustomerId, CustomerId },
        };
        // The dialog gets the same shop and customer ids as this section.
        var dialog = await Dialogs.ShowAsync<WalletTopUpDialog>(
            "Load wallet", parameters, new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var result = await dialog.Result;
        // A null result or a cancelled dialog leaves the cached view as it is; only a confirmed
        // dialog triggers a reload.
        if (result is not null && !result.Canceled)
        {
            await LoadAsync();
        }
    }

    private async Task Reverse(WalletEntryDto e)
    {
        // The message box returns a nullable bool, so a dismissed box (null) counts as declining,
        // the same as "Keep".
        var ok = await Dialogs.ShowMessageBoxAsync(
            "Reverse this top-up?",
            $"{Money.F(e.Amount)} comes out of the wallet (only while it is still there). Give the money back to the customer.",
            yesText: "Reverse", cancelText: "Keep");
        if (ok != true)
        {
            return;
        }

        // Every reversal from this screen sends the same fixed reason text.
        var result = await Credit.ReverseWalletTopUpAsync(ShopId, e.Id, "Reversed in the back office");
        if (!result.Ok)
        {
            // Shows the service's error message, or a generic one when the service gives none, and
            // leaves the view unchanged.
            Snackbar.Add(result.Error ?? "Couldn't reverse it.", Severity.Error);
            return;
        }

        Snackbar.Add("Top-up reversed", Severity.Success);
        await LoadAsync();
    }

    /// <summary>
    /// Maps entry types to plain labels, and only top-ups include their payment method. A type not
    /// listed here is shown as its raw string.
    /// </summary>
    private static string What(WalletEntryDto e) => e.Type switch
    {
        "TopUp" => $"Loaded ({e.Method})",
        "Spend" => "Paid for a sale",
        "Refund" => "Refund back to wallet",
        "Reversal" => "Top-up reversed",
        "Undo" => "Sale not saved — money back",
        _ => e.Type,
    };
}
