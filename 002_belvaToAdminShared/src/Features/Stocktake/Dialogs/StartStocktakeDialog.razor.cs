/*
 * Hand-builds a MudBlazor dialog as a render tree that collects a count date and optional notes
 * and opens a stocktake session for the shop in ShopId. BuildRenderTree lays out title, form and
 * action fragments; the date picker and notes field write back into _countDate and _notes through
 * change callbacks, and the Start button runs StartAsync. StartAsync sends those values to
 * StocktakeService.OpenAsync and sets _saving around the call, so the button disables and shows a
 * spinner. On success it closes the dialog with the session as its result; otherwise it shows an
 * error snackbar and stays open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Stocktake.Dialogs;

public class StartStocktakeDialog : ComponentBase
{
    /// <summary>
    /// Inner SVG markup passed as the MudIcon Icon parameter; MudBlazor renders string icons as SVG
    /// content.
    /// </summary>
    private const string StocktakeIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M5,5h2v1c0,1.1,0.9,2,2,2h6c1.1,0,2-0.9,2-2V5h2v5h2V5c0-1.1-0.9-2-2-2h-4.18C14.4,1.84,13.3,1,12,1S9.6,1.84,9.18,3H5 C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h6v-2H5V5z M12,3c0.55,0,1,0.45,1,1s-0.45,1-1,1s-1-0.45-1-1S11.45,3,12,3z\"/><path d=\"M21.75,12.25c-0.41-0.41-1.09-0.41-1.5,0L15.51,17l-2.26-2.25c-0.41-0.41-1.08-0.41-1.5,0l0,0c-0.41,0.41-0.41,1.09,0,1.5 l3.05,3.04c0.39,0.39,1.02,0.39,1.41,0l5.53-5.54C22.16,13.34,22.16,12.66,21.75,12.25z\"/></g></g>";
    private const string StartIcon = "<path d=\"M8 6.82v10.36c0 .79.87 1.27 1.54.84l8.14-5.18c.62-.39.62-1.29 0-1.69L9.54 5.98C8.87 5.55 8 6.03 8 6.82z\"/>";

    /// <summary>
    /// Supplied by MudBlazor when the component is shown as a dialog; both Cancel and Close go
    /// through it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IStocktakeService StocktakeService { get; set; } = default!;

    /// <summary>
    /// Defaults to an empty string and goes into the request unchecked, so the caller has to set
    /// it.
    /// </summary>
    [Parameter] public string ShopId { get; set; } = "";

    /// <summary>
    /// Starts at today, which equals the picker's MaxDate; it becomes null if the picker is
    /// cleared, and null is sent as is.
    /// </summary>
    private DateTime? _countDate = DateTime.Today;
    private string _notes = "";
    /// <summary>
    /// Read on every render to set the Start button's Disabled state and to choose whether its
    /// spinner is drawn.
    /// </summary>
    private bool _saving = false;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer's diff can match each frame to the same
    /// source position across renders; computed numbers would break that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(2, "div");
            title.AddAttribute(3, "class", "d-flex align-center gap-2");
            title.OpenComponent<MudIcon>(4);
            title.AddComponentParameter(5, "Icon", StocktakeIcon);
            title.AddComponentParameter(6, "Color", Color.Primary);
            title.CloseComponent();
            title.AddMarkupContent(7, "\n            ");
            title.OpenComponent<MudText>(8);
            title.AddComponentParameter(9, "Typo", Typo.h6);
            title.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, "Start stocktake")));
            title.CloseComponent();
            title.CloseElement();
        }));
        builder.AddAttribute(12, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(13);
            content.AddComponentParameter(14, "Typo", Typo.body2);
            content.AddComponentParameter(15, "Class", "mb-4 ix-muted");
            content.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(17,
                "\n            A stocktake session lets you physically count your stock and reconcile it with system quantities.\n            All products will be included unless you specify a subset.\n        ")));
            content.CloseComponent();
            content.AddMarkupContent(18, "\n\n        ");

            content.OpenComponent<MudDatePicker>(19);
            content.AddComponentParameter(20, "Label", "Count date");
            content.AddComponentParameter(21, "Variant", Variant.Outlined);
            content.AddComponentParameter(22, "Margin", Margin.Dense);
            content.AddComponentParameter(23, "Class", "glass-input mb-3");
            // Blocks picking a future count date, with today worked out again at each render.
            content.AddComponentParameter(24, "MaxDate", (DateTime?)DateTime.Today);
            content.AddComponentParameter(25, "Date", _countDate);
            // Manual two-way binding: the callback stores the picked date, and because the
            // callback is created with this as receiver the component re-renders afterwards.
            content.AddComponentParameter(26, "DateChanged",
                EventCallback.Factory.Create<DateTime?>(this, value => _countDate = value));
            content.CloseComponent();
            content.AddMarkupContent(27, "\n\n        ");

            content.OpenComponent<MudTextField<string>>(28);
            content.AddComponentParameter(29, "Label", "Notes (optional)");
            content.AddComponentParameter(30, "Variant", Variant.Outlined);
            content.AddComponentParameter(31, "Margin", Margin.Dense);
            content.AddComponentParameter(32, "Lines", 2);
            content.AddComponentParameter(33, "Class", "glass-input");
            content.AddComponentParameter(34, "Placeholder", "e.g. End-of-month count, spot check aisle 3…");
            content.AddComponentParameter(35, "Value", _notes);
            // Same binding pattern as the date picker: each text change overwrites _notes, which
            // StartAsync reads later.
            content.AddComponentParameter(36, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _notes = value));
            content.CloseComponent();
            content.AddMarkupContent(37, "\n\n        ");

            content.OpenComponent<MudAlert>(38);
            content.AddComponentParameter(39, "Severity", Severity.Info);
            content.AddComponentParameter(40, "Dense", true);
            content.AddComponentParameter(41, "Class", "mt-4");
            content.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(43,
                "\n            Only one active stocktake session is allowed at a time.\n        ")));
            content.CloseComponent();
        }));
        builder.AddAttribute(44, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(45);
            // Closes the dialog as cancelled without calling the service.
            actions.AddComponentParameter(46, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddComponentParameter(47, "Variant", Variant.Text);
            actions.AddAttribute(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, "Cancel")));
            actions.CloseComponent();
            actions.AddMarkupContent(50, "\n        ");

            actions.OpenComponent<MudButton>(51);
            actions.AddComponentParameter(52, "Color", Color.Primary);
            actions.AddComponentParameter(53, "Variant", Variant.Filled);
            // EventCallback awaits StartAsync and re-renders at its first await and again when it
            // finishes, which is what makes the disabled state and spinner appear during the call.
            actions.AddComponentParameter(54, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, StartAsync));
            // While the request is in flight the button is disabled, so a second click cannot
            // start a second OpenAsync.
            actions.AddComponentParameter(55, "Disabled", _saving);
            actions.AddComponentParameter(56, "StartIcon", StartIcon);
            actions.AddAttribute(57, "ChildContent", (RenderFragment)(text =>
            {
                // Adds the spinner before the label only while a request is pending.
                if (_saving)
                {
                    text.OpenComponent<MudProgressCircular>(58);
                    text.AddComponentParameter(59, "Size", Size.Small);
                    text.AddComponentParameter(60, "Indeterminate", true);
                    text.AddComponentParameter(61, "Class", "mr-1");
                    text.CloseComponent();
                }
                text.AddMarkupContent(62, "            Start session\n        ");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sends the form values to the service and reports the outcome. Notes that are empty or only
    /// whitespace go as null, so "   " is sent as null rather than blanks. _saving is cleared
    /// before the result is checked, so it resets on both branches.
    /// </summary>
    private async Task StartAsync()
    {
        _saving = true;
        var session = await StocktakeService.OpenAsync(new OpenStocktakeRequest(ShopId, _countDate, null,
            string.IsNullOrWhiteSpace(_notes) ? null : _notes));
        _saving = false;

        // A null session counts as failure; the service returns no reason, so both branches use
        // fixed messages.
        if (session is not null)
        {
            Snackbar.Add("Stocktake session started", Severity.Success);
            // Hands the created session back to whoever awaits the dialog's result.
            MudDialog.Close(DialogResult.Ok(session));
        }
        else
        {
            // The dialog stays open here, so the user can change the inputs and retry, or cancel.
            Snackbar.Add("Failed to start stocktake — there may already be an active session", Severity.Error);
        }
    }
}
