/*
 * Renders one category and, recursively, its children as a collapsible tree row built directly
 * with a RenderTreeBuilder. Each node compares its Id with SelectedId to style itself and raises
 * OnSelect with its own DTO when its row is clicked. It passes the same callback and SelectedId
 * down to child nodes ordered by SortOrder. Expansion state lives in each node instance, so
 * collapsing one branch leaves its siblings unchanged.
 */
using System.Linq;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Categories.Components;

public class CategoryTreeNode : ComponentBase
{
    [Parameter, EditorRequired] public CategoryDto Node { get; set; } = default!;
    [Parameter] public EventCallback<CategoryDto> OnSelect { get; set; }
    [Parameter] public string? SelectedId { get; set; }

    /// <summary>
    /// Starts true, so a freshly rendered tree shows every level open; only this node's toggle
    /// button changes it.
    /// </summary>
    private bool _expanded = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A node is highlighted only when its Id equals SelectedId exactly; a null SelectedId
        // matches no node that has a non-null Id.
        bool selected = Node.Id == SelectedId;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tree-node " + (selected ? "tree-node-selected" : ""));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tree-node-row");
        // Clicking anywhere in the row reports this node's DTO to the owner, and the highlight
        // moves only when the owner passes the new id back down as SelectedId.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(Node)));
        // The toggle button appears only for nodes with at least one child; leaves get a spacer
        // instead.
        if (Node.Children.Any())
        {
            builder.OpenElement(5, "span");
            // Stops the toggle click from bubbling to the row, so expanding or collapsing does not
            // also select the node.
            builder.AddEventStopPropagationAttribute(6, "onclick", true);
            builder.OpenComponent<MudIconButton>(7);
            // The current expansion state picks which of the two icon strings is shown.
            builder.AddComponentParameter(8, "Icon", _expanded
                ? "<path d=\"M24 24H0V0h24v24z\" fill=\"none\" opacity=\".87\"/><path d=\"M15.88 9.29L12 13.17 8.12 9.29c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.59 4.59c.39.39 1.02.39 1.41 0l4.59-4.59c.39-.39.39-1.02 0-1.41-.39-.38-1.03-.39-1.42 0z\"/>"
                : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.29 6.71c-.39.39-.39 1.02 0 1.41L13.17 12l-3.88 3.88c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0l4.59-4.59c.39-.39.39-1.02 0-1.41L10.7 6.7c-.38-.38-1.02-.38-1.41.01z\"/>");
            builder.AddComponentParameter(9, "Size", Size.Small);
            builder.AddComponentParameter(10, "Class", "tree-toggle");
            builder.AddComponentParameter(11, "aria-label", (_expanded ? "Collapse" : "Expand") + " " + Node.Name);
            builder.AddComponentParameter(12, "aria-expanded", _expanded ? "true" : "false");
            // Flipping the flag through an EventCallback bound to this component re-renders it,
            // which adds or drops the children block below.
            builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _expanded = !_expanded));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Same 28px width as the .tree-toggle button, so leaf icons and names line up with
            // siblings that have a toggle.
            builder.AddMarkupContent(14, "<div style=\"width:28px;flex-shrink:0\"></div>");
        }

        builder.OpenComponent<MudIcon>(15);
        builder.AddComponentParameter(16, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10.59 4.59C10.21 4.21 9.7 4 9.17 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-1.41-1.41z\"/>");
        builder.AddComponentParameter(17, "Size", Size.Small);
        builder.AddComponentParameter(18, "Color", selected ? Color.Primary : Color.Default);
        builder.AddComponentParameter(19, "Class", "mr-2");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(21);
        builder.AddComponentParameter(22, "Typo", Typo.body2);
        builder.AddComponentParameter(23, "Style", selected ? "font-weight:600;color:var(--mud-palette-primary)" : "");
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, Node.Name)));
        builder.CloseComponent();

        // Categories with zero products show no count chip.
        if (Node.ProductCount > 0)
        {
            builder.OpenComponent<MudChip<string>>(26);
            builder.AddComponentParameter(27, "Size", (Size?)Size.Small);
            builder.AddComponentParameter(28, "Color", (Color?)Color.Default);
            builder.AddComponentParameter(29, "Class", "ml-auto");
            builder.AddComponentParameter(30, "Style", "height:20px;font-size:.7rem");
            builder.AddComponentParameter(31, "title", $"{Node.ProductCount} products");
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(chip => chip.AddContent(33, Node.ProductCount)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (_expanded && Node.Children.Any())
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "tree-children");
            // Children render in ascending SortOrder, so orders 2, 0, 1 display as 0, 1, 2. Each
            // child is a new CategoryTreeNode receiving the same OnSelect and SelectedId, so a
            // click deep in the tree reaches the top-level handler.
            foreach (var child in Node.Children.OrderBy(c => c.SortOrder))
            {
                builder.OpenComponent<CategoryTreeNode>(36);
                builder.AddComponentParameter(37, "Node", child);
                builder.AddComponentParameter(38, "OnSelect", EventCallback.Factory.Create(this, OnSelect));
                builder.AddComponentParameter(39, "SelectedId", SelectedId);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // The style rules are emitted after the outer div as part of every node's output, nested
        // children included.
        builder.AddMarkupContent(41, "<style>\r\n    .tree-node { border-radius: 8px; cursor: pointer; transition: background .12s; }\r\n    .tree-node:hover { background: var(--mud-palette-action-default-hover); }\r\n    .tree-node-selected { background: var(--ix-primary-soft) !important; }\r\n    .tree-node-row { display: flex; align-items: center; padding: 4px 6px; min-height: 36px; }\r\n    .tree-toggle { padding: 2px !important; width: 28px !important; height: 28px !important; flex-shrink: 0; }\r\n    .tree-children { padding-left: 20px; border-left: 1px dashed var(--mud-palette-lines-default); margin-left: 14px; }\r\n</style>");
    }
}
