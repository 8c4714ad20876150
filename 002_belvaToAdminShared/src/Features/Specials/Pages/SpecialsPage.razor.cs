/*
 * Loads every special for the session's shop, plus the shop's products for naming, into fields,
 * then draws the page by hand in BuildRenderTree rather than from markup. The chip set writes the
 * chosen filter into _filter, and Shown rebuilds the visible list from _all on every render. Each
 * table row is worded by small helpers (Target, Deal, When, Label, Colour). Manager-only buttons
 * either open SpecialDialog or send a pause, resume or cancel action to the API. After a saved
 * dialog or a successful change, LoadAsync runs again, so the rows and chip counts reflect what
 * the server now holds.
 */
using belvaTo.Admin.Shared.Features.Specials.Dialogs;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Specials;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Specials.Pages;

/// <summary>
/// Specials — what's on, what's coming, what ended.
///
/// A special is a future price the till applies on its own: a product for a
/// week, a brand at 20% off for a month, this week's fruit. The normal price
/// is never touched, and sales already made keep the price they sold at.
///
/// The default view is "On now" plus coming up: that's the question the
/// shopkeeper actually has. "Ended" keeps the history, "All" everything.
/// </summary>
[Route("/admin/specials")]
public class SpecialsPage : ComponentBase
{
    /// <summary>
    /// The three icon constants hold inline SVG path markup, passed as strings to the Icon and
    /// StartIcon parameters of PageHeader, MudButton and EmptyState.
    /// </summary>
    private const string TagIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"m21.41 11.58-9-9C12.05 2.22 11.55 2 11 2H4c-1.1 0-2 .9-2 2v7c0 .55.22 1.05.59 1.42l9 9c.36.36.86.58 1.41.58s1.05-.22 1.41-.59l7-7c.37-.36.59-.86.59-1.41s-.23-1.06-.59-1.42zM5.5 7C4.67 7 4 6.33 4 5.5S4.67 4 5.5 4 7 4.67 7 5.5 6.33 7 5.5 7z\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string OfflineIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M24 15c0-2.64-2.05-4.78-4.65-4.96C18.67 6.59 15.64 4 12 4c-1.33 0-2.57.36-3.65.97l1.49 1.49C10.51 6.17 11.23 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 .99-.48 1.85-1.21 2.4l1.41 1.41c1.09-.92 1.8-2.27 1.8-3.81zM3.71 4.56c-.39.39-.39 1.02 0 1.41l2.06 2.06h-.42c-3.28.35-5.76 3.34-5.29 6.79C.46 17.84 3.19 20 6.22 20h11.51l1.29 1.29c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L5.12 4.56c-.39-.39-1.02-.39-1.41 0zM6 18c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73l8 8H6z\"/>";

    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Session supplies ShopId, used for every API call, and IsManager, which decides whether the
    /// New, Edit, Pause, Start again and Cancel buttons appear at all.
    /// </summary>
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IProductService Products { get; set; } = default!;
    [Inject] private ISpecialsApi Api { get; set; } = default!;

    /// <summary>
    /// _all is replaced on each load and is the single source for Shown and for the chip counts;
    /// _names maps product id to name for Target.
    /// </summary>
    private List<SpecialView> _all = [];
    private Dictionary<string, string> _names = [];
    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows the
    /// skeleton instead of an empty-state message.
    /// </summary>
    private bool _loading = true;
    private string? _error;
    /// <summary>
    /// Expected values are "Now", "Ended" and "All"; any other value falls into Shown's default arm
    /// and behaves like "Now".
    /// </summary>
    private string _filter = "Now";

    /// <summary>
    /// Recomputed on each read, and BuildRenderTree reads it twice (the empty check and the table
    /// Items). "Ended" also includes Cancelled, and "All" returns _all itself in server order.
    /// Example: a Running special that started Tuesday lists above a Scheduled one that starts
    /// Monday.
    /// </summary>
    private List<SpecialView> Shown => _filter switch
    {
        "Ended" => [.. _all.Where(s => s.Phase is "Ended" or "Cancelled")],
        "All" => _all,

        // Running first, then the ones that haven't started, soonest first.
        _ => _all.Where(s => s.Phase is "Running" or "Scheduled" or "Paused")
                 .OrderBy(s => s.Phase == "Running" ? 0 : 1)
                 .ThenBy(s => s.StartsAt)
                 .ToList()
    };

    /// <summary>
    /// Always counts over _all, whatever the filter: a chip reads "Ended (3)" even while "Now" is
    /// selected.
    /// </summary>
    private int Count(params string[] phases) => _all.Count(s => phases.Contains(s.Phase));

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // Resetting both fields here makes a retry or reload show the skeleton again and clears
        // the previous error until the new answer arrives.
        _loading = true;
        _error = null;
        try
        {
            // Without a shop in the session, an empty id is sent as it is.
            var shop = Session.ShopId ?? "";
            var response = await Api.GetAllAsync(shop);
            // A failed response still assigns Data, or an empty list, and still fetches products;
            // the error state then hides the table.
            if (!response.Success)
                _error = response.Message ?? "The server didn't answer.";
            _all = response.Data ?? [];

            // Product names only to turn ids back into words.
            var products = await Products.GetAllAsync(shop);
            // ToDictionary throws on a duplicate product id, and the catch below turns that into
            // the page's error message.
            _names = products.ToDictionary(p => p.Id, p => p.Name);
        }
        catch (Exception ex) { _error = ex.ToUserMessage(); }
        // Runs on both the success and the exception path, so the skeleton never stays up after a
        // load.
        _loading = false;
    }

    // ── Layout ───────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals at each call site so Blazor's diff can match frames
        // between renders; numbers inside lambdas carry on in the same run.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Specials — iNdex Admin")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Specials");
        builder.AddComponentParameter(5, "Subtitle", "Special prices that start and end on their own — the normal price is never changed");
        builder.AddComponentParameter(6, "Icon", TagIcon);
        builder.AddAttribute(7, "Actions", (RenderFragment)(b =>
        {
            // For non-managers the Actions fragment renders nothing, so the header shows no
            // button.
            if (!Session.IsManager) return;
            b.OpenComponent<MudButton>(8);
            b.AddComponentParameter(9, "Variant", Variant.Filled);
            b.AddComponentParameter(10, "Color", Color.Primary);
            b.AddComponentParameter(11, "StartIcon", AddIcon);
            b.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(null)));
            b.AddAttribute(13, "ChildContent", (RenderFragment)(c => c.AddContent(14, "New special")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudChipSet<string>>(15);
        builder.AddComponentParameter(16, "SelectionMode", SelectionMode.SingleSelection);
        builder.AddComponentParameter(17, "Class", "mb-3");
        builder.AddComponentParameter(18, "CheckMark", false);
        builder.AddComponentParameter(19, "SelectedValue", _filter);
        // Picking a chip only sets _filter; the callback is bound to this page, so the page
        // re-renders and Shown is rebuilt from _all without calling the server.
        builder.AddComponentParameter(20, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, value => _filter = value));
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(b =>
        {
            FilterChip(b, 22, "Now", Color.Primary, $"On now & coming ({Count("Running", "Scheduled", "Paused")})");
            FilterChip(b, 23, "Ended", null, $"Ended ({Count("Ended", "Cancelled")})");
            FilterChip(b, 24, "All", null, $"All ({_all.Count})");
        }));
        builder.CloseComponent();

        // Header and chips are built before this check, so they stay visible during loading, error
        // and empty states; each early return skips only the table.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(25);
            builder.AddComponentParameter(26, "Rows", 4);
            builder.CloseComponent();
            return;
        }

        if (_error != null)
        {
            builder.OpenComponent<EmptyState>(27);
            builder.AddComponentParameter(28, "IsError", true);
            builder.AddComponentParameter(29, "Icon", OfflineIcon);
            builder.AddComponentParameter(30, "Title", "Couldn't load the specials");
            builder.AddComponentParameter(31, "Message", _error);
            builder.AddComponentParameter(32, "ActionText", "Try again");
            // "Try again" reruns the same LoadAsync used at start-up.
            builder.AddComponentParameter(33, "OnAction", EventCallback.Factory.Create(this, LoadAsync));
            builder.CloseComponent();
            return;
        }

        if (Shown.Count == 0)
        {
            builder.OpenComponent<EmptyState>(34);
            builder.AddComponentParameter(35, "Icon", TagIcon);
            // "No specials yet" shows for both "Now" and "All"; only the "Ended" filter gets its
            // own title.
            builder.AddComponentParameter(36, "Title", _filter == "Ended" ? "No ended specials" : "No specials yet");
            builder.AddComponentParameter(37, "Message", "Put a product on special for a week, a brand on 20% off for the month — it starts and ends on its own.");
            // A null ActionText is passed for non-managers and on the "Ended" filter, so no create
            // button shows there.
            builder.AddComponentParameter(38, "ActionText", Session.IsManager && _filter != "Ended" ? "New special" : null);
            builder.AddComponentParameter(39, "OnAction", EventCallback.Factory.Create(this, () => Edit(null)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(40);
        builder.AddComponentParameter(41, "Class", "glass-card");
        builder.AddComponentParameter(42, "Elevation", 0);
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTable<SpecialView>>(44);
            b.AddComponentParameter(45, "Items", (IEnumerable<SpecialView>)Shown);
            b.AddComponentParameter(46, "Hover", true);
            b.AddComponentParameter(47, "Dense", true);
            b.AddComponentParameter(48, "Breakpoint", Breakpoint.Sm);
            b.AddComponentParameter(49, "Class", "transparent-table");
            b.AddComponentParameter(50, "Elevation", 0);
            b.AddAttribute(51, "HeaderContent", (RenderFragment)(h =>
            {
                HeaderCell(h, 52, "Special");
                HeaderCell(h, 53, "Price");
                HeaderCell(h, 54, "When");
                HeaderCell(h, 55, "Status");
                h.OpenComponent<MudTh>(56);
                h.AddComponentParameter(57, "Style", "text-align:right");
                h.CloseComponent();
            }));
            // Each row fragment calls RenderRow, whose numbering restarts at 0 because it writes
            // into the row's own builder.
            b.AddAttribute(58, "RowTemplate", (RenderFragment<SpecialView>)(context => row => RenderRow(row, context)));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderRow(RenderTreeBuilder row, SpecialView context)
    {
        row.OpenComponent<MudTd>(0);
        row.AddComponentParameter(1, "DataLabel", "Special");
        row.AddAttribute(2, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(3, "div");
            c.AddAttribute(4, "class", "fw-600");
            c.AddAttribute(5, "style", "font-weight:600");
            c.AddContent(6, context.Name);
            c.CloseElement();
            c.OpenElement(7, "div");
            c.AddAttribute(8, "class", "ix-muted");
            c.AddAttribute(9, "style", "font-size:.8125rem");
            // Shows the target and a count with a plural, e.g. "Brand: Indomie · 1 product" or
            // "Everything · 12 products".
            c.AddContent(10, $"{Target(context)} · {context.ProductCount} product{(context.ProductCount == 1 ? "" : "s")}");
            c.CloseElement();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(11);
        row.AddComponentParameter(12, "DataLabel", "Price");
        row.AddComponentParameter(13, "Class", "ix-num");
        row.AddAttribute(14, "ChildContent", (RenderFragment)(c => c.AddContent(15, Deal(context))));
        row.CloseComponent();

        row.OpenComponent<MudTd>(16);
        row.AddComponentParameter(17, "DataLabel", "When");
        row.AddComponentParameter(18, "Style", "white-space:nowrap");
        row.AddComponentParameter(19, "Class", "ix-card-meta");
        row.AddAttribute(20, "ChildContent", (RenderFragment)(c => c.AddContent(21, When(context))));
        row.CloseComponent();

        row.OpenComponent<MudTd>(22);
        row.AddComponentParameter(23, "DataLabel", "Status");
        row.AddAttribute(24, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenComponent<MudChip<string>>(25);
            c.AddComponentParameter(26, "Size", Size.Small);
            c.AddComponentParameter(27, "Variant", Variant.Text);
            c.AddComponentParameter(28, "Color", Colour(context.Phase));
            c.AddAttribute(29, "ChildContent", (RenderFragment)(t => t.AddContent(30, Label(context.Phase))));
            c.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(31);
        row.AddComponentParameter(32, "DataLabel", "");
        row.AddComponentParameter(33, "Style", "text-align:right;white-space:nowrap");
        row.AddAttribute(34, "ChildContent", (RenderFragment)(c =>
        {
            // Ended and cancelled rows get no buttons. A Scheduled row gets only Edit and Cancel,
            // a Paused row adds "Start again", and a Running row adds "Pause".
            if (!Session.IsManager || context.Phase is "Cancelled" or "Ended") return;

            RowButton(c, 35, "Edit", null, () => Edit(context));
            if (context.Phase == "Paused")
                RowButton(c, 36, "Start again", Color.Success, () => Change(context, "resume"));
            else if (context.Phase == "Running")
                RowButton(c, 37, "Pause", Color.Warning, () => Change(context, "pause"));
            RowButton(c, 38, "Cancel", Color.Error, () => Change(context, "cancel"));
        }));
        row.CloseComponent();
    }

    private static void FilterChip(RenderTreeBuilder builder, int sequence, string value, Color? colour, string text)
    {
        // The region gives each chip its own sequence space, so the inner numbers 0–5 can repeat
        // across the three calls.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        // Color is set only when one is passed, so the "Ended" and "All" chips keep the
        // component's default.
        if (colour is not null)
            builder.AddComponentParameter(3, "Color", colour.Value);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(c => c.AddContent(5, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void HeaderCell(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(c => c.AddContent(2, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RowButton(RenderTreeBuilder builder, int sequence, string text, Color? colour, Func<Task> onClick)
    {
        // Same region pattern as FilterChip. This method is not static because the click callback
        // needs the page as its receiver to re-render it.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Variant", Variant.Text);
        if (colour is not null)
            builder.AddComponentParameter(3, "Color", colour.Value);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(c => c.AddContent(6, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    // ── What a special reads as ─────────────────────────────────────────────

    /// <summary>"Everything" / "Brand: Indomie" / "3 chosen products".</summary>
    private string Target(SpecialView s) => s.Scope switch
    {
        "SpecificProducts" => s.ProductIds.Count == 1
            ? _names.GetValueOrDefault(s.ProductIds[0], "1 product")
            : $"{s.ProductIds.Count} chosen products",
        "Brands" => "Brand: " + string.Join(", ", s.Brands),
        "Categories" => s.CategoryIds.Count == 1 ? "1 category" : $"{s.CategoryIds.Count} categories",
        _ => "Everything",
    };

    /// <summary>"₦450.00" / "20% off" / "₦50.00 off".</summary>
    private static string Deal(SpecialView s) => s.Type switch
    {
        "FixedPrice" => s.PromoPrice.GetValueOrDefault().F(),
        "PercentageOff" => $"{s.DiscountPercent:0.##}% off",
        _ => $"{s.DiscountAmount.F()} off",
    };

    private static string When(SpecialView s)
    {
        // Both ends go through ShopDay.ToShop before formatting, so start and end are shown on the
        // same basis.
        var start = ShopDay.ToShop(s.StartsAt);
        // Example: a special with no end reads "From 3 Mar 09:00 (no end)"; with an end it reads
        // "3 Mar 09:00 → 10 Mar 23:59".
        var when = s.EndsAt is { } end ? $"{start:d MMM HH:mm} → {ShopDay.ToShop(end):d MMM HH:mm}"
                                       : $"From {start:d MMM HH:mm} (no end)";
        // A missing bound is filled from the day's edge: only TimeStart "17:00" reads
        // "17:00–24:00".
        if (s.TimeStart is not null || s.TimeEnd is not null)
            when += " · " + (s.TimeStart ?? "00:00") + "–" + (s.TimeEnd ?? "24:00");
        // Day lists that are empty or have all seven days add nothing. (d + 6) % 7 sends Monday
        // (1) to 0 and Sunday (0) to 6, so {0, 6} prints as "Sat Sun".
        if (s.DaysOfWeek.Count > 0 && s.DaysOfWeek.Count < 7)
            when += " · " + string.Join(" ", s.DaysOfWeek.OrderBy(d => (d + 6) % 7)
                                                          .Select(d => ((DayOfWeek)d).ToString()[..3]));
        return when;
    }

    /// <summary>
    /// Any phase not listed, unknown ones included, reads as "Cancelled".
    /// </summary>
    private static string Label(string phase) => phase switch
    {
        "Running" => "On now",
        "Scheduled" => "Starts later",
        "Paused" => "Paused",
        "Ended" => "Ended",
        _ => "Cancelled",
    };

    /// <summary>
    /// Ended, Cancelled and any unknown phase all get the default colour.
    /// </summary>
    private static Color Colour(string phase) => phase switch
    {
        "Running" => Color.Success,
        "Scheduled" => Color.Info,
        "Paused" => Color.Warning,
        _ => Color.Default,
    };

    // ── Actions ──────────────────────────────────────────────────────────────

    private async Task Edit(SpecialView? s)
    {
        // A null s opens the dialog for a new special; otherwise the row's view is passed as
        // Existing.
        var dialog = await Dialogs.ShowAsync<SpecialDialog>(
            s == null ? "New special" : "Edit special",
            new DialogParameters<SpecialDialog> { { x => x.Existing, s } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, CloseOnEscapeKey = true });
        // The list reloads only when the dialog closes with a result that isn't cancelled; Escape
        // or closing without saving leaves it as it is.
        var result = await dialog.Result;
        if (result is not null && !result.Canceled) await LoadAsync();
    }

    private async Task Change(SpecialView s, string action)
    {
        // Only cancel asks first. The message box result is a nullable bool, so "Keep it" and a
        // dismissed box both return without calling the API.
        if (action == "cancel" && await Dialogs.ShowMessageBoxAsync(
                "Cancel this special?",
                $"“{s.Name}” stops now and the normal prices apply on every till. Sales already made keep their special price.",
                yesText: "Cancel special", cancelText: "Keep it") != true)
            return;

        // action is one of "pause", "resume" or "cancel", as passed by the row buttons.
        var response = await Api.ChangeAsync(Session.ShopId ?? "", s.Id, action);
        if (!response.Success)
        {
            // On failure the list isn't reloaded, so the row keeps its old status.
            Snackbar.Add(response.Message ?? "Couldn't change the special.", Severity.Error);
            return;
        }
        // The default arm covers "cancel", the only remaining action.
        Snackbar.Add(action switch
        {
            "pause" => $"“{s.Name}” paused — normal prices apply",
            "resume" => $"“{s.Name}” is on again",
            _ => $"“{s.Name}” cancelled",
        }, Severity.Success);
        // Reloads so the row shows its new phase and the chip counts update.
        await LoadAsync();
    }
}
