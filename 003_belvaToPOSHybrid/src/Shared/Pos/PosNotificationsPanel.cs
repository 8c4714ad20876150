/*
 * Shows manager notifications in a modal while PosUiService reports the panel as open, listing up
 * to 100 entries fetched from IPosNotificationCenter. The list is cached in _items. It is
 * refetched only when the panel goes from closed to open, or when the center raises Changed while
 * the panel is open. Clicking a catalog entry that names products marks it read, puts the first
 * name into Ui.PendingSearch and navigates to /pos. Clicking any other entry just marks it read in
 * place. The style block is emitted on every render, whether or not the modal is showing.
 */
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Realtime;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The bell panel: notifications from the manager (catalog changes and notices), with an
/// unread count next to the title and a way to mark them all read.
/// </summary>
public class PosNotificationsPanel : ComponentBase, IDisposable
{
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private IPosNotificationCenter Notes { get; set; } = default!;

    /// <summary>
    /// The rules pair with the class modifiers BuildPanel builds from each notification's Priority
    /// and Kind, such as pos-notif--urgent or pos-notif--notice.
    /// </summary>
    private const string Styles =
        "<style>\n" +
        "    .pos-notif-list { max-height: min(70vh, 560px); overflow-y: auto; padding: 4px 10px 12px; display: flex; flex-direction: column; gap: 6px; }\n" +
        "    .pos-notif { display: flex; gap: 12px; align-items: flex-start; width: 100%; text-align: left; padding: 12px 12px; border-radius: 16px; border: 1px solid var(--pos-border); background: var(--pos-surface-muted); color: var(--pos-text); font: inherit; cursor: pointer; }\n" +
        "    .pos-notif--unread { border-color: var(--pos-orange-border); background: var(--pos-orange-bg); }\n" +
        "    .pos-notif--urgent { border-color: var(--pos-danger-border); background: var(--pos-danger-bg); }\n" +
        "    .pos-notif--important.pos-notif--unread { border-color: var(--pos-warning-border); background: var(--pos-warning-bg); }\n" +
        "    .pos-notif__icon { width: 34px; height: 34px; border-radius: 11px; display: flex; align-items: center; justify-content: center; background: var(--pos-white); border: 1px solid var(--pos-border); flex-shrink: 0; }\n" +
        "    .pos-notif--notice .pos-notif__icon { color: var(--pos-orange); }\n" +
        "    .pos-notif--urgent .pos-notif__icon { color: var(--pos-danger); }\n" +
        "    .pos-notif__body { flex: 1; min-width: 0; display: flex; flex-direction: column; gap: 2px; }\n" +
        "    .pos-notif__title { font-weight: 700; font-size: var(--pos-fs-sm); }\n" +
        "    .pos-notif__text { font-size: var(--pos-fs-sm); color: var(--pos-text-2); line-height: 1.4; white-space: pre-line; }\n" +
        "    .pos-notif__meta { font-size: var(--pos-fs-xs); color: var(--pos-text-faint); margin-top: 2px; }\n" +
        "</style>";

    /// <summary>
    /// Holds the last fetched list and is empty until the first open. Each fetch replaces it whole;
    /// nothing is merged.
    /// </summary>
    private List<LocalNotification> _items = new();
    /// <summary>
    /// The open flag as of the previous Ui change, used to detect the closed-to-open edge.
    /// </summary>
    private bool _wasOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // BuildPanel is passed as a RenderFragment, so it runs during PosModal's render and reads
        // whatever _items holds at that moment.
        if (Ui.IsNotificationsOpen)
        {
            builder.OpenComponent<PosModal>(0);
            builder.AddComponentParameter(1, "Size", "sm");
            builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Close));
            builder.AddComponentParameter(3, "AriaLabel", "Notifications");
            builder.AddComponentParameter(4, "Flush", true);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildPanel);
            builder.CloseComponent();
        }
        // Outside the if, so the styles are present even while the panel is closed.
        builder.AddMarkupContent(6, Styles);
    }

    private void BuildPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pos-modal__head");
        builder.AddAttribute(2, "style", "padding:16px 18px 10px");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
        builder.OpenComponent<PosIcon>(5);
        builder.AddComponentParameter(6, "Name", "bell");
        builder.AddComponentParameter(7, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "grow");
        builder.AddMarkupContent(10, "<div class=\"pos-modal__title\">Notifications</div>");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "pos-modal__sub");
        // With five items of which two are unread, this reads "2 unread • …". An empty list reads
        // "Nothing yet".
        builder.AddContent(13, _items.Count != 0
            ? $"{_items.Count(i => !i.IsRead)} unread • updates from your manager arrive here live"
            : "Nothing yet");
        builder.CloseElement();
        builder.CloseElement();

        // The button appears only while at least one item is unread.
        if (_items.Any(i => !i.IsRead))
        {
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "pos-btn pos-btn--xs");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkAll));
            builder.AddContent(18, "Mark all read");
            builder.CloseElement();
        }

        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "pos-iconbtn pos-iconbtn--sm pos-modal__close");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(23, "aria-label", "Close");
        builder.OpenComponent<PosIcon>(24);
        builder.AddComponentParameter(25, "Name", "x");
        builder.AddComponentParameter(26, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "pos-notif-list");
        // The empty state shows for an empty list, and the foreach below then runs zero times.
        if (_items.Count == 0)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "pa-6");
            builder.OpenComponent<PosEmptyState>(31);
            builder.AddComponentParameter(32, "Icon", "bell");
            builder.AddComponentParameter(33, "Title", "You're up to date");
            builder.AddComponentParameter(34, "Text", "Price changes, new products and notes from your manager will show here the moment they happen.");
            builder.AddComponentParameter(35, "Muted", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
        foreach (var item in _items)
        {
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "type", "button");
            // An unread urgent notice gets "pos-notif pos-notif--unread pos-notif--urgent
            // pos-notif--notice". Priority and Kind are inserted as they are, so only values with
            // matching CSS rules change the look.
            builder.AddAttribute(38, "class", "pos-notif " + (item.IsRead ? "" : "pos-notif--unread") + " pos-notif--" + item.Priority + " pos-notif--" + item.Kind);
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(item)));

            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "pos-notif__icon");
            builder.OpenComponent<PosIcon>(42);
            builder.AddComponentParameter(43, "Name", IconFor(item));
            builder.AddComponentParameter(44, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "pos-notif__body");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "pos-notif__title");
            builder.AddContent(49, item.Title);
            builder.CloseElement();
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "pos-notif__text");
            builder.AddContent(52, item.Body);
            builder.CloseElement();
            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "class", "pos-notif__meta");
            // With an actor this reads like "Name • 5 min ago"; without one, only the time is
            // shown.
            builder.AddContent(55, string.IsNullOrEmpty(item.ActorName) ? "" : item.ActorName + " • ");
            builder.AddContent(56, Ago(item.OccurredAt));
            builder.CloseElement();
            builder.CloseElement();

            // The dot tracks IsRead, so the local flip in Open removes it without a refetch.
            if (!item.IsRead)
            {
                builder.AddMarkupContent(57, "<span class=\"pos-dot pos-dot--sm pos-dot--warning\" style=\"margin-top:6px\"></span>");
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Changed feeds Reload directly, while UI changes go through OnUi so only an opening triggers
    /// a fetch.
    /// </summary>
    protected override void OnInitialized()
    {
        Notes.Changed += Reload;
        Ui.OnChange += OnUi;
    }

    private void OnUi()
    {
        // Reload only on the open transition, so toggles don't re-fetch the list each time.
        if (Ui.IsNotificationsOpen && !_wasOpen) Reload();
        // Recorded after the check, so the next event compares against this state.
        _wasOpen = Ui.IsNotificationsOpen;
    }

    /// <summary>
    /// Runs on the renderer's dispatcher without being awaited. The open check is made inside, so
    /// Changed events while closed are dropped, and the next open fetches fresh data through OnUi.
    /// </summary>
    private void Reload()
    {
        _ = InvokeAsync(async () =>
        {
            if (!Ui.IsNotificationsOpen) return;
            _items = await Notes.ListAsync(100);
            StateHasChanged();
        });
    }

    /// <summary>
    /// No explicit StateHasChanged is needed. An EventCallback created with this component as
    /// receiver re-renders it once the returned task completes, after both awaits.
    /// </summary>
    private async Task MarkAll()
    {
        await Notes.MarkAllReadAsync();
        _items = await Notes.ListAsync(100);
    }

    private void Close() => Ui.IsNotificationsOpen = false;

    /// <summary>Open the screen a notification is about; other kinds are just marked read.</summary>
    private async Task Open(LocalNotification n)
    {
        // Only unread items are written back to the center.
        if (!n.IsRead) await Notes.MarkReadAsync(n.Id);
        // The catalog branch applies only when ProductNames has text. A catalog entry without
        // names falls through to the plain mark-read branch.
        if (n.Kind == "catalog" && !string.IsNullOrEmpty(n.ProductNames))
        {
            // The message names the exact items, so take the cashier there: searching the
            // first name narrows the grid to the affected item(s).
            Ui.PendingSearch = n.ProductNames.Split(',')[0];
            // The panel is closed before navigating so it is shut when the sell screen shows.
            // Setting the flag also updates _wasOpen through OnUi.
            Close();
            Nav.NavigateTo("/pos");
        }
        else
        {
            // Nothing to open: mark it read in the list and stay put.
            n.IsRead = true;
            // n is the same object held in _items, so flipping it here updates its row and the
            // unread count without refetching.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Notices pick an icon by priority. Every other kind is matched on the exact title text and
    /// falls back to refresh-cw. For example, Kind "catalog" with Title "Price changed" gives
    /// "tag", and a notice with Priority "important" gives "message-circle".
    /// </summary>
    private static string IconFor(LocalNotification n)
    {
        if (n.Kind == "notice") return n.Priority == "urgent" ? "alert-triangle" : "message-circle";
        return n.Title switch
        {
            "Price changed" => "tag",
            "New product" => "plus",
            "Now on sale" => "check-circle",
            "Product removed" => "trash",
            "Stock updated" => "package",
            _ => "refresh-cw",
        };
    }

    /// <summary>Stored as UTC; shown as a short local relative time ("5 min ago" / "3 h ago" / a date).</summary>
    private static string Ago(DateTime utc)
    {
        // An unspecified Kind is treated as UTC. A Local value is converted by ToUniversalTime on
        // the next line.
        if (utc.Kind == DateTimeKind.Unspecified) utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        var span = DateTime.UtcNow - utc.ToUniversalTime();
        // A timestamp in the future gives a negative span, which also lands here as "just now".
        if (span.TotalMinutes < 1) return "just now";
        // Minutes are truncated: 90 seconds is 1.5 minutes, shown as "1 min ago".
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        // 150 minutes is 2.5 hours, shown as "2 h ago".
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h ago";
        // A day or older switches to an absolute local date and time instead of a relative value.
        return utc.ToLocalTime().ToString("d MMM HH:mm");
    }

    /// <summary>
    /// Removes both handlers added in OnInitialized, so neither service calls back into a removed
    /// panel.
    /// </summary>
    public void Dispose()
    {
        Notes.Changed -= Reload;
        Ui.OnChange -= OnUi;
    }
}
