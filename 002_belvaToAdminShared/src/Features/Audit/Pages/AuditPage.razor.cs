/*
 * Admin page at /admin/audit that loads audit entries for the current session's shop and shows
 * them in a table. OnInitializedAsync calls the audit service once and stores either the returned
 * items or an error message, then clears the loading flag. BuildRenderTree reads those three
 * fields to show a skeleton, an error alert or the table. BuildTable builds the table's header,
 * rows, pager and empty state, and ActionColor picks each row's chip colour.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Audit.Pages;

[Route("/admin/audit")]
public class AuditPage : ComponentBase
{
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IAuditService AuditService { get; set; } = null!;

    /// <summary>
    /// Starts empty and is replaced by the fetched items; after a failed fetch it stays empty.
    /// </summary>
    private List<AuditLogDto> _logs = new();
    /// <summary>
    /// Starts true so the first render, before the fetch completes, shows the skeleton.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set only when the fetch throws; it is checked after _loading, so the alert appears only once
    /// loading has finished.
    /// </summary>
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Audit Logs — iNdex Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Audit logs");
        builder.AddComponentParameter(6, "Icon", Icons.Material.Filled.History);
        builder.AddComponentParameter(7, "Subtitle", "Who changed what in your shop, newest first");
        builder.CloseComponent();

        // The skeleton shows until the fetch finishes. If GetLogsAsync throws, an error message
        // replaces the table.
        if (_loading)
        {
            builder.OpenComponent<DataTableSkeleton>(8);
            builder.CloseComponent();
        }
        else if (_error != null)
        {
            // Sequence numbers 14 to 17 do not collide with 8 to 13, which the other branches and
            // the style block use.
            builder.OpenComponent<MudAlert>(14);
            builder.AddComponentParameter(15, "Severity", Severity.Error);
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(alert => alert.AddContent(17, _error)));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(9);
            builder.AddComponentParameter(10, "Class", "glass-card");
            builder.AddComponentParameter(11, "Elevation", 0);
            // BuildTable is passed as a method group, so the table is built only in the success
            // branch.
            builder.AddAttribute(12, "ChildContent", (RenderFragment)BuildTable);
            builder.CloseComponent();
        }

        // Emitted in every branch; it defines the au-mono class that the Record ID cells use.
        builder.AddMarkupContent(13, "<style>\n    .au-mono { font-family:ui-monospace,SFMono-Regular,Consolas,monospace; font-size:.8125rem; color:var(--mud-palette-text-secondary); }\n</style>");
    }

    private void BuildTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<AuditLogDto>>(0);
        // The table pages and renders only what the single fetch returned; the pager does not load
        // more.
        builder.AddComponentParameter(1, "Items", (IEnumerable<AuditLogDto>)_logs);
        builder.AddComponentParameter(2, "Hover", true);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Breakpoint", Breakpoint.Sm);
        builder.AddComponentParameter(5, "FixedHeader", true);
        builder.AddComponentParameter(6, "Height", "calc(100vh - 260px)");
        builder.AddComponentParameter(7, "Class", "transparent-table");
        builder.AddComponentParameter(8, "Elevation", 0);

        builder.AddAttribute(9, "HeaderContent", (RenderFragment)(header =>
        {
            // The caption order must match the order of the MudTd cells in RowTemplate, or headers
            // and values misalign.
            foreach (var caption in new[] { "Time", "User", "Action", "Record type", "Record ID" })
            {
                header.OpenComponent<MudTh>(0);
                header.AddAttribute(1, "ChildContent", (RenderFragment)(th => th.AddContent(2, caption)));
                header.CloseComponent();
            }
        }));

        // Each DataLabel names its cell when the table collapses into cards below Breakpoint.Sm.
        builder.AddAttribute(10, "RowTemplate", (RenderFragment<AuditLogDto>)(log => row =>
        {
            row.OpenComponent<MudTd>(0);
            row.AddComponentParameter(1, "DataLabel", "Time");
            row.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "ix-num");
                cell.AddAttribute(2, "style", "white-space:nowrap");
                // The time shows day, abbreviated month and 24-hour time with seconds, with no
                // year, in the time zone of the process running the component.
                cell.AddContent(3, log.CreatedAt.ToLocalTime().ToString("dd MMM HH:mm:ss"));
                cell.CloseElement();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(3);
            row.AddComponentParameter(4, "DataLabel", "User");
            row.AddComponentParameter(5, "Class", "ix-card-meta");
            row.AddAttribute(6, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "style", "font-weight:500");
                // An empty or whitespace-only username is shown as "System".
                cell.AddContent(2, string.IsNullOrWhiteSpace(log.Username) ? "System" : log.Username);
                cell.CloseElement();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(7);
            row.AddComponentParameter(8, "DataLabel", "");
            row.AddAttribute(9, "ChildContent", (RenderFragment)(cell =>
            {
                // An action such as "ProductDelete" maps to Error and gets the Text variant; an
                // unmatched action maps to Default and gets Filled.
                var color = ActionColor(log.Action);
                cell.OpenComponent<MudChip<string>>(0);
                cell.AddComponentParameter(1, "Size", Size.Small);
                cell.AddComponentParameter(2, "Variant", color == Color.Default ? Variant.Filled : Variant.Text);
                cell.AddComponentParameter(3, "Color", color);
                cell.AddAttribute(4, "ChildContent", (RenderFragment)(chip => chip.AddContent(5, log.Action)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(10);
            row.AddComponentParameter(11, "DataLabel", "Record type");
            row.AddComponentParameter(12, "Class", "ix-card-meta");
            row.AddAttribute(13, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, log.EntityType)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(14);
            row.AddComponentParameter(15, "DataLabel", "Record ID");
            row.AddAttribute(16, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "au-mono");
                cell.AddAttribute(2, "title", log.EntityId);
                // An ID longer than 8 characters shows its first 8 plus an ellipsis; a
                // 12-character ID shows 8 characters and "…". The title attribute keeps the full
                // ID as a tooltip.
                cell.AddContent(3, log.EntityId.Length > 8 ? log.EntityId.Substring(0, 8) + "…" : log.EntityId);
                cell.CloseElement();
            }));
            row.CloseComponent();
        }));

        builder.AddAttribute(11, "PagerContent", (RenderFragment)(pager =>
        {
            pager.OpenComponent<MudTablePager>(0);
            pager.CloseComponent();
        }));

        builder.AddAttribute(12, "NoRecordsContent", (RenderFragment)(empty =>
        {
            // Shown only when the fetch succeeded with no items, because a failed fetch renders
            // the alert instead of the table.
            empty.OpenComponent<EmptyState>(0);
            empty.AddComponentParameter(1, "Compact", true);
            empty.AddComponentParameter(2, "Icon", Icons.Material.Filled.History);
            empty.AddComponentParameter(3, "Title", "No activity recorded yet");
            empty.AddComponentParameter(4, "Message", "Changes to products, prices, users and settings are logged here.");
            empty.CloseComponent();
        }));

        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // A null ShopId is sent as an empty string. Only page.Items is kept, so entries beyond
            // what this one call returns cannot be reached from this page.
            var page = await AuditService.GetLogsAsync(Session.ShopId ?? "", null, null, null, null, null, null, 1, 50);
            _logs = page.Items;
        }
        catch (Exception)
        {
            // Any exception gets the same fixed message, and its details are discarded.
            _error = "Audit logs could not be loaded. Please try again later.";
        }
        finally
        {
            // Runs on both paths, so the page always leaves the skeleton state once the fetch
            // ends.
            _loading = false;
        }
    }

    /// <summary>
    /// "Delete" is tested before "Create", so "CreateDelete" maps to Error. Contains is
    /// case-sensitive, so "delete" falls through to Default.
    /// </summary>
    private static Color ActionColor(string action) => action switch
    {
        null => Color.Default,
        var a when a.Contains("Delete") => Color.Error,
        var a when a.Contains("Create") => Color.Success,
        _ => Color.Default
    };
}
