/*
 * Renders a payslip DTO as a MudBlazor dialog, building the render tree by hand instead of with
 * Razor markup. BuildRenderTree passes RenderContent and RenderActions to the dialog as its
 * content and action fragments. RenderContent stacks a header caption, the warnings, an earnings
 * and deductions grid, and footer captions for hours, employer costs, leave and rule metadata.
 * Static helpers emit the repeated shapes, each using a fixed block of sequence numbers from the
 * one it is given. Every figure is read from Slip, and the only interaction is the Close button.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Shared.Models.DTOs;
using Wf = belvaTo.Admin.Shared.Features.Workforce.Wf;

namespace belvaTo.Admin.Shared.Features.Payroll.Dialogs;

/// <summary>The computed payslip, shown in a dialog.</summary>
public class PayslipDialog : ComponentBase
{
    /// <summary>
    /// Shared inline style for every earning and deduction row, drawing a thin divider under each.
    /// </summary>
    private const string LineStyle = "font-size:.9rem;padding:3px 0;border-bottom:1px solid var(--mud-palette-lines-default)";

    /// <summary>
    /// Cascaded in by the surrounding MudBlazor dialog host; it is null when the component renders
    /// outside a dialog, and then the Close button does nothing.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    /// <summary>
    /// Source of every figure shown; it starts as a fresh instance until the caller sets it.
    /// </summary>
    [Parameter] public PayslipDto Slip { get; set; } = new();

    /// <summary>
    /// Sequence numbers are hand-allocated in separate ranges: 0–1 and 130 here, 2–129 in
    /// RenderContent and 131–134 in RenderActions. Helpers use seq through seq+3 or seq+6, so new
    /// elements must take numbers outside those blocks, or Blazor's diff may match the wrong
    /// frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(130, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // RenderCaption takes 2–5, so the inline content starts at 6.
        RenderCaption(builder, 2, "ix-muted d-block", b =>
        {
            b.AddContent(6, Slip.EmployeeNumber);
            b.AddContent(7, " · ");
            b.AddContent(8, Slip.PayRunReference);
            b.AddContent(9, " · ");
            b.AddContent(10, Wf.DShort(Slip.PeriodStart));
            b.AddContent(11, " – ");
            b.AddContent(12, Wf.DShort(Slip.PeriodEnd));
            b.AddContent(13, " · paid ");
            b.AddContent(14, Wf.DShort(Slip.PayDate));
            b.AddContent(15, " · tax year ");
            b.AddContent(16, Slip.TaxYear);
        });

        // Renders one dense warning alert per entry, above the figures; nothing renders when the
        // list is empty.
        foreach (var warning in Slip.Warnings)
        {
            builder.OpenComponent<MudAlert>(17);
            builder.AddComponentParameter(18, "Severity", Severity.Warning);
            builder.AddComponentParameter(19, "Dense", true);
            builder.AddComponentParameter(20, "Class", "mt-2");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(b => b.AddContent(22, warning)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudGrid>(23);
        builder.AddComponentParameter(24, "Spacing", 3);
        builder.AddComponentParameter(25, "Class", "mt-1");
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(b =>
        {
            // The earnings column takes 27–30 and its content takes 31–54, since RenderTotal at 48
            // reaches 54. Deductions take 55–58 and 59–81.
            RenderColumn(b, 27, RenderEarnings);
            RenderColumn(b, 55, RenderDeductions);
        }));
        builder.CloseComponent();

        RenderCaption(builder, 82, "ix-muted mt-3 d-block", b =>
        {
            b.AddContent(86, "Hours: ordinary ");
            b.AddContent(87, Wf.H(Slip.Hours.Ordinary));
            b.AddContent(88, " · Saturday ");
            b.AddContent(89, Wf.H(Slip.Hours.Saturday));
            b.AddContent(90, " · overtime ");
            b.AddContent(91, Wf.H(Slip.Hours.Overtime));
            b.AddContent(92, " · Sunday ");
            b.AddContent(93, Wf.H(Slip.Hours.Sunday));
            b.AddContent(94, " · public holiday ");
            b.AddContent(95, Wf.H(Slip.Hours.PublicHoliday));
            b.AddContent(96, " · ");
            b.AddContent(97, Slip.Hours.DaysWorked);
            b.AddContent(98, " day(s) worked · ");
            // The one-decimal format drops trailing zeros: 2 shows as "2" and 1.5 as "1.5".
            b.AddContent(99, Slip.Hours.PaidLeaveDays.ToString("0.#"));
            b.AddContent(100, " paid leave day(s)");
        });

        RenderCaption(builder, 102, "ix-muted d-block", b =>
        {
            b.AddContent(106, "Employer: UIF ");
            b.AddContent(107, Wf.R(Slip.Totals.UifEmployer));
            b.AddContent(108, " · SDL ");
            b.AddContent(109, Wf.R(Slip.Totals.Sdl));
            b.AddContent(110, " · total cost ");
            b.AddContent(111, Wf.R(Slip.Totals.EmployerCost));
            b.AddContent(112, " · taxable ");
            b.AddContent(113, Wf.R(Slip.Totals.TaxableIncome));
        });

        // The leave caption is left out entirely when there are no balances.
        if (Slip.Leave.Count > 0)
        {
            RenderCaption(builder, 114, "ix-muted d-block", b =>
            {
                b.AddContent(118, "Leave: ");
                // Each balance reads as a small equation: Opening 10, Accrued 1.25, Taken 2 and
                // Closing 9.25 give "<label> 10 + 1.25 − 2 = 9.25". The closing figure comes from
                // the DTO and is not computed here.
                b.AddContent(119, string.Join(" · ", Slip.Leave.Select(l =>
                    $"{Wf.Leave(l.Type)} {l.Opening:0.##} + {l.Accrued:0.##} − {l.Taken:0.##} = {l.Closing:0.##}")));
            });
        }

        RenderCaption(builder, 120, "ix-muted d-block mt-1", b =>
        {
            b.AddContent(124, "Rules ");
            b.AddContent(125, Slip.RuleSetVersion);
            b.AddContent(126, " · input ");
            // Shows the first 12 characters of the hash. InputHash must hold at least 12
            // characters, or Substring throws ArgumentOutOfRangeException.
            b.AddContent(127, Slip.InputHash.Substring(0, 12));
            b.AddContent(128, " · ");
            b.AddContent(129, Slip.Finalised ? "finalised" : "draft");
        });
    }

    /// <summary>
    /// Lists only lines whose category is Earning, then shows Gross as read from Slip.Totals rather
    /// than summed from those lines.
    /// </summary>
    private void RenderEarnings(RenderTreeBuilder b)
    {
        b.AddMarkupContent(31, "<p class=\"ix-section-title\" style=\"margin-bottom:6px\">Earnings</p>");
        foreach (var line in Slip.Lines.Where(l => l.Category == PayLineCategory.Earning))
        {
            b.OpenElement(32, "div");
            b.AddAttribute(33, "class", "d-flex justify-space-between");
            b.AddAttribute(34, "style", LineStyle);
            b.OpenElement(35, "span");
            b.AddContent(36, line.Description);
            // A line with a quantity gets a muted calculation note: Quantity 7.5 and Rate 120 show
            // "7.5 <unit> × 120.00". A null Rate leaves the part after × blank.
            if (line.Quantity.HasValue)
            {
                b.OpenElement(37, "span");
                b.AddAttribute(38, "class", "ix-muted");
                b.AddAttribute(39, "style", "font-size:.75rem");
                b.AddContent(40, line.Quantity.Value.ToString("0.##"));
                b.AddContent(41, " ");
                b.AddContent(42, line.Unit);
                b.AddContent(43, " × ");
                b.AddContent(44, line.Rate?.ToString("0.00"));
                b.CloseElement();
            }
            b.CloseElement();
            RenderAmount(b, 45, Wf.R(line.Amount));
            b.CloseElement();
        }
        RenderTotal(b, 48, "d-flex justify-space-between mt-1", "font-weight:700", "Gross", Wf.R(Slip.Totals.Gross));
    }

    /// <summary>
    /// Deduction lines get no quantity note. The column ends with the total deductions and a
    /// highlighted net pay row, both read from Slip.Totals.
    /// </summary>
    private void RenderDeductions(RenderTreeBuilder b)
    {
        b.AddMarkupContent(59, "<p class=\"ix-section-title\" style=\"margin-bottom:6px\">Deductions</p>");
        foreach (var line in Slip.Lines.Where(l => l.Category == PayLineCategory.Deduction))
        {
            b.OpenElement(60, "div");
            b.AddAttribute(61, "class", "d-flex justify-space-between");
            b.AddAttribute(62, "style", LineStyle);
            b.OpenElement(63, "span");
            b.AddContent(64, line.Description);
            b.CloseElement();
            RenderAmount(b, 65, Wf.R(line.Amount));
            b.CloseElement();
        }
        RenderTotal(b, 68, "d-flex justify-space-between mt-1", "font-weight:700", "Total deductions", Wf.R(Slip.Totals.TotalDeductions));
        RenderTotal(b, 75, "d-flex justify-space-between mt-2 pa-2",
            "background:var(--ix-success-soft);border-radius:8px;font-weight:800;font-size:1.05rem",
            "Net pay", Wf.R(Slip.Totals.Net));
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(131);
        // Because the call is null-conditional, the click does nothing when no dialog instance
        // cascades in.
        builder.AddComponentParameter(132, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog?.Close()));
        builder.AddAttribute(133, "ChildContent", (RenderFragment)(b => b.AddContent(134, "Close")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a fragment in caption-styled MudText and uses seq through seq+3, so callers start
    /// their content at seq+4.
    /// </summary>
    private static void RenderCaption(RenderTreeBuilder builder, int seq, string cssClass, RenderFragment content)
    {
        builder.OpenComponent<MudText>(seq);
        builder.AddComponentParameter(seq + 1, "Typo", Typo.caption);
        builder.AddComponentParameter(seq + 2, "Class", cssClass);
        builder.AddAttribute(seq + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Makes a grid item that is full width on extra-small screens and half width from md up, which
    /// puts the two columns side by side; it uses seq through seq+3.
    /// </summary>
    private static void RenderColumn(RenderTreeBuilder builder, int seq, RenderFragment content)
    {
        builder.OpenComponent<MudItem>(seq);
        builder.AddComponentParameter(seq + 1, "xs", 12);
        builder.AddComponentParameter(seq + 2, "md", 6);
        builder.AddAttribute(seq + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    private static void RenderAmount(RenderTreeBuilder b, int seq, string amount)
    {
        b.OpenElement(seq, "span");
        b.AddAttribute(seq + 1, "class", "ix-num");
        b.AddContent(seq + 2, amount);
        b.CloseElement();
    }

    /// <summary>
    /// Renders a label/amount row using seq through seq+6; for example, seq 68 occupies 68–74,
    /// which is why the net pay row starts at 75.
    /// </summary>
    private static void RenderTotal(RenderTreeBuilder b, int seq, string cssClass, string style, string label, string amount)
    {
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", cssClass);
        b.AddAttribute(seq + 2, "style", style);
        b.OpenElement(seq + 3, "span");
        b.AddContent(seq + 4, label);
        b.CloseElement();
        b.OpenElement(seq + 5, "span");
        b.AddContent(seq + 6, amount);
        b.CloseElement();
        b.CloseElement();
    }
}
