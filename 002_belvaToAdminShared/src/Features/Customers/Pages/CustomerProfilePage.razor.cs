/*
 * Shows one customer's admin profile, identified by the route value. It first fetches the customer
 * record, then loads recent shop transactions, the loyalty profile and, when the laundry module is
 * on, laundry orders at the same time. The markup is built by hand on a RenderTreeBuilder and has
 * three states: a skeleton while the customer is loading, the full profile when the record is
 * found, and a not-found panel when it isn't. The edit dialogs for the customer and for points
 * refetch the affected data only when the user confirms. The Back actions return to a
 * customers-list URL kept in session storage, or to the plain list.
 */
using belvaTo.Admin.Shared.Features.Credit.Components;
using belvaTo.Admin.Shared.Features.Customers.Dialogs;
using belvaTo.Admin.Shared.Features.Laundry.Components;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Customers.Pages;

/// <summary>
/// The {CustomerId} segment binds to the CustomerId parameter as a raw string, and that string is
/// passed unchanged to every service call and link below.
/// </summary>
[Route("/admin/customers/{CustomerId}")]
public class CustomerProfilePage : ComponentBase
{
    /// <summary>
    /// Defaults to an empty string rather than null, so the service calls and string concatenations
    /// always receive a non-null value.
    /// </summary>
    [Parameter]
    public string CustomerId { get; set; } = "";

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private ModuleState Modules { get; set; } = default!;

    [Inject]
    private ILaundryService Laundry { get; set; } = default!;

    [Inject]
    private ILoyaltyService Loyalty { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private IDialogService DialogSvc { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private ITransactionService TxService { get; set; } = default!;

    [Inject]
    private ICustomerService CustomerService { get; set; } = default!;

    /// <summary>
    /// Null until the first fetch returns, and still null afterwards when no customer matched;
    /// BuildRenderTree uses that to choose the not-found view.
    /// </summary>
    private CustomerDto? _customer;
    /// <summary>
    /// Null means the laundry card is not rendered at all: the module is off, the fetch failed, or
    /// it has not finished. An empty list still renders the card, with its "no orders" message.
    /// </summary>
    private List<LaundryOrderDto>? _laundry;

    private async Task LoadLaundryAsync()
    {
        // _customer supplies the shop id, so nothing can be fetched without it, and shops without
        // the "laundry" module skip the call entirely.
        if (_customer == null || !Modules.Has("laundry"))
            return;
        // Fetches up to 20 of this customer's orders from the customer's shop.
        var r = await Laundry.GetOrdersAsync(_customer.ShopId, customerId: CustomerId, page: 0, pageSize: 20);
        // On a failed result _laundry keeps its previous value; a successful result with no data
        // becomes an empty list, so the card shows "No laundry orders yet."
        if (r.Ok)
            _laundry = r.Data?.Items ?? new();
    }

    /// <summary>
    /// Starts empty, so the purchase-history card can test Any() even before LoadTransactions has
    /// run.
    /// </summary>
    private List<TransactionDto> _transactions = new();
    /// <summary>
    /// True until the customer fetch returns, which keeps the page-level skeleton showing during
    /// that first call.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Starts true, so purchase history shows its own skeleton until LoadTransactions reaches its
    /// finally block, whether it succeeded or not.
    /// </summary>
    private bool _txLoading = true;

    /// <summary>
    /// The customer must load first, because all three follow-up loads need its ShopId.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _customer = await CustomerService.GetByIdAsync(CustomerId);
        // Cleared whether or not a customer was found; the null check below and BuildRenderTree
        // then separate the found and not-found cases.
        _loading = false;
        if (_customer != null)
        {
            // The three loads run concurrently and write to separate fields, so none waits for
            // another; a missing customer skips all three, leaving _txLoading true.
            await Task.WhenAll(
                LoadTransactions(),
                LoadPointsAsync(),
                LoadLaundryAsync());
        }
    }

    // ---- Rewards card ----
    private CustomerLoyaltyProfileDto? _points;
    /// <summary>
    /// Controls how much points history is shown: false limits it to six rows, and the "Show all"
    /// button sets it to true so up to 50 rows appear.
    /// </summary>
    private bool _showAll;

    /// <summary>Current balance — from the profile when loaded, else the denormalized customer field.</summary>
    private int Points => _points?.CurrentBalance ?? _customer?.LoyaltyPoints ?? 0;

    /// <summary>
    /// Precondition: _customer is set, because the profile is looked up by the customer's shop.
    /// </summary>
    private async Task LoadPointsAsync()
    {
        if (_customer == null)
            return;
        // The 50 requested here matches the Take(50) limit used when _showAll is true in
        // RenderPointsDetail.
        var r = await Loyalty.GetCustomerProfileAsync(_customer.ShopId, CustomerId, recentHistoryCount: 50);
        // On failure _points is left unchanged, so Points falls back to the customer's own
        // LoyaltyPoints field and the detail section is hidden.
        if (r.Ok)
            _points = r.Data;
    }

    /// <summary>
    /// Returns the share of the way to the next tier as 0–100, based on lifetime points. Example:
    /// LifetimePoints 300 with 200 to go gives 100 × 300 / 500 = 60.
    /// </summary>
    private static double NextTierProgress(CustomerLoyaltyProfileDto p)
    {
        // With no points-to-next value, or a non-positive denominator (for example 0 lifetime
        // points and 0 to go), the bar shows full at 100 instead of dividing by zero.
        if (p.PointsToNextTier is not int toNext || p.LifetimePoints + toNext <= 0)
            return 100;
        // The clamp keeps odd data inside the bar's range: a negative LifetimePoints with a larger
        // toNext would otherwise give a negative value.
        return Math.Clamp(100.0 * p.LifetimePoints / (p.LifetimePoints + toNext), 0, 100);
    }

    /// <summary>
    /// Opens the points dialog and, on confirmation, refreshes both balance sources that Points
    /// reads from.
    /// </summary>
    private async Task EditLoyalty()
    {
        if (_customer == null)
            return;
        // The dialog receives the balance as currently shown (profile first, then the customer
        // field, then 0) and the tier, which is null when no profile has loaded.
        var parameters = new DialogParameters<LoyaltyPointsDialog>
        {
            { x => x.Customer, _customer },
            { x => x.Balance, Points },
            { x => x.Tier, _points?.Tier }
        };
        var dialog = await DialogSvc.ShowAsync<LoyaltyPointsDialog>(
            "Add or remove points",
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        // A null result gives null here, not false, so only an explicit non-cancelled close
        // triggers the reload.
        if (result?.Canceled == false)
        {
            // The customer is refetched as well as the profile, so the fallback LoyaltyPoints
            // field cannot go stale if the profile fetch fails.
            _customer = await CustomerService.GetByIdAsync(CustomerId);
            await LoadPointsAsync();
        }
    }

    /// <summary>
    /// Builds the customer's purchase list by filtering recent shop-wide transactions instead of
    /// asking for this customer's transactions directly.
    /// </summary>
    private async Task LoadTransactions()
    {
        // Set again here so that any later call also shows the skeleton while it runs.
        _txLoading = true;
        try
        {
            // Relies on _customer being non-null; OnInitializedAsync only calls this inside its
            // null check. Only the 50 most recent shop transactions are read, so older purchases
            // by this customer never appear.
            var paged = await TxService.GetByShopAsync(_customer!.ShopId, page: 1, pageSize: 50);
            // Keeps rows whose CustomerId equals the route string exactly, newest first. Example:
            // if 3 of the 50 shop sales match, the table shows those 3.
            _transactions = paged.Items
                .Where(t => t.CustomerId == CustomerId)
                .OrderByDescending(t => t.TransactionDate)
                .ToList();
        }
        catch { }
        finally { _txLoading = false; }
    }

    /// <summary>
    /// Opens the customer form with the loaded record and reloads the record only after a confirmed
    /// close, so the header, contact card and metrics reflect the edit.
    /// </summary>
    private async Task EditCustomer()
    {
        if (_customer == null)
            return;
        // The dialog receives the _customer instance itself; the refetch below replaces the field
        // with a fresh object after saving.
        var parameters = new DialogParameters<CustomerFormDialog> { { x => x.Customer, _customer } };
        var dialog = await DialogSvc.ShowAsync<CustomerFormDialog>(
            "Edit customer",
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        if (result?.Canceled == false)
            _customer = await CustomerService.GetByIdAsync(CustomerId);
    }

    /// <summary>
    /// Returns to the customer list, restoring the list URL saved in session storage under
    /// "ixCustomersUrl" when one exists.
    /// </summary>
    private async Task BackToList()
    {
        var url = "/admin/customers";
        try
        {
            // JS interop can throw, for example when no browser runtime is available; the empty
            // catch below keeps the default URL in that case.
            var stored = await JS.InvokeAsync<string?>("sessionStorage.getItem", "ixCustomersUrl");
            // Only values that start with "/admin/customers" are used, so a stored value cannot
            // send the user outside the customers list. Example: "/admin/customers?page=3" is
            // kept, while "/admin/other" falls back to "/admin/customers".
            if (!string.IsNullOrEmpty(stored) && stored.StartsWith("/admin/customers"))
                url = stored;
        }
        catch {}
        Nav.NavigateTo(url);
    }

    // ---- Rendering ----

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title in every state, including loading and not found.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Customer Profile — Storefront Admin")));
        builder.CloseComponent();

        // Chooses among three states: loading, customer found (the pattern also binds the non-null
        // customer into a local), or not found after loading finished.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(3);
            builder.AddComponentParameter(4, "Rows", 5);
            builder.CloseComponent();
        }
        else if (_customer is { } customer)
        {
            // Each helper numbers its frames from 0. Wrapping every call in OpenRegion/CloseRegion
            // gives the helper its own sequence-number space, so its numbers cannot clash with
            // this method's numbers.
            builder.OpenRegion(5);
            RenderHeader(builder, customer);
            builder.CloseRegion();

            // The grid has a 4-of-12 side column (contact and rewards) and an 8-of-12 main column;
            // at the xs breakpoint both take the full 12 columns and stack.
            builder.OpenComponent<MudGrid>(6);
            builder.AddComponentParameter(7, "Spacing", 3);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(9);
                grid.AddComponentParameter(10, "xs", 12);
                grid.AddComponentParameter(11, "md", 4);
                grid.AddAttribute(12, "ChildContent", (RenderFragment)(side =>
                {
                    side.OpenRegion(13);
                    RenderContactCard(side, customer);
                    side.CloseRegion();
                    side.OpenRegion(14);
                    RenderRewardsCard(side, customer);
                    side.CloseRegion();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(15);
                grid.AddComponentParameter(16, "xs", 12);
                grid.AddComponentParameter(17, "md", 8);
                grid.AddAttribute(18, "ChildContent", (RenderFragment)(main =>
                {
                    main.OpenRegion(19);
                    RenderMetrics(main, customer);
                    main.CloseRegion();

                    main.OpenComponent<CustomerCreditSection>(20);
                    main.AddComponentParameter(21, "ShopId", customer.ShopId);
                    main.AddComponentParameter(22, "CustomerId", CustomerId);
                    main.CloseComponent();

                    main.OpenComponent<CustomerWalletSection>(23);
                    main.AddComponentParameter(24, "ShopId", customer.ShopId);
                    main.AddComponentParameter(25, "CustomerId", CustomerId);
                    main.CloseComponent();

                    // The laundry card appears only when _laundry is non-null, so when the module
                    // is off the card is absent rather than empty.
                    if (_laundry is { } orders)
                    {
                        main.OpenRegion(26);
                        RenderLaundryCard(main, orders);
                        main.CloseRegion();
                    }

                    main.OpenRegion(27);
                    RenderPurchaseHistory(main);
                    main.CloseRegion();
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenRegion(28);
            RenderNotFound(builder);
            builder.CloseRegion();
        }

        // The style block is emitted after whichever state was rendered, so the cp-* and info-*
        // classes are defined in every state.
        builder.AddMarkupContent(29, PageStyles);
    }

    private void RenderHeader(RenderTreeBuilder builder, CustomerDto customer)
    {
        // Example: a LastVisit on 5 March 2024 renders as "Customer · last visit 05 Mar 2024"; no
        // value shows "no visits yet".
        var subtitle = customer.LastVisit.HasValue
            ? $"Customer · last visit {customer.LastVisit.Value:dd MMM yyyy}"
            : "Customer · no visits yet";

        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", customer.FirstName + " " + customer.LastName);
        builder.AddComponentParameter(2, "Icon", Icons.Material.Rounded.Person);
        builder.AddComponentParameter(3, "Subtitle", subtitle);
        builder.AddAttribute(4, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(5);
            actions.AddComponentParameter(6, "Variant", Variant.Outlined);
            actions.AddComponentParameter(7, "StartIcon", Icons.Material.Rounded.ArrowBack);
            // Both header buttons bind async handlers through EventCallback, so the component
            // re-renders after BackToList or EditCustomer completes.
            actions.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
            actions.AddAttribute(9, "ChildContent", (RenderFragment)(label => label.AddContent(10, "Back")));
            actions.CloseComponent();
            actions.AddMarkupContent(11, " ");
            actions.OpenComponent<MudButton>(12);
            actions.AddComponentParameter(13, "Variant", Variant.Outlined);
            actions.AddComponentParameter(14, "StartIcon", Icons.Material.Rounded.Edit);
            actions.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EditCustomer));
            actions.AddAttribute(16, "ChildContent", (RenderFragment)(label => label.AddContent(17, "Edit")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static helper: it only reads the customer passed in. It renders one row per present contact
    /// field, and a hint instead when none are present.
    /// </summary>
    private static void RenderContactCard(RenderTreeBuilder builder, CustomerDto customer)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "glass-card pa-5 mb-3");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(4, "<h2 class=\"ix-section-title\">Contact</h2>");
            card.OpenElement(5, "div");
            card.AddAttribute(6, "class", "info-rows");

            // Email and address rows allow breaking anywhere (wrap: true), so long unbroken
            // strings don't widen the card; the phone row doesn't.
            if (!string.IsNullOrEmpty(customer.Email))
            {
                card.OpenRegion(7);
                RenderInfoRow(card, Icons.Material.Rounded.Email, customer.Email, wrap: true);
                card.CloseRegion();
            }

            if (!string.IsNullOrEmpty(customer.Phone))
            {
                card.OpenRegion(8);
                RenderInfoRow(card, Icons.Material.Rounded.Phone, customer.Phone, wrap: false);
                card.CloseRegion();
            }

            var address = customer.Address;
            // The address row needs both a non-null address and !IsEmpty, so an address object
            // with no content shows nothing.
            if (address != null && !address.IsEmpty)
            {
                card.OpenRegion(9);
                RenderInfoRow(card, Icons.Material.Rounded.Home, address.OneLine, wrap: true);
                card.CloseRegion();
            }

            // These conditions mirror the three checks above, so the hint appears exactly when no
            // row was rendered.
            if (string.IsNullOrEmpty(customer.Email) && string.IsNullOrEmpty(customer.Phone)
                && (address == null || address.IsEmpty))
            {
                card.OpenComponent<MudText>(10);
                card.AddComponentParameter(11, "Typo", Typo.body2);
                card.AddComponentParameter(12, "Class", "ix-muted");
                card.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(14, "No phone, email or address yet. Use Edit to add one.")));
                card.CloseComponent();
            }

            card.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders an icon followed by the text in a flex row. The icon has aria-hidden so screen
    /// readers read only the text.
    /// </summary>
    private static void RenderInfoRow(RenderTreeBuilder builder, string icon, string? text, bool wrap)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "info-row");
        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", icon);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.AddComponentParameter(5, "Class", "ix-muted");
        builder.AddComponentParameter(6, "aria-hidden", "true");
        builder.CloseComponent();
        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.body2);
        // Adding this parameter only when wrap is true leaves MudText's default style untouched
        // for non-wrapping rows.
        if (wrap)
            builder.AddComponentParameter(9, "Style", "overflow-wrap:anywhere");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content => content.AddContent(11, text)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the balance from Points, which works without a loyalty profile. Tier, progress,
    /// expiry and history are added only once _points has loaded.
    /// </summary>
    private void RenderRewardsCard(RenderTreeBuilder builder, CustomerDto customer)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "glass-card pa-5");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(4, "div");
            card.AddAttribute(5, "class", "d-flex justify-space-between align-center mb-2");
            card.AddMarkupContent(6, "<h2 class=\"ix-section-title ma-0\">Rewards</h2>");
            card.OpenComponent<MudTooltip>(7);
            card.AddComponentParameter(8, "Text", "Add or remove points");
            card.AddAttribute(9, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIconButton>(10);
                tip.AddComponentParameter(11, "Icon", Icons.Material.Rounded.Edit);
                tip.AddComponentParameter(12, "Size", Size.Small);
                tip.AddComponentParameter(13, "aria-label", "Add or remove points");
                tip.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EditLoyalty));
                tip.CloseComponent();
            }));
            card.CloseComponent();
            card.CloseElement();

            card.OpenElement(15, "div");
            card.AddAttribute(16, "class", "d-flex align-center gap-2 flex-wrap");
            card.OpenComponent<MudIcon>(17);
            card.AddComponentParameter(18, "Icon", Icons.Material.Rounded.Stars);
            card.AddComponentParameter(19, "Color", Color.Primary);
            card.AddComponentParameter(20, "aria-hidden", "true");
            card.CloseComponent();
            card.OpenElement(21, "span");
            card.AddAttribute(22, "class", "cp-points ix-num");
            // "N0" formats with the current culture's group separators and no decimals, for
            // example 12345 as "12,345" in English cultures.
            card.AddContent(23, Points.ToString("N0"));
            card.CloseElement();
            card.OpenElement(24, "span");
            card.AddAttribute(25, "class", "ix-muted");
            card.AddContent(26, "points");
            var worth = _points;
            // The worth suffix needs a loaded profile with a positive RedemptionValue; otherwise
            // an empty string is added, so the frame structure stays the same.
            card.AddContent(27, worth != null && worth.RedemptionValue > 0
                ? " · worth " + Money.F(worth.RedemptionValue, 2)
                : "");
            card.CloseElement();
            card.CloseElement();

            // Captures _points in a local, so the detail is built from one profile instance even
            // if the field is replaced later.
            if (_points is { } profile)
            {
                card.OpenRegion(28);
                RenderPointsDetail(card, profile, customer);
                card.CloseRegion();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the optional parts of the profile in order: tier chip, progress to the next tier,
    /// expiry notice, then history. Each part is skipped when its data is missing.
    /// </summary>
    private void RenderPointsDetail(RenderTreeBuilder builder, CustomerLoyaltyProfileDto profile, CustomerDto customer)
    {
        if (!string.IsNullOrEmpty(profile.Tier))
        {
            builder.OpenComponent<MudChip<string>>(0);
            builder.AddComponentParameter(1, "Color", Color.Primary);
            builder.AddComponentParameter(2, "Variant", Variant.Text);
            builder.AddComponentParameter(3, "Size", Size.Small);
            builder.AddComponentParameter(4, "Class", "mt-2 ml-0");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(6, profile.Tier);
                // The multiplier is mentioned only above 1 and formatted with at most two
                // decimals: 1.5 shows "×1.5", 2 shows "×2", and 1 adds nothing.
                chip.AddContent(7, profile.EarnMultiplier > 1 ? $" · earns ×{profile.EarnMultiplier:0.##}" : "");
            }));
            builder.CloseComponent();
        }

        // Both the next tier name and the points-to-next value are needed; toNext is bound here
        // for the caption, and NextTierProgress reads the same value.
        if (profile.NextTier != null && profile.PointsToNextTier is int toNext)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "cp-next mt-2");
            builder.OpenComponent<MudProgressLinear>(10);
            builder.AddComponentParameter(11, "Color", Color.Primary);
            // Because this block requires PointsToNextTier to be set, the bar shows the real ratio
            // unless lifetime plus remaining points is zero or below.
            builder.AddComponentParameter(12, "Value", NextTierProgress(profile));
            builder.AddComponentParameter(13, "Rounded", true);
            builder.AddComponentParameter(14, "Size", Size.Small);
            builder.AddComponentParameter(15, "aria-label", "Progress to " + profile.NextTier);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(16);
            builder.AddComponentParameter(17, "Typo", Typo.caption);
            builder.AddComponentParameter(18, "Class", "ix-muted");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(20, toNext.ToString("N0"));
                text.AddContent(21, " more points to ");
                text.AddContent(22, profile.NextTier);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (profile.ExpiresOn is DateTime expires)
        {
            builder.OpenComponent<MudText>(23);
            builder.AddComponentParameter(24, "Typo", Typo.caption);
            builder.AddComponentParameter(25, "Class", "ix-muted d-block mt-1");
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(27, "Points expire on ");
                // Expiry and history times are converted with ToLocalTime, so they display in the
                // local time zone of the process doing the rendering.
                text.AddContent(28, expires.ToLocalTime().ToString("d MMM yyyy"));
                text.AddContent(29, " unless ");
                text.AddContent(30, customer.FirstName);
                text.AddContent(31, " shops before then");
            }));
            builder.CloseComponent();
        }

        // The heading and list appear only when history exists, so an empty history adds nothing
        // to the card.
        if (profile.History.Count > 0)
        {
            builder.AddMarkupContent(32, "<h3 class=\"cp-sub mt-4\">Points history</h3>");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "cp-hist");
            // Shows the first six entries in the order the service returned them, or up to 50
            // after "Show all". Example: 20 entries show 6 rows plus the button, then all 20.
            foreach (var item in profile.History.Take(_showAll ? 50 : 6))
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "cp-hist-row");
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "cp-hist-what");
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "cp-hist-desc");
                builder.AddContent(41, item.Description);
                builder.CloseElement();
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "ix-muted cp-hist-when");
                builder.AddContent(44, item.At.ToLocalTime().ToString("d MMM yyyy, HH:mm"));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(45, "span");
                // Zero counts as positive here, so a 0-point entry gets the cp-pos class.
                builder.AddAttribute(46, "class", "ix-num cp-hist-pts " + (item.Points < 0 ? "cp-neg" : "cp-pos"));
                // Only positive values get an explicit "+"; negatives already carry "-" from
                // ToString. Example: 25 shows "+25", -10 shows "-10", and 0 shows "0".
                builder.AddContent(47, item.Points > 0 ? "+" : "");
                builder.AddContent(48, item.Points.ToString("N0"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The button shows only when entries are actually hidden, and disappears once clicked;
            // nothing sets _showAll back to false.
            if (profile.History.Count > 6 && !_showAll)
            {
                builder.OpenComponent<MudButton>(49);
                builder.AddComponentParameter(50, "Variant", Variant.Text);
                builder.AddComponentParameter(51, "Size", Size.Small);
                builder.AddComponentParameter(52, "Class", "mt-1");
                // The lambda only flips the flag; the EventCallback re-renders the component
                // afterwards, which expands the list.
                builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAll = true; }));
                builder.AddAttribute(54, "ChildContent", (RenderFragment)(label => label.AddContent(55, "Show all")));
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Derives the three headline figures from the customer's totals alone, independent of the
    /// transactions loaded on this page.
    /// </summary>
    private static void RenderMetrics(RenderTreeBuilder builder, CustomerDto customer)
    {
        // The zero guard avoids dividing by zero for a customer with no transactions. Example:
        // TotalSpent 150 over 4 transactions gives an average of 37.5 as a decimal.
        var average = customer.TotalTransactions > 0
            ? customer.TotalSpent / customer.TotalTransactions
            : 0m;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ix-metrics");
        builder.OpenRegion(2);
        RenderMetric(builder, "Transactions", customer.TotalTransactions);
        builder.CloseRegion();
        builder.OpenRegion(3);
        RenderMetric(builder, "Total spent", Money.F(customer.TotalSpent, 2));
        builder.CloseRegion();
        builder.OpenRegion(4);
        RenderMetric(builder, "Average order", Money.F(average, 2));
        builder.CloseRegion();
        builder.CloseElement();
    }

    /// <summary>
    /// The value is an object, so the count and the formatted strings share one tile layout;
    /// AddContent renders its string form.
    /// </summary>
    private static void RenderMetric(RenderTreeBuilder builder, string label, object? value)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ix-metric");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ix-metric-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ix-metric-value");
        builder.AddContent(7, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the laundry summary line and one clickable row per order. The header with the "New
    /// order" button renders even when the list is empty.
    /// </summary>
    private void RenderLaundryCard(RenderTreeBuilder builder, List<LaundryOrderDto> orders)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "glass-card pa-5 mb-3");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(4, "div");
            card.AddAttribute(5, "class", "d-flex justify-space-between align-center flex-wrap gap-2 mb-2");
            card.AddMarkupContent(6, "<h2 class=\"ix-section-title ma-0\">Laundry</h2>");
            card.OpenComponent<MudButton>(7);
            card.AddComponentParameter(8, "Variant", Variant.Outlined);
            card.AddComponentParameter(9, "Size", Size.Small);
            card.AddComponentParameter(10, "StartIcon", Icons.Material.Rounded.Add);
            // Links to the new-order page with this customer's id in the query string, which is
            // how the order form learns the customer.
            card.AddComponentParameter(11, "Href", "/admin/laundry/new?customerId=" + CustomerId);
            card.AddAttribute(12, "ChildContent", (RenderFragment)(label => label.AddContent(13, "New order")));
            card.CloseComponent();
            card.CloseElement();

            // The early return skips the summary and rows but leaves the header and button in
            // place.
            if (orders.Count == 0)
            {
                card.OpenComponent<MudText>(14);
                card.AddComponentParameter(15, "Typo", Typo.body2);
                card.AddComponentParameter(16, "Class", "ix-muted");
                card.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, "No laundry orders yet.")));
                card.CloseComponent();
                return;
            }

            // Only open orders count toward the owing total. Example: open orders with balances 10
            // and 5 and a closed one with 8 give 15.
            var owing = orders.Where(o => o.IsOpen).Sum(o => o.Balance);
            card.OpenElement(19, "div");
            card.AddAttribute(20, "class", "ix-muted cp-hist-when mb-2");
            // The open and ready counts are computed independently, so an order with both flags
            // set is counted in each.
            card.AddContent(21, orders.Count(o => o.IsOpen));
            card.AddContent(22, " open · ");
            card.AddContent(23, orders.Count(o => o.IsReady));
            card.AddContent(24, " ready to collect · ");
            card.AddContent(25, Money.F(owing, 2));
            card.AddContent(26, " owing on open orders");
            card.CloseElement();

            // Each row is an anchor to the order's detail page; the cp-laundry class removes link
            // styling, so the row looks like the points-history rows.
            foreach (var order in orders)
            {
                card.OpenElement(27, "a");
                card.AddAttribute(28, "class", "cp-hist-row cp-laundry");
                card.AddAttribute(29, "href", "/admin/laundry/" + order.Id);
                card.OpenElement(30, "div");
                card.AddAttribute(31, "class", "cp-hist-what");
                card.OpenElement(32, "div");
                card.AddAttribute(33, "class", "cp-hist-desc");
                card.OpenElement(34, "strong");
                card.AddContent(35, order.OrderNumber);
                card.CloseElement();
                card.AddContent(36, " · ");
                card.AddContent(37, order.Pieces);
                card.AddContent(38, " pc · ");
                card.OpenComponent<LaundryStatusChip>(39);
                card.AddComponentParameter(40, "Status", order.Status);
                card.CloseComponent();
                card.CloseElement();
                card.OpenElement(41, "div");
                card.AddAttribute(42, "class", "ix-muted cp-hist-when");
                card.AddContent(43, order.ReceivedAt.ToLocalTime().ToString("d MMM yyyy"));
                card.AddContent(44, " · ready by ");
                card.AddContent(45, order.DueAt.ToLocalTime().ToString("d MMM HH:mm"));
                card.CloseElement();
                card.CloseElement();
                card.OpenElement(46, "span");
                card.AddAttribute(47, "class", "ix-num cp-hist-pts");
                card.AddContent(48, Money.F(order.Total, 2));
                // The owing suffix needs the order to be open and to have a positive balance, the
                // same open-only rule as the summary total.
                if (order.IsOpen && order.Balance > 0)
                {
                    card.OpenElement(49, "span");
                    card.AddAttribute(50, "class", "cp-neg");
                    card.AddContent(51, " · ");
                    card.AddContent(52, Money.F(order.Balance, 2));
                    card.AddContent(53, " owing");
                    card.CloseElement();
                }
                card.CloseElement();
                card.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one of three states: a skeleton while LoadTransactions runs, a table of the filtered
    /// transactions, or an empty state.
    /// </summary>
    private void RenderPurchaseHistory(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "glass-card pa-5");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(4, "<h2 class=\"ix-section-title\">Purchase history</h2>");

            // The early return means the table and empty state are never built while the load is
            // in progress.
            if (_txLoading)
            {
                card.OpenComponent<DataTableSkeleton>(5);
                card.AddComponentParameter(6, "Rows", 4);
                card.CloseComponent();
                return;
            }

            if (_transactions.Any())
            {
                card.OpenComponent<MudTable<TransactionDto>>(7);
                // The cast to IEnumerable matches the parameter type of the table's Items, which
                // pages the already-loaded list in memory through the pager below.
                card.AddComponentParameter(8, "Items", (IEnumerable<TransactionDto>)_transactions);
                card.AddComponentParameter(9, "Dense", true);
                card.AddComponentParameter(10, "Hover", true);
                card.AddComponentParameter(11, "Breakpoint", Breakpoint.Sm);
                card.AddComponentParameter(12, "Class", "transparent-table");
                card.AddComponentParameter(13, "Elevation", 0);
                card.AddAttribute(14, "HeaderContent", (RenderFragment)(header =>
                {
                    header.OpenRegion(15);
                    RenderHeaderCell(header, "Ref #", null);
                    header.CloseRegion();
                    header.OpenRegion(16);
                    RenderHeaderCell(header, "Date", null);
                    header.CloseRegion();
                    header.OpenRegion(17);
                    RenderHeaderCell(header, "Items", null);
                    header.CloseRegion();
                    header.OpenRegion(18);
                    RenderHeaderCell(header, "Total", "text-align:right");
                    header.CloseRegion();
                    header.OpenRegion(19);
                    RenderHeaderCell(header, "Status", null);
                    header.CloseRegion();
                }));
                card.AddAttribute(20, "RowTemplate", (RenderFragment<TransactionDto>)(tx => row =>
                {
                    row.OpenRegion(21);
                    RenderTransactionRow(row, tx);
                    row.CloseRegion();
                }));
                card.AddAttribute(22, "PagerContent", (RenderFragment)(pager =>
                {
                    pager.OpenComponent<MudTablePager>(23);
                    pager.CloseComponent();
                }));
                card.CloseComponent();
                return;
            }

            card.OpenComponent<EmptyState>(24);
            card.AddComponentParameter(25, "Compact", true);
            card.AddComponentParameter(26, "Icon", Icons.Material.Rounded.ShoppingCart);
            card.AddComponentParameter(27, "Title", "No purchases found");
            // The "50 most recent" in this message matches the pageSize that LoadTransactions
            // requests from the shop.
            card.AddComponentParameter(28, "Message", "Sales linked to this customer at the till show here (the 50 most recent shop sales are checked).");
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The style is added only when it is given, so most header cells keep their default alignment;
    /// "Total" passes right alignment to match its data cells.
    /// </summary>
    private static void RenderHeaderCell(RenderTreeBuilder builder, string title, string? style)
    {
        builder.OpenComponent<MudTh>(0);
        if (style != null)
            builder.AddComponentParameter(1, "Style", style);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(3, title)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the five cells in the same order as the header cells; each DataLabel supplies the
    /// label used when the table stacks below the Sm breakpoint.
    /// </summary>
    private static void RenderTransactionRow(RenderTreeBuilder builder, TransactionDto tx)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", "Ref #");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(3, "a");
            cell.AddAttribute(4, "href", "/admin/transactions/" + tx.Id);
            cell.AddAttribute(5, "class", "cp-ref ix-mono");
            cell.AddContent(6, tx.TransactionNumber);
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(7);
        builder.AddComponentParameter(8, "DataLabel", "Date");
        builder.AddComponentParameter(9, "Style", "white-space:nowrap");
        builder.AddComponentParameter(10, "Class", "ix-card-meta");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(cell =>
            cell.AddContent(12, tx.TransactionDate.ToLocalTime().ToString("dd MMM yyyy HH:mm"))));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(13);
        builder.AddComponentParameter(14, "DataLabel", "Items");
        builder.AddComponentParameter(15, "Class", "ix-card-meta");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(cell =>
        {
            // Pluralises the item count: 1 gives "1 item", while 0 or 3 give "0 items" or "3
            // items".
            cell.AddContent(17, tx.Items.Count);
            cell.AddContent(18, " item");
            cell.AddContent(19, tx.Items.Count == 1 ? "" : "s");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(20);
        builder.AddComponentParameter(21, "DataLabel", "Total");
        builder.AddComponentParameter(22, "Style", "text-align:right;white-space:nowrap;font-weight:600");
        builder.AddComponentParameter(23, "Class", "ix-num ix-card-amount");
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(cell =>
            cell.AddContent(25, Money.F(tx.TotalAmount, 2))));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(26);
        builder.AddComponentParameter(27, "DataLabel", "");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(cell =>
        {
            // Only "Completed" and "Refunded" get a status colour; any other status, including
            // null, gets the default colour.
            var color = tx.Status switch
            {
                "Completed" => Color.Success,
                "Refunded" => Color.Warning,
                _ => Color.Default
            };
            cell.OpenComponent<MudChip<string>>(29);
            cell.AddComponentParameter(30, "Size", Size.Small);
            cell.AddComponentParameter(31, "Color", color);
            // Default-coloured chips use the filled variant and coloured ones use the text
            // variant, so statuses that aren't recognised still render as a visible chip.
            cell.AddComponentParameter(32, "Variant", color == Color.Default ? Variant.Filled : Variant.Text);
            cell.AddAttribute(33, "ChildContent", (RenderFragment)(chip => chip.AddContent(34, tx.Status)));
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shown when loading finished with no customer returned; the Back button here uses the same
    /// stored-URL logic as the header's Back button.
    /// </summary>
    private void RenderNotFound(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Customer");
        builder.AddComponentParameter(2, "Icon", Icons.Material.Rounded.Person);
        builder.CloseComponent();

        builder.OpenComponent<EmptyState>(3);
        builder.AddComponentParameter(4, "Icon", Icons.Material.Rounded.Person);
        builder.AddComponentParameter(5, "Title", "Customer not found");
        builder.AddComponentParameter(6, "Message", "This customer may have been deleted, or the connection dropped.");
        builder.AddAttribute(7, "ActionContent", (RenderFragment)(action =>
        {
            action.OpenComponent<MudButton>(8);
            action.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
            action.AddComponentParameter(10, "Variant", Variant.Outlined);
            action.AddComponentParameter(11, "StartIcon", Icons.Material.Rounded.ArrowBack);
            action.AddAttribute(12, "ChildContent", (RenderFragment)(label => label.AddContent(13, "Back to customers")));
            action.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The raw string literal keeps the CSS as written. These classes are used by the info rows,
    /// the points history and the laundry rows (cp-neg and cp-hist-row are shared), and by the
    /// transaction reference links.
    /// </summary>
    private const string PageStyles = """
        <style>
            .info-rows { display: flex; flex-direction: column; gap: 10px; }
            .info-row { display: flex; align-items: center; gap: 8px; min-width: 0; }
            .cp-points { font-size: 1.75rem; font-weight: 800; line-height: 1.1; }
            .cp-sub { font-size: .75rem; font-weight: 700; letter-spacing: .04em; text-transform: uppercase; color: var(--mud-palette-text-secondary); margin: 0 0 6px; }
            .cp-next { max-width: 280px; }
            .cp-hist { display: flex; flex-direction: column; }
            .cp-hist-row { display: flex; justify-content: space-between; align-items: center; gap: 12px; padding: 8px 0; border-bottom: 1px solid var(--mud-palette-lines-default); }
            .cp-hist-row:last-child { border-bottom: 0; }
            .cp-hist-what { min-width: 0; }
            .cp-hist-desc { font-size: .875rem; overflow-wrap: anywhere; }
            .cp-hist-when { font-size: .75rem; }
            .cp-hist-pts { font-weight: 700; white-space: nowrap; }
            .cp-pos { color: var(--mud-palette-success); }
            .cp-neg { color: var(--mud-palette-error); }
            .cp-laundry { text-decoration: none; color: inherit; }
            .cp-ref { color: var(--mud-palette-text-primary); font-weight: 600; white-space: nowrap; text-decoration: none; }
            .cp-ref:hover, .cp-ref:focus-visible { color: var(--mud-palette-primary); text-decoration: underline; }
        </style>
        """;
}
