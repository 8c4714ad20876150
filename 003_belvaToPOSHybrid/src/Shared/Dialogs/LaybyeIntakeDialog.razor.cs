/*
 * Renders a laybye start dialog by building its render tree in code: it shows the total, collects
 * a deposit and an instalment count, previews the monthly amount and returns both values when
 * confirmed. BuildRenderTree hands three fragment methods to the title, content and actions slots
 * of MudDialog. The fields _deposit and _instalments are shared state: the numeric fields'
 * callbacks write them, and the preview and the buttons read them on the next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.POS.Hybrid.Shared.Dialogs;

public class LaybyeIntakeDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog; both button handlers call into it, so the
    /// component has to be opened through the dialog service.
    /// </summary>
    [CascadingParameter]
    private MudBlazor.IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public decimal Total { get; set; }
    /// <summary>
    /// Starts at zero, so the confirm button is disabled until the deposit reaches 10% of a
    /// positive Total.
    /// </summary>
    private decimal _deposit;
    private int _instalments = 3;

    /// <summary>
    /// Sequence numbers are fixed literals that stay the same for each call site across renders so
    /// the diff can match frames; new frames need fresh numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "pos-root");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(12, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(47, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder title)
    {
        title.OpenElement(3, "div");
        title.AddAttribute(4, "class", "row gap-3");
        title.OpenElement(5, "span");
        title.AddAttribute(6, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
        title.OpenComponent<PosIcon>(7);
        title.AddComponentParameter(8, "Name", "arrow-down-to-line");
        title.AddComponentParameter(9, "Size", 18);
        title.CloseComponent();
        title.CloseElement();
        title.AddMarkupContent(10, "\n            ");
        title.AddMarkupContent(11, "<span class=\"t-lg fw-700\">Start laybye</span>");
        title.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        content.OpenElement(13, "div");
        content.AddAttribute(14, "class", "row between pos-card pos-card--tight mb-4");
        content.AddMarkupContent(15, "<span class=\"t-sm muted\">Total value</span>\n            ");
        content.OpenElement(16, "span");
        content.AddAttribute(17, "class", "t-lg fw-700 tnum");
        content.AddContent(18, Money.F(Total, 2));
        content.CloseElement();
        content.CloseElement();
        content.AddMarkupContent(19, "\n        ");

        // Min 0 and Max Total bound the deposit; a deposit equal to Total leaves nothing to spread
        // over the instalments.
        content.OpenComponent<MudNumericField<decimal>>(20);
        content.AddComponentParameter(21, "Label", "Deposit (" + Money.Symbol + ")");
        content.AddComponentParameter(22, "HelperText", "At least 10% of the total");
        content.AddComponentParameter(23, "Variant", Variant.Outlined);
        content.AddComponentParameter(24, "Min", 0m);
        content.AddComponentParameter(25, "Max", Total);
        content.AddComponentParameter(26, "Class", "mb-3");
        content.AddComponentParameter(27, "Value", _deposit);
        // The callback is created with this as receiver, so each change re-renders the component
        // and refreshes the preview and the button state.
        content.AddComponentParameter(28, "ValueChanged",
            EventCallback.Factory.Create<decimal>(this, value => _deposit = value));
        content.CloseComponent();
        content.AddMarkupContent(29, "\n        ");

        content.OpenComponent<MudNumericField<int>>(30);
        content.AddComponentParameter(31, "Label", "Number of instalments");
        content.AddComponentParameter(32, "Variant", Variant.Outlined);
        // Min 1 keeps the instalment count positive, which the division in the preview depends on.
        content.AddComponentParameter(33, "Min", 1);
        content.AddComponentParameter(34, "Max", 12);
        content.AddComponentParameter(35, "Class", "mb-3");
        content.AddComponentParameter(36, "Value", _instalments);
        content.AddComponentParameter(37, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => _instalments = value));
        content.CloseComponent();

        // The preview is shown only once a deposit is entered. For example, Total 1000, deposit
        // 100 and 3 instalments display 300 per month, since (1000 - 100) / 3 = 300.
        if (_deposit > 0m && _instalments > 0)
        {
            content.OpenElement(38, "div");
            content.AddAttribute(39, "class", "pos-alert pos-alert--info");
            content.AddMarkupContent(40, "\n                Instalment plan: ");
            content.OpenElement(41, "strong");
            content.AddAttribute(42, "class", "tnum");
            content.AddContent(43, Money.F((Total - _deposit) / _instalments, 2));
            content.CloseElement();
            content.AddMarkupContent(44, "/month\n                for ");
            content.AddContent(45, _instalments);
            content.AddMarkupContent(46, " month(s)\n            ");
            content.CloseElement();
        }
    }

    private void RenderActions(RenderTreeBuilder actions)
    {
        actions.OpenElement(48, "div");
        actions.AddAttribute(49, "class", "row gap-2 w-full wrap");
        actions.AddAttribute(50, "style", "justify-content:flex-end;padding:0 8px 8px");

        actions.OpenElement(51, "button");
        actions.AddAttribute(52, "type", "button");
        actions.AddAttribute(53, "class", "pos-btn");
        actions.AddAttribute(54, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        actions.AddContent(55, "Cancel");
        actions.CloseElement();
        actions.AddMarkupContent(56, "\n            ");

        actions.OpenElement(57, "button");
        actions.AddAttribute(58, "type", "button");
        actions.AddAttribute(59, "class", "pos-btn pos-btn--primary");
        // The deposit must be at least 10% of Total. For example, Total 250 needs 25 or more; with
        // Total 0 the button stays enabled.
        actions.AddAttribute(60, "disabled", _deposit < Total * 0.1m);
        actions.AddAttribute(61, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this,
                () => MudDialog.Close(DialogResult.Ok((_deposit, _instalments)))));
        actions.AddMarkupContent(62, "\n                Start laybye (");
        actions.AddContent(63, Money.F(_deposit, 2));
        actions.AddMarkupContent(64, " deposit)\n            ");
        actions.CloseElement();

        actions.CloseElement();
    }
}
