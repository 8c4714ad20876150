/*
 * Shows a dialog that creates a category or edits an existing one: a null Category means create
 * mode, and ParentId names the parent of a new child. Initialization copies the category's values
 * into private fields and loads the shop's default target margin, which MarginHelp uses to explain
 * what an empty margin falls back to. The form fields write only to those private fields. Submit
 * validates the name, calls the category service, and closes the dialog with the resulting DTO so
 * the caller receives the saved category.
 */
using System.Linq;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Categories.Dialogs;

public class CategoryFormDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the MudBlazor dialog host; the Cancel button and a successful Submit close the
    /// dialog through it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public CategoryDto? Category { get; set; }
    [Parameter] public string? ParentId { get; set; }
    /// <summary>
    /// Used to find the parent for the "Under:" alert and passed to Pricing.TargetFor to work out
    /// the inherited margin.
    /// </summary>
    [Parameter] public List<CategoryDto> AllCategories { get; set; } = new();
    [Inject] private belvaTo.Shared.Services.Interfaces.IShopService ShopService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private belvaTo.Shared.Infrastructure.State.UserSession Session { get; set; } = default!;
    [Inject] private ICategoryService CategoryService { get; set; } = default!;

    private string _name = "";
    private string _description = "";
    private int _sortOrder;
    private bool _isActive = true;
    /// <summary>
    /// True while Submit awaits the service; it disables the save button and switches its label to
    /// Saving….
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Null means the category has no margin of its own; create and update map null differently in
    /// Submit.
    /// </summary>
    private decimal? _targetMargin;
    /// <summary>
    /// Shop-wide default loaded in OnInitializedAsync; it stays 0 if the settings lookup fails or
    /// returns null.
    /// </summary>
    private decimal _shopMargin;
    /// <summary>
    /// Helper text for the margin field, recomputed on each render from the parent chain and the
    /// shop default.
    /// </summary>
    private string MarginHelp
    {
        get
        {
            // The first argument is null and the parent id is passed, so the hint reflects what an
            // empty value would inherit. In edit mode that is the category's own ParentId;
            // otherwise it is the ParentId given for a new child.
            var (m, src, cat) = Pricing.TargetFor(null, Category?.ParentId ?? ParentId, AllCategories, _shopMargin);
            // For example, src "shop" with m 30 gives "the shop default (30%)", and m 32.5 prints
            // as 32.5 because of the 0.# format. cat is read only in the "category" case.
            string soft = src == "category" ? $"the {cat!.Name} category's {m:0.#}%"
                        : src == "shop" ? $"the shop default ({m:0.#}%)"
                        : "no target (set one in Shop settings → Pricing)";
            return "Prices for products in this category are suggested to keep this margin. Empty = " + soft + ".";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            // The parent hint shows only when ParentId is set and that id exists in AllCategories;
            // an id not in the list shows no alert.
            if (!string.IsNullOrEmpty(ParentId) && AllCategories.Any())
            {
                var parent = AllCategories.FirstOrDefault(c => c.Id == ParentId);
                if (parent is not null)
                {
                    content.OpenComponent<MudAlert>(2);
                    content.AddComponentParameter(3, "Severity", Severity.Info);
                    content.AddComponentParameter(4, "Dense", true);
                    content.AddComponentParameter(5, "Class", "mb-3");
                    content.AddAttribute(6, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddMarkupContent(7, "Under: ");
                        alert.OpenElement(8, "strong");
                        alert.AddContent(9, parent.Name);
                        alert.CloseElement();
                    }));
                    content.CloseComponent();
                }
            }

            content.OpenComponent<MudTextField<string>>(10);
            content.AddComponentParameter(11, "Label", "Category name");
            content.AddComponentParameter(12, "Required", true);
            content.AddComponentParameter(13, "Variant", Variant.Outlined);
            content.AddComponentParameter(14, "Class", "mb-3");
            // Typing changes only the private copies, so the Category DTO passed in stays
            // untouched until Submit sends the values to the service.
            content.AddComponentParameter(15, "Value", _name);
            content.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _name = v));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(18);
            content.AddComponentParameter(19, "Label", "Description");
            content.AddComponentParameter(20, "Variant", Variant.Outlined);
            content.AddComponentParameter(21, "Lines", 2);
            content.AddComponentParameter(22, "Class", "mb-3");
            content.AddComponentParameter(23, "Value", _description);
            content.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _description = v));
            content.CloseComponent();

            content.OpenComponent<MudGrid>(26);
            content.AddComponentParameter(27, "Spacing", 2);
            content.AddAttribute(28, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(29);
                grid.AddComponentParameter(30, "xs", 12);
                grid.AddComponentParameter(31, "sm", 6);
                grid.AddAttribute(32, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudNumericField<int>>(33);
                    item.AddComponentParameter(34, "Label", "Sort order");
                    item.AddComponentParameter(35, "HelperText", "Lower numbers show first");
                    item.AddComponentParameter(36, "Variant", Variant.Outlined);
                    item.AddComponentParameter(37, "Min", 0);
                    item.AddComponentParameter(38, "Value", _sortOrder);
                    item.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _sortOrder = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(41);
                grid.AddComponentParameter(42, "xs", 12);
                grid.AddComponentParameter(43, "sm", 6);
                grid.AddComponentParameter(44, "Class", "d-flex align-center");
                grid.AddAttribute(45, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSwitch<bool>>(46);
                    item.AddComponentParameter(47, "Color", Color.Primary);
                    item.AddComponentParameter(48, "Label", "Active");
                    item.AddComponentParameter(49, "Value", _isActive);
                    item.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _isActive = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(52);
                grid.AddComponentParameter(53, "xs", 12);
                grid.AddAttribute(54, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudNumericField<decimal?>>(55);
                    item.AddComponentParameter(56, "Label", "Target margin (%)");
                    item.AddComponentParameter(57, "Variant", Variant.Outlined);
                    // The allowed range is 0 to 95 percent; clearing the field sets _targetMargin
                    // to null.
                    item.AddComponentParameter(58, "Min", (decimal?)0m);
                    item.AddComponentParameter(59, "Max", (decimal?)95m);
                    item.AddComponentParameter(60, "Clearable", true);
                    item.AddComponentParameter(61, "HelperText", MarginHelp);
                    item.AddComponentParameter(62, "Value", _targetMargin);
                    item.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => _targetMargin = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(64, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(65);
            actions.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(67, "ChildContent", (RenderFragment)(b => b.AddContent(68, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(70);
            actions.AddComponentParameter(71, "Color", Color.Primary);
            actions.AddComponentParameter(72, "Variant", Variant.Filled);
            // Submit reports its own errors through the snackbar and closes the dialog only on
            // success.
            actions.AddComponentParameter(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            actions.AddComponentParameter(74, "Disabled", _saving);
            actions.AddAttribute(75, "ChildContent", (RenderFragment)(b =>
                b.AddContent(76, _saving ? "Saving…" : Category is null ? "Create" : "Save changes")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Edit mode copies the category into the form fields; a null Description becomes an empty
        // string for the text field.
        if (Category is not null)
        {
            _name = Category.Name;
            _description = Category.Description ?? "";
            _sortOrder = Category.SortOrder;
            _isActive = Category.IsActive;
            _targetMargin = Category.TargetMarginPercent;
        }
        // Any failure loading shop settings is swallowed, leaving _shopMargin at 0 so the dialog
        // still opens.
        try
        {
            var s = await ShopService.GetSettingsAsync(Session.ShopId ?? "");
            _shopMargin = s?.TargetMarginPercent ?? 0;
        }
        catch { }
    }

/// <summary>
/// Creates or updates depending on whether Category is null; _saving stays set for the whole call
/// and is reset in finally even when a service call throws.
/// </summary>
private async Task Submit()
    {
        // A blank or whitespace-only name stops here with an error before any service call or
        // state change.
        if (string.IsNullOrWhiteSpace(_name))
        {
            Snackbar.Add("Name is required", Severity.Error);
            return;
        }

        _saving = true;
        try
        {
            if (Category is null)
            {
                // A margin of null or 0 is sent as null on create, so the new category gets no
                // target of its own.
                var req = new CreateCategoryRequest(Session.ShopId ?? "", _name, ParentId, _sortOrder,
                    _targetMargin is > 0 ? _targetMargin : null, _description);
                var created = await CategoryService.CreateAsync(req);
                // The create request carries no active flag, so a category saved as inactive is
                // created first and then updated with IsActive false. If that update returns null,
                // the created DTO is kept.
                if (created is not null && !_isActive)
                    created = await CategoryService.UpdateAsync(created.Id, new UpdateCategoryRequest(_name, _sortOrder, false, _targetMargin ?? 0, _description)) ?? created;
                if (created is not null)
                {
                    Snackbar.Add("Category created", Severity.Success);
                    MudDialog.Close(DialogResult.Ok(created));
                }
                else
                {
                    Snackbar.Add("Create failed", Severity.Error);
                }
            }
            else
            {
                // The update request takes a non-nullable margin, so an empty field is sent as 0.
                var u = await CategoryService.UpdateAsync(Category.Id, new UpdateCategoryRequest(_name, _sortOrder, _isActive, _targetMargin ?? 0, _description));
                // Success is reported whenever the call returns without throwing; a null result
                // closes the dialog with the original Category instead.
                Snackbar.Add("Category updated", Severity.Success);
                MudDialog.Close(DialogResult.Ok(u ?? Category));
            }
        }
        catch (Exception ex)
        {
            // Exceptions from any service call become a user-facing message, and the dialog stays
            // open so the user can retry.
            Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }
}
