/*
 * Lets an admin pick one image file, reads it through IBrowserFile with a 5 MB limit and turns it
 * into a data URI that is kept in ImageUrl and raised through ImageUrlChanged. BuildRenderTree
 * shows either an empty drop zone or a preview with a remove button, depending on whether ImageUrl
 * is empty. It always adds the picker button beneath, so a new file can replace the current one.
 * _sizeError is the only private state; it is set when a read fails and shown under the picker.
 */
namespace belvaTo.Admin.Shared.Shared.Components.Forms;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

/// <summary>
/// The admin product image picker. The image is carried as a base64 data URI, so no file server or media URL is needed to host it. The data URI is
/// two-way bound to <see cref="ImageUrl"/>; the parent persists it through its normal save path.
/// </summary>
public class ImageUpload : ComponentBase
{
    /// <summary>
    /// Inner SVG path markup, passed as the Icon or StartIcon value of the MudBlazor components
    /// below.
    /// </summary>
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM18 4h-2.5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";
    private const string CloudUploadIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l4.65-4.65c.2-.2.51-.2.71 0L17 13h-3z\"/>";
    private const string UploadIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 16h4c.55 0 1-.45 1-1v-5h1.59c.89 0 1.34-1.08.71-1.71L12.71 3.7c-.39-.39-1.02-.39-1.41 0L6.71 8.29c-.63.63-.19 1.71.7 1.71H9v5c0 .55.45 1 1 1zm-4 2h12c.55 0 1 .45 1 1s-.45 1-1 1H6c-.55 0-1-.45-1-1s.45-1 1-1z\"/>";

    /// <summary>
    /// A null or empty value means no image and selects the drop-zone view.
    /// </summary>
    [Parameter] public string? ImageUrl { get; set; }
    [Parameter] public EventCallback<string?> ImageUrlChanged { get; set; }
    [Parameter] public string Class { get; set; } = "";
    [Parameter] public string Placeholder { get; set; } = "No image chosen yet";
    [Parameter] public string ButtonText { get; set; } = "Choose image";

    /// <summary>
    /// Null means no error. Only a failed read sets it, and only the start of the next selection
    /// clears it, so ClearImage does not hide an earlier message.
    /// </summary>
    private string? _sizeError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "image-upload " + Class);

        // The empty branch uses sequence numbers 18–36 and the preview branch uses 2–17, so each
        // branch keeps its own fixed numbers and the diff treats a switch between them as
        // different content.
        if (string.IsNullOrEmpty(ImageUrl))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "iu-drop mb-2");

            builder.OpenComponent<MudIcon>(20);
            builder.AddComponentParameter(21, "Icon", CloudUploadIcon);
            builder.AddComponentParameter(22, "Size", Size.Large);
            builder.AddComponentParameter(23, "Class", "iu-icon");
            builder.AddComponentParameter(24, "aria-hidden", "true");
            builder.CloseComponent();
            builder.AddMarkupContent(25, "\n            ");

            builder.OpenComponent<MudText>(26);
            builder.AddComponentParameter(27, "Typo", Typo.body2);
            builder.AddComponentParameter(28, "Class", "ix-muted mt-2");
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, Placeholder)));
            builder.CloseComponent();
            builder.AddMarkupContent(31, "\n            ");

            builder.OpenComponent<MudText>(32);
            builder.AddComponentParameter(33, "Typo", Typo.caption);
            builder.AddComponentParameter(34, "Class", "ix-muted");
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, "Any image file up to 5 MB")));
            builder.CloseComponent();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "image-preview-wrap mb-2");

            builder.OpenComponent<MudImage>(4);
            builder.AddComponentParameter(5, "Src", ImageUrl);
            builder.AddComponentParameter(6, "Alt", "Selected image preview");
            builder.AddComponentParameter(7, "Style", "max-width:100%;max-height:200px;border-radius:8px;");
            builder.CloseComponent();
            builder.AddMarkupContent(8, "\n            ");

            builder.OpenComponent<MudButton>(9);
            builder.AddComponentParameter(10, "Variant", Variant.Text);
            builder.AddComponentParameter(11, "Color", Color.Error);
            builder.AddComponentParameter(12, "Size", Size.Small);
            builder.AddComponentParameter(13, "StartIcon", DeleteIcon);
            // Created with this as receiver, so the component re-renders after ClearImage finishes
            // and, with ImageUrl now null, shows the drop zone again.
            builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearImage));
            builder.AddComponentParameter(15, "Class", "mt-1");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(17, "\n                Remove image\n            ")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        // Using IBrowserFile as the type argument makes this a single-file picker whose choice
        // goes straight to OnFileSelected.
        builder.OpenComponent<MudFileUpload<IBrowserFile>>(37);
        builder.AddComponentParameter(38, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, OnFileSelected));
        builder.AddComponentParameter(39, "Accept", "image/*");
        // CustomContent receives the MudFileUpload instance as upload, which lets the button below
        // open that component's file picker.
        builder.AddAttribute(40, "CustomContent", (RenderFragment<MudFileUpload<IBrowserFile>>)(upload => picker =>
        {
            picker.OpenComponent<MudButton>(41);
            picker.AddComponentParameter(42, "Variant", Variant.Outlined);
            picker.AddComponentParameter(43, "Color", Color.Default);
            picker.AddComponentParameter(44, "StartIcon", UploadIcon);
            picker.AddComponentParameter(45, "FullWidth", true);
            picker.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, upload.OpenFilePickerAsync));
            picker.AddAttribute(47, "ChildContent", (RenderFragment)(label => label.AddContent(48, ButtonText)));
            picker.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.AddMarkupContent(49, "\n\n");
        // Emitted on every render after the wrapper div; it styles the iu-drop zone used in the
        // empty state.
        builder.AddMarkupContent(50, "<style>\n    .iu-drop { display:flex; flex-direction:column; align-items:center; text-align:center; padding:24px 16px;\n               border:1px dashed var(--mud-palette-lines-inputs); border-radius:var(--ix-r-md, 10px); background:var(--ix-neutral-soft); }\n    .iu-drop .iu-icon { color:var(--mud-palette-text-secondary); }\n</style>");
        if (_sizeError != null)
        {
            builder.OpenComponent<MudText>(51);
            builder.AddComponentParameter(52, "Typo", Typo.caption);
            builder.AddComponentParameter(53, "Color", Color.Error);
            builder.AddAttribute(54, "ChildContent", (RenderFragment)(text => text.AddContent(55, _sizeError)));
            builder.CloseComponent();
        }
    }

    /// <summary>Reads the chosen file into a base64 data URI and reports it.</summary>
    private async Task OnFileSelected(IBrowserFile file)
    {
        // A file over 5,242,880 bytes makes the stream throw. That is caught and shown as a size
        // error, so ImageUrl and the parent keep their old value. Base64 grows the size by 4/3, so
        // a full 5 MB file becomes about 6,990,508 characters.
        _sizeError = null;
        using var ms = new MemoryStream();
        try
        {
            using var stream = file.OpenReadStream(5 * 1024 * 1024);//capped at 5 MB
            await stream.CopyToAsync(ms);
        }
        catch (IOException)
        {
            // Returning here skips the assignment and callback below, leaving ImageUrl unchanged;
            // the event callback's re-render then shows this message.
            _sizeError = "The image is larger than 5 MB.";
            return;
        }
        // For example, a 3-byte file with ContentType image/png becomes "data:image/png;base64,"
        // followed by 4 base64 characters.
        ImageUrl = $"data:{file.ContentType};base64,{Convert.ToBase64String(ms.ToArray())}";
        // ImageUrl is set locally first, so the preview appears even before the parent passes the
        // value back in.
        await ImageUrlChanged.InvokeAsync(ImageUrl);
    }

    private async Task ClearImage()
    {
        ImageUrl = null;
        await ImageUrlChanged.InvokeAsync(null);
    }
}
