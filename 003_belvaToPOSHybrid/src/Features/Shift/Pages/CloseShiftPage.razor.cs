/*
 * Renders the close-shift wizard as a hand-built Blazor render tree and runs the end-of-shift flow
 * for the signed-in cashier. On initialization it loads the user's active drawer and derives
 * sales, expected cash and non-cash tender totals from local transactions and drawer movements.
 * When online it also looks up the active shift, first by staff member and then by shop, to decide
 * whether closing ends the shop's shift or only clocks this cashier out. The count form keeps
 * _counts, _manualTotal and _counted in step, so either a denomination count or a typed total sets
 * the counted figure, and BlockReason gates the close button. CloseShift closes the drawer, then
 * closes or clocks out of the shift, clears session and cart state, switches to the success card
 * and polls the local SQLite drawer row for sync; HandOver then signs out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using belvaTo.POS.Hybrid.Shared.Layouts;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SQLite;

namespace belvaTo.POS.Hybrid.Features.Shift.Pages;

/// <summary>
/// CLOSE SHIFT — the cashier wizard. Count the drawer, variance badge (Balanced / Short / Over vs
/// expected); items still waiting to sync are shown but do not block the close. Then: ONE clear
/// choice — sign out and hand this till to the next cashier.
/// </summary>
[Layout(typeof(EmptyLayout))]
[Route("/shift/close")]
public class CloseShiftPage :ComponentBase
{
    /// <summary>
    /// These services are set by Blazor's injection before OnInitializedAsync runs; the null!
    /// initializers only satisfy nullable analysis.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Used only by the background poll in CloseShift, which reads the LocalCashDrawer row to learn
    /// when the close has synced.
    /// </summary>
    [Inject] private SQLite.SQLiteAsyncConnection Db { get; set; } = null!;
    [Inject] private PosUiService Ui { get; set; } = null!;
    [Inject] private PosSignOut SignOut { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private CartState Cart { get; set; } = null!;
    [Inject] private AppState AppState { get; set; } = null!;
    [Inject] private ISyncService Sync { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;
    [Inject] private ITransactionService Transactions { get; set; } = null!;
    [Inject] private ICashDrawerService DrawerService { get; set; } = null!;
    [Inject] private IShiftApi ShiftApi { get; set; } = null!;
    [Inject] private IShiftService ShiftService { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;

    // ---- "Drawer left open since an earlier shift" prompt (Stale=1) ----
    [SupplyParameterFromQuery] public int Stale { get; set; }

    // ---- state ----
    private bool _loading = true, _busy, _closed, _shiftClosed, _cloudSynced;
    /// <summary>
    /// Null means this user has no open drawer: the body shows the empty state and CloseShift
    /// returns at once.
    /// </summary>
    private CashDrawerDto? _drawer;
    private ShiftDto? _shift;
    /// <summary>
    /// _counted is the figure the drawer is closed with; _manualTotal mirrors the typed-total box
    /// and is reset to 0 whenever the denomination counts change.
    /// </summary>
    private decimal _sales, _cashSales, _expected, _counted, _manualTotal;
    private int _txCount;
    private string _register = "";
    /// <summary>
    /// Denomination key to piece count, shared with PosDenominationCounter and copied into the
    /// close request.
    /// </summary>
    private Dictionary<string, int> _counts = new();
    private string _notes = "";
    /// <summary>
    /// Only drives the warning notice; pending items do not affect BlockReason.
    /// </summary>
    private int _pendingSync;
    private string? _error;
    /// <summary>
    /// True when this user manages the shift (or is a manager) and nobody else is clocked in, or,
    /// with no shift found, when the session holds an ActiveShiftId; CloseShift then closes the
    /// shift instead of clocking out.
    /// </summary>
    private bool _isShiftOwnerAndLast;                 // "end shift" vs "clock out" copy
    /// <summary>
    /// Tender name to net amount from ShiftTotals; an empty map hides the "Other payments" card.
    /// </summary>
    private Dictionary<string, decimal> _otherTenders = new();

    /// <summary>
    /// Negative means short, positive means over; for example expected 500.00 and counted 480.00
    /// gives -20.00, shown as "Short 20.00".
    /// </summary>
    private decimal _variance => _counted - _expected;
    /// <summary>
    /// Counted if either a total is set or any pieces are entered; a zero total with no pieces
    /// reads as not yet counted.
    /// </summary>
    private bool HasCounted => _counted > 0m || _counts.Values.Sum() > 0;
    /// <summary>
    /// Checked in order: an uncounted drawer blocks first, then a variance beyond half a cent
    /// without a note. For example, a variance of 0.004 needs no note, while 0.01 does. Null
    /// enables the close button.
    /// </summary>
    private string? BlockReason =>
        !HasCounted ? "Count the cash (or type the total) to close."
        : Math.Abs(_variance) > 0.005m && string.IsNullOrWhiteSpace(_notes) ? "Add a note explaining the difference to close."
        : null;            // pending items no longer block — they sync in the background

    /// <summary>
    /// Elapsed time since the drawer opened, e.g. 2 hours 5 minutes gives "2h 5m" and 45 minutes
    /// gives "45m"; the hours part truncates rather than rounds.
    /// </summary>
    private string Duration
    {
        get
        {
            if (_drawer == null) return "";
            // Both sides are in UTC; ToUniversalTime treats an Unspecified-kind OpenedAt as local
            // time.
            var span = DateTime.UtcNow - _drawer.OpenedAt.ToUniversalTime();
            return span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m" : $"{span.Minutes}m";
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match nodes between renders;
    /// RenderDone (9–62) and RenderCashUp (63–242) use separate ranges, and new nodes need their
    /// own unused constants.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle sets the document title from its ChildContent.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Close Shift — belvaTo")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pos-wizard");
        builder.AddMarkupContent(6, "<div class=\"pos-wizard__glow pos-wizard__glow--a\"></div>\n    <div class=\"pos-wizard__glow pos-wizard__glow--b\"></div>\n\n    ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "pos-wizard__card");
        // _closed is set only after CloseShift succeeds, which swaps the count form for the
        // success card.
        if (_closed) RenderDone(builder);
        else RenderCashUp(builder);
        builder.CloseElement();
        builder.CloseElement();
    }

    // Success card shown once the drawer is closed.
    private void RenderDone(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "pos-wizard__body text-center");
        builder.AddAttribute(11, "style", "padding:40px 24px");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "pos-success-check");
        builder.OpenComponent<PosIcon>(14);
        builder.AddComponentParameter(15, "Name", "check");
        builder.AddComponentParameter(16, "Size", 32);
        builder.AddComponentParameter(17, "StrokeWidth", 2.5);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n                ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "pos-wizard__title mt-4");
        // _shiftClosed tells whether the whole shift ended or only this cashier clocked out.
        builder.AddContent(21, _shiftClosed ? "Shift closed" : "You're clocked out");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n                ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "t-md muted mt-2");
        builder.AddContent(25, Session.FullName);
        builder.AddMarkupContent(26, " • ");
        builder.AddContent(27, _register);
        builder.AddMarkupContent(28, " • Counted ");
        builder.AddContent(29, Money.F(_counted, 2));
        // Shown only when the variance is not exactly zero: red when short, green when over.
        if (_variance != 0m)
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", _variance < 0m ? "c-danger" : "c-success");
            builder.AddMarkupContent(32, " • Variance ");
            // The sign is written separately and the amount passed through Math.Abs, so Money.F
            // always formats a non-negative value.
            builder.AddContent(33, _variance >= 0m ? "+" : "−");
            builder.AddContent(34, Money.F(Math.Abs(_variance), 2));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n                ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "mt-2");
        builder.OpenElement(38, "span");
        // _cloudSynced is flipped by the polling task started in CloseShift, which then re-renders
        // through InvokeAsync(StateHasChanged).
        builder.AddAttribute(39, "class", "pos-pill " + (_cloudSynced ? "pos-pill--success" : "pos-pill--warning"));
        builder.OpenComponent<PosIcon>(40);
        builder.AddComponentParameter(41, "Name", _cloudSynced ? "check-circle" : "cloud-upload");
        builder.AddComponentParameter(42, "Size", 10);
        builder.CloseComponent();
        builder.AddContent(43, " ");
        builder.AddContent(44, _cloudSynced ? "Synced to the admin portal" : "Saved on this till • will sync when connected");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n\n                ");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "pos-card pos-card--dark mt-6 text-left");
        builder.AddMarkupContent(48, "<div class=\"eyebrow\" style=\"color:rgba(255,255,255,.6)\">Next cashier</div>\n                    ");
        builder.AddMarkupContent(49, "<div class=\"t-lg fw-600 mt-1\">This till is ready for the next person</div>\n                    ");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "t-sm mt-1");
        builder.AddAttribute(52, "style", "opacity:.6");
        // The hand-over hint matches the branch CloseShift took: a new shift for the next cashier,
        // or joining the still-open one.
        builder.AddContent(53, _shiftClosed
            ? "They will open a new shift and count a fresh float."
            : "The shop shift stays open — they join it with their PIN and open their own drawer.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n\n                ");

        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        builder.AddAttribute(57, "class", "pos-btn pos-btn--primary pos-btn--lg pos-btn--block mt-4");
        // Signs out through HandOver so the next cashier logs in on this till.
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandOver));
        builder.OpenComponent<PosIcon>(59);
        builder.AddComponentParameter(60, "Name", "lock");
        builder.AddComponentParameter(61, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(62, " Sign out • hand over till");
        builder.CloseElement();

        builder.CloseElement();
    }

    // Header plus the count / reconcile body.
    private void RenderCashUp(RenderTreeBuilder builder)
    {
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "pos-wizard__head");
        builder.OpenElement(65, "div");
        builder.AddMarkupContent(66, "<h2 class=\"pos-wizard__title\">Close Shift</h2>\n                    ");
        builder.AddMarkupContent(67, "<p class=\"pos-wizard__sub\">Count the drawer, reconcile, and hand the till to the next cashier.</p>");
        // Only the exact query value 1 shows the stale-drawer warning; any other value, or its
        // absence, renders nothing.
        if (Stale == 1)
        {
            builder.AddMarkupContent(68, "<div class=\"pos-alert pos-alert--warning mt-2\" role=\"alert\">This drawer has been open since an earlier shift. Count and close it first — then start today's shift with a fresh float.</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n                ");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "pos-logo-disc pos-logo-disc--xl");
        builder.OpenElement(72, "img");
        builder.AddAttribute(73, "src", TillPlatform.Asset("img/belvato-mark.jpg"));
        builder.AddAttribute(74, "alt");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "pos-wizard__body");
        // Three states: skeleton while loading, an empty state when no drawer was found, otherwise
        // the figures and count form.
        if (_loading)
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "col gap-3");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "grid-3");
            // Reusing sequence 81 inside the loop is fine because every iteration emits identical
            // static markup.
            for (int i = 0; i < 3; i++)
                builder.AddMarkupContent(81, "<div class=\"pos-skel\" style=\"height:84px;border-radius:20px\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(82, "\n                        ");
            builder.AddMarkupContent(83, "<div class=\"pos-inline-loading\"><span class=\"pos-spinner\"></span> Loading today's figures…</div>");
            builder.CloseElement();
        }
        else if (_drawer == null)
        {
            // The empty state still offers Back to the till and Sign out, so a user with no drawer
            // can hand over.
            builder.OpenComponent<PosEmptyState>(84);
            builder.AddComponentParameter(85, "Icon", "unlock");
            builder.AddComponentParameter(86, "Title", "No open drawer");
            builder.AddComponentParameter(87, "Text", "There is nothing to count on this till.");
            builder.AddComponentParameter(88, "Muted", true);
            builder.AddAttribute(89, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenElement(90, "div");
                actions.AddAttribute(91, "class", "row gap-2");
                actions.OpenElement(92, "button");
                actions.AddAttribute(93, "type", "button");
                actions.AddAttribute(94, "class", "pos-btn");
                actions.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/pos")));
                actions.AddContent(96, "Back");
                actions.CloseElement();
                actions.AddMarkupContent(97, "\n                            ");
                actions.OpenElement(98, "button");
                actions.AddAttribute(99, "type", "button");
                actions.AddAttribute(100, "class", "pos-btn pos-btn--primary");
                actions.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandOver));
                actions.AddContent(102, "Sign out");
                actions.CloseElement();
                actions.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            // _drawer is known non-null here, so RenderFigures takes it as a parameter.
            RenderFigures(builder, _drawer);
            RenderCountForm(builder);
        }
        builder.CloseElement();
    }

    // Float / sales / expected summary, other tenders and the pending-sync notice.
    private void RenderFigures(RenderTreeBuilder builder, CashDrawerDto drawer)
    {
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "pos-cashup-sum");

        builder.OpenElement(105, "div");
        builder.AddMarkupContent(106, "<span class=\"muted\">Opening float</span>");
        builder.OpenElement(107, "b");
        builder.AddAttribute(108, "class", "tnum");
        // The float the drawer opened with, as stored on the drawer.
        builder.AddContent(109, Money.F(drawer.OpeningBalance, 2));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n                        ");

        builder.OpenElement(111, "div");
        builder.OpenElement(112, "span");
        builder.AddAttribute(113, "class", "muted");
        builder.AddMarkupContent(114, "Sales • ");
        // After initialization this is the larger of the local non-voided count and the drawer's
        // TotalTransactions.
        builder.AddContent(115, _txCount);
        builder.CloseElement();
        builder.OpenElement(116, "b");
        builder.AddAttribute(117, "class", "tnum");
        builder.AddContent(118, Money.F(_sales, 2));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n                        ");

        builder.OpenElement(120, "div");
        builder.AddMarkupContent(121, "<span class=\"muted\">Expected cash</span>");
        builder.OpenElement(122, "b");
        builder.AddAttribute(123, "class", "tnum");
        // Either the drawer's own ExpectedBalance or the figure derived in OnInitializedAsync.
        builder.AddContent(124, Money.F(_expected, 2));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(125, "\n                    ");

        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "t-sm muted mb-3");
        builder.AddContent(128, _register);
        builder.AddMarkupContent(129, " • open since ");
        // Opening time converted to device local time and shown as abbreviated weekday plus
        // 24-hour time.
        builder.AddContent(130, drawer.OpenedAt.ToLocalTime().ToString("ddd HH:mm"));
        builder.AddContent(131, " (");
        builder.AddContent(132, Duration);
        builder.AddContent(133, ")");
        builder.CloseElement();

        // Non-cash tenders are listed for checking against slips but take no part in the variance.
        if (_otherTenders.Count > 0)
        {
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "pos-card pos-card--tight mb-4");
            builder.AddMarkupContent(136, "<div class=\"eyebrow mb-2\">Other payments — check against your slips</div>");
            foreach (var tender in _otherTenders)
            {
                builder.OpenElement(137, "div");
                builder.AddAttribute(138, "class", "row between t-md");
                builder.AddAttribute(139, "style", "padding:3px 0");
                builder.OpenElement(140, "span");
                builder.AddContent(141, tender.Key);
                builder.CloseElement();
                builder.OpenElement(142, "b");
                builder.AddAttribute(143, "class", "tnum");
                builder.AddContent(144, Money.F(tender.Value, 2));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Informational only; 1 renders "1 item" and 3 render "3 items".
        if (_pendingSync > 0)
        {
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "pos-alert pos-alert--warning mb-4 row gap-2");
            builder.OpenComponent<PosIcon>(147);
            builder.AddComponentParameter(148, "Name", "cloud-upload");
            builder.AddComponentParameter(149, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(150, " ");
            builder.AddContent(151, _pendingSync);
            builder.AddContent(152, " item");
            builder.AddContent(153, _pendingSync == 1 ? "" : "s");
            builder.AddMarkupContent(154, " still to sync — they'll upload automatically. You can still close.");
            builder.CloseElement();
        }
    }

    // Denomination counter, typed total, notes, difference bar and the close buttons.
    private void RenderCountForm(RenderTreeBuilder builder)
    {
        // Total pieces entered across all denominations, not their value.
        var pieces = _counts.Values.Sum();

        builder.OpenElement(155, "div");
        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "row between mb-25");
        builder.AddMarkupContent(158, "<label class=\"pos-label\" style=\"margin:0\">Count the cash in the drawer</label>");
        if (pieces > 0)
        {
            builder.OpenElement(159, "span");
            builder.AddAttribute(160, "class", "pos-pill");
            builder.AddContent(161, pieces);
            builder.AddMarkupContent(162, " notes & coins");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(163, "\n                        ");

        // The counter reports both the updated map and its money total, which feed _counts and
        // _counted separately.
        builder.OpenComponent<PosDenominationCounter>(164);
        builder.AddComponentParameter(165, "Counts", _counts);
        // Changing denominations zeroes the typed total so the two inputs never both claim the
        // count.
        builder.AddComponentParameter(166, "CountsChanged", EventCallback.Factory.Create<Dictionary<string, int>>(this, c =>
        {
            _counts = c;
            _manualTotal = 0m;
        }));
        // The counter's total becomes the counted figure, replacing any earlier typed value.
        builder.AddComponentParameter(167, "TotalChanged", EventCallback.Factory.Create<decimal>(this, t =>
        {
            _counted = t;
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(168, "\n                        ");

        builder.OpenElement(169, "div");
        builder.AddAttribute(170, "class", "row gap-2 mt-3");
        builder.AddMarkupContent(171, "<label class=\"t-sm muted\" for=\"cashup-total\">Or type the total</label>\n                            ");
        builder.OpenElement(172, "input");
        builder.AddAttribute(173, "id", "cashup-total");
        builder.AddAttribute(174, "class", "pos-input pos-input--sm tnum");
        builder.AddAttribute(175, "style", "width:140px");
        builder.AddAttribute(176, "type", "number");
        builder.AddAttribute(177, "inputmode", "decimal");
        builder.AddAttribute(178, "placeholder", "0.00");
        // Formatted and parsed with the invariant culture so the number input always sees "." as
        // the decimal separator.
        builder.AddAttribute(179, "value", BindConverter.FormatValue(_manualTotal, CultureInfo.InvariantCulture));
        // A positive typed total clears the denominations and becomes the counted figure; for
        // example, counts worth 350 and then typing 400 leaves no pieces and _counted at 400.
        // Typing 0 or clearing the box leaves _counted unchanged.
        builder.AddAttribute(180, "oninput", EventCallback.Factory.CreateBinder<decimal>(this, value =>
        {
            _manualTotal = value;
            // A typed total replaces the denomination count.
            if (_manualTotal > 0m)
            {
                _counts.Clear();
                _counted = _manualTotal;
            }
        }, _manualTotal, CultureInfo.InvariantCulture));
        // Tells Blazor that oninput updates the value attribute, so the DOM value is kept in sync
        // with the bound field.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(181, "div");
        builder.AddAttribute(182, "class", "mt-4");
        builder.OpenElement(183, "label");
        builder.AddAttribute(184, "class", "pos-label");
        builder.AddAttribute(185, "for", "cashup-notes");
        builder.AddContent(186, "Notes ");
        // Uses the same half-cent threshold as BlockReason, so the label says "needed" exactly
        // when a missing note blocks closing.
        builder.AddContent(187, HasCounted && Math.Abs(_variance) > 0.005m ? "(needed — explain the difference)" : "(optional)");
        builder.CloseElement();
        builder.AddMarkupContent(188, "\n                        ");
        builder.OpenElement(189, "textarea");
        builder.AddAttribute(190, "id", "cashup-notes");
        builder.AddAttribute(191, "class", "pos-input pos-textarea");
        builder.AddAttribute(192, "placeholder", "e.g. R20 given as change from own pocket; supplier paid from till");
        builder.AddAttribute(193, "value", BindConverter.FormatValue(_notes));
        // Bound on oninput rather than onchange, so BlockReason clears as soon as the note is
        // typed.
        builder.AddAttribute(194, "oninput", EventCallback.Factory.CreateBinder<string>(this, value =>
        {
            _notes = value;
        }, _notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Errors from loading or closing are shown here, which is only rendered when a drawer was
        // loaded.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "pos-alert pos-alert--danger mt-3");
            builder.AddContent(197, _error);
            builder.CloseElement();
        }

        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "pos-cashup-bar");
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "pos-cashup-bar__figs");
        builder.OpenElement(202, "div");
        builder.AddMarkupContent(203, "<span class=\"eyebrow\">Counted</span>");
        builder.OpenElement(204, "b");
        builder.AddAttribute(205, "class", "tnum");
        builder.AddContent(206, Money.F(_counted, 2));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(207, "\n                            ");
        builder.OpenElement(208, "div");
        builder.AddAttribute(209, "class", "text-right");
        builder.AddMarkupContent(210, "<span class=\"eyebrow\">Difference</span>");
        // Mirrors BlockReason: not counted, balanced within half a cent, or short (danger) / over
        // (warning) with the absolute amount.
        if (!HasCounted)
        {
            builder.AddMarkupContent(211, "<b class=\"muted\" style=\"font-size:var(--pos-fs-md)\">Count first</b>");
        }
        else if (Math.Abs(_variance) < 0.005m)
        {
            builder.AddMarkupContent(212, "<b class=\"c-success\">Balanced</b>");
        }
        else
        {
            builder.OpenElement(213, "b");
            builder.AddAttribute(214, "class", "tnum " + (_variance < 0m ? "c-danger" : "c-warning"));
            builder.AddContent(215, _variance < 0m ? "Short " : "Over ");
            builder.AddContent(216, Money.F(Math.Abs(_variance), 2));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Read once for the hint text; the close button re-reads the property for its disabled
        // state.
        var blockReason = BlockReason;
        if (blockReason != null)
        {
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "t-sm muted mb-2");
            builder.AddContent(219, blockReason);
            builder.CloseElement();
        }

        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "row gap-2");
        builder.OpenElement(222, "button");
        builder.AddAttribute(223, "type", "button");
        builder.AddAttribute(224, "class", "pos-btn pos-btn--lg");
        // Leaves for the till without closing anything.
        builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/pos")));
        builder.AddAttribute(226, "disabled", _busy);
        builder.AddContent(227, "Back");
        builder.CloseElement();
        builder.AddMarkupContent(228, "\n                            ");
        builder.OpenElement(229, "button");
        builder.AddAttribute(230, "type", "button");
        builder.AddAttribute(231, "class", "pos-btn pos-btn--primary pos-btn--lg grow " + (_busy ? "pos-btn--loading" : ""));
        builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseShift));
        // Disabled while a close is in flight, which stops a second submission, and whenever
        // BlockReason gives a reason.
        builder.AddAttribute(233, "disabled", _busy || BlockReason != null);
        builder.OpenComponent<PosIcon>(234);
        builder.AddComponentParameter(235, "Name", "lock");
        builder.AddComponentParameter(236, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(237, " ");
        // Wording follows the branch CloseShift will take: ending the shift or clocking out.
        builder.AddContent(238, _isShiftOwnerAndLast ? "Close drawer & end shift" : "Close drawer & clock out");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(239, "\n                        ");
        builder.OpenElement(240, "div");
        builder.AddAttribute(241, "class", "t-xs muted mt-2");
        builder.AddContent(242, _isShiftOwnerAndLast
            ? "Nobody else is clocked in — this ends the shop's shift."
            : "The shop shift stays open for other staff; you are clocked out.");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Replaces the history entry so Back does not return here; this return comes before the
        // try, so _loading stays true while navigation happens.
        if (!Session.IsAuthenticated) { Nav.NavigateTo("/login", forceLoad: false, replace: true); return; }
        // The Close overlay renders behind a full-page spinner until _loading clears
        // — and it must, even if the figures fetch fails (a stuck spinner with a
        // non-functional Close button would trap the user).
        try
        {
        // Missing session ids become empty strings and are passed on as such.
        var userId = Session.UserId ?? "";
        var shopId = Session.ShopId ?? "";

        // The drawer is looked up per user, so each cashier closes their own drawer.
        _drawer = await DrawerService.GetActiveAsync(userId);
        _register = _drawer?.RegisterNumber ?? "";
        if (_drawer != null)
        {
            // Local sales since the drawer opened (with a 5-minute grace).
            var txns = await Transactions.GetLocalAsync(shopId, _drawer.OpenedAt.ToUniversalTime().AddMinutes(-5), 1000);
            // Voided transactions are dropped; a null Status counts as not voided.
            var mine = txns.Where(t => (t.Status ?? "") != "Voided").ToList();
            // Sales are net of refunds and floored at zero per transaction, so total 100 with 120
            // refunded adds 0, not -20.
            _sales = mine.Sum(t => Math.Max(0m, t.TotalAmount - t.RefundedAmount));
            _txCount = mine.Count;
            // Cash taken per transaction is the sum of its Cash payments (case-insensitive method
            // match) minus change; for example 200 tendered on a 150 sale with 50 change adds 150.
            _cashSales = mine.Sum(t => t.Payments.Where(p => string.Equals(p.Method, "Cash", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Amount) - t.ChangeAmount);
            // Signed (In +, Out −), so a Pay-In INCREASES Expected and a Pay-Out decreases it.
            var mov = await DrawerService.GetLocalMovementsAsync(_drawer.Id);
            // For example, a 100 pay-in and a 30 pay-out give a net of 70.
            decimal net = mov.Sum(m => m.IsOutflow ? -m.Amount : m.Amount);
            // A positive ExpectedBalance on the drawer wins; otherwise, for example, float 500 +
            // cash 1200 + net 70 gives 1770.
            _expected = _drawer.ExpectedBalance > 0 ? _drawer.ExpectedBalance : _drawer.OpeningBalance + _cashSales + net;
            // Never let local lag show FEWER sales than the drawer cache.
            if (_drawer.TotalTransactions > _txCount) { _sales = _drawer.TotalSales; _txCount = _drawer.TotalTransactions; }

            // Built from the same non-voided list as the sales figures.
            _otherTenders = ShiftTotals.OtherTendersNetOfRefunds(mine);
            // Only read when a drawer exists; otherwise the notice never shows.
            _pendingSync = await Sync.GetPendingCountAsync();
        }

        // Active shift — ask the shift service for this staff member's shift first.
        if (AppState.IsOnline) try
        {
            // WaitAsync throws after 6 seconds, and the catch leaves _shift null so the shop
            // lookup below is tried next.
            _shift = await ShiftService.GetActiveByStaffAsync(userId).WaitAsync(TimeSpan.FromSeconds(6));
        }
        catch { /* offline/unreachable */ }

        // Fallback for shifts opened by someone else: ask the cloud for the shop's active shift.
        if (_shift == null && AppState.IsOnline)
        {
            // Cashier did NOT open the shift (admin did on their 1st login) — find the SHOP's
            // ACTUAL shift from the cloud, not device session state.
            try
            {
                var r = await ShiftApi.GetActiveAsync(shopId).WaitAsync(TimeSpan.FromSeconds(6));
                // A failed response leaves _shift null, which falls through to the local-session
                // rule below.
                if (r.Success) _shift = r.Data;
            }
            catch { /* offline or no shift */ }
        }

        if (_shift != null)
        {
            // Only when a shift EXISTS can we reason about who else is clocked in.
            var otherClockedIn = _shift.Staff.Count(s => s.UserId != userId && s.IsClockedIn);
            // For example, a matching ManagerId with one other clocked-in staff member gives false
            // (clock out), and with none gives true (end shift); a session manager qualifies
            // without being the ManagerId.
            _isShiftOwnerAndLast = (_shift.ManagerId == userId || Session.IsManager) && otherClockedIn == 0;
        }
        else
        {
            // No cloud shift — is there a local one for this session? Then end it locally.
            _isShiftOwnerAndLast = !string.IsNullOrEmpty(Session.ActiveShiftId);
        }
        }
        catch (Exception ex)
        {
            // Loading errors do not rethrow; the message is kept for the count form, and the
            // finally block still clears _loading.
            _error = "Could not load shift data: " + UserMessages.ToUserMessage(ex);
        }
        finally
        {
            // Always cleared on this path so the page leaves the loading skeleton even after a
            // failure.
            _loading = false;
        }
    }

    private async Task CloseShift()
    {
        // Nothing to close without a drawer; the button is not rendered in that case.
        if (_drawer == null) return;
        // _busy disables both buttons; the finally block clears it on every exit.
        _busy = true; _error = null;
        try
        {
            // The counts are copied into a new dictionary for the request, so later edits to
            // _counts do not change it.
            var countMap = new Dictionary<string, int>(_counts);
            // Notes are trimmed, and a blank note is sent as null.
            var (_, closeErr) = await DrawerService.CloseAsync(new CloseDrawerRequest(_drawer.Id, _counted,
                string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim(), countMap));
            // 401/403/circuit errors are let through so the close completes locally; any other
            // error stops here with the drawer still open and the message shown.
            if (closeErr != null && !IsAuthNoise(closeErr)) { _error = closeErr; _busy = false; return; }

            // Prefers the shift found during load and falls back to the session's local shift id;
            // with neither, no shift step runs.
            var shiftId = _shift?.Id ?? Session.ActiveShiftId;
            if (!string.IsNullOrEmpty(shiftId))
            {
                if (_isShiftOwnerAndLast)
                {
                    // The shift close carries the same counted figure and the untrimmed notes.
                    var (_, cErr) = await ShiftService.CloseAsync(shiftId, new CloseShiftRequest(shiftId, _counted, _notes));
                    // Treated as closed on success or on auth noise, which also decides whether
                    // the session's shift id is released below.
                    _shiftClosed = cErr == null || IsAuthNoise(cErr);
                    // A "not found" error is passed over silently; any other failure only warns,
                    // since the drawer is already closed.
                    if (!_shiftClosed && !string.IsNullOrEmpty(cErr) && !cErr.Contains("not found", StringComparison.OrdinalIgnoreCase))
                        Ui.Warn("Drawer closed. Shift close will retry on sync: " + cErr);
                }
                else
                {
                    // Cashier hand-off: clock this cashier out of the shift; the shift itself
                    // stays open for the other staff.
                    try { await ShiftService.ClockOutStaffAsync(shiftId, Session.UserId ?? "").WaitAsync(TimeSpan.FromSeconds(5)); }
                    catch { /* best-effort */ }
                }
            }
            // The drawer is released from the session in both branches.
            Session.ActiveDrawerId = null;
            if (_shiftClosed) Session.ActiveShiftId = null;  // was this device's shift; release it.
                                                             // Never on a clock-out: the shift
                                                             // stays open for other staff.
            Cart.ClearAll();
            // Switches the next render to the success card.
            _closed = true;
            // Scroll the wizard back to the top so the success card is in view.
            try { await JS.InvokeVoidAsync("eval", "document.querySelector('.pos-wizard')?.scrollTo(0,0)"); }
            catch { /* no window under some tests */ }
            // Flip the sync pill once the local row shows the server has the close.
            var drawerId = _drawer.Id;
            // Fire-and-forget poll: up to 40 checks 500 ms apart (about 20 seconds), stopping
            // early once the close is seen as synced; drawerId is captured so the query does not
            // read _drawer.
            _ = Task.Run(async () =>
            {
                for (int i = 0; i < 40 && !_cloudSynced; i++)
                {
                    await Task.Delay(500);
                    try
                    {
                        // Matches either the local id or the server id, since _drawer.Id may be
                        // either one.
                        var row = await Db.Table<LocalCashDrawer>().Where(d => d.Id == drawerId || d.ServerId == drawerId).FirstOrDefaultAsync();
                        // StateHasChanged is called through InvokeAsync because this runs off the
                        // renderer's context; query errors are swallowed and the next iteration
                        // retries.
                        if (row?.IsCloseSynced == true) { _cloudSynced = true; await InvokeAsync(StateHasChanged); }
                    }
                    catch { }
                }
            });
        }
        catch (Exception ex) { _error = UserMessages.ToUserMessage(ex); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Plain substring match, so "HTTP 403 Forbidden" or any message containing "circuit" counts as
    /// noise and does not stop the close.
    /// </summary>
    private static bool IsAuthNoise(string? err)
        => !string.IsNullOrEmpty(err) && (err.Contains("401") || err.Contains("403") || err.Contains("circuit"));

    // One clear end-of-shift choice: sign out so the next cashier takes over the till.
    private Task HandOver() => SignOut.SignOutAsync();
}
