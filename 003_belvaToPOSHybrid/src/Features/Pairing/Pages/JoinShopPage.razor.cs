/*
 * Runs a five-step wizard that pairs this cashier till with a shop. The steps are: scan over
 * Bluetooth for nearby admin phones, pick one, wait for the owner to approve or decline, connect
 * and copy the shop's data, then send the user to PIN sign-in. BuildRenderTree builds the markup
 * by hand and shows only the panel whose number equals _step, while the handlers below change the
 * private fields and ask for a re-render. Pairing results, sync progress and coordinator status
 * arrive as service events that may fire away from the renderer, so each handler goes through
 * InvokeAsync before it touches state. OnInitialized subscribes the two long-lived handlers and
 * Dispose removes them. An approved result saves the identity, key and shop ids, then starts
 * RunWifiAndSync, and any failure there opens a manual-address sync through LocalSync.
 */
using System.Globalization;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Ble;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Sync;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.POS.Hybrid.Features.Pairing.Pages;
///
/// Cashier "Join a Shop" wizard — Maui.
///
[Route("/join-shop")]
[Route("/register")]
public class JoinShopPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Blazor's dependency injection fills these [Inject] properties before OnInitialized runs, so
    /// the null! initialisers only silence nullable warnings and every member below can use the
    /// services directly.
    /// </summary>
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] ISnackbar Snackbar { get; set; } = null!;
    [Inject] UserSession Session { get; set; } = null!;
    [Inject] AppState AppState { get; set; } = null!;
    [Inject] INetworkGuardService NetworkGuard { get; set; } = null!;
    [Inject] IDeviceIdentityService DeviceIdentity { get; set; } = null!;
    [Inject] IStorageService Storage { get; set; } = null!;
    [Inject] IPeerSyncCoordinator Coordinator { get; set; } = null!;
    [Inject] ISyncBootstrapper SyncBootstrap { get; set; } = null!;
    [Inject] ISyncKeyStore SyncKeys { get; set; } = null!;
    [Inject] IPeerSyncService LocalSync { get; set; } = null!;
    [Inject] IWifiDirectService WifiDirect { get; set; } = null!;
    [Inject] IBleDiscoveryService BleDiscovery { get; set; } = null!;

    /// <summary>
    /// The indices 0 to 4 match the values _step takes, so renaming, adding or reordering labels
    /// must stay in line with the if (_step == n) panels in BuildRenderTree and with every place
    /// that assigns _step.
    /// </summary>
    private static readonly string[] _steps = ["Find", "Select", "Approve", "Sync", "Done"];

    /// <summary>
    /// Each scan callback replaces this list with a fresh copy instead of merging into it, so the
    /// rendered rows always mirror the latest set the scanner reported. StartScan and RestartFlow
    /// empty it.
    /// </summary>
    private List<NearbyShop> _nearbyShops = [];
    /// <summary>
    /// Picks the panel to render: 0 start, 1 scanning, 2 approval, 3 connect and sync, 4 done.
    /// Timer and event callbacks re-check it before acting, so a late event for a step the user has
    /// already left changes nothing.
    /// </summary>
    private int _step;
    /// <summary>
    /// In step 2, true means a pairing request is still outstanding and the spinner and Cancel
    /// button show. In step 0 it also adds the loading style to the Find button and disables it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only by the 15-second timer armed in StartScan, and only when that scan is still running
    /// with no shops found. It swaps the plain hint for the troubleshooting text.
    /// </summary>
    private bool _slowScan;
    private NearbyShop? _selectedShop;
    /// <summary>
    /// SelectShop replaces this before each Bluetooth pairing request, so every attempt, including
    /// a retry with the same shop, sends a new id.
    /// </summary>
    private string _pendingRequestId = Guid.NewGuid().ToString();
    /// <summary>
    /// Holds the owner's reply. In step 2, a non-null value with Approved false and _busy false
    /// selects the declined view.
    /// </summary>
    private PairingResult? _pairingResult;

    /// <summary>
    /// Tracks the two rows shown in step 3 separately, so the connection row can read Done while
    /// the data-copy row is still Running or has Failed.
    /// </summary>
    enum StepState { Idle, Running, Done, Failed }
    private StepState _wifiState = StepState.Idle;
    private StepState _syncState = StepState.Idle;
    private string? _wifiError, _syncError;
    private string? _syncMsg;
    /// <summary>
    /// Filled from OnSyncProgress and read by the progress bar. The bar clamps it for its width, so
    /// a value outside 0 to 100 cannot overflow the track.
    /// </summary>
    private double _syncPct;
    private PeerSyncResult? _syncResult;
    private bool _showManualFallback;
    /// <summary>
    /// Two-way bound to the manual address input. RunWifiAndSync prefills it when the admin sync
    /// fails.
    /// </summary>
    private string _manualUrl = "";

    // ---- helpers ----
    static string StatePill(StepState s) => s switch
    {
        StepState.Done => "pos-pill--success",
        StepState.Failed => "pos-pill--danger",
        StepState.Running => "pos-pill--info",
        _ => "pos-pill--neutral",
    };
    /// <summary>
    /// Together with StatePill above and StateCss below, this maps one StepState to the pill colour
    /// class, the pill word and the row modifier class. Idle falls through to the default arm of
    /// each switch and gives a neutral pill reading "Waiting".
    /// </summary>
    static string StateWord(StepState s) => s switch
    {
        StepState.Done => "Done",
        StepState.Failed => "Failed",
        StepState.Running => "In progress",
        _ => "Waiting",
    };
    /// <summary>
    /// Idle returns an empty string, so the row keeps only its base "status-step" class plus a
    /// trailing space, which the browser ignores.
    /// </summary>
    static string StateCss(StepState s) => s switch
    {
        StepState.Running => "running",
        StepState.Done => "done",
        StepState.Failed => "failed",
        _ => "",
    };

    /// <summary>
    /// Wraps PosIcon in its own region so the inner sequence numbers 0 to 4 are scoped to that
    /// region. Callers pass a single outer sequence and can call Icon from many places without
    /// clashing with the page's own numbering. Class and StrokeWidth are added only when given, so
    /// PosIcon otherwise keeps its own defaults for them.
    /// </summary>
    static void Icon(RenderTreeBuilder builder, int sequence, string name, int size,
        string? cssClass = null, double? strokeWidth = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<PosIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        // The parameter is left out rather than passed as null, so the component never sees an
        // explicit null for an optional value.
        if (cssClass is not null)
            builder.AddComponentParameter(3, "Class", cssClass);
        if (strokeWidth is not null)
            builder.AddComponentParameter(4, "StrokeWidth", strokeWidth.Value);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the tab title, the header, the step track, the panel for the current _step and,
    /// last, the inline stylesheet. Sequence numbers are fixed per call site, not per loop pass,
    /// which is how Blazor's diff matches elements between renders. The loops below reuse the same
    /// numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle takes its text as ChildContent, so the title is wrapped in a RenderFragment
        // lambda that writes one text node.
        builder.AddComponentParameter(1, "ChildContent",
            (RenderFragment)(title => title.AddContent(2, "Join a Shop — belvaTo")));
        builder.CloseComponent();

        // The outer wizard shell and card are opened here and closed by the three CloseElement
        // calls after the step panels.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pos-wizard");
        builder.AddMarkupContent(6, "<div class=\"pos-wizard__glow pos-wizard__glow--a\"></div>\n<div class=\"pos-wizard__glow pos-wizard__glow--b\"></div>\n");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "pos-wizard__card");

        // ---- header ----
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "pos-wizard__head");
        builder.AddMarkupContent(11, "<div><div class=\"pos-wizard__title\">Join a shop</div>\n<div class=\"pos-wizard__sub\">Get your shop's products from the owner's phone — no internet or data needed</div></div>\n");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
        Icon(builder, 14, "store", 18);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "pos-wizard__body join-shop");

        // ---- step track ----
        builder.OpenElement(20, "ol");
        builder.AddAttribute(21, "class", "js-steps mb-5");
        builder.AddAttribute(22, "aria-label", "Pairing progress");
        // Pairs each label with its index so it can be compared with _step. Lower indices are done
        // and show a check, the equal index is active, and higher ones show their 1-based number.
        // Example: with _step 2, Find and Select show checks, Approve is active and shows 3, and
        // Sync and Done show 4 and 5.
        foreach (var (label, index) in _steps.Select((l, i) => (l, i)))
        {
            builder.OpenElement(23, "li");
            builder.AddAttribute(24, "class", "js-step " + (index < _step ? "is-done" : index == _step ? "is-active" : ""));
            // A null value makes Blazor omit the attribute, so only the active step carries
            // aria-current="step".
            builder.AddAttribute(25, "aria-current", index == _step ? "step" : null);
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "js-step__dot");
            if (index < _step)
            {
                Icon(builder, 28, "check", 14, strokeWidth: 3);
            }
            else
            {
                builder.OpenElement(32, "span");
                builder.AddContent(33, index + 1);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "js-step__label");
            builder.AddContent(37, label);
            builder.CloseElement();
            builder.CloseElement();
            // Connectors go only between steps, so five labels give four lines. A line turns green
            // once the step to its left is done.
            if (index < _steps.Length - 1)
            {
                builder.OpenElement(38, "li");
                builder.AddAttribute(39, "class", "js-step__line " + (index < _step ? "is-done" : ""));
                builder.AddAttribute(40, "aria-hidden", "true");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // ---- step 0: start ----
        if (_step == 0)
        {
            // Step 0 is the start screen. Its content depends on whether the device reports
            // Bluetooth support.
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "pos-card text-center");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "js-hero-icon");
            Icon(builder, 45, "smartphone", 32);
            builder.CloseElement();
            builder.AddMarkupContent(49, "<div class=\"t-2xl fw-700 mt-4\">Ready to find your manager?</div>\n");
            builder.AddMarkupContent(50, "<div class=\"t-base muted mt-2 mb-4\">\n    Stand next to the owner or manager with the iNdex Admin app open on their phone.\n    We'll find them automatically.\n</div>");
            // Without Bluetooth support the Find button is never rendered, so StartScan cannot be
            // reached from this panel, and the warning points the user to the Sync page instead.
            if (!BleDiscovery.IsSupported)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "pos-alert pos-alert--warning row items-start gap-2 text-left");
                builder.AddAttribute(53, "role", "alert");
                Icon(builder, 54, "alert-triangle", 16, "shrink-0");
                builder.AddMarkupContent(59, "<span>Bluetooth is not available on this device. Ask your manager for the Wi-Fi server address and enter it on the Sync page instead.</span>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(60, "button");
                builder.AddAttribute(61, "type", "button");
                // The loading style and the disabled attribute both follow _busy. A bool passed to
                // "disabled" makes Blazor add the attribute when true and drop it when false.
                builder.AddAttribute(62, "class", "pos-btn pos-btn--primary pos-btn--xl pos-btn--block " + (_busy ? "pos-btn--loading" : ""));
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartScan));
                builder.AddAttribute(64, "disabled", _busy);
                Icon(builder, 65, "search", 18);
                builder.AddMarkupContent(68, " Find my manager");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // ---- step 1: scanning ----
        if (_step == 1)
        {
            // Step 1 shows the animated scan rings, then either the found shops or a hint card,
            // and always a Cancel button.
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "pos-card mb-3");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "scan-ring mb-4");
            builder.AddAttribute(73, "aria-hidden", "true");
            builder.AddMarkupContent(74, "<div class=\"ring r1\"></div>\n<div class=\"ring r2\"></div>\n<div class=\"ring r3\"></div>\n");
            Icon(builder, 75, "store", 32, "scan-ring__icon");
            builder.CloseElement();
            builder.AddMarkupContent(80, "<div class=\"t-xl fw-700 text-center\" role=\"status\" aria-live=\"polite\">Looking for your shop…</div>\n");
            builder.AddMarkupContent(81, "<div class=\"t-base muted text-center mt-1 mb-4\">Keep this screen open and stay close to your manager's phone</div>");
            // The shop list replaces the hint card as soon as any shop is reported. When none are
            // reported, the hint shows the troubleshooting text only after _slowScan is set.
            if (_nearbyShops.Count > 0)
            {
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "eyebrow mb-2");
                builder.AddContent(84, "Found ");
                builder.AddContent(85, _nearbyShops.Count);
                builder.AddContent(86, " ");
                // Singular or plural by count, e.g. "Found 1 shop nearby" versus "Found 3 shops
                // nearby".
                builder.AddContent(87, _nearbyShops.Count == 1 ? "shop" : "shops");
                builder.AddContent(88, " nearby");
                builder.CloseElement();
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "col gap-2");
                foreach (var shop in _nearbyShops)
                {
                    builder.OpenElement(92, "button");
                    builder.AddAttribute(93, "type", "button");
                    builder.AddAttribute(94, "class", "pos-moverow js-shop");
                    // C# foreach gives each pass its own copy of shop, so each button's lambda
                    // selects the shop of its own row and not the last one in the list.
                    builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectShop(shop)));
                    builder.OpenElement(96, "div");
                    builder.AddAttribute(97, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round js-shop__icon");
                    Icon(builder, 98, "store", 18);
                    builder.CloseElement();
                    builder.OpenElement(102, "div");
                    builder.AddAttribute(103, "class", "grow");
                    builder.OpenElement(104, "div");
                    builder.AddAttribute(105, "class", "t-base fw-600 truncate");
                    builder.AddContent(106, shop.ShopName);
                    builder.CloseElement();
                    builder.OpenElement(108, "div");
                    builder.AddAttribute(109, "class", "t-sm muted");
                    builder.AddContent(110, "Signal: ");
                    builder.AddContent(111, shop.SignalStrength);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(113, "span");
                    builder.AddAttribute(114, "class", "pos-moverow__chev");
                    Icon(builder, 115, "chevron-right", 14);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class", "pos-card pos-card--dashed pos-card--tight text-center t-base muted");
                if (_slowScan)
                {
                    builder.AddMarkupContent(120, "Still looking. Check that Bluetooth is on on both phones and that the\n");
                    builder.AddMarkupContent(121, "<strong class=\"text-2\">iNdex Admin</strong> app is open and signed in.");
                }
                else
                {
                    builder.AddContent(122, "Keep the two phones close together.");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(123, "button");
            builder.AddAttribute(124, "type", "button");
            builder.AddAttribute(125, "class", "pos-btn pos-btn--ghost pos-btn--block js-tap");
            builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelScan));
            builder.AddContent(127, "Cancel");
            builder.CloseElement();
        }

        // ---- step 2: waiting for approval / declined ----
        if (_step == 2)
        {
            // Step 2 covers two states of one card: waiting for the owner, and the declined view
            // with a retry button.
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "pos-card text-center");
            // While _busy is true, the view keeps waiting until OnPairingResult, CancelRequest or
            // a failed send in SelectShop clears it.
            if (_busy)
            {
                builder.AddMarkupContent(130, "<div class=\"row center\"><span class=\"pos-spinner pos-spinner--lg\"></span></div>\n");
                builder.AddMarkupContent(131, "<div class=\"t-2xl fw-700 mt-4\" role=\"status\" aria-live=\"polite\">Waiting for manager approval…</div>\n");
                builder.AddMarkupContent(132, "<div class=\"t-base muted mt-2 mb-4\">\n    A notification has appeared on your manager's phone.\n    Ask them to tap <strong class=\"text-2\">Approve</strong>.\n</div>");
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "pos-state-tile pos-state-tile--amber row gap-2 text-left");
                builder.AddMarkupContent(135, "<span class=\"js-pulse-dot\"></span>\n");
                builder.OpenElement(136, "span");
                builder.AddContent(137, "Waiting for ");
                builder.OpenElement(138, "strong");
                // _selectedShop is set before _step becomes 2, so the name is normally present.
                // The null-conditional keeps a render from throwing if it is ever cleared.
                builder.AddContent(139, _selectedShop?.ShopName);
                builder.CloseElement();
                builder.AddMarkupContent(140, "…");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(141, "button");
                builder.AddAttribute(142, "type", "button");
                builder.AddAttribute(143, "class", "pos-btn pos-btn--ghost pos-btn--block js-tap mt-3");
                builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRequest));
                builder.AddContent(145, "Cancel request");
                builder.CloseElement();
            }
            else if (_pairingResult is not null && !_pairingResult.Approved)
            {
                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "js-hero-icon js-hero-icon--danger");
                Icon(builder, 148, "x", 32);
                builder.CloseElement();
                builder.AddMarkupContent(152, "<div class=\"t-2xl fw-700 mt-4\">Request declined</div>\n");
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "t-base muted mt-2 mb-4");
                // Shows the owner's reason when the reply includes one. Otherwise it falls back to
                // a generic decline message.
                builder.AddContent(155, _pairingResult.RejectionReason ?? "Your manager declined the request.");
                builder.CloseElement();
                builder.OpenElement(157, "button");
                builder.AddAttribute(158, "type", "button");
                builder.AddAttribute(159, "class", "pos-btn pos-btn--primary pos-btn--lg pos-btn--block");
                // Try again runs RestartFlow, which returns to step 0 and clears the previous shop
                // and result, so the user starts a new scan.
                builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartFlow));
                Icon(builder, 161, "rotate-ccw", 16);
                builder.AddMarkupContent(164, " Try again");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // ---- step 3: connect + sync ----
        if (_step == 3)
        {
            // Step 3 shows who approved the pairing, then the connection row and the data-copy
            // row, then the retry and manual options.
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "pos-card mb-3");
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "row gap-3 mb-4");
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "pos-iconbox pos-iconbox--round pos-iconbox--success");
            builder.AddAttribute(171, "style", "width:48px;height:48px");
            Icon(builder, 172, "check-circle", 24);
            builder.CloseElement();
            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "grow");
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "t-xl fw-700");
            builder.AddContent(180, "Approved by ");
            builder.AddContent(181, _selectedShop?.ShopName);
            builder.CloseElement();
            builder.OpenElement(183, "div");
            builder.AddAttribute(184, "class", "t-sm muted");
            builder.AddMarkupContent(185, "\nCashier ID: ");
            builder.OpenElement(186, "span");
            builder.AddAttribute(187, "class", "pos-mono");
            // Only the first eight characters are shown, followed by an ellipsis, and Math.Min
            // keeps Substring in range for short ids. Example: "a1b2c3d4e5f6" shows "a1b2c3d4…", a
            // 5-character id shows whole, and a null id leaves just the ellipsis.
            var cashierId = _pairingResult?.CashierId;
            builder.AddContent(188, cashierId != null ? cashierId.Substring(0, Math.Min(8, cashierId.Length)) : "");
            builder.AddMarkupContent(189, "…");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(190, "\n<div class=\"divider mb-4\"></div>\n");

            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "col gap-3");

            // wifi step
            builder.OpenElement(193, "div");
            // The row's background comes from StateCss. Its icon and headline below both switch on
            // _wifiState, with a spinner replacing the icon while Running.
            builder.AddAttribute(194, "class", "status-step " + StateCss(_wifiState));
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "step-icon");
            if (_wifiState == StepState.Done)
                Icon(builder, 197, "smartphone", 20, "c-success");
            else if (_wifiState == StepState.Failed)
                Icon(builder, 201, "alert-circle", 20, "c-danger");
            else if (_wifiState == StepState.Running)
                builder.AddMarkupContent(205, "<span class=\"pos-spinner\"></span>");
            else
                Icon(builder, 206, "smartphone", 20, "muted");
            builder.CloseElement();
            builder.OpenElement(211, "div");
            builder.AddAttribute(212, "class", "grow");
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "row between gap-2 wrap");
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "t-base fw-600");
            builder.AddContent(217, _wifiState switch
            {
                StepState.Done => "Connected to the owner's phone",
                StepState.Failed => "Could not connect to the owner's phone",
                StepState.Running => "Connecting to the owner's phone…",
                _ => "Connect to the owner's phone",
            });
            builder.CloseElement();
            builder.OpenElement(219, "span");
            builder.AddAttribute(220, "class", "pos-pill pos-pill--xs " + StatePill(_wifiState));
            builder.AddContent(221, StateWord(_wifiState));
            builder.CloseElement();
            builder.CloseElement();
            // Only a failed connection shows its error text. A finished connection shows a note
            // instead.
            if (_wifiState == StepState.Failed)
            {
                builder.OpenElement(222, "div");
                builder.AddAttribute(223, "class", "t-sm c-danger mt-1");
                builder.AddContent(224, _wifiError);
                builder.CloseElement();
            }
            else if (_wifiState == StepState.Done)
            {
                builder.AddMarkupContent(225, "<div class=\"t-sm muted mt-1\">No internet or data used</div>");
            }
            builder.CloseElement();
            builder.CloseElement();

            // sync step
            builder.OpenElement(227, "div");
            // The data-copy row follows the same layout as the connection row, driven by
            // _syncState.
            builder.AddAttribute(228, "class", "status-step " + StateCss(_syncState));
            builder.OpenElement(229, "div");
            builder.AddAttribute(230, "class", "step-icon");
            if (_syncState == StepState.Done)
                Icon(builder, 231, "cloud", 20, "c-success");
            else if (_syncState == StepState.Failed)
                Icon(builder, 235, "alert-circle", 20, "c-danger");
            else if (_syncState == StepState.Running)
                builder.AddMarkupContent(239, "<span class=\"pos-spinner\"></span>");
            else
                Icon(builder, 240, "refresh-cw", 20, "muted");
            builder.CloseElement();
            builder.OpenElement(245, "div");
            builder.AddAttribute(246, "class", "grow");
            builder.OpenElement(247, "div");
            builder.AddAttribute(248, "class", "row between gap-2 wrap");
            builder.OpenElement(249, "div");
            builder.AddAttribute(250, "class", "t-base fw-600");
            // The Done headline interpolates _syncResult?.Received. If _syncResult were null, the
            // count would render as empty text.
            builder.AddContent(251, _syncState switch
            {
                StepState.Done => $"Products, prices and staff received ({_syncResult?.Received} items)",
                StepState.Failed => "Could not copy the shop's products",
                StepState.Running => "Copying products, prices and staff…",
                _ => "Copy products, prices and staff",
            });
            builder.CloseElement();
            builder.OpenElement(253, "span");
            builder.AddAttribute(254, "class", "pos-pill pos-pill--xs " + StatePill(_syncState));
            builder.AddContent(255, StateWord(_syncState));
            builder.CloseElement();
            builder.CloseElement();
            // The bar appears only while copying is Running and at least one status or progress
            // message has arrived. Both OnCoordinatorStatus and OnSyncProgress write _syncMsg.
            if (_syncState == StepState.Running && _syncMsg != null)
            {
                builder.OpenElement(256, "div");
                builder.AddAttribute(257, "class", "js-progress mt-2");
                builder.AddAttribute(258, "role", "progressbar");
                builder.AddAttribute(259, "aria-valuemin", "0");
                builder.AddAttribute(260, "aria-valuemax", "100");
                // aria-valuenow truncates to an int, while the visible width is clamped to 0–100
                // and formatted with the invariant culture. That keeps a decimal comma out of the
                // CSS: 42.5 becomes "width:42.5%" in every locale, and 130 becomes "width:100%".
                builder.AddAttribute(261, "aria-valuenow", (int)_syncPct);
                builder.OpenElement(262, "div");
                builder.AddAttribute(263, "class", "js-progress__bar");
                builder.AddAttribute(264, "style", "width:" + Math.Clamp(_syncPct, 0d, 100d).ToString(CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(266, "div");
                builder.AddAttribute(267, "class", "t-sm muted mt-1");
                builder.AddContent(268, _syncMsg);
                builder.CloseElement();
            }
            if (_syncState == StepState.Failed)
            {
                builder.OpenElement(269, "div");
                builder.AddAttribute(270, "class", "t-sm c-danger mt-1");
                builder.AddContent(271, _syncError);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Retry and the manual-entry button appear only after a connection failure.
            // RunWifiAndSync also opens the manual form after any failure, so a data-copy failure
            // shows the form without these buttons.
            if (_wifiState == StepState.Failed)
            {
                builder.OpenElement(272, "button");
                builder.AddAttribute(273, "type", "button");
                builder.AddAttribute(274, "class", "pos-btn pos-btn--primary pos-btn--lg pos-btn--block mt-4");
                builder.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryWifiConnect));
                Icon(builder, 276, "refresh-cw", 16);
                builder.AddMarkupContent(279, " Try again");
                builder.CloseElement();
                builder.OpenElement(281, "button");
                builder.AddAttribute(282, "type", "button");
                builder.AddAttribute(283, "class", "pos-btn pos-btn--ghost pos-btn--block js-tap mt-2");
                builder.AddAttribute(284, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowManualSync));
                builder.AddMarkupContent(285, "\nEnter the address manually instead\n");
                builder.CloseElement();
            }
            // The manual form lets the user give the manager's address directly. DoManualSync then
            // syncs through LocalSync and skips the coordinator.
            if (_showManualFallback)
            {
                builder.AddMarkupContent(286, "<div class=\"divider my-4\"></div>\n");
                builder.AddMarkupContent(287, "<label class=\"pos-label\" for=\"join-manual-url\">Manager's sync address</label>\n");
                builder.OpenElement(288, "input");
                builder.AddAttribute(289, "id", "join-manual-url");
                builder.AddAttribute(290, "class", "pos-input");
                builder.AddAttribute(291, "placeholder", "http://192.168.49.1:8765");
                builder.AddAttribute(292, "inputmode", "url");
                builder.AddAttribute(293, "autocapitalize", "none");
                builder.AddAttribute(294, "autocomplete", "off");
                builder.AddAttribute(295, "spellcheck", "false");
                // This hand-written form of @bind:event="oninput" formats the value from
                // _manualUrl and writes each keystroke back through CreateBinder.
                // SetUpdatesAttributeName tells the renderer that the browser changes "value", so
                // the diff does not overwrite what the user is typing.
                builder.AddAttribute(296, "value", BindConverter.FormatValue(_manualUrl));
                builder.AddAttribute(297, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(value => _manualUrl = value), _manualUrl));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(299, "<div class=\"t-sm muted mt-1 mb-3\">Shown on the manager's phone under Device sync.</div>\n");
                builder.OpenElement(300, "button");
                builder.AddAttribute(301, "type", "button");
                // After a connection failure, Try again is the primary action and this button
                // drops the primary style. Otherwise manual sync is the highlighted action.
                builder.AddAttribute(302, "class", "pos-btn " + (_wifiState == StepState.Failed ? "" : "pos-btn--primary") + " pos-btn--lg pos-btn--block");
                builder.AddAttribute(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoManualSync));
                // Blank or whitespace-only input keeps the button disabled. DoManualSync checks
                // this again.
                builder.AddAttribute(304, "disabled", string.IsNullOrWhiteSpace(_manualUrl));
                Icon(builder, 305, "refresh-cw", 16);
                builder.AddMarkupContent(308, " Sync manually");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // ---- step 4: done ----
        if (_step == 4)
        {
            // Step 4 confirms the pairing and offers only the sign-in button.
            builder.OpenElement(309, "div");
            builder.AddAttribute(310, "class", "pos-card text-center");
            builder.OpenElement(311, "div");
            builder.AddAttribute(312, "class", "pos-success-check");
            Icon(builder, 313, "check", 32, strokeWidth: 2.5);
            builder.CloseElement();
            builder.AddMarkupContent(318, "<div class=\"t-3xl fw-800 mt-4\">All set!</div>\n");
            builder.OpenElement(319, "div");
            builder.AddAttribute(320, "class", "t-lg mt-2");
            builder.AddMarkupContent(321, "\nYou're paired with ");
            builder.OpenElement(322, "strong");
            builder.AddContent(323, _selectedShop?.ShopName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(325, "<div class=\"t-base muted mt-2 mb-5\">\n    This till now has your products, prices and staff PINs, and can sell with no internet.\n    Sign in with the PIN your manager gave you.\n</div>\n");
            builder.OpenElement(326, "button");
            builder.AddAttribute(327, "type", "button");
            builder.AddAttribute(328, "class", "pos-btn pos-btn--primary pos-btn--xl pos-btn--block");
            // replace: true swaps this page out of the history entry, so Back from the login page
            // does not return to the finished wizard.
            builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/login", forceLoad: false, replace: true)));
            Icon(builder, 330, "lock", 18);
            builder.AddMarkupContent(333, " Sign in with my PIN");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The stylesheet is emitted after the content on every render, so it sits inside the
        // page's own output and applies only while this page is shown.
        builder.AddMarkupContent(335, Styles);
    }

    /// <summary>
    /// Raw string literal, so the CSS quotes need no escaping. The rules rely on --pos-* custom
    /// properties that this string does not define. The three rings share one ripple animation,
    /// staggered by 0, 0.5 and 1 second so they pulse in sequence, and the reduced-motion query
    /// stops the rings and the pulse dot.
    /// </summary>
    private const string Styles = """
        <style>
            .join-shop .my-4 { margin-top: 16px; margin-bottom: 16px; }
            .join-shop .js-tap { height: var(--pos-tap); }

            /* Step track */
            .js-steps { display: flex; align-items: flex-start; list-style: none; margin: 0 0 20px; padding: 0; }
            .js-step { display: flex; flex-direction: column; align-items: center; gap: 6px; flex-shrink: 0; min-width: 40px; }
            .js-step__dot { width: 32px; height: 32px; border-radius: 50%; display: flex; align-items: center; justify-content: center;
                            font-size: var(--pos-fs-md); font-weight: 700; font-variant-numeric: tabular-nums;
                            background: var(--pos-surface-muted); color: var(--pos-text-muted); border: 1px solid var(--pos-border);
                            transition: background var(--pos-t), color var(--pos-t), box-shadow var(--pos-t); }
            .js-step__label { font-size: var(--pos-fs-sm); font-weight: 500; color: var(--pos-text-muted); }
            .js-step.is-active .js-step__dot { background: var(--pos-cta); color: var(--pos-cta-text); border-color: var(--pos-cta);
                                               box-shadow: 0 0 0 4px color-mix(in srgb, var(--pos-cta) 22%, transparent); }
            .js-step.is-active .js-step__label { color: var(--pos-text); font-weight: 700; }
            .js-step.is-done .js-step__dot { background: var(--pos-success-bg); color: var(--pos-success-700); border-color: var(--pos-success-border); }
            .js-step.is-done .js-step__label { color: var(--pos-text-2); }
            .js-step__line { flex: 1; min-width: 8px; height: 2px; margin: 15px 4px 0; background: var(--pos-border); transition: background var(--pos-t); }
            .js-step__line.is-done { background: var(--pos-success-600); }

            /* Hero icons */
            .js-hero-icon { width: 72px; height: 72px; margin: 0 auto; border-radius: 50%; display: flex; align-items: center; justify-content: center;
                            background: var(--pos-orange-bg); color: var(--pos-orange-700); border: 1px solid var(--pos-orange-border); }
            html[data-theme="navy"] .js-hero-icon { color: var(--pos-orange-400); }
            .js-hero-icon--danger { background: var(--pos-danger-bg); color: var(--pos-danger); border-color: var(--pos-danger-border); }
            html[data-theme="navy"] .js-hero-icon--danger { color: var(--pos-danger); }

            /* Shop rows */
            .js-shop { min-height: 64px; }
            .js-shop__icon { background: var(--pos-orange-bg); color: var(--pos-orange-700); border-color: var(--pos-orange-border); }
            html[data-theme="navy"] .js-shop__icon { color: var(--pos-orange-400); }

            /* Scan rings */
            .scan-ring { position: relative; width: 80px; height: 80px; margin: 0 auto; display: flex; align-items: center; justify-content: center; color: var(--pos-orange); }
            .scan-ring__icon { position: relative; z-index: 1; }
            .ring { position: absolute; border-radius: 50%; border: 2px solid var(--pos-orange); opacity: .15; }
            .r1 { width: 80px; height: 80px; animation: ripple 2s ease-out infinite; }
            .r2 { width: 80px; height: 80px; animation: ripple 2s ease-out .5s infinite; }
            .r3 { width: 80px; height: 80px; animation: ripple 2s ease-out 1s infinite; }
            @keyframes ripple { 0% { transform: scale(.5); opacity: .5 } 100% { transform: scale(1.6); opacity: 0 } }

            /* Status step rows */
            .status-step { display: flex; align-items: flex-start; gap: 12px; padding: 14px; border-radius: var(--pos-r-md);
                           background: var(--pos-surface-muted); border: 1px solid var(--pos-border-soft);
                           transition: background var(--pos-t), border-color var(--pos-t); }
            .status-step.running { background: var(--pos-info-bg); border-color: var(--pos-info-border); }
            .status-step.done    { background: var(--pos-success-bg); border-color: var(--pos-success-border); }
            .status-step.failed  { background: var(--pos-danger-bg); border-color: var(--pos-danger-border); }
            .step-icon { width: 24px; height: 24px; flex-shrink: 0; display: flex; align-items: center; justify-content: center; margin-top: 1px; }

            /* Sync progress */
            .js-progress { height: 6px; border-radius: var(--pos-r-pill); background: var(--pos-border); overflow: hidden; }
            .js-progress__bar { height: 100%; border-radius: inherit; background: var(--pos-cta); transition: width .3s ease; }

            /* Approval waiting pulse */
            .js-pulse-dot { width: 10px; height: 10px; border-radius: 50%; background: var(--pos-warning); flex-shrink: 0; animation: pos-pulse 1.4s ease-in-out infinite; }

            @media (max-width: 400px) {
                .js-step { min-width: 32px; }
                .js-step__dot { width: 28px; height: 28px; }
                .js-step__line { margin-top: 13px; margin-left: 2px; margin-right: 2px; }
                .js-step__label { font-size: var(--pos-fs-xs); }
            }
            @media (prefers-reduced-motion: reduce) {
                .ring, .js-pulse-dot { animation: none; }
            }
        </style>
        """;

    /// <summary>
    /// Subscribes the pairing-result and sync-progress handlers for the page's lifetime, and
    /// Dispose removes both. The identity check then runs in the background, so the wizard renders
    /// first. The Task.Run continuation is outside the renderer's context, which is why the
    /// redirect to /sync goes through InvokeAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        BleDiscovery.OnPairingResultReceived += OnPairingResult;
        LocalSync.OnProgress += OnSyncProgress;

        // A till that already has an Active identity skips the wizard.
        // Fire-and-forget: the wizard paints first and the swap happens after.
        _ = Task.Run(async () =>
        {
            var identity = await DeviceIdentity.GetIdentityAsync();
            if (identity?.Status == "Active")
                await InvokeAsync(() => Nav.NavigateTo("/sync", replace: false));
        });
    }

    /// <summary>
    /// Asks for Bluetooth permission first. If it is refused, the page stays on step 0 and shows a
    /// warning. Otherwise it clears the old list, moves to step 1, arms the 15-second hint timer
    /// and starts scanning. Blazor re-renders after this event handler returns, so the step change
    /// shows without an explicit StateHasChanged.
    /// </summary>
    private async Task StartScan()
    {
        if (!await BleDiscovery.RequestPermissionsAsync())
        {
            Snackbar.Add("Allow \"Nearby devices\" so this till can find the owner's phone", Severity.Warning);
            return;
        }

        _nearbyShops.Clear();
        _step = 1;
        _slowScan = false;

        // Nothing found after a while → show what to check (BT on, app open on admin side).
        _ = Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(_ => InvokeAsync(() =>
        {
            // The timer re-checks state when it fires, so a scan that found shops, was cancelled
            // or moved on leaves _slowScan alone. Example: Cancel at 10 seconds leaves _step at 0
            // at 15 seconds, so nothing changes.
            if (_step == 1 && _nearbyShops.Count == 0)
            {
                _slowScan = true;
                StateHasChanged();
            }
        }));

        // Scan results may arrive off the renderer, so the callback hops through InvokeAsync
        // before replacing _nearbyShops and redrawing.
        BleDiscovery.StartScanningShops(shops =>
        {
            InvokeAsync(() =>
            {
                _nearbyShops = shops.ToList();
                StateHasChanged();
            });
        }, acceptNearbyPhones: false);
    }

    /// <summary>
    /// Stops the scanner and returns to the start panel. The shop list is left as it was but is
    /// emptied by the next StartScan.
    /// </summary>
    private void CancelScan()
    {
        BleDiscovery.StopScanningShops();
        _step = 0;
    }

    /// <summary>
    /// Stops scanning, records the chosen shop, clears any earlier result and shows the waiting
    /// view before the first await. That way the spinner is visible while the device id is fetched
    /// and the request is written. Each attempt gets a new request id.
    /// </summary>
    private async Task SelectShop(NearbyShop shop)
    {
        BleDiscovery.StopScanningShops();
        _selectedShop = shop;
        _pairingResult = null;
        _step = 2;
        _busy = true;
        _pendingRequestId = Guid.NewGuid().ToString();

        var deviceId = await DeviceIdentity.GetOrCreateDeviceIdAsync();
        // Falls back to "Cashier Phone" when MAUI reports no device name. The name goes to the
        // owner's phone along with the device id.
        var deviceName = Microsoft.Maui.Devices.DeviceInfo.Current.Name ?? "Cashier Phone";

        var sent = await BleDiscovery.SendPairingRequestAsync(
            _pendingRequestId, deviceId, deviceName, shop.DeviceId);

        // A failed write normally drops back to scanning with an error. The exception is a decline
        // that OnPairingResult stored while the write was awaited: that result is already in
        // _pairingResult, so the declined view is kept.
        if (!sent)
        {
            _busy = false;
            // If the response beat our failed write, show it instead of a scary error.
            if (_pairingResult is not null && !_pairingResult.Approved)
            {
                StateHasChanged();
                return;
            }
            Snackbar.Add("Could not reach admin phone — stay close and try again", Severity.Error);
            _step = 1;
            // Restarts scanning with the same result callback as StartScan but without arming the
            // 15-second hint timer.
            BleDiscovery.StartScanningShops(shops =>
            {
                InvokeAsync(() =>
                {
                    _nearbyShops = shops.ToList();
                    StateHasChanged();
                });
            }, acceptNearbyPhones: false);
        }
    }

    /// <summary>
    /// Clears the wait and resets the wizard to step 0. A reply that arrives later is then ignored
    /// by OnPairingResult, because _step is no longer 2.
    /// </summary>
    private void CancelRequest()
    {
        _busy = false;
        RestartFlow();
    }

    /// <summary>
    /// The Bluetooth event may fire on another thread, so all work runs through InvokeAsync.
    /// Replies are accepted only in step 2 with a shop selected. A decline only stores the result
    /// for the declined view. An approval saves the identity, the optional shop key, the session
    /// shop and the stored shop ids, and prepares sync decryption. It then moves to step 3 and runs
    /// the transfer.
    /// </summary>
    private void OnPairingResult(PairingResult result)
    {
        _ = InvokeAsync(async () =>
        {
            if (_step != 2 || _selectedShop is null)
                return;
            _pairingResult = result;
            _busy = false;

            if (!result.Approved)
            {
                StateHasChanged();
                // The denial is shown in the wizard's "declined" step with the owner's reason.
                return;
            }

            try
            {
                await DeviceIdentity.SavePairingResultAsync(
                    result, _selectedShop!.DeviceId, result.WifiPassword);
                // SyncKey is base64. A malformed string or a key-store error is caught and
                // ignored, so pairing continues without storing the key.
                if (!string.IsNullOrEmpty(result.SyncKey))
                { try { await SyncKeys.SetShopKeyAsync(Convert.FromBase64String(result.SyncKey)); } catch { } }
                // The session shop is set only when none exists yet. Result values are preferred,
                // with the advertised shop's values as fallback.
                if (string.IsNullOrEmpty(Session.ShopId))
                {
                    Session.ShopId = result.ShopId ?? _selectedShop!.ShopId;
                    Session.ShopName = result.ShopName ?? _selectedShop!.ShopName;
                }
                // The device's shop id and name are stored only when the result carries a ShopId.
                // Storage errors here are caught so they do not abort pairing.
                if (!string.IsNullOrEmpty(result.ShopId))
                {
                    try
                    {
                        await Storage.SetAsync("pos_device_shop_id", result.ShopId);
                        await Storage.SetAsync("pos_device_shop_name",
                            result.ShopName ?? _selectedShop!.ShopName);
                    }
                    catch { }
                }
                // E2EE: derive the exchange key + arm decryption BEFORE the first sync.
                await SyncBootstrap.OnSessionReadyAsync(result.SyncKey);

                // Step 3 is rendered before the transfer starts so its rows can update live while
                // RunWifiAndSync is running.
                _step = 3;
                StateHasChanged();

                await RunWifiAndSync();
            }
            catch (Exception ex)
            {
                // Errors are routed by how far pairing got. Once step 3 is showing, for example
                // when RunWifiAndSync throws, the error lands on the connection row with its retry
                // options. Earlier failures, such as saving the identity, reset the wizard to step
                // 0 with a snackbar.
                if (_step == 3)
                {
                    _wifiState = StepState.Failed;
                    _wifiError = ex.Message;
                }
                else
                {
                    Snackbar.Add("Pairing could not be completed — try again", Severity.Error);
                    RestartFlow();
                }
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// Resets both rows and listens to coordinator status only while the call is in flight. The
    /// finally block removes the listener even when SyncWithAdminAsync throws, and the exception
    /// then reaches the caller. The returned result decides the final state of both rows.
    /// </summary>
    private async Task RunWifiAndSync()
    {
        _wifiState = StepState.Running;
        _wifiError = null;
        _syncState = StepState.Idle;
        _syncError = null;
        StateHasChanged();

        Coordinator.OnStatus += OnCoordinatorStatus;
        try
        {
            _syncResult = await Coordinator.SyncWithAdminAsync(_selectedShop!);
        }
        finally
        {
            Coordinator.OnStatus -= OnCoordinatorStatus;
        }

        // On success both rows turn Done and AppState.PendingSyncCount is set to 0. The 1.2-second
        // pause keeps the finished rows visible before the last StateHasChanged renders step 4.
        if (_syncResult.Success)
        {
            _wifiState = StepState.Done;
            _syncState = StepState.Done;
            AppState.PendingSyncCount = 0;
            StateHasChanged();
            await Task.Delay(1200);
            _step = 4;
        }
        else
        {
            // The failure is attributed from the error text. A message containing "hotspot" or
            // "Wi-Fi" (any case) marks the connection failed and leaves the copy row Idle.
            // Anything else counts as connected with a failed copy. Example: "Could not join
            // hotspot" gives a failed connection with Retry, and "Timeout pulling items" gives
            // connected with a failed copy. Both open the manual form with the address prefilled.
            var err = _syncResult.Error ?? "Sync failed";
            bool wifiFailed = err.Contains("hotspot", StringComparison.OrdinalIgnoreCase)
                            || err.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase);
            _wifiState = wifiFailed ? StepState.Failed : StepState.Done;
            _syncState = wifiFailed ? StepState.Idle : StepState.Failed;
            if (wifiFailed) _wifiError = err;
            else _syncError = err;
            _showManualFallback = true;
            _manualUrl = "http://192.168.49.1:8765";
        }
        StateHasChanged();
    }

    /// <summary>
    /// Stores the text for the progress line and sets the row states from its prefix. For example,
    /// "Pulling products" starts with "Pull", so the connection shows Done and the copy row shows
    /// Running. Prefixes not tested leave both rows unchanged. The coordinator may call this off
    /// the renderer, hence InvokeAsync for the redraw.
    /// </summary>
    private void OnCoordinatorStatus(string s)
    {
        _syncMsg = s;
        // The coordinator reports connection progress through this single status
        // string. Advance the wifi step's visual state so the card reflects
        // what's actually happening.
        if (s.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase))
            _wifiState = StepState.Running;
        else if (s.StartsWith("Sync", StringComparison.OrdinalIgnoreCase)
                 || s.StartsWith("Pull", StringComparison.OrdinalIgnoreCase)
                 || s.StartsWith("Push", StringComparison.OrdinalIgnoreCase))
        {
            _wifiState = StepState.Done;
            _syncState = StepState.Running;
        }
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clears both rows and their errors and hides the manual form, then runs the whole coordinator
    /// connect-and-sync again with the same selected shop.
    /// </summary>
    private async Task RetryWifiConnect()
    {
        _wifiState = StepState.Idle;
        _syncState = StepState.Idle;
        _wifiError = _syncError = null;
        _showManualFallback = false;
        await RunWifiAndSync();
    }

    /// <summary>
    /// Only opens the form. The address keeps whatever _manualUrl already holds, such as the
    /// prefilled default or earlier typing.
    /// </summary>
    private void ShowManualSync() => _showManualFallback = true;

    /// <summary>
    /// Syncs directly with the typed address, trimmed of surrounding spaces, through LocalSync
    /// instead of the coordinator. Only the copy row reflects the outcome. On success, a 0.9-second
    /// pause lets the Done state show before step 4 appears. On failure the user stays on step 3
    /// with the error and can edit the address and retry.
    /// </summary>
    private async Task DoManualSync()
    {
        if (string.IsNullOrWhiteSpace(_manualUrl))
            return;
        _syncState = StepState.Running;
        StateHasChanged();
        await DeviceIdentity.GetCurrentStoreVersionAsync();
        _syncResult = await LocalSync.SyncWithPeerAsync(_manualUrl.Trim());
        _syncState = _syncResult.Success ? StepState.Done : StepState.Failed;
        // The error is copied even on success, when it is typically null. It is displayed only
        // while _syncState is Failed.
        _syncError = _syncResult.Error;
        if (_syncResult.Success)
        {
            await Task.Delay(900);
            _step = 4;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Shared reset used by Try again, Cancel request and the pre-step-3 failure path. It clears
    /// the selection, result, row states and manual form so the next scan starts clean. When called
    /// from an event handler, Blazor re-renders afterwards. The OnPairingResult path calls
    /// StateHasChanged itself.
    /// </summary>
    private void RestartFlow()
    {
        _step = 0;
        _busy = false;
        _nearbyShops.Clear();
        _selectedShop = null;
        _pairingResult = null;
        _wifiState = StepState.Idle;
        _syncState = StepState.Idle;
        _wifiError = _syncError = null;
        _showManualFallback = false;
    }

    /// <summary>
    /// Progress from the peer sync service. If it arrives in step 3 while the copy row is still
    /// Idle, data is already flowing, so the connection is marked Done and copying Running.
    /// Percentage and message are stored in any step, but the bar shows them only while copying is
    /// Running.
    /// </summary>
    private void OnSyncProgress(PeerSyncProgress p)
    {
        if (_step == 3 && _syncState == StepState.Idle)
        {
            _wifiState = StepState.Done;
            _syncState = StepState.Running;
        }
        _syncPct = p.Percentage;
        _syncMsg = p.Message;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Removes both handlers added in OnInitialized and stops any scan still running, so callbacks
    /// stop reaching the page after it is gone. RunWifiAndSync's finally block removes the
    /// coordinator handler.
    /// </summary>
    public void Dispose()
    {
        BleDiscovery.OnPairingResultReceived -= OnPairingResult;
        BleDiscovery.StopScanningShops();
        LocalSync.OnProgress -= OnSyncProgress;
    }
}
