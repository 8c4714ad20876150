using belvaTo.POS.Hybrid.Shared.Layouts;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Implementations;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace belvaTo.POS.Hybrid.Features.Shift.Pages;

/// <summary>
/// This one page serves three routes and uses an empty layout. It chooses between the carry-on,
/// stale-shift and open-form screens from checks made on load.
/// </summary>
[Layout(typeof(EmptyLayout))]
[Route("/shift/open")]
[Route("/shift/start")]
[Route("/cash-drawer/open")]
public class OpenShiftPage : ComponentBase
{
    [Inject] private IOfflineSyncService OfflineSync { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private IStorageService Storage { get; set; } = default!;
    [Inject] private IAuthService AuthService { get; set; } = default!;
    [Inject] private ICashDrawerService DrawerService { get; set; } = default!;
    [Inject] private IShiftApi ShiftApi { get; set; } = default!;
    [Inject] private IShiftService ShiftService { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;

    /// <summary>A shift left open longer than this is treated as ABANDONED, not real trading: a
    /// forgotten shift (left open overnight) would otherwise be silently resumed and sales recorded
    /// against the wrong day/a stale float.</summary>
    private static readonly TimeSpan StaleThreshold = TimeSpan.FromHours(16);

    // _checking gates the whole body: until the shift/drawer checks finish we can't know whether
    // we're opening, resuming or joining, so we show a skeleton instead of flashing the wrong screen.
    private bool _checking = true;
    private bool _busy;
    private string? _error;
    private ShiftMode _mode = ShiftMode.New;
    private ShiftDto? _shopShift;
    private ShiftDto? _staleShift;     // an open shift whose start is implausibly old (> 16h) — never silently resumed
    private CashDrawerDto? _myDrawer;   // this cashier's own open drawer → don't re-count the till into a new float
    private string _staleAge = "";

    // ---- Till / register ----
    // The till point this device is physically at. Drawer identity is (till point + cashier), so
    // two cashiers on adjacent tills each have their own drawer — but two cashiers on the SAME
    // till picking the same value would share one, so the dropdown flags tills already open.
    private List<string> _registers = new() { "REG-01", "REG-02", "REG-03", "REG-04" };
    private string _register = "REG-01";
    private string? _registerWarning;
    private string _verifyLine = "Drawer verified • No previous float • Ready to open";
    private List<CashDrawerDto> _openDrawers = new();

    private Dictionary<string, int> _counts = new();
    private decimal _float;
    private bool _zeroConfirmed;

    /// <summary>
    /// The loading modifier is added only while a request is in flight. Every action button is also
    /// disabled by _busy.
    /// </summary>
    private string PrimaryButtonClass => "pos-btn pos-btn--primary pos-btn--lg grow " + (_busy ? "pos-btn--loading" : "");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Open Shift — belvaTo")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pos-wizard");
        builder.AddMarkupContent(6, "<div class=\"pos-wizard__glow pos-wizard__glow--a\"></div>\n    <div class=\"pos-wizard__glow pos-wizard__glow--b\"></div>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "pos-wizard__card");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "pos-wizard__head");
        builder.AddMarkupContent(11, "<div><h2 class=\"pos-wizard__title\">Open Shift</h2>\n                <p class=\"pos-wizard__sub\">Count your drawer to start selling.</p></div>");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "pos-logo-disc pos-logo-disc--xl");
        builder.OpenElement(14, "img");
        builder.AddAttribute(15, "src", TillPlatform.Asset("img/belvato-mark.jpg"));
        builder.AddAttribute(16, "alt");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "pos-wizard__body");
        // Precedence matters: the cashier's own open drawer outranks a stale shift, which outranks
        // the open form. A cashier with both a drawer and a stale shop shift sees only the drawer
        // choice.
        if (_checking)
            RenderChecking(builder);
        else if (_myDrawer != null)
            RenderMyDrawer(builder);
        else if (_staleShift != null)
            RenderStaleShift(builder);
        else
            RenderOpenForm(builder);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderChecking(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col gap-3");
        builder.AddMarkupContent(22, "<div class=\"pos-skel\" style=\"height:48px\"></div>");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "pos-denom-grid");
        // Repeating one sequence number inside a loop is allowed in a render tree. These eight
        // tiles are static markup and never diff against each other.
        for (var i = 0; i < 8; i++)
            builder.AddMarkupContent(25, "<div class=\"pos-skel\" style=\"height:96px;border-radius:16px\"></div>");
        builder.CloseElement();
        builder.AddMarkupContent(27, "<div class=\"pos-inline-loading\"><span class=\"pos-spinner\"></span> Checking your shift and drawer…</div>");
        builder.CloseElement();
    }

    private void RenderMyDrawer(RenderTreeBuilder builder)
    {
        var drawer = _myDrawer!;

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "pos-card");
        builder.AddAttribute(30, "style", "border-color:var(--pos-success-border, var(--pos-border));");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "row gap-3");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--success");
        RenderIcon(builder, 35, "wallet", 18);
        builder.CloseElement();
        builder.OpenElement(39, "div");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "t-base fw-700");
        builder.AddContent(42, "You're already on ");
        builder.AddContent(43, TillPoints.Name(drawer.RegisterNumber));
        builder.CloseElement();
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "t-sm muted mt-1");
        builder.AddContent(47, "Opened ");
        builder.AddContent(48, drawer.OpenedAt.ToLocalTime().ToString("dd MMM HH:mm"));
        builder.AddContent(49, " with a float of ");
        builder.AddContent(50, Money.F(drawer.OpeningBalance, 2));
        builder.AddMarkupContent(51, ". Your cash is still in that drawer, so you carry on with it here — no new float.");
        builder.CloseElement();
        // A zero or unset expected balance is hidden rather than shown as 0.00.
        if (drawer.ExpectedBalance > 0)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "t-sm mt-2");
            builder.AddContent(54, "Expected in the drawer now: ");
            builder.OpenElement(55, "b");
            builder.AddAttribute(56, "class", "tnum");
            builder.AddContent(57, Money.F(drawer.ExpectedBalance, 2));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        RenderError(builder, 58);

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "pos-wizard__actions");
        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "type", "button");
        builder.AddAttribute(65, "class", "pos-btn pos-btn--lg");
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CashUpFirst));
        builder.AddAttribute(67, "disabled", _busy);
        builder.AddContent(68, "Cash up ");
        builder.AddContent(69, TillPoints.Name(drawer.RegisterNumber));
        builder.AddContent(70, " first");
        builder.CloseElement();
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "type", "button");
        builder.AddAttribute(74, "class", PrimaryButtonClass);
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueHere));
        builder.AddAttribute(76, "disabled", _busy);
        builder.AddMarkupContent(77, "Continue on this device ");
        RenderIcon(builder, 78, "arrow-right", 18);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(82, "<div class=\"t-xs muted mt-2\">Moving to a different till with its own cash drawer? Cash up first, then open the new till with its float.</div>");
    }

    private void RenderStaleShift(RenderTreeBuilder builder)
    {
        var stale = _staleShift!;

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "pos-card");
        builder.AddAttribute(85, "style", "border-color:var(--pos-warning-border);background:var(--pos-warning-bg)");
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "row gap-3");
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--warn");
        RenderIcon(builder, 90, "alert-triangle", 18);
        builder.CloseElement();
        builder.OpenElement(94, "div");
        builder.AddMarkupContent(95, "<div class=\"t-base fw-700\">Unclosed shift found</div>");
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "t-sm muted mt-1");
        builder.AddContent(98, stale.ManagerName);
        builder.AddContent(99, "'s shift from ");
        builder.AddContent(100, stale.StartTime.ToLocalTime().ToString("dd MMM HH:mm"));
        builder.AddContent(101, " (");
        builder.AddContent(102, _staleAge);
        builder.AddContent(103, " ago) was never closed.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        RenderError(builder, 104);

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "pos-wizard__actions");
        builder.OpenElement(109, "button");
        builder.AddAttribute(110, "type", "button");
        builder.AddAttribute(111, "class", "pos-btn pos-btn--lg");
        builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResumeStale));
        builder.AddAttribute(113, "disabled", _busy);
        builder.AddContent(114, "Resume that shift");
        builder.CloseElement();
        builder.OpenElement(116, "button");
        builder.AddAttribute(117, "type", "button");
        builder.AddAttribute(118, "class", PrimaryButtonClass);
        builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseStaleAndStartFresh));
        builder.AddAttribute(120, "disabled", _busy);
        builder.AddMarkupContent(121, "Close old shift & start fresh");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderOpenForm(RenderTreeBuilder builder)
    {
        // ---- Till picker ----
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "mb-4");
        builder.AddMarkupContent(124, "<label class=\"pos-label\" for=\"till-point\">Which till is this?</label>");
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "pos-field");
        builder.OpenElement(127, "span");
        builder.AddAttribute(128, "class", "pos-field__icon");
        RenderIcon(builder, 129, "store", 16);
        builder.CloseElement();
        builder.OpenElement(133, "select");
        builder.AddAttribute(134, "id", "till-point");
        builder.AddAttribute(135, "class", "pos-input pos-input--soft pos-select pos-input--2xl");
        builder.AddAttribute(136, "style", "padding-left:40px;font-size:13px");
        builder.AddAttribute(137, "value", BindConverter.FormatValue(_register));
        // Changing till recomputes the warning at once, so the Open button's guard always matches
        // what is shown.
        builder.AddAttribute(138, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            _register = value!;
            OnRegisterChanged();
        }, _register));
        builder.SetUpdatesAttributeName("value");
        foreach (var register in _registers)
        {
            // This uses the same rule as OnRegisterChanged: only another cashier's open drawer
            // marks a till as in use in the list.
            var inUse = _openDrawers.FirstOrDefault(d => d.RegisterNumber == register && d.CashierId != Session.UserId);
            builder.OpenElement(139, "option");
            builder.AddAttribute(140, "value", register);
            builder.AddContent(141, TillPoints.Name(register));
            // Own drawers get no suffix, so a cashier reopening on their own till sees a plain
            // name.
            builder.AddContent(142, inUse != null ? " — in use by " + inUse.CashierName : "");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(144, "span");
        builder.AddAttribute(145, "class", "pos-select-chev");
        RenderIcon(builder, 146, "chevron-down", 14);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "mt-2 row gap-2 t-sm muted");
        builder.OpenElement(152, "span");
        builder.AddAttribute(153, "class", "pos-iconbox pos-iconbox--round " + (_registerWarning == null ? "pos-iconbox--success" : "pos-iconbox--warn"));
        builder.AddAttribute(154, "style", "width:20px;height:20px");
        RenderIcon(builder, 155, _registerWarning == null ? "check" : "alert-triangle", 10);
        builder.CloseElement();
        builder.OpenElement(159, "span");
        builder.AddContent(160, _registerWarning ?? _verifyLine);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(162, "<div class=\"t-xs muted mt-1\">Each till has its own cash drawer and cash-up. One counter? Use Till 1. Two cashiers at once? Each picks a different till.</div>");
        builder.CloseElement();

        // ---- Shift status ----
        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "mb-4 row gap-2 wrap");
        if (_mode == ShiftMode.Resume)
        {
            builder.OpenElement(165, "span");
            builder.AddAttribute(166, "class", "pos-pill pos-pill--success pos-pill--bold");
            RenderIcon(builder, 167, "play", 10);
            builder.AddContent(170, " Resuming your shift");
            builder.CloseElement();
            builder.OpenElement(172, "span");
            builder.AddAttribute(173, "class", "t-sm muted");
            builder.AddContent(174, "Started ");
            // Safe to dereference because Resume is only set when _shopShift is non-null.
            builder.AddContent(175, _shopShift!.StartTime.ToLocalTime().ToString("HH:mm"));
            builder.AddMarkupContent(176, " • ");
            // This counts only staff currently clocked in, not everyone ever added to the shift.
            builder.AddContent(177, _shopShift.Staff.Count(s => s.IsClockedIn));
            builder.AddContent(178, " on shift");
            builder.CloseElement();
        }
        else if (_mode == ShiftMode.Join)
        {
            builder.OpenElement(179, "span");
            builder.AddAttribute(180, "class", "pos-pill pos-pill--info pos-pill--bold");
            RenderIcon(builder, 181, "users", 10);
            builder.AddContent(184, " Joining ");
            // Join likewise implies a non-null _shopShift.
            builder.AddContent(185, _shopShift!.ManagerName);
            builder.AddContent(186, "'s shift");
            builder.CloseElement();
            builder.OpenElement(188, "span");
            builder.AddAttribute(189, "class", "t-sm muted");
            builder.AddContent(190, "Open since ");
            builder.AddContent(191, _shopShift.StartTime.ToLocalTime().ToString("HH:mm"));
            builder.AddMarkupContent(192, " • you'll be clocked in with your own drawer");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(193, "span");
            builder.AddAttribute(194, "class", "pos-pill pos-pill--bold");
            RenderIcon(builder, 195, "sparkles", 10);
            builder.AddContent(198, " New shift");
            builder.CloseElement();
            builder.OpenElement(200, "span");
            builder.AddAttribute(201, "class", "t-sm muted");
            builder.AddContent(202, "No active shift for ");
            builder.AddContent(203, Session.ShopName);
            builder.AddMarkupContent(204, " — you'll open the day");
            builder.CloseElement();
        }
        builder.CloseElement();

        // ---- Float count ----
        builder.OpenElement(205, "div");
        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "row between mb-25");
        builder.OpenElement(208, "label");
        builder.AddAttribute(209, "class", "pos-label");
        builder.AddAttribute(210, "style", "margin:0");
        builder.AddMarkupContent(211, "Opening Float Count • ");
        builder.AddContent(212, PosDenominationCounter.RangeLabel);
        builder.CloseElement();
        builder.OpenElement(214, "span");
        builder.AddAttribute(215, "class", "pos-pill");
        builder.AddContent(216, _counts.Values.Sum());
        builder.AddContent(217, " notes counted");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<PosDenominationCounter>(219);
        builder.AddComponentParameter(220, "Counts", _counts);
        // The child's dictionary replaces _counts outright. The "notes counted" pill sums whatever
        // the child last sent.
        builder.AddComponentParameter(221, "CountsChanged", EventCallback.Factory.Create<Dictionary<string, int>>(this, c => _counts = c));
        // _float changes only through this callback. It starts at 0, so opening before anything is
        // counted triggers the zero-float confirmation.
        builder.AddComponentParameter(222, "TotalChanged", EventCallback.Factory.Create<decimal>(this, t => _float = t));
        builder.CloseComponent();
        builder.CloseElement();

        // ---- Total ----
        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "pos-wizard__total");
        builder.OpenElement(225, "div");
        builder.AddMarkupContent(226, "<div class=\"eyebrow\" style=\"color:rgba(255,255,255,.6)\">Opening Float Total</div>");
        builder.OpenElement(227, "div");
        builder.AddAttribute(228, "class", "pos-wizard__totalval");
        builder.AddContent(229, Money.F(_float, 2));
        builder.CloseElement();
        builder.AddMarkupContent(231, "<div class=\"t-sm mt-1\" style=\"opacity:.6\">Tap + / − to count • Auto-calculates</div>");
        builder.CloseElement();
        builder.OpenElement(233, "div");
        builder.AddAttribute(234, "class", "col text-right");
        builder.AddAttribute(235, "style", "align-items:flex-end;gap:8px");
        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "class", "t-sm");
        builder.AddAttribute(238, "style", "opacity:.7");
        builder.AddContent(239, "Expected: ");
        // Before any payout the expected amount equals the counted float, shown without decimals.
        builder.AddContent(240, Money.F0(_float));
        builder.AddMarkupContent(241, " • No payouts yet");
        builder.CloseElement();
        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "pos-pill pos-pill--onwhite");
        builder.AddAttribute(245, "style", "border:1px solid rgba(255,255,255,.1)");
        RenderIcon(builder, 246, "shield-check", 12);
        builder.AddContent(249, " ");
        // This is only a label. Opening proceeds the same way online or offline.
        builder.AddContent(250, AppState.IsOnline ? "Online • will sync" : "Offline • will sync later");
        builder.CloseElement();
        builder.OpenElement(252, "div");
        builder.AddAttribute(253, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round");
        builder.AddAttribute(254, "style", "background:rgba(255,255,255,.1);border-color:transparent;color:#fff;margin-top:4px");
        RenderIcon(builder, 255, "wallet", 18);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        RenderError(builder, 258);

        // ---- Actions ----
        builder.OpenElement(261, "div");
        builder.AddAttribute(262, "class", "pos-wizard__actions");
        builder.OpenElement(263, "button");
        builder.AddAttribute(264, "type", "button");
        builder.AddAttribute(265, "class", "pos-btn pos-btn--lg");
        builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        builder.AddAttribute(267, "disabled", _busy);
        builder.AddContent(268, "Back");
        builder.CloseElement();
        builder.OpenElement(270, "button");
        builder.AddAttribute(271, "type", "button");
        builder.AddAttribute(272, "class", PrimaryButtonClass);
        builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenShift));
        builder.AddAttribute(274, "disabled", _busy);
        builder.AddMarkupContent(275, "Open Shift & start selling ");
        RenderIcon(builder, 276, "arrow-right", 18);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(280, "div");
        builder.AddAttribute(281, "class", "pos-wizard__tag");
        builder.OpenElement(282, "img");
        builder.AddAttribute(283, "src", TillPlatform.Asset("img/africa.png"));
        builder.AddAttribute(284, "alt");
        builder.CloseElement();
        builder.OpenElement(285, "span");
        builder.AddContent(286, Session.FullName);
        builder.AddMarkupContent(287, " • ");
        builder.AddContent(288, Session.Role);
        builder.AddMarkupContent(289, " • Secure float count");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// This uses sequence, sequence+1 and sequence+2. Callers leave a gap of three before their
    /// next number.
    /// </summary>
    private void RenderError(RenderTreeBuilder builder, int sequence)
    {
        if (string.IsNullOrEmpty(_error)) return;
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "pos-alert pos-alert--danger mt-3");
        builder.AddContent(sequence + 2, _error);
        builder.CloseElement();
    }

    /// <summary>
    /// This takes three consecutive sequence numbers. Callers skip past them, as in 35 to 39.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<PosIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Auth guard: this page fires authenticated calls immediately. The layout also guards,
        // but this keeps /shift/open safe whenever hosted without it.
        if (!Session.IsAuthenticated)
        {
            Nav.NavigateTo("/login", forceLoad: true);
            return;
        }
        // A restored session may carry an expired access token. Refresh it in the background when
        // a refresh token is present, without blocking the page.
        if (!string.IsNullOrEmpty(Session.RefreshToken))
            _ = Task.Run(async () => { try { await AuthService.RefreshTokenAsync(); } catch { } });
        // Missing ids become empty strings rather than null. Every lookup below is still made and
        // simply finds nothing.
        var userId = Session.UserId ?? "";
        var shopId = Session.ShopId ?? "";
        try
        {
            // A cashier with an active drawer goes straight back to selling; a drawer left open
            // longer than 14h goes to the close wizard instead.
            if (await DrawerService.HasActiveDrawerAsync(userId))
            {
                try
                {
                    var mine = await DrawerService.GetActiveAsync(userId);
                    // The default OpenedAt guard stops a drawer with no open time from looking
                    // ancient and being sent to the close wizard. If this lookup throws, the catch
                    // below falls through to /pos.
                    if (mine is { OpenedAt: var at } && at != default && DateTime.UtcNow - at.ToUniversalTime() > TimeSpan.FromHours(14))
                    {
                        Nav.NavigateTo("/shift/close?stale=1", forceLoad: true);
                        return;
                    }
                }
                catch { }
                // Any cashier with an active drawer leaves this page. The carry-on screen only
                // appears when the active check says no but a drawer still comes back as "Open".
                Nav.NavigateTo("/pos", forceLoad: true);
                return;
            }

            // A drawer the cashier already counted/progressed.
            try
            {
                var d = await DrawerService.GetActiveAsync(userId);
                // Only a drawer with status "Open" and a non-empty id switches the page to the
                // carry-on screen. Any lookup error leaves the normal form.
                if (d != null && d.Status == "Open" && !string.IsNullOrEmpty(d.Id)) _myDrawer = d;
            }
            catch { }

            // The till this device was last counted on opens in the register dropdown already.
            var storedReg = await Storage.GetAsync("pos_register_number");
            // An empty or missing stored value leaves the default "REG-01" selected.
            if (!string.IsNullOrEmpty(storedReg))
            {
                // A stored till not in the default list is put first, so the device's own till
                // stays selectable and at the top.
                if (!_registers.Contains(storedReg)) _registers.Insert(0, storedReg);
                _register = storedReg;
            }

            // Is there already a shift open for this shop? If so, join it instead of blocking with a
            // server error. Failures of these lookups are swallowed.
            ShiftDto? mine2 = null;
            try { mine2 = await ShiftService.GetActiveByStaffAsync(userId); } catch { }

            _shopShift = null;
            var liveConfirmed = false;
            try
            {
                var r = await ShiftApi.GetActiveAsync(shopId); // ONLY the shop's shift — no global fallback
                // This is set only after the call returns, so any thrown failure other than 404
                // leaves it false.
                liveConfirmed = true;                          // the API answered definitively
                if (r.Success) _shopShift = r.Data;
            }
            catch (Refit.ApiException apiEx) when (apiEx.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // 404 = definitive "no open shift for this shop". A NETWORK blip throws
                // HttpRequestException instead, so only a real 404 counts as a confirmed answer.
                liveConfirmed = true;
            }
            catch { }                       // offline / network error → liveConfirmed stays false
            _shopShift ??= mine2;           // fall back to this cashier's own shift

            if (_shopShift == null && !liveConfirmed)
            {
                // The API couldn't answer: use the locally known shop shift, if any.
                var cached = await ShiftService.GetActiveAsync(shopId);
                // A cached shift with no id is ignored and treated as no shift.
                if (cached != null && !string.IsNullOrEmpty(cached.Id)) _shopShift = cached;
            }
            // Server live-state reconciliation: while OFFLINE the resume path trusts the cached
            // pos_active_shift value — but a shift CLOSED elsewhere (web portal, another device) also
            // looks "offline" and would let the drawer into sales the server will never accept. We
            // only evict on a DEFINITIVE 404 (liveConfirmed) with no shift found — never on a
            // mere failure (those throw before liveConfirmed is set), so a flaky network never
            // evicts a still-valid open shift, and a confirmed shift is adopted unchanged.
            else if (_shopShift == null && liveConfirmed)
            {
                // Both the in-memory and the stored shift id are cleared, so a later offline
                // resume can't pick up the closed shift.
                Session.ActiveShiftId = null;
                try { await Storage.RemoveAsync("pos_active_shift_id"); } catch { }
            }
            // A shift this old is abandoned, never real trading: offering "Resume that shift" would
            // silently continue SELLING against a forgotten day (wrong date headers, stale float).
            // DTOs that omit StartTime parse as year-1 — never stale — so this can't trip on a
            // missing field.
            if (_shopShift is { StartTime: var started } && started != default && started.Year > 2000 &&
                DateTime.UtcNow - started.ToUniversalTime() > StaleThreshold)
            {
                var age = DateTime.UtcNow - started.ToUniversalTime();
                _staleShift  = _shopShift;
                // The age is always over 16h here. Example: 30h 10m shows "1 day(s)", and 17h 25m
                // shows "17h 25m". At 24h or more only whole days are shown, so 47h still reads "1
                // day(s)".
                _staleAge    = age.TotalHours >= 24
                    ? $"{(int)age.TotalDays} day(s)"
                    : $"{(int)age.TotalHours}h {age.Minutes}m";
                _shopShift   = null;   // hide from the UI so nobody resumes it by mistake
            }
            // The cashier counts as already on this shift if it is the one found by staff lookup,
            // if they are its manager, or if they appear clocked in on its staff list. Being on
            // the staff list but clocked out means Join, not Resume.
            var isMine = _shopShift != null && (mine2?.Id == _shopShift.Id ||
                                               _shopShift.ManagerId == userId ||
                                               _shopShift.Staff.Any(s => s.UserId == userId && s.IsClockedIn));
            // Resume and Join are only set when _shopShift is non-null. The render code and
            // OpenShift rely on this when they dereference _shopShift with "!".
            _mode = _shopShift == null ? ShiftMode.New : (isMine ? ShiftMode.Resume : ShiftMode.Join);

            // Which tills are already counted open on this shop? A cashier's own drawer re-opens
            // in place; someone else's open drawer on the same register is a conflict to resolve.
            try
            {
                _openDrawers = await DrawerService.GetOpenByShopAsync(shopId);
            }
            catch { }

            // Offer whatever registers the open drawers are on even if they aren't in the default list
            foreach (var d in _openDrawers)
                if (!_registers.Contains(d.RegisterNumber)) _registers.Add(d.RegisterNumber);

            // This must run last: it reads both _mode and _openDrawers, which are only settled
            // above. Running it earlier would build the warning and verify line from the initial
            // New mode and an empty drawer list.
            OnRegisterChanged();
        }
        catch (Exception ex)
        {
            // A failure here leaves the fields in whatever state they reached. The open form may
            // show with New mode and the default till.
            _error = "Could not check the shift state: " + UserMessages.ToUserMessage(ex);
        }
        finally
        {
            // The skeleton is dropped even after an error, so the error alert shows on whichever
            // screen the collected state selects.
            _checking = false;             // reveal the page whatever happened above
        }
    }

    private void OnRegisterChanged()
    {
        // The cashier's own drawer on the chosen register is not a conflict. Only another
        // cashier's open drawer on the same register sets the warning, and OpenShift refuses to
        // proceed while the warning is set.
        var occupied = _openDrawers.FirstOrDefault(d => d.RegisterNumber == _register && d.CashierId != Session.UserId);
        _registerWarning = occupied != null ? $"{TillPoints.Name(_register)} is already open by {occupied.CashierName} since {occupied.OpenedAt.ToLocalTime():HH:mm} — pick another till" : null;
        // Resume and Join show the shift start time. New keeps the fixed text.
        _verifyLine = _mode switch
        {
            ShiftMode.Resume or ShiftMode.Join => $"Drawer verified • Shift open since {_shopShift?.StartTime.ToLocalTime():HH:mm} • Ready to open",
            _ => "Drawer verified • No previous float • Ready to open"
        };
    }

    private async Task OpenShift()
    {
        _error = null;
        // The register is checked before the zero-float prompt, so a conflicting till never arms
        // the zero confirmation.
        if (_registerWarning != null) { _error = "That register is in use. Choose a different one."; return; }

        // A zero opening float is allowed (cashiers really do start on none), but it disables
        // short/over tracking on the drawer — so it must be an informed decision, made twice.
        if (_float <= 0 && !await ConfirmZeroFloat()) return;

        _busy = true;
        StateHasChanged();
        try
        {
            var shopId = Session.ShopId ?? "";
            var userId = Session.UserId ?? "";
            var name   = Session.FullName ?? "";

            // ---- 1. The shift — one per shop. Resume joins it; a first opener of the day starts it.
            if (_mode == ShiftMode.New)
            {
                var (newShift, shiftErr) = await ShiftService.StartAsync(new StartShiftRequest(
                    shopId, userId, name, "Shift " + DateTime.Now.ToString("ddd d MMM, HH:mm", CultureInfo.InvariantCulture), 0));
                // Nothing about the drawer has been touched yet, so returning here leaves no
                // half-opened state behind.
                if (newShift is null && !IsAuthNoise(shiftErr))
                {
                    // The shift must exist before any drawer changes: a confirmed failure stops here.
                    _error = shiftErr ?? "Could not start the shift.";
                    _busy = false;
                    return;
                }
                // When the start failed only with auth or circuit noise, newShift is null and the
                // cashier still proceeds. The shift id then falls back to whatever the session
                // already holds, or to a fresh random GUID, so the drawer below is always opened
                // with some shift id.
                Session.ActiveShiftId = newShift?.Id ?? Session.ActiveShiftId ?? Guid.NewGuid().ToString();
            }
            else
            {
                Session.ActiveShiftId = _shopShift!.Id;
                // Joining a shift someone else opened: clock yourself into its staff before the
                // drawer is opened.
                if (_mode == ShiftMode.Join)
                {
                    // A failure to add this cashier to the shift's staff is swallowed, and the
                    // drawer is still opened on that shift.
                    try { await ShiftService.AddStaffAsync(_shopShift!.Id, new AddStaffToShiftRequest(userId, name,
                        Session.Role ?? "Cashier", _register)); } catch { }
                }
                // The shift id is persisted only on Resume or Join. The New branch sets it on the
                // session alone.
                await Storage.SetAsync("pos_active_shift_id", _shopShift!.Id);
            }

            // ---- 2. The cash drawer ON the shift (created only after the shift confirms) ------
            var (drawer, err) = await DrawerService.OpenAsync(new OpenDrawerRequest(
                shopId, userId, name, _register, Session.ActiveShiftId, _float, null, new Dictionary<string, int>(_counts), _float));
            // As with the shift above, a null drawer stops the flow only when the error is not
            // auth noise. With noise, the register is still stored and the cashier lands on /pos.
            if (drawer is null && !IsAuthNoise(err))
            {
                _error = err ?? "Could not open the drawer.";
                _busy = false;
                return;
            }

            // This device is now AT this till.
            await Storage.SetAsync("pos_register_number", _register);
            Session.ActiveRegister = _register;
            // Sync in the background after a short delay.
            _ = Task.Run(async () => { await Task.Delay(15000); try { await OfflineSync.SyncAllAsync(); } catch { } });

            Ui.Success(_mode == ShiftMode.Join
                ? $"Joined shift • {_register} open with {Money.F0(_float)}"
                : $"Shift open • {_register} float {Money.F0(_float)}");
            // forceLoad reloads the whole app, so /pos starts from persisted storage rather than
            // this component's state.
            Nav.NavigateTo("/pos", forceLoad: true);
        }
        catch (Exception ex)
        {
            _error = UserMessages.ToUserMessage(ex);
            _busy = false;
        }
    }

    /// <summary>Zero float means no change to count out — legitimately, sometimes — so it's allowed,
    /// but it disables over/short tracking for the whole drawer. First tap shows the implication and
    /// arms confirmation; the second tap proceeds. Returns true when opening should continue.</summary>
    private Task<bool> ConfirmZeroFloat()
    {
        // Once armed, the flag is never cleared for the life of the page. After one warning, any
        // later zero-float open goes straight through.
        if (_zeroConfirmed) return Task.FromResult(true);
        _zeroConfirmed = true;
        _error = $"Opening float is {Money.F(0, 2)} — tap Open Shift again to confirm a zero float.";
        return Task.FromResult(false);
    }

    /// <summary>
    /// Returns true only for a non-empty message containing "401", "403" or "circuit". Callers
    /// treat such a failure as non-blocking and carry on as if the call succeeded. A null or empty
    /// error is never noise.
    /// </summary>
    private static bool IsAuthNoise(string? err) => !string.IsNullOrEmpty(err) &&
        (err.Contains("401") || err.Contains("403") || err.Contains("circuit"));

    // ---- Own-drawer actions ----------------------------------------------------------------
    /// <summary>Carry on with THIS drawer — link the open drawer row and land on POS. No new float counted.</summary>
    private Task ContinueHere() => AdoptMyDrawer("/pos", $"Carrying on with {TillPoints.Name(_myDrawer!.RegisterNumber)} • float {Money.F0(_myDrawer.OpeningBalance)}");

    /// <summary>Cash up this drawer first — adopt it and go to the close wizard.</summary>
    private Task CashUpFirst() => AdoptMyDrawer("/shift/close", null);

    private async Task AdoptMyDrawer(string next, string? toast)
    {
        _busy = true;
        _error = null;
        try
        {
            var d = _myDrawer!;
            // The drawer is linked before the shift and register are stored. If this throws,
            // nothing below runs and the page stays.
            await DrawerService.ContinueAsync(d);
            // The shift id comes first from the drawer itself, then from the shop shift found on
            // load, then from the existing session value. It is persisted only when one of these
            // is non-empty.
            Session.ActiveShiftId  = d.ShiftId ?? _shopShift?.Id ?? Session.ActiveShiftId;
            if (!string.IsNullOrEmpty(Session.ActiveShiftId)) await Storage.SetAsync("pos_active_shift_id", Session.ActiveShiftId);
            Session.ActiveRegister = d.RegisterNumber;
            // The till is remembered so the next open preselects it in the dropdown.
            await Storage.SetAsync("pos_register_number", d.RegisterNumber);
            if (toast != null) Ui.Success(toast);
            Nav.NavigateTo(next, forceLoad: true);
        }
        catch (Exception ex) { _error = UserMessages.ToUserMessage(ex); _busy = false; }
    }

    // ---- Stale-shift actions (left over from yesterday) ------------------------------------
    /// <summary>Carry on with the old open shift anyway by joining it.</summary>
    private void ResumeStale() { _shopShift = _staleShift; _staleShift = null; _mode = ShiftMode.Join; OnRegisterChanged(); }

    private async Task CloseStaleAndStartFresh()
    {
        _busy = true;
        _error = null;
        // Close it with a 0.00 closing amount, then let a new shift start the normal way.
        var (_, err) = await ShiftService.CloseAsync(_staleShift!.Id,
            new CloseShiftRequest(_staleShift.Id, 0, "Auto-closed: shift left open"));
        // Only a non-noise error keeps the stale screen. With auth noise, the page moves on to a
        // New shift even though the close may not have reached the server.
        if (err != null && !IsAuthNoise(err))
        {
            _error = $"Could not close the old shift: {err}. Ask a manager.";
            _busy = false;
            return;
        }
        // With both shift fields cleared, the body re-renders as the open form in New mode.
        // OpenShift will then start a new shift.
        Session.ActiveShiftId = null;
        _staleShift = null;
        _shopShift = null;
        _mode = ShiftMode.New;
        OnRegisterChanged();
        _busy = false;
    }

    private async Task Back()
    {
        // Awaited logout, so we don't land back on Login with a stale session.
        await AuthService.LogoutAsync();
        // A full reload drops this component's state along with the session.
        Nav.NavigateTo("/login", forceLoad: true);
    }

    /// <summary>
    /// Resume is the cashier's own shift, Join is another person's open shift, and New starts the
    /// day's shift.
    /// </summary>
    private enum ShiftMode { New, Join, Resume }
}
