/*
 * Renders a right-hand cash drawer overlay and records manager-authorised cash movements against
 * the open drawer. Whether it shows depends on Ui.IsCashPanelOpen. The body picks one of three
 * views: an Open shift prompt when Live has no drawer, a menu of movement types and quick safe
 * drops when _mode is null, or a movement form once Start has set _mode. Start seeds the form's
 * private fields and Authorise reads them; Authorise gets manager approval from Ui, hands a
 * CashMovementRequest to Drawers, then clears the form and refreshes Live. Outside changes trigger
 * a re-render through the Ui.OnChange subscription made in OnInitialized and dropped in Dispose.
 */
using belvaTo.Shared.Infrastructure.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The in-Cash-page drawer panel. Three jobs: quiet stats up top, an action row
/// that branches into the movement forms (cash in, cash out, petty cash, safe drop),
/// and a primary Count &amp; close shift. Every confirmed movement needs a manager's
/// authorisation through <see cref="PosUiService"/>.
/// </summary>
public class PosCashDrawerPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Nav is used only by Go to reach the shift routes.
    /// </summary>
    [Inject] NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Drawers is this panel's only write path: Authorise hands every confirmed movement to its
    /// offline-first recording call.
    /// </summary>
    [Inject] belvaTo.Shared.Services.Interfaces.ICashDrawerService Drawers { get; set; } = default!;
    /// <summary>
    /// Session supplies only the shop name shown in the header.
    /// </summary>
    [Inject] UserSession Session { get; set; } = default!;
    /// <summary>
    /// Live supplies the current drawer, the header figures and the expected cash total; Authorise
    /// refreshes it after each recorded movement.
    /// </summary>
    [Inject] PosLiveState Live { get; set; } = default!;
    /// <summary>
    /// Ui owns panel visibility, the manager authorisation prompt, success messages and the change
    /// event this panel re-renders on.
    /// </summary>
    [Inject] PosUiService Ui { get; set; } = default!;

    /// <summary>
    /// Holds the selected movement type as an ActionCfg.Type value; null means the menu view is
    /// shown instead of the form.
    /// </summary>
    private string? _mode;
    /// <summary>
    /// The amount typed or picked in the form; the submit button stays disabled while it is zero or
    /// negative.
    /// </summary>
    private decimal _amount;
    /// <summary>
    /// The free-text reason sent with the movement and shown in the manager prompt; it must be
    /// non-blank before submission is allowed.
    /// </summary>
    private string _reason = "";
    /// <summary>
    /// The last recording failure, shown as a danger alert in the form until Start, Close or the
    /// next Authorise clears it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True only while the recording call is awaited; it adds the loading class and disables the
    /// submit button.
    /// </summary>
    private bool _busy;

    // What a petty-cash movement was *for*. Structured, not free text only: the
    // back office sums this as its own category. Reason stays the friendly label
    // the drawer journal already shows; this is the machine-readable sibling.
    // Cleared for every other action.
    private string? _pettyKind;
    // Optional payee — only asked in petty cash, where the recipient matters.
    private string? _paidTo;
    
    /// <summary>
    /// Describes one movement type. Type is stored in _mode and sent as the movement kind. Label
    /// and Desc appear in the menu row and the form header. Reasons become one-tap chips that
    /// overwrite _reason.
    /// </summary>
    record ActionCfg(string Type, string Label, string Desc, string Icon, string IconClass, string ReasonHint, string[] Reasons);

    /// <summary>
    /// Key is the value sent as the petty kind, Label can seed the reason text, and Hint becomes
    /// the details placeholder.
    /// </summary>
    record PettyKind(string Key, string Label, string Hint);

    /// <summary>
    /// The fixed petty-cash categories, rendered as chips in this order; their Keys are the only
    /// values PickPetty ever puts in _pettyKind.
    /// </summary>
    private static readonly PettyKind[] PettyKinds =
    [
        new("Transport", "Taxi / transport", "e.g. Taxi to the wholesaler"),
        new("Supplies", "Small supplies (no slip)", "e.g. Plastic bags, cleaning soap"),
        new("Meals", "Meals / lunches", "e.g. Lunch with hawkers"),
        new("Gratuity", "Tips for waiters", "e.g. Card tips paid out to Lindiwe"),
        new("Other", "Other", "What was it for?"),
    ];

    /// <summary>The picker's placeholder, keyed to the kind once ticked.</summary>
    private string PettyHint => PettyKinds.FirstOrDefault(k => k.Key == _pettyKind)?.Hint ?? "What was it for?";

    /// <summary>
    /// A kind pill only seeds the free-text reason while it is still empty or
    /// still holds one of the kinds' own labels, so re‑ticking a kind can
    /// never clobber something the cashier has typed their own way.
    /// </summary>
    private void PickPetty(PettyKind k)
    {
        // Example: with the reason empty, ticking Transport sets it to "Taxi / transport". Ticking
        // Meals next replaces that with "Meals / lunches", because the old text is a kind label.
        // If the cashier had typed "taxi home", ticking Meals keeps the typed text.
        if (string.IsNullOrWhiteSpace(_reason) || PettyKinds.Any(x => x.Label == _reason))
            _reason = k.Label;
        // The kind is always recorded, even when the reason is left alone, so the category and the
        // wording can differ.
        _pettyKind = k.Key;
    }

    /// <summary>
    /// The movement types offered, in menu order; the form and Authorise both look entries up by
    /// Type, so _mode has to match one of these strings.
    /// </summary>
    private static readonly ActionCfg[] Actions = {
        new("CashIn", "Cash In", "Add cash to drawer (float top-up)", "arrow-down-left",
            "pos-iconbox--success", "e.g. Float top-up from safe",
            ["Float top-up", "Change from safe", "Loan from other till"]),
        new("CashOut", "Cash Out", "Takeout to manager, requires auth", "arrow-up-right",
            "pos-iconbox--orange", "e.g. Cash to manager",
            ["Cash to manager", "Supplier payment"]),
        new("PettyCash", "Petty cash", "Taxi fare, small buys, lunches, tips", "receipt",
            "pos-iconbox--warn", "",   // reasons come from PettyKinds, not this chip row
            []),
        new("CashDrop", "Safe Drop", "Move cash to safe", "vault",
            "pos-iconbox--zinc", "e.g. Mid-shift safe drop",
            ["Mid-shift safe drop", "Excess cash", "End of day drop"]),
    };

    /// <summary>Quick-drop shortcuts: the shop's real notes only (coins are too small to be a quick drop).</summary>
    private static IEnumerable<decimal> Notes =>
        PosLocale.Current.Denominations.Where(d => d.Value >= 10).Select(d => d.Value);

    /// <summary>
    /// Subscribes so the panel re-renders when Ui reports a change, such as the open flag toggling;
    /// Dispose removes this same handler.
    /// </summary>
    protected override void OnInitialized() => Ui.OnChange += Refresh;
    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher, because the event may be
    /// raised from outside it; the returned task is not awaited.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Opens the form for a movement type and resets every field, so values from an earlier or
    /// abandoned form never carry over.
    /// </summary>
    private void Start(string type, decimal amount = 0)
    {
        _mode = type;
        _amount = amount;
        // Only a quick safe drop gets a ready reason, which makes it submittable at once.
        // Start("CashDrop", 50) yields amount 50 and reason "Quick safe drop". A menu row passes 0
        // and leaves the reason empty.
        _reason = amount > 0 && type == "CashDrop" ? "Quick safe drop" : "";
        _error = null;
        // Cleared here so petty-only values never linger into another movement type; Authorise
        // also sends them only for PettyCash.
        _pettyKind = null;
        _paidTo = null;
    }
    
    /// <summary>Asks a manager to authorise the movement, then records it offline-first.</summary>
    private async Task Authorise()
    {
        // Without an open drawer there is nothing to record against; the form is not rendered in
        // that case either.
        if (Live.Drawer is null) return;
        _error = null;

        // Resolves the label used in the prompt and the success message from the current _mode.
        var cfg = Actions.First(a => a.Type == _mode);
        // The prompt detail joins the formatted amount, the reason and, when given, the trimmed
        // payee with bullets. For example, amount 50 with reason "Float top-up" and no payee gives
        // the formatted 50, then " • Float top-up".
        var auth = await Ui.RequestManagerAuthAsync(cfg.Label, $"{Money.F(_amount)} • {_reason}" + (string.IsNullOrWhiteSpace(_paidTo) ? "" : $" • to {_paidTo.Trim()}"));
        // A null authorisation ends the flow with nothing recorded and the form left as it was.
        if (auth is null) return;

        // Sets the busy flag and renders immediately, so the loading state shows while the
        // recording call is awaited.
        _busy = true; StateHasChanged();
        var drawerId = Live.Drawer.Id;
        // Builds the request with the manager's entered PIN and a fresh Guid string for each
        // attempt. Petty kind and payee are passed only for PettyCash, and a blank payee becomes
        // null. The manager's id and name are passed alongside.
        var (ok, err) = await Drawers.RecordMovementOfflineFirstAsync(
            new belvaTo.Shared.Models.DTOs.CashMovementRequest(
                drawerId, _mode!, _amount, _reason, auth.EnteredPin, null, Guid.NewGuid().ToString(),
                _mode == "PettyCash" ? _pettyKind : null,
                _mode == "PettyCash" && !string.IsNullOrWhiteSpace(_paidTo) ? _paidTo.Trim() : null),
            auth.Manager.ManagerId, auth.Manager.ManagerName);
        // Busy clears whether or not the call reports success.
        _busy = false;

        // On failure the amount, reason and petty fields stay in place, so a retry needs only
        // another authorisation.
        if (!ok)
        {
            // Falls back to a generic message when the service returns no error text.
            _error = err ?? "Could not record the movement.";
            // An explicit render is needed so the error appears now rather than on the next event.
            StateHasChanged();
            return;
        }

        // The success message names the movement, the amount and the approving manager.
        Ui.Success($"{cfg.Label} {Money.F(_amount)} recorded • {auth.Manager.ManagerName}");
        // Clearing _mode returns the panel to the menu view; the other fields are reset so the
        // next form starts empty.
        _mode = null; _amount = 0; _reason = ""; _pettyKind = null; _paidTo = null;
        // Refreshes the drawer figures so the header and the expected cash reflect the new
        // movement.
        await Live.RefreshDrawerAsync();
    }

    /// <summary>
    /// Closes the panel before navigating, so it is not left open over the destination page.
    /// </summary>
    private void Go(string href) { Close(); Nav.NavigateTo(href); }

    /// <summary>
    /// Only _mode and _error are cleared here; Start resets the remaining fields when a form is
    /// next opened.
    /// </summary>
    private void Close() { Ui.IsCashPanelOpen = false; _mode = null; _error = null; }

    /// <summary>
    /// Each builder call carries a sequence number tied to its position, which Blazor's diff uses
    /// to match elements between renders. The numbers must stay fixed and distinct for each
    /// position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A closed panel renders nothing at all, so the overlay and its content exist only while
        // Ui.IsCashPanelOpen is true.
        if (!Ui.IsCashPanelOpen) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pos-root pos-overlay pos-overlay--right");
        __builder.AddAttribute(2, "style", "z-index:1050");
        __builder.AddAttribute(3, "role", "dialog");
        __builder.AddAttribute(4, "aria-modal", "true");
        __builder.AddAttribute(5, "aria-label", "Cash drawer");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "pos-overlay__backdrop pos-overlay__backdrop--light");
        // Clicking the backdrop closes the panel, the same as the header's close button.
        __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n        ");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "pos-drawer");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "pos-drawer__head");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "style", "min-width:0");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "pos-drawer__title");
        __builder.AddMarkupContent(18, "Cash drawer • ");
        // Falls back to "Shop" when the session has no shop name.
        __builder.AddContent(19, Session.ShopName ?? "Shop");
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n                    ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "t-sm muted mt-1 tnum");
        __builder.AddMarkupContent(23, "\n                        Float ");
        // The header's float, cash sales and payout figures come from Live, use Money.F0, and show
        // in every view.
        __builder.AddContent(24, Money.F0(Live.Float));
        __builder.AddMarkupContent(25, " • Cash sales ");
        __builder.AddContent(26, Money.F0(Live.DrawerCashSales));
        __builder.AddMarkupContent(27, " • Payouts ");
        __builder.AddContent(28, Money.F0(Live.PaidOut));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(29, "\n                ");
        __builder.OpenElement(30, "button");
        __builder.AddAttribute(31, "type", "button");
        __builder.AddAttribute(32, "class", "pos-iconbtn pos-iconbtn--sm");
        __builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        __builder.AddAttribute(34, "aria-label", "Close");
        __builder.OpenComponent<PosIcon>(35);
        __builder.AddComponentParameter(36, "Name", "x");
        __builder.AddComponentParameter(37, "Size", 14);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\n\n            ");
        __builder.OpenElement(39, "div");
        __builder.AddAttribute(40, "class", "pos-drawer__body");

        // The body shows exactly one of three views: no drawer, the menu while _mode is null, or
        // the form for _mode.
        if (Live.Drawer is null)
        {
            __builder.OpenComponent<PosEmptyState>(41);
            __builder.AddComponentParameter(42, "Icon", "unlock");
            __builder.AddComponentParameter(43, "Title", "No open drawer");
            __builder.AddComponentParameter(44, "Text", "Open a shift to start recording cash.");
            __builder.AddComponentParameter(45, "Muted", true);
            // The Open shift button is passed as the empty state's child content and goes to the
            // shift-open route.
            __builder.AddAttribute(46, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(47, "button");
                __builder2.AddAttribute(48, "type", "button");
                __builder2.AddAttribute(49, "class", "pos-btn pos-btn--primary");
                __builder2.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go("/shift/open")));
                __builder2.AddContent(51, "Open shift");
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
        else if (_mode is null)
        {
            __builder.OpenElement(52, "div");
            __builder.AddAttribute(53, "class", "pos-card pos-card--dark row between");
            __builder.OpenElement(54, "div");
            __builder.AddMarkupContent(55, "<div class=\"eyebrow\" style=\"color:rgba(255,255,255,.6)\">Expected cash</div>\n                            ");
            __builder.OpenElement(56, "div");
            __builder.AddAttribute(57, "class", "t-2xl fw-700 mt-1 tnum");
            __builder.AddAttribute(58, "style", "font-size:22px");
            // Expected cash comes from Live.CashInDrawer; the same figure drives the
            // over-withdrawal warning in the form.
            __builder.AddContent(59, Money.F(Live.CashInDrawer));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(60, "\n                        ");
            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round");
            __builder.AddAttribute(63, "style", "background:rgba(255,255,255,.1);border-color:transparent;color:#fff");
            __builder.OpenComponent<PosIcon>(64);
            __builder.AddComponentParameter(65, "Name", "wallet");
            __builder.AddComponentParameter(66, "Size", 18);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(67, "div");
            __builder.AddAttribute(68, "class", "col gap-3");
            // Each Actions entry gets one row. C# foreach gives every iteration its own act, so
            // each row's lambda starts its own type.
            foreach (var act in Actions)
            {
                __builder.OpenElement(69, "button");
                __builder.AddAttribute(70, "type", "button");
                __builder.AddAttribute(71, "class", "pos-moverow");
                __builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Start(act.Type)));
                __builder.OpenElement(73, "div");
                __builder.AddAttribute(74, "class", "pos-iconbox pos-iconbox--40 " + act.IconClass);
                __builder.OpenComponent<PosIcon>(75);
                __builder.AddComponentParameter(76, "Name", act.Icon);
                __builder.AddComponentParameter(77, "Size", 18);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(78, "\n                                ");
                __builder.OpenElement(79, "div");
                __builder.AddAttribute(80, "class", "grow");
                __builder.OpenElement(81, "div");
                __builder.AddAttribute(82, "class", "t-base fw-600");
                __builder.AddContent(83, act.Label);
                __builder.CloseElement();
                __builder.AddMarkupContent(84, "\n                                    ");
                __builder.OpenElement(85, "div");
                __builder.AddAttribute(86, "class", "t-sm muted");
                __builder.AddAttribute(87, "style", "margin-top:2px");
                __builder.AddContent(88, act.Desc);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(89, "\n                                ");
                __builder.OpenElement(90, "div");
                __builder.AddAttribute(91, "class", "pos-moverow__chev");
                __builder.OpenComponent<PosIcon>(92);
                __builder.AddComponentParameter(93, "Name", "arrow-up-right");
                __builder.AddComponentParameter(94, "Size", 12);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();

            __builder.OpenElement(95, "div");
            __builder.AddAttribute(96, "class", "pos-card pos-card--white");
            __builder.AddMarkupContent(97, "<div class=\"eyebrow mb-3\">Quick safe drop</div>\n                        ");
            __builder.OpenElement(98, "div");
            __builder.AddAttribute(99, "class", "grid-4");
            // Shows at most four notes, in the order Notes yields them; each one starts a CashDrop
            // preloaded with that value and the quick-drop reason.
            foreach (var n in Notes.Take(4))
            {
                __builder.OpenElement(100, "button");
                __builder.AddAttribute(101, "type", "button");
                __builder.AddAttribute(102, "class", "pos-btn pos-btn--soft pos-btn--md tnum");
                __builder.AddAttribute(103, "style", "height:40px;font-weight:600");
                __builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Start("CashDrop", n)));
                __builder.AddContent(105, Money.F0(n));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(106, "button");
            __builder.AddAttribute(107, "type", "button");
            __builder.AddAttribute(108, "class", "pos-btn pos-btn--block");
            // Count & close only navigates to the shift close route; no movement is recorded here.
            __builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go("/shift/close")));
            __builder.OpenComponent<PosIcon>(110);
            __builder.AddComponentParameter(111, "Name", "lock");
            __builder.AddComponentParameter(112, "Size", 14);
            __builder.CloseComponent();
            __builder.AddMarkupContent(113, " Count & close shift");
            __builder.CloseElement();
        }
        else
        {
            // Start set _mode from an Actions Type, so this lookup finds the form's config.
            var cfg = Actions.First(a => a.Type == _mode);

            __builder.OpenElement(114, "div");
            __builder.AddAttribute(115, "class", "row gap-3");
            __builder.OpenElement(116, "button");
            __builder.AddAttribute(117, "type", "button");
            __builder.AddAttribute(118, "class", "pos-iconbtn");
            // Back returns to the menu without clearing fields; Start resets them before any form
            // is shown again.
            __builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _mode = null));
            __builder.AddAttribute(120, "aria-label", "Back");
            __builder.OpenComponent<PosIcon>(121);
            __builder.AddComponentParameter(122, "Name", "arrow-left");
            __builder.AddComponentParameter(123, "Size", 16);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(124, "\n                        ");
            __builder.OpenElement(125, "div");
            __builder.OpenElement(126, "div");
            __builder.AddAttribute(127, "class", "t-base fw-600");
            __builder.AddContent(128, cfg.Label);
            __builder.CloseElement();
            __builder.AddMarkupContent(129, "\n                            ");
            __builder.OpenElement(130, "div");
            __builder.AddAttribute(131, "class", "t-sm muted");
            __builder.AddContent(132, cfg.Desc);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(133, "div");
            __builder.AddMarkupContent(134, "<label class=\"pos-label\">Amount</label>\n                        ");
            __builder.OpenElement(135, "div");
            __builder.AddAttribute(136, "class", "pos-field");
            __builder.OpenElement(137, "span");
            __builder.AddAttribute(138, "class", "pos-field__icon fw-700");
            __builder.AddAttribute(139, "style", "font-size:16px;color:var(--pos-text)");
            __builder.AddContent(140, Money.Symbol);
            __builder.CloseElement();
            __builder.AddMarkupContent(141, "\n                            ");
            __builder.OpenElement(142, "input");
            __builder.AddAttribute(143, "class", "pos-input pos-input--lg tnum");
            __builder.AddAttribute(144, "type", "number");
            __builder.AddAttribute(145, "inputmode", "decimal");
            __builder.AddAttribute(146, "min", "0");
            __builder.AddAttribute(147, "step", "1");
            __builder.AddAttribute(148, "placeholder", "0.00");
            __builder.AddAttribute(149, "style", "padding-left:36px;font-weight:700");
            // The amount binds on every input event, and both parsing and formatting use the
            // invariant culture, so the device locale does not change how the value is read.
            __builder.AddAttribute(150, "value", BindConverter.FormatValue(_amount, System.Globalization.CultureInfo.InvariantCulture));
            __builder.AddAttribute(151, "oninput", EventCallback.Factory.CreateBinder(this, __value => _amount = __value, _amount, System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(152, "\n                        ");
            __builder.OpenElement(153, "div");
            __builder.AddAttribute(154, "class", "grid-5 mt-25");
            // The five smallest notes, in ascending order, become chips that replace the amount
            // rather than add to it; tapping one note and then another leaves only the second.
            foreach (var n in Notes.OrderBy(n => n).Take(5))
            {
                __builder.OpenElement(155, "button");
                __builder.AddAttribute(156, "type", "button");
                __builder.AddAttribute(157, "class", "pos-chip pos-chip--soft tnum");
                __builder.AddAttribute(158, "style", "justify-content:center;height:32px");
                __builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amount = n));
                __builder.AddContent(160, Money.F0(n));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // Petty cash swaps the reason chips for kind chips, a details box and an optional
            // payee field.
            if (_mode == "PettyCash")
            {
                __builder.OpenElement(161, "div");
                __builder.AddMarkupContent(162, "<label class=\"pos-label\">What for</label>\n                            ");
                __builder.OpenElement(163, "div");
                __builder.AddAttribute(164, "class", "row gap-2 wrap");
                __builder.AddAttribute(165, "role", "group");
                __builder.AddAttribute(166, "aria-label", "What the petty cash was for");
                foreach (var kind in PettyKinds)
                {
                    __builder.OpenElement(167, "button");
                    __builder.AddAttribute(168, "type", "button");
                    // Both the active styling and aria-pressed follow _pettyKind, so only the
                    // ticked kind shows as selected.
                    __builder.AddAttribute(169, "class", "pos-chip " + (_pettyKind == kind.Key ? "pos-chip--active" : "pos-chip--soft"));
                    __builder.AddAttribute(170, "aria-pressed", _pettyKind == kind.Key);
                    __builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickPetty(kind)));
                    __builder.AddContent(172, kind.Label);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(173, "\n                        ");
                __builder.OpenElement(174, "div");
                __builder.AddMarkupContent(175, "<label class=\"pos-label\" for=\"petty-what\">Details</label>\n                            ");
                __builder.OpenElement(176, "input");
                __builder.AddAttribute(177, "id", "petty-what");
                __builder.AddAttribute(178, "class", "pos-input");
                // The placeholder follows the ticked kind's hint, while the typed text still goes
                // into _reason.
                __builder.AddAttribute(179, "placeholder", PettyHint);
                // The 120 and 80 character caps on these inputs are browser input limits.
                __builder.AddAttribute(180, "maxlength", "120");
                __builder.AddAttribute(181, "value", BindConverter.FormatValue(_reason));
                __builder.AddAttribute(182, "oninput", EventCallback.Factory.CreateBinder(this, __value => _reason = __value, _reason));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(183, "\n                        ");
                __builder.OpenElement(184, "div");
                __builder.AddMarkupContent(185, "<label class=\"pos-label\" for=\"petty-to\">Paid to <span class=\"muted\">(optional)</span></label>\n                            ");
                __builder.OpenElement(186, "input");
                __builder.AddAttribute(187, "id", "petty-to");
                __builder.AddAttribute(188, "class", "pos-input");
                __builder.AddAttribute(189, "placeholder", "e.g. taxi driver, Mama Joy's stall");
                __builder.AddAttribute(190, "maxlength", "80");
                __builder.AddAttribute(191, "value", BindConverter.FormatValue(_paidTo));
                // The payee is stored as typed; Authorise trims it, and drops it when it is blank.
                __builder.AddAttribute(192, "oninput", EventCallback.Factory.CreateBinder(this, __value => _paidTo = __value, _paidTo));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(193, "\n                        ");
                __builder.AddMarkupContent(194, "<div class=\"t-sm muted\">No slip needed. It shows in the back office under Expenses; no VAT is claimed on petty cash.</div>");
            }
            else
            {
                __builder.OpenElement(195, "div");
                __builder.AddMarkupContent(196, "<label class=\"pos-label\">Reason</label>\n                            ");
                __builder.OpenElement(197, "input");
                __builder.AddAttribute(198, "class", "pos-input");
                // Non-petty types use their config's hint as the placeholder.
                __builder.AddAttribute(199, "placeholder", cfg.ReasonHint);
                __builder.AddAttribute(200, "value", BindConverter.FormatValue(_reason));
                __builder.AddAttribute(201, "oninput", EventCallback.Factory.CreateBinder(this, __value => _reason = __value, _reason));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(202, "\n                            ");
                __builder.OpenElement(203, "div");
                __builder.AddAttribute(204, "class", "row gap-2 wrap mt-2");
                foreach (var reason in cfg.Reasons)
                {
                    __builder.OpenElement(205, "button");
                    __builder.AddAttribute(206, "type", "button");
                    __builder.AddAttribute(207, "class", "pos-chip pos-chip--soft");
                    // A reason chip replaces whatever reason was already typed.
                    __builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _reason = reason));
                    __builder.AddContent(209, reason);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Over-withdrawal only warns and does not block. For CashOut with 600 entered against
            // an expected 500, the alert shows but submission stays allowed.
            if ((_mode is "CashOut" or "PettyCash") && _amount > Live.CashInDrawer)
            {
                __builder.OpenElement(210, "div");
                __builder.AddAttribute(211, "class", "pos-alert pos-alert--warning");
                __builder.AddContent(212, "This takes out more than the expected ");
                __builder.AddContent(213, Money.F(Live.CashInDrawer));
                __builder.AddContent(214, " in the drawer.");
                __builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(_error))
            {
                __builder.OpenElement(215, "div");
                __builder.AddAttribute(216, "class", "pos-alert pos-alert--danger");
                __builder.AddContent(217, _error);
                __builder.CloseElement();
            }

            __builder.OpenElement(218, "button");
            __builder.AddAttribute(219, "type", "button");
            __builder.AddAttribute(220, "class", "pos-btn pos-btn--primary pos-btn--lg pos-btn--block " + (_busy ? "pos-btn--loading" : ""));
            // Submission is enabled only when not busy, the amount is above zero, the reason is
            // non-blank and, for petty cash, a kind is ticked.
            __builder.AddAttribute(221, "disabled", _busy || _amount <= 0 || string.IsNullOrWhiteSpace(_reason) || (_mode == "PettyCash" && _pettyKind is null));
            // Authorise runs the manager prompt and then the recording; its outcome updates this
            // same form or returns to the menu.
            __builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Authorise));
            __builder.OpenComponent<PosIcon>(223);
            __builder.AddComponentParameter(224, "Name", "shield-check");
            __builder.AddComponentParameter(225, "Size", 16);
            __builder.CloseComponent();
            __builder.AddMarkupContent(226, " Authorise & record ");
            __builder.AddContent(227, Money.F(_amount));
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(228, "\n\n            ");
        // The footer shows in every view while the panel is open.
        __builder.AddMarkupContent(229, "<div class=\"pos-drawer__foot t-sm muted text-center\">Manager PIN required for all cash movements</div>");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Removes the OnChange handler so the shared Ui service no longer references or re-renders a
    /// disposed panel.
    /// </summary>
    public void Dispose() => Ui.OnChange -= Refresh;
}
