/*
 * Builds a laundry intake screen directly on a RenderTreeBuilder. On first load it fetches the
 * shop's active laundry services, and each render shows them grouped by garment next to a cart of
 * lines that the cashier edits in place. Tapping a service calls Add, which either bumps a
 * matching plain line or appends a new one, and Sum, Half and Pieces are recomputed from those
 * lines on every render. The customer comes from a picker overlay, and the ready-by time,
 * instructions and deposit live in fields. CreateAsync turns the lines into input records, sends
 * them under one per-page key and, on success, navigates to the new order.
 */
using System.Globalization;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Features.Laundry.Pages;

/// <summary>
/// Laundry intake: pick the customer, tap the services per garment / per kg, set the ready time,
/// optionally take a deposit, confirm. Idempotent create key.
/// </summary>
[Route("/laundry/new")]
public class LaundryNewPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ILaundryService Laundry { get; set; } = default!;

    /// <summary>
    /// Stays null until OnInitializedAsync succeeds. Null with no _error means "still loading";
    /// null with an _error means the load failed; an empty list means the shop has no active
    /// services.
    /// </summary>
    private List<LaundryServiceDto>? _services;
    /// <summary>The quick notes a cashier can tap on a line — the common marks on garments.</summary>
    private static readonly string[] QuickNotes = { "Stain", "Tear", "Missing button", "Colour may run", "Delicate" };
    /// <summary>
    /// Kept in tap order, which is both the order shown in the cart and the order sent to the
    /// service. Lines are removed only by their own remove button.
    /// </summary>
    private readonly List<Line> _lines = [];
    private CustomerDto? _customer;
    /// <summary>
    /// While true, the customer picker is rendered on top of the page. Closing it or picking a
    /// customer sets this back to false.
    /// </summary>
    private bool _pickCustomer;
    /// <summary>
    /// True only while CreateAsync waits on the service. It disables the create button and shows it
    /// as loading, so a second tap can't start a second create.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Holds the error from loading services. It is shown in place of the whole form.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Holds the error from the last create attempt. CreateAsync clears it at the start of each
    /// try.
    /// </summary>
    private string? _formError;

    private string _instructions = "";
    /// <summary>
    /// The payment method name for the deposit. OnInitializedAsync resets it to the first allowed
    /// method, and it is only sent when the deposit is above zero.
    /// </summary>
    private string _method = "Cash";
    /// <summary>"Ready by" — defaults to two days from today at 16:00.</summary>
    private DateTime _due = DateTime.Today.AddDays(2).AddHours(16);
    /// <summary>
    /// Set only by the None, Half and Full chips, so it is always 0, Half or Sum as they were at
    /// the moment of the tap.
    /// </summary>
    private decimal _deposit;
    /// <summary>
    /// Generated once per page instance and reused on every create attempt from this page. If a
    /// create fails and the cashier presses Create again, the order carries the same key, and the
    /// deposit carries the same key with ":deposit" appended.
    /// </summary>
    private readonly string _op = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Every configured payment method except the on-account category. A deposit is taken now, so
    /// it can't be put on account.
    /// </summary>
    private IEnumerable<PaymentMethodDto> Methods =>
        PosLocale.Current.PaymentMethodsOrDefault.Where(m => m.Category != "OnAccount");

    /// <summary>One order line as the cashier builds it. Quantity for per-kg lines is
    /// <see cref="Kg"/>; everything else is <see cref="Count"/>.</summary>
    private sealed class Line
    {
        public required LaundryServiceDto Service { get; init; }
        /// <summary>
        /// Used for per-garment services. The minus button never lets it go below 1.
        /// </summary>
        public int Count { get; set; } = 1;
        /// <summary>
        /// Used for per-kg services. It is set from the weight input, and the input's min of 0.1 is
        /// only a browser hint.
        /// </summary>
        public decimal Kg { get; set; } = 1;
        /// <summary>
        /// Only meaningful on per-kg lines, where it records how many garments make up the weight.
        /// CreateAsync sends at least 1.
        /// </summary>
        public int Pieces { get; set; } = 1;
        /// <summary>
        /// The quick notes that are ticked on this line. It is a set, so tapping a note toggles it
        /// instead of adding it twice.
        /// </summary>
        public HashSet<string> Notes { get; } = [];
        public string Text { get; set; } = "";
        /// <summary>
        /// Picks the quantity that is priced and sent. For example, a per-kg service gives 3.5 from
        /// Kg, and a per-item service gives 2 from Count.
        /// </summary>
        public decimal Quantity => Service.PerKg ? Kg : Count;
    }

    /// <summary>A line's total at the displayed (rounded) prices — what the cashier is shown.</summary>
    private static decimal Total(Line l) => Math.Round(l.Service.Price * l.Quantity, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Adds up the already rounded line totals, so the order total always equals the sum of the
    /// line amounts the cashier sees.
    /// </summary>
    private decimal Sum => _lines.Sum(Total);
    /// <summary>
    /// Uses Math.Round's default, which rounds half to even, unlike Total. For example, Sum 10.05
    /// gives 5.025, which becomes 5.02.
    /// </summary>
    private decimal Half => Math.Round(Sum / 2m, 2);

    /// <summary>Total pieces across the order.</summary>
    private int Pieces => _lines.Sum(l => l.Service.PerKg ? l.Pieces : l.Count);

    /// <summary>
    /// Sequence numbers are fixed per source position. Loop iterations reuse the same numbers,
    /// which is how Blazor's diff matches repeated elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is passed as a child-content fragment to the PageTitle component.
        RenderFragment title = b => b.AddMarkupContent(2, "New laundry order — belvaTo");
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", title);
        builder.CloseComponent();

        // The picker is rendered ahead of the page body as an overlay. OnClose only hides it, and
        // OnPicked routes the chosen customer through Picked.
        if (_pickCustomer)
        {
            builder.OpenComponent<PosCustomerPicker>(3);
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, () => _pickCustomer = false));
            builder.AddComponentParameter(5, "OnPicked", EventCallback.Factory.Create<CustomerDto>(this, Picked));
            builder.CloseComponent();
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pos-page ln-page");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "pos-page__head");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "row gap-2");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "pos-iconbtn");
        builder.AddAttribute(15, "aria-label", "Back to laundry");
        // Leaving by this button throws away the unsaved cart, because all order state lives in
        // this component's fields.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/laundry")));
        builder.OpenComponent<PosIcon>(17);
        builder.AddComponentParameter(18, "Name", "arrow-left");
        builder.AddComponentParameter(19, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");
        builder.AddMarkupContent(21, "<div><h2 class=\"pos-h2\">New laundry order</h2>\n<div class=\"t-sm muted\">Tap what the customer hands in</div></div>");
        builder.CloseElement();
        builder.CloseElement();

        // Chooses among four bodies: a loading skeleton, the load error, an empty-catalogue
        // notice, or the full form.
        if (_services is null)
        {
            if (_error is not null)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "pos-alert pos-alert--danger");
                builder.AddContent(24, _error);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(25, "<div class=\"pos-skel\" style=\"height:300px;border-radius:20px\"></div>");
            }
        }
        else if (_services.Count == 0)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "pos-card pos-card--white");
            builder.OpenComponent<PosEmptyState>(28);
            builder.AddComponentParameter(29, "Icon", "shirt");
            builder.AddComponentParameter(30, "Title", "No laundry services yet");
            builder.AddComponentParameter(31, "Text", "The owner sets services and prices in the admin: Laundry → Services & prices.");
            builder.AddComponentParameter(32, "Muted", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "ln-grid");

            // Left column: customer and the service catalogue.
            builder.OpenElement(35, "div");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "pos-card pos-card--white mb-3");
            // With a customer, this shows an avatar initial, the name, the phone (or "No phone")
            // and a Change button that reopens the picker. Without one, a single large button
            // opens it.
            if (_customer is { } customer)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "row between");
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "row gap-2");
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "pos-avatar");
                builder.AddContent(44, customer.FirstName.Substring(0, 1));
                builder.CloseElement();
                builder.OpenElement(45, "div");
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "fw-700");
                builder.AddContent(48, customer.FirstName);
                builder.AddContent(49, " ");
                builder.AddContent(50, customer.LastName);
                builder.CloseElement();
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "t-sm muted");
                builder.AddContent(53, customer.Phone ?? "No phone");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(54, "\n");
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "type", "button");
                builder.AddAttribute(57, "class", "pos-btn pos-btn--sm");
                builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _pickCustomer = true));
                builder.AddContent(59, "Change");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(60, "button");
                builder.AddAttribute(61, "type", "button");
                builder.AddAttribute(62, "class", "pos-btn pos-btn--primary pos-btn--lg pos-btn--block");
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _pickCustomer = true));
                builder.OpenComponent<PosIcon>(64);
                builder.AddComponentParameter(65, "Name", "user-plus");
                builder.AddComponentParameter(66, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(67, " Choose the customer");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Services without a garment are grouped under "Other". GroupBy keeps groups in the
            // order their first service appears in the list.
            foreach (var group in _services.GroupBy(s => s.Garment ?? "Other"))
            {
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "eyebrow mb-2 mt-3");
                builder.AddContent(70, group.Key);
                builder.CloseElement();
                builder.AddMarkupContent(71, "\n");
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "ln-svcs");
                foreach (var svc in group)
                {
                    builder.OpenElement(74, "button");
                    builder.AddAttribute(75, "type", "button");
                    builder.AddAttribute(76, "class", "ln-svc");
                    // The foreach variable is fresh in each iteration, so each button's closure
                    // adds its own service.
                    builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Add(svc)));
                    builder.AddAttribute(78, "aria-label", $"Add {svc.Name}, {svc.PriceText}");
                    builder.OpenElement(79, "span");
                    builder.AddAttribute(80, "class", "fw-600");
                    builder.AddContent(81, svc.Name);
                    builder.CloseElement();
                    builder.OpenElement(82, "span");
                    builder.AddAttribute(83, "class", "ln-svc__p tnum");
                    builder.AddContent(84, svc.PriceText);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n\n");

            // Right column: the order being built.
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "pos-card pos-card--white ln-cart");
            builder.AddMarkupContent(88, "<div class=\"eyebrow mb-2\">This order</div>");
            // A placeholder for an empty cart. The create button is also disabled while the cart
            // is empty.
            if (_lines.Count == 0)
                builder.AddMarkupContent(89, "<div class=\"t-sm muted\">Nothing added yet.</div>");

            foreach (var line in _lines)
            {
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "ln-line");
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "row between gap-2");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "style", "min-width:0");
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "fw-600");
                builder.AddContent(98, line.Service.Name);
                builder.CloseElement();
                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "t-xs muted");
                builder.AddContent(101, line.Service.PriceText);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(102, "\n");
                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "class", "fw-700 tnum");
                // Shows the same rounded figure that Sum adds up.
                builder.AddContent(105, Money.F(Total(line), 2));
                builder.CloseElement();
                builder.AddMarkupContent(106, "\n");
                builder.OpenElement(107, "button");
                builder.AddAttribute(108, "type", "button");
                builder.AddAttribute(109, "class", "pos-iconbtn pos-iconbtn--sm");
                builder.AddAttribute(110, "aria-label", "Remove " + line.Service.Name);
                // The callback is created against this component, so Blazor re-renders after the
                // line is removed and Sum, Pieces and the deposit chips update.
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _lines.Remove(line)));
                builder.OpenComponent<PosIcon>(112);
                builder.AddComponentParameter(113, "Name", "x");
                builder.AddComponentParameter(114, "Size", 12);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n");

                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "row gap-2 mt-2 wrap");
                // Per-kg lines get weight and piece inputs, while per-item lines get a minus/plus
                // stepper over Count.
                if (line.Service.PerKg)
                {
                    builder.OpenElement(118, "label");
                    builder.AddAttribute(119, "class", "ln-field");
                    builder.AddMarkupContent(120, "<span>kg</span>");
                    builder.OpenElement(121, "input");
                    builder.AddAttribute(122, "class", "pos-input pos-input--sm tnum");
                    builder.AddAttribute(123, "type", "number");
                    builder.AddAttribute(124, "inputmode", "decimal");
                    builder.AddAttribute(125, "step", "0.1");
                    builder.AddAttribute(126, "min", "0.1");
                    builder.AddAttribute(127, "aria-label", "Weight in kg");
                    // The value is formatted and parsed with the invariant culture, so the decimal
                    // separator is always a dot, which number inputs expect whatever the device's
                    // locale.
                    builder.AddAttribute(128, "value", BindConverter.FormatValue(line.Kg, CultureInfo.InvariantCulture));
                    // Bound on input, so the line total and order total follow each keystroke.
                    builder.AddAttribute(129, "oninput", EventCallback.Factory.CreateBinder(this, (decimal v) => line.Kg = v, line.Kg, CultureInfo.InvariantCulture));
                    // Tells the renderer that this event updates the value attribute, so diffing
                    // keeps the DOM value and the field in step.
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(130, "\n");
                    builder.OpenElement(131, "label");
                    builder.AddAttribute(132, "class", "ln-field");
                    builder.AddMarkupContent(133, "<span>pieces</span>");
                    builder.OpenElement(134, "input");
                    builder.AddAttribute(135, "class", "pos-input pos-input--sm tnum");
                    builder.AddAttribute(136, "type", "number");
                    builder.AddAttribute(137, "inputmode", "numeric");
                    builder.AddAttribute(138, "min", "1");
                    builder.AddAttribute(139, "aria-label", "Pieces");
                    builder.AddAttribute(140, "value", BindConverter.FormatValue(line.Pieces, CultureInfo.InvariantCulture));
                    // Bound without a lower clamp. Values below 1 are raised to 1 only when the
                    // order is sent.
                    builder.AddAttribute(141, "oninput", EventCallback.Factory.CreateBinder(this, (int v) => line.Pieces = v, line.Pieces, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(142, "div");
                    builder.AddAttribute(143, "class", "ln-step");
                    builder.OpenElement(144, "button");
                    builder.AddAttribute(145, "type", "button");
                    builder.AddAttribute(146, "class", "pos-iconbtn pos-iconbtn--sm");
                    builder.AddAttribute(147, "aria-label", "One fewer");
                    // The floor of 1 stops a line from reaching zero garments. Dropping a line is
                    // done with its remove button instead.
                    builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => line.Count = Math.Max(1, line.Count - 1)));
                    builder.OpenComponent<PosIcon>(149);
                    builder.AddComponentParameter(150, "Name", "minus");
                    builder.AddComponentParameter(151, "Size", 12);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.OpenElement(152, "span");
                    builder.AddAttribute(153, "class", "fw-700 tnum");
                    builder.AddContent(154, line.Count);
                    builder.CloseElement();
                    builder.OpenElement(155, "button");
                    builder.AddAttribute(156, "type", "button");
                    builder.AddAttribute(157, "class", "pos-iconbtn pos-iconbtn--sm");
                    builder.AddAttribute(158, "aria-label", "One more");
                    // There is no upper limit here.
                    builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => line.Count++));
                    builder.OpenComponent<PosIcon>(160);
                    builder.AddComponentParameter(161, "Name", "plus");
                    builder.AddComponentParameter(162, "Size", 12);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                foreach (var note in QuickNotes)
                {
                    builder.OpenElement(163, "button");
                    builder.AddAttribute(164, "type", "button");
                    // The active class marks notes that are already in the line's set.
                    builder.AddAttribute(165, "class", "pos-chip pos-chip--sm " + (line.Notes.Contains(note) ? "pos-chip--active" : ""));
                    builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        // Remove returns false when the note wasn't there, so one tap toggles:
                        // ticked notes are removed and unticked ones are added.
                        if (!line.Notes.Remove(note)) line.Notes.Add(note);
                    }));
                    builder.AddContent(167, note);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(168, "\n");
                // Free text for this line. Add only merges taps into lines whose text is empty, so
                // typing here keeps later taps of the same service on a new line.
                builder.OpenElement(169, "input");
                builder.AddAttribute(170, "class", "pos-input pos-input--sm mt-2");
                builder.AddAttribute(171, "placeholder", "Stains, damage, colour…");
                // maxlength is enforced by the browser input only.
                builder.AddAttribute(172, "maxlength", "200");
                builder.AddAttribute(173, "aria-label", "Notes for " + line.Service.Name);
                builder.AddAttribute(174, "value", BindConverter.FormatValue(line.Text));
                // Stored as typed. CreateAsync trims it and drops it if it is only whitespace.
                builder.AddAttribute(175, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => line.Text = v, line.Text));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Order-wide instructions. They are trimmed, or sent as null when blank.
            builder.AddMarkupContent(176, "<label class=\"pos-label mt-3\">Instructions</label>\n");
            builder.OpenElement(177, "input");
            builder.AddAttribute(178, "class", "pos-input pos-input--sm");
            builder.AddAttribute(179, "placeholder", "e.g. No starch");
            builder.AddAttribute(180, "maxlength", "300");
            builder.AddAttribute(181, "value", BindConverter.FormatValue(_instructions));
            builder.AddAttribute(182, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _instructions = v, _instructions));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(183, "\n\n");

            builder.AddMarkupContent(184, "<label class=\"pos-label mt-3\">Ready by</label>\n");
            builder.OpenElement(185, "input");
            builder.AddAttribute(186, "class", "pos-input pos-input--sm");
            builder.AddAttribute(187, "type", "datetime-local");
            builder.AddAttribute(188, "aria-label", "Ready by");
            // Formatted to minutes, which is what a datetime-local input shows.
            builder.AddAttribute(189, "value", BindConverter.FormatValue(_due, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture));
            // Bound on change, not on input, so the value updates once the picker commits. Blazor
            // sends a datetime-local value with its seconds, so that is the format parsed, and the
            // result is a local time with no offset.
            builder.AddAttribute(190, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime v) => _due = v, _due, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(191, "\n\n");

            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "row between mt-3");
            builder.OpenElement(194, "span");
            builder.AddAttribute(195, "class", "muted");
            // The count and the word are emitted separately so that one piece reads "1 piece" and
            // any other count adds an s.
            builder.AddContent(196, Pieces);
            builder.AddContent(197, " piece");
            builder.AddContent(198, Pieces == 1 ? "" : "s");
            builder.CloseElement();
            builder.OpenElement(199, "span");
            builder.AddAttribute(200, "class", "t-2xl fw-800 tnum");
            builder.AddContent(201, Money.F(Sum, 2));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(202, "\n\n");

            builder.AddMarkupContent(203, "<div class=\"eyebrow mt-3 mb-2\">Deposit now</div>\n");
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "pos-chiprow");
            builder.OpenElement(206, "button");
            builder.AddAttribute(207, "type", "button");
            // "None" is active whenever the deposit is zero, including before anything has been
            // tapped.
            builder.AddAttribute(208, "class", "pos-chip " + (_deposit == 0m ? "pos-chip--active" : ""));
            builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deposit = 0m));
            builder.AddContent(210, "None");
            builder.CloseElement();
            builder.AddMarkupContent(211, "\n");
            builder.OpenElement(212, "button");
            builder.AddAttribute(213, "type", "button");
            // The Sum > 0 check stops Half and Full from also lighting up on an empty order, where
            // Half, Sum and the deposit are all 0.
            builder.AddAttribute(214, "class", "pos-chip " + (_deposit == Half && Sum > 0m ? "pos-chip--active" : ""));
            builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deposit = Half));
            // Both Half and Full are disabled while the total is zero, so a deposit can only be
            // chosen once something is in the cart.
            builder.AddAttribute(216, "disabled", Sum <= 0m);
            builder.AddMarkupContent(217, "Half · ");
            builder.AddContent(218, Money.F(Half, 2));
            builder.CloseElement();
            builder.AddMarkupContent(219, "\n");
            builder.OpenElement(220, "button");
            builder.AddAttribute(221, "type", "button");
            builder.AddAttribute(222, "class", "pos-chip " + (_deposit == Sum && Sum > 0m ? "pos-chip--active" : ""));
            // Stores the total at tap time. If lines change afterwards the deposit keeps its old
            // value, and CreateAsync caps it at the current Sum.
            builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deposit = Sum));
            builder.AddAttribute(224, "disabled", Sum <= 0m);
            builder.AddContent(225, "Full");
            builder.CloseElement();
            builder.CloseElement();

            // Payment tiles appear only when there is a deposit to pay, because no payment is sent
            // for a zero deposit.
            if (_deposit > 0m)
            {
                builder.OpenElement(226, "div");
                builder.AddAttribute(227, "class", "grid-3 mt-2");
                builder.AddAttribute(228, "style", "gap:6px");
                foreach (var p in Methods)
                {
                    // Copied into a local so each tile's closure sets its own method name.
                    var method = p.Name;
                    builder.OpenElement(229, "button");
                    builder.AddAttribute(230, "type", "button");
                    builder.AddAttribute(231, "class", "pos-paytile " + (_method == method ? "pos-paytile--active" : ""));
                    builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _method = method));
                    builder.AddContent(233, p.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (_formError is not null)
            {
                builder.OpenElement(234, "div");
                builder.AddAttribute(235, "class", "pos-alert pos-alert--danger mt-3");
                builder.AddContent(236, _formError);
                builder.CloseElement();
            }

            builder.OpenElement(237, "button");
            builder.AddAttribute(238, "type", "button");
            builder.AddAttribute(239, "class", "pos-btn pos-btn--primary pos-btn--lg pos-btn--block mt-3 " + (_saving ? "pos-btn--loading" : ""));
            builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
            // Creating needs a customer, at least one line, no save already running, and AppState
            // reporting online. CreateAsync re-checks the customer and the lines as well.
            builder.AddAttribute(241, "disabled", _saving || _customer is null || _lines.Count == 0 || !AppState.IsOnline);
            builder.OpenComponent<PosIcon>(242);
            builder.AddComponentParameter(243, "Name", "check-circle");
            builder.AddComponentParameter(244, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(245, " Create order · ");
            builder.AddContent(246, Money.F(Sum, 2));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(247, "\n\n");
        // The page's scoped styles are emitted as raw markup after the body on every render.
        builder.AddMarkupContent(248, PageStyle);
    }

    /// <summary>
    /// Lays out two columns, catalogue and cart, with the cart sticky. Below 900px wide it stacks
    /// into one column and the cart stops sticking.
    /// </summary>
    private const string PageStyle = "<style>\n"
        + "    .ln-grid { display: grid; grid-template-columns: minmax(0, 1.4fr) minmax(320px, 1fr); gap: 16px; align-items: start; }\n"
        + "    .ln-svcs { display: grid; grid-template-columns: repeat(auto-fill, minmax(150px, 1fr)); gap: 8px; }\n"
        + "    .ln-svc { display: flex; flex-direction: column; align-items: flex-start; gap: 4px; min-height: 64px; padding: 10px 12px; border-radius: 14px; border: 1px solid var(--pos-border); background: var(--pos-surface); color: inherit; font: inherit; text-align: left; cursor: pointer; }\n"
        + "    .ln-svc:hover, .ln-svc:focus-visible { border-color: var(--pos-orange); outline: none; }\n"
        + "    .ln-svc__p { color: var(--pos-orange-700); font-weight: 700; font-size: 13px; }\n"
        + "    .ln-cart { position: sticky; top: 12px; }\n"
        + "    .ln-line { padding: 10px 0; border-bottom: 1px solid var(--pos-border); }\n"
        + "    .ln-field { display: flex; align-items: center; gap: 6px; font-size: 12px; color: var(--pos-text-muted, inherit); }\n"
        + "    .ln-field input { width: 80px; }\n"
        + "    .ln-step { display: flex; align-items: center; gap: 8px; border: 1px solid var(--pos-border); border-radius: 20px; padding: 2px 6px; }\n"
        + "    @media (max-width: 900px) { .ln-grid { grid-template-columns: 1fr; } .ln-cart { position: static; } }\n"
        + "</style>";

    /// <summary>
    /// Runs once, before services exist, so the default method is chosen from the locale's methods
    /// alone, and is "Cash" if there are none besides on-account.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _method = Methods.FirstOrDefault()?.Name ?? "Cash";
        // A session without a shop id is sent as an empty string. Only active services are
        // requested.
        var svcs = await Laundry.GetServicesAsync(Session.ShopId ?? "", activeOnly: true);
        // A successful response with null data becomes an empty list, which shows the
        // empty-catalogue notice rather than the loading skeleton.
        if (svcs.Ok) _services = svcs.Data ?? [];
        else _error = svcs.Error;
    }

    /// <summary>
    /// The callback from the picker. It stores the customer and closes the overlay in one step.
    /// </summary>
    private void Picked(CustomerDto c)
    {
        _customer = c;
        _pickCustomer = false;
    }

    /// <summary>Taps merge into an existing identical plain line (same service, no notes) — "2 shirts"
    /// is one line with Count 2 rather than twin lines.</summary>
    private void Add(LaundryServiceDto s)
    {
        // Per-kg taps always start a new line, because each load is weighed on its own.
        if (!s.PerKg)
        {
            // A match needs the same service id, no ticked notes and no free text. For example,
            // tapping Shirt twice gives one line with Count 2, but once the first shirt is marked
            // "Stain", the next tap adds a new line.
            var existing = _lines.FirstOrDefault(l => l.Service.Id == s.Id && l.Notes.Count == 0 && l.Text.Length == 0);
            if (existing is not null) { existing.Count++; return; }
        }
        _lines.Add(new Line { Service = s });
    }

    private async Task CreateAsync()
    {
        _formError = null;
        // Guards against a call that gets past the disabled button. It returns quietly without
        // setting an error.
        if (_customer is null || _lines.Count == 0) return;
        _saving = true;
        // Notes: the ticked marks first, then free text — one string.
        var lines = _lines.Select(l =>
        {
            // Joins the ticked notes and the trimmed free text with "; ". For example, {Stain}
            // with " collar " gives "Stain; collar". A line with neither sends null.
            var note = string.Join("; ", l.Notes.Concat(string.IsNullOrWhiteSpace(l.Text) ? [] : [l.Text.Trim()]));
            // Pieces are sent only for per-kg lines and are raised to at least 1. Per-item lines
            // send null, since their count is already the quantity.
            return new LaundryLineInput(l.Service.Id, l.Quantity, l.Service.PerKg ? Math.Max(1, l.Pieces) : null,
                note.Length > 0 ? note : null);
        }).ToList();
        // Caps the deposit at the current total. For example, Full chosen at 20.00 and then a line
        // removed leaving 12.00 sends 12.00.
        var deposit = Math.Min(_deposit, Sum);
        // No payment record is sent unless the capped deposit is above zero. The payment key is
        // derived from the order key, so a retry repeats both keys together.
        LaundryPaymentInput? pay = deposit <= 0 ? null
            : new LaundryPaymentInput(_op + ":deposit", deposit, _method, null, Session.ActiveDrawerId);
        // ToUniversalTime treats both the default local time and the picker's unspecified-kind
        // value as local time before converting.
        var r = await Laundry.CreateAsync(Session.ShopId ?? "", new LaundryCreateInput(_op, _customer.Id, lines,
            _due.ToUniversalTime(), string.IsNullOrWhiteSpace(_instructions) ? null : _instructions.Trim(), 0m, null, pay, null));
        // Cleared before the result is checked, so the button is enabled again for a retry after
        // an error.
        _saving = false;
        if (!r.Ok || r.Data is null)
        {
            // Falls back to a fixed message when the service gives no error text. The cart is left
            // untouched so the cashier can try again.
            _formError = r.Error ?? "The order wasn't saved.";
            return;
        }
        // On success it shows a toast with the order number, then moves to the order's page with
        // created=1 in the query.
        Ui.Success($"Order {r.Data.OrderNumber} created");
        Nav.NavigateTo($"/laundry/{r.Data.Id}?created=1");
    }
}
