/*
 * Shows the clock-in and clock-out photos attached to one time entry inside a dialog. On
 * initialization it takes each location that carries a photo id, fetches that photo from the
 * workforce API for the session's shop, and stores the result in a dictionary keyed by photo id.
 * Rendering reads only that dictionary. A stored photo draws as an inline image, an unfilled slot
 * shows a spinner while loading, and anything else shows a not-found message.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Workforce.Dialogs;

#pragma warning disable 219, 612, 618
#nullable disable

public class ClockPhotoDialog : global::Microsoft.AspNetCore.Components.ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
    [Parameter] public TimeEntryDto Entry { get; set; }

    [global::Microsoft.AspNetCore.Components.InjectAttribute] private UserSession Session { get; set; }
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private IWorkforceApi Api { get; set; }
    /// <summary>
    /// Keyed by photo id. A null value marks a fetch that threw or returned no data, so that point
    /// later renders as not found rather than as loading.
    /// </summary>
    private readonly Dictionary<string, ClockPhotoDto?> _photos = new();
    private bool _loading = true;

    /// <summary>
    /// Pairs each location with its label and drops any location that is null or has no photo id,
    /// so both OnInitializedAsync and RenderContent can use PhotoId without checking it. It is
    /// rebuilt from Entry on every access.
    /// </summary>
    private IEnumerable<(string Label, GeoPointDto Point)> Points =>
        new[] { ("Clock-in", Entry.ClockInLocation), ("Clock-out", Entry.ClockOutLocation) }
            .Where(x => x.Item2?.PhotoId != null)
            .Select(x => (x.Item1, x.Item2));

    protected override async Task OnInitializedAsync()
    {
        foreach (var (_, point) in Points)
        {
            // A null shop id is sent as an empty string. Fetches run one after another, and an
            // exception is recorded as null so one failed photo does not stop the other from
            // loading.
            try { _photos[point.PhotoId] = (await Api.GetClockPhotoAsync(point.PhotoId, Session.ShopId ?? "")).Data; }
            catch { _photos[point.PhotoId] = null; }
        }
        // Cleared only after the loop, so every point without a stored photo keeps its spinner
        // until all fetches have finished.
        _loading = false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
            actions.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Close")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
        // The styles are emitted after the dialog. The grid fits as many 200px-minimum columns as
        // the width allows, so the two photos sit side by side or stack.
        builder.AddMarkupContent(3, "<style>\n    .cp-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: 12px; }\n    .cp-img { width: 100%; max-height: 360px; object-fit: contain; border-radius: 12px; background: var(--mud-palette-background-gray); }\n</style>");
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        RenderText(builder, 0, Typo.subtitle2, "mb-2", b =>
        {
            b.AddContent(0, Entry.EmployeeName);
            b.AddContent(1, " · ");
            b.AddContent(2, Wf.D(Entry.WorkDate));
        });

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "cp-grid");
        foreach (var (label, point) in Points)
        {
            builder.OpenElement(3, "div");
            RenderText(builder, 4, Typo.caption, "ix-muted d-block mb-1", b => b.AddContent(0, label));
            // A stored non-null photo takes priority. Otherwise a spinner shows while loading, and
            // once loading ends a missing or null entry shows the not-found text.
            if (_photos.TryGetValue(point.PhotoId, out var photo) && photo != null)
            {
                builder.OpenElement(5, "img");
                builder.AddAttribute(6, "class", "cp-img");
                // Builds a data URI from the stored fields. For example, image/jpeg with body AAA
                // gives data:image/jpeg;base64,AAA, so the browser makes no second request for the
                // image.
                builder.AddAttribute(7, "src", "data:" + photo.ContentType + ";base64," + photo.Base64);
                builder.AddAttribute(8, "alt", "Selfie sent on WhatsApp, " + label.ToLowerInvariant());
                builder.CloseElement();
                RenderText(builder, 9, Typo.caption, "d-block mt-1", b =>
                {
                    b.AddContent(0, "Sent ");
                    b.AddContent(1, Wf.T(photo.ReceivedAt));
                    // The distance appears only when it has a value and is rounded by the 0
                    // format, so 12.6 shows as 13 m.
                    b.AddContent(2, point.DistanceToSiteMetres is double metres ? $" · {metres:0} m from the site" : "");
                });
            }
            else if (_loading)
            {
                builder.OpenComponent<MudProgressCircular>(10);
                builder.AddComponentParameter(11, "Indeterminate", true);
                builder.AddComponentParameter(12, "Size", Size.Small);
                builder.CloseComponent();
            }
            else
            {
                RenderText(builder, 13, Typo.body2, "ix-muted", b => b.AddContent(0, "Photo not found."));
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        RenderText(builder, 14, Typo.caption, "ix-muted d-block mt-3", b =>
            b.AddContent(0, "WhatsApp can't share a live location with a business, so staff send their current location and a selfie. Check that it's the right person at work."));
    }

    /// <summary>
    /// Each MudText gets its own region, so its inner sequence numbers 0 to 3 restart on every call
    /// and each caller needs only one distinct outer number.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int sequence, Typo typo, string cssClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
