/*
 * A MudBlazor dialog, built in C# rather than markup, lets an admin move a shop to another plan,
 * set when that plan ends, and override its limits and monthly fee. OnInitialized seeds the form
 * from the Shop row. Picking a plan resets the end date and clears the overrides, and brings back
 * the shop's own values only when the shop's current plan is picked again. Save sends one
 * PlatformChangePlanRequest through IPlatformService, shows the returned message, and closes the
 * dialog with true when the change succeeds. A null limit or fee means "use the plan default", and
 * that default is shown as the field's placeholder.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Platform.Dialogs;

public class ChangePlanDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public PlatformShopRowDto Shop { get; set; } = default!;

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IPlatformService Platform { get; set; } = default!;

    /// <summary>
    /// Form state; the four nullable override fields stay null unless they differ from the plan
    /// default.
    /// </summary>
    private string _plan = "Free";
    private string _reason = "";
    private bool _noEnd;
    private DateTime? _endDate;
    private int? _transactions, _users, _products;
    private decimal? _fee;
    private bool _saving;

    private bool IsFree => _plan == "Free";
    private PlatformText.PlanLimits Default => PlatformText.Defaults(_plan);
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads as (free with no end) or (an end date
    /// after today). A paid plan whose date is today therefore cannot be saved.
    /// </summary>
    private bool CanSave =>
        IsFree && _noEnd || (_endDate is { } e && e.Date > DateTime.Today);

    protected override void OnInitialized()
    {
        _plan = Shop.Plan;
        // Only a free shop with no trial end counts as open-ended.
        _noEnd = Shop.IsFree && Shop.TrialEndsAt is null;
        // An existing end still in the future is kept as a local date; otherwise the plan's
        // default end is used.
        _endDate = Shop.EndsAt is { } end && end > DateTime.UtcNow
            ? end.ToLocalTime().Date
            : DefaultEnd(_plan);
        KeepCustomLimits();
    }

    private void PlanChanged()
    {
        _endDate = DefaultEnd(_plan);
        // The no-end switch is hidden for paid plans, so it is cleared here to make the date
        // picker and CanSave require a date.
        if (!IsFree) _noEnd = false;

        // Overrides taken from the old plan would no longer match the new plan's defaults, so they
        // are dropped.
        _transactions = _users = _products = null;
        _fee = null;
        // Picking the shop's existing plan again restores its custom values.
        if (_plan == Shop.Plan) KeepCustomLimits();
    }

    /// <summary>
    /// Values are compared with the defaults of the shop's current plan, not the selected one. For
    /// example, a default Users of 3 with UserLimit 5 gives _users = 5, while UserLimit 3 gives
    /// null.
    /// </summary>
    private void KeepCustomLimits()
    {
        var current = PlatformText.Defaults(Shop.Plan);
        _transactions = Shop.TransactionLimit == current.Transactions ? null : Shop.TransactionLimit;
        _users = Shop.UserLimit == current.Users ? null : Shop.UserLimit;
        _products = Shop.ProductLimit == current.Products ? null : Shop.ProductLimit;
        _fee = Shop.MonthlyFee == current.MonthlyFee ? null : Shop.MonthlyFee;
    }

    /// <summary>
    /// Free gets a 14-day trial and every other plan gets one month, both counted from today's
    /// local date.
    /// </summary>
    private static DateTime DefaultEnd(string plan) =>
        plan == "Free" ? DateTime.Today.AddDays(14) : DateTime.Today.AddMonths(1);

    private async Task Save()
    {
        // The chosen day becomes its last second (23:59:59 local) and is then converted to UTC, so
        // the plan covers the whole day. Null is sent only for open-ended Free.
        DateTime? end = IsFree && _noEnd
            ? null
            : _endDate!.Value.Date.AddDays(1).AddSeconds(-1).ToUniversalTime();

        // _saving disables the Save button and changes its caption while the request is in flight.
        _saving = true;
        var result = await Platform.ChangePlanAsync(Shop.Id, new PlatformChangePlanRequest(
            _plan, end, _transactions, _users, _products, _fee, _reason));
        _saving = false;

        // The message is shown whatever the outcome. On failure the dialog stays open so the admin
        // can adjust the form and retry.
        Snackbar.Add(result.Message, result.Ok ? Severity.Success : Severity.Error);
        if (result.Ok) MudDialog.Close(DialogResult.Ok(true));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The whole dialog is one MudDialog that receives two render fragments, one for the form
        // and one for the buttons.
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)DialogContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)DialogActions);
        builder.CloseComponent();
    }

    private void DialogContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSelect<string>>(0);
        b.AddComponentParameter(1, "Label", "Plan");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Class", "mb-3");
        b.AddComponentParameter(4, "Value", _plan);
        // Routing the change through PlanChanged resets the end date and limits whenever a new
        // plan is picked.
        b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            _plan = value;
            PlanChanged();
        }));
        b.AddComponentParameter(6, "ChildContent", (RenderFragment)PlanOptions);
        b.CloseComponent();

        if (IsFree)
        {
            b.OpenComponent<MudSwitch<bool>>(7);
            b.AddComponentParameter(8, "Color", Color.Primary);
            b.AddComponentParameter(9, "Class", "mb-2");
            b.AddComponentParameter(10, "Label", "Free with no end date (complimentary account)");
            b.AddComponentParameter(11, "Value", _noEnd);
            b.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _noEnd = value));
            b.CloseComponent();
        }

        // The date picker appears unless Free is open-ended. MinDate of tomorrow matches the
        // CanSave rule that the end must be after today.
        if (!IsFree || !_noEnd)
        {
            b.OpenComponent<MudDatePicker>(13);
            b.AddComponentParameter(14, "Label", IsFree ? "Trial ends on" : "Paid until");
            b.AddComponentParameter(15, "Variant", Variant.Outlined);
            b.AddComponentParameter(16, "MinDate", (DateTime?)DateTime.Today.AddDays(1));
            b.AddComponentParameter(17, "Class", "mb-3");
            b.AddComponentParameter(18, "HelperText", IsFree
                ? "The shop is suspended after this day unless it upgrades."
                : "Suspended after this day unless renewed.");
            b.AddComponentParameter(19, "Date", _endDate);
            b.AddComponentParameter(20, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => _endDate = value));
            b.CloseComponent();
        }

        b.OpenComponent<MudText>(21);
        b.AddComponentParameter(22, "Typo", Typo.subtitle2);
        b.AddComponentParameter(23, "Class", "mt-2 mb-1");
        b.AddComponentParameter(24, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Limits")));
        b.CloseComponent();

        b.OpenComponent<MudText>(25);
        b.AddComponentParameter(26, "Typo", Typo.caption);
        b.AddComponentParameter(27, "Class", "ix-muted d-block mb-2");
        // Naming the selected plan tells the admin which defaults the empty boxes stand for.
        b.AddComponentParameter(28, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(0, "Leave a box empty to use the ");
            text.AddContent(1, _plan);
            text.AddContent(2, " default shown in it.");
        }));
        b.CloseComponent();

        b.OpenComponent<MudGrid>(29);
        b.AddComponentParameter(30, "Spacing", 2);
        b.AddComponentParameter(31, "ChildContent", (RenderFragment)LimitFields);
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(32);
        b.AddComponentParameter(33, "Label", "Note (optional)");
        b.AddComponentParameter(34, "Variant", Variant.Outlined);
        b.AddComponentParameter(35, "Class", "mt-3");
        b.AddComponentParameter(36, "HelperText", "Kept in the shop's change history, e.g. Paid by EFT for 6 months");
        b.AddComponentParameter(37, "Value", _reason);
        b.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _reason = value));
        b.CloseComponent();
    }

    private void PlanOptions(RenderTreeBuilder b)
    {
        // Each option shows the plan with its fee, and a zero fee reads "free".
        foreach (var plan in PlatformText.Plans)
        {
            var limits = PlatformText.Defaults(plan);
            b.OpenComponent<MudSelectItem<string>>(0);
            b.AddComponentParameter(1, "Value", plan);
            b.AddComponentParameter(2, "ChildContent", (RenderFragment)(item =>
            {
                item.AddContent(0, plan);
                item.AddContent(1, " — ");
                item.AddContent(2, limits.MonthlyFee == 0 ? "free" : $"R{limits.MonthlyFee:N0}/month");
            }));
            b.CloseComponent();
        }
    }

    private void LimitFields(RenderTreeBuilder b)
    {
        // Staff accounts have a minimum of 1, while sales and products may be 0. Placeholders come
        // from the selected plan's defaults.
        GridItem(b, NumberField<int?>("Sales", 0, PlatformText.Limit(Default.Transactions),
            _transactions, value => _transactions = value));
        GridItem(b, NumberField<int?>("Staff accounts", 1, PlatformText.Limit(Default.Users),
            _users, value => _users = value));
        GridItem(b, NumberField<int?>("Products", 0, PlatformText.Limit(Default.Products),
            _products, value => _products = value));
        GridItem(b, NumberField<decimal?>("Monthly fee", 0m, Default.MonthlyFee.ToString("N0"),
            _fee, value => _fee = value, rand: true));
    }

    private static void GridItem(RenderTreeBuilder b, RenderFragment content)
    {
        // xs 6 gives each field half the width, so the four fields sit two per row.
        b.OpenComponent<MudItem>(0);
        b.AddComponentParameter(1, "xs", 6);
        b.AddComponentParameter(2, "ChildContent", content);
        b.CloseComponent();
    }

    private RenderFragment NumberField<T>(string label, T min, string placeholder, T value,
        Action<T> changed, bool rand = false) => b =>
    {
        b.OpenComponent<MudNumericField<T>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Min", min);
        b.AddComponentParameter(3, "Variant", Variant.Outlined);
        if (rand)
        {
            b.AddComponentParameter(4, "Adornment", Adornment.Start);
            b.AddComponentParameter(5, "AdornmentText", "R");
        }
        b.AddComponentParameter(6, "Placeholder", placeholder);
        b.AddComponentParameter(7, "Value", value);
        b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<T>(this, changed));
        b.CloseComponent();
    };

    private void DialogActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancel")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddComponentParameter(4, "Variant", Variant.Filled);
        b.AddComponentParameter(5, "Color", Color.Primary);
        // Save stays disabled while saving or while the form breaks the CanSave rule.
        b.AddComponentParameter(6, "Disabled", _saving || !CanSave);
        b.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.AddComponentParameter(8, "ChildContent", (RenderFragment)(text => text.AddContent(0, _saving ? "Saving…" : "Save plan")));
        b.CloseComponent();
    }
}
