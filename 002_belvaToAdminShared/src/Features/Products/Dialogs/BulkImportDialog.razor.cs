/*
 * Lets a user pick one CSV or Excel file, uploads it to the catalogue import API for ShopId, then
 * follows the server-side import job until it completes, fails or the dialog is closed. The markup
 * is built by hand: BuildRenderTree hands two fragments to MudDialog, and RenderContent picks the
 * picker, the upload spinner or the progress view from the shared fields _file, _uploading and
 * _job. The flow runs in this order: OnFile stores the file, which shows the Import button; Import
 * posts it and starts PollAsync without awaiting it; PollAsync refreshes _job and _failedRows and
 * asks for a re-render after each fetch. Close cancels _cts, which is the only thing that ends
 * polling before the job finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Refit;

namespace belvaTo.Admin.Shared.Features.Products.Dialogs
{
    /// <summary>Upload a CSV/XLSX of the catalogue; streams the background import job's progress.</summary>
    public class BulkImportDialog : ComponentBase
    {
        /// <summary>
        /// SVG path markup strings passed as the Icon or StartIcon parameters of the MudBlazor
        /// buttons, chips and icons below.
        /// </summary>
        private const string DownloadIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.59 9H15V4c0-.55-.45-1-1-1h-4c-.55 0-1 .45-1 1v5H7.41c-.89 0-1.34 1.08-.71 1.71l4.59 4.59c.39.39 1.02.39 1.41 0l4.59-4.59c.63-.63.19-1.71-.7-1.71zM5 19c0 .55.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1H6c-.55 0-1 .45-1 1z\"/>";
        private const string UploadIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l4.65-4.65c.2-.2.51-.2.71 0L17 13h-3z\"/>";
        private const string FileIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14.59 2.59c-.38-.38-.89-.59-1.42-.59H6c-1.1 0-2 .9-2 2v16c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8.83c0-.53-.21-1.04-.59-1.41l-4.82-4.83zM15 18H9c-.55 0-1-.45-1-1s.45-1 1-1h6c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H9c-.55 0-1-.45-1-1s.45-1 1-1h6c.55 0 1 .45 1 1s-.45 1-1 1zm-2-6V3.5L18.5 9H14c-.55 0-1-.45-1-1z\"/>";
        private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
        private const string EditIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 17.46v3.04c0 .28.22.5.5.5h3.04c.13 0 .26-.05.35-.15L17.81 9.94l-3.75-3.75L3.15 17.1c-.1.1-.15.22-.15.36zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
        private const string ErrorIcon = "<path d=\"M12 7c.55 0 1 .45 1 1v4c0 .55-.45 1-1 1s-1-.45-1-1V8c0-.55.45-1 1-1zm-.01-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm1-3h-2v-2h2v2z\"/>";
        private const string PlayIcon = "<path d=\"M8 6.82v10.36c0 .79.87 1.27 1.54.84l8.14-5.18c.62-.39.62-1.29 0-1.69L9.54 5.98C8.87 5.55 8 6.03 8 6.82z\"/>";

        /// <summary>
        /// Refit-style API client; its responses carry Success, Data and Message, and non-success
        /// HTTP codes surface as ApiException in Import.
        /// </summary>
        [Inject] private ICatalogImportApi ImportApi { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;
        /// <summary>
        /// Sent as the first argument of ImportAsync, so the import targets this shop.
        /// </summary>
        [Parameter] public string ShopId { get; set; } = "";
        /// <summary>
        /// Supplied by the dialog host; it can be null, so Close uses null-conditional calls.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

        /// <summary>
        /// The chosen file; set by OnFile and required by Import and by the Import button in
        /// RenderActions.
        /// </summary>
        private IBrowserFile? _file;
        /// <summary>
        /// True only while Import is reading and posting the file; it switches RenderContent to the
        /// spinner.
        /// </summary>
        private bool _uploading;
        /// <summary>
        /// Message shown in the picker view; cleared on a new file choice and at the start of each
        /// Import.
        /// </summary>
        private string? _error;
        /// <summary>
        /// Null until an import starts; once set, RenderContent shows progress instead of the
        /// picker for the rest of the dialog's life.
        /// </summary>
        private ImportJobDto? _job;
        /// <summary>
        /// At most 100 failed rows from the latest poll; PollAsync replaces the list rather than
        /// changing it in place.
        /// </summary>
        private List<ImportRowResultDto> _failedRows = [];
        /// <summary>
        /// One token source per dialog instance; Close cancels it, which stops both the poll loop
        /// and its pending delay.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        /// <summary>
        /// Terminal states are "Completed" and "Failed"; a null job or any other status counts as
        /// not done, and this only changes the action button's label.
        /// </summary>
        private bool IsJobDone => _job is { Status: "Completed" or "Failed" };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers across all render methods are fixed literals, and each method uses
            // its own range so frames never collide; DialogActions uses 167 and RenderActions
            // starts at 168.
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
            builder.AddAttribute(167, "DialogActions", (RenderFragment)RenderActions);
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps plain text as a fragment; the fragment has its own sequence space, so 0 is fine
        /// inside it.
        /// </summary>
        private static RenderFragment Text(string text) => b => b.AddContent(0, text);

        private void RenderContent(RenderTreeBuilder b)
        {
            b.OpenComponent<MudText>(2);
            b.AddComponentParameter(3, "Typo", Typo.body2);
            b.AddComponentParameter(4, "Class", "mb-3 ix-muted");
            b.AddAttribute(5, "ChildContent", Text("CSV or Excel. Existing products are matched by SKU and updated; new ones are created. Tills update live."));
            b.CloseComponent();

            // The order matters: an upload that fails leaves _job null, so the picker reappears
            // with the error alert, while a job, once set, keeps the progress view.
            if (_job is null && !_uploading)
                RenderPicker(b);
            else if (_uploading)
                RenderUploading(b);
            else if (_job is { } job)
                RenderProgress(b, job);
        }

        private void RenderPicker(RenderTreeBuilder b)
        {
            b.OpenComponent<MudPaper>(7);
            b.AddComponentParameter(8, "Outlined", true);
            b.AddComponentParameter(9, "Class", "pa-3 mb-3");
            b.AddComponentParameter(10, "Style", "font-size:.8rem;line-height:1.6");
            // Explains the expected columns and offers the template download; the column list is
            // static text, not read from the API.
            b.AddAttribute(11, "ChildContent", (RenderFragment)(c =>
            {
                c.AddMarkupContent(12, "<b>Columns</b> (first row = headers, any order):<br>\n                ");
                c.AddMarkupContent(13, "<span class=\"ix-mono\">Name*, Price*, SKU, CostPrice, Category, Stock, ReorderLevel, Unit, Barcode, Description, Tags, TaxRate, IsActive, ImageUrl</span><br>\n                ");
                c.AddMarkupContent(14, "<span style=\"color:var(--mud-palette-text-secondary)\">Category is a name — it is created if it doesn't exist. Leave SKU blank and one is made from the name. Tags separated by ; — ImageUrl can be <code>emoji:🍞</code>; leave it blank and each new product gets a matching emoji picture.</span>\n                ");
                c.OpenElement(15, "div");
                c.AddAttribute(16, "class", "mt-2");
                c.OpenComponent<MudButton>(17);
                c.AddComponentParameter(18, "Size", Size.Small);
                c.AddComponentParameter(19, "Variant", Variant.Text);
                c.AddComponentParameter(20, "StartIcon", DownloadIcon);
                c.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadTemplate));
                c.AddAttribute(22, "ChildContent", Text("Download template"));
                c.CloseComponent();
                c.CloseElement();
            }));
            b.CloseComponent();

            b.AddMarkupContent(24, "\n            ");
            b.OpenComponent<MudFileUpload<IBrowserFile>>(25);
            b.AddComponentParameter(26, "Accept", ".csv,.xlsx,.xlsm");
            b.AddComponentParameter(27, "OnFilesChanged", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFile));
            b.AddComponentParameter(28, "MaximumFileCount", 1);
            // The fragment receives the upload component so the custom drop zone can open its file
            // picker.
            b.AddAttribute(29, "CustomContent", (RenderFragment<MudFileUpload<IBrowserFile>>)(upload => c => RenderDropZone(c, upload)));
            b.CloseComponent();

            // The chip shows the chosen file before it is imported; e.g. 153600 bytes shows as 150
            // KB.
            if (_file is { } file)
            {
                b.OpenComponent<MudChip<string>>(53);
                b.AddComponentParameter(54, "Color", (Color?)Color.Default);
                b.AddComponentParameter(55, "Class", "mt-2");
                b.AddComponentParameter(56, "Icon", FileIcon);
                b.AddAttribute(57, "ChildContent", (RenderFragment)(c =>
                {
                    c.AddContent(58, file.Name);
                    c.AddMarkupContent(59, " · ");
                    c.AddContent(60, (file.Size / 1024d).ToString("0"));
                    c.AddContent(61, " KB");
                }));
                b.CloseComponent();
            }

            // Shows errors from Import or ApiException parsing; it appears only in the picker
            // view, because RenderContent renders nothing else while _job is null.
            if (_error is { } error)
            {
                b.OpenComponent<MudAlert>(62);
                b.AddComponentParameter(63, "Severity", Severity.Error);
                b.AddComponentParameter(64, "Dense", true);
                b.AddComponentParameter(65, "Class", "mt-3");
                b.AddAttribute(66, "ChildContent", Text(error));
                b.CloseComponent();
            }
        }

        private void RenderDropZone(RenderTreeBuilder b, MudFileUpload<IBrowserFile> upload)
        {
            b.OpenComponent<MudPaper>(30);
            b.AddComponentParameter(31, "Outlined", true);
            b.AddComponentParameter(32, "Class", "pa-8 text-center");
            b.AddComponentParameter(33, "Style", "cursor:pointer;border-style:dashed");
            // The whole dashed paper acts as the picker trigger; role and tabindex make it
            // announce as a button and take keyboard focus.
            b.AddComponentParameter(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, upload.OpenFilePickerAsync));
            b.AddComponentParameter(35, "role", "button");
            b.AddComponentParameter(36, "tabindex", "0");
            b.AddAttribute(37, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenComponent<MudIcon>(38);
                c.AddComponentParameter(39, "Icon", UploadIcon);
                c.AddComponentParameter(40, "Color", Color.Primary);
                c.AddComponentParameter(41, "Size", Size.Large);
                c.AddComponentParameter(42, "Class", "mb-2");
                c.CloseComponent();
                c.AddMarkupContent(43, "\n                        ");
                c.OpenComponent<MudText>(44);
                c.AddAttribute(45, "ChildContent", Text("Tap to choose a .csv or .xlsx file"));
                c.CloseComponent();
                c.AddMarkupContent(47, "\n                        ");
                c.OpenComponent<MudText>(48);
                c.AddComponentParameter(49, "Typo", Typo.caption);
                c.AddComponentParameter(50, "Class", "ix-muted");
                // Display text only; the real size limit is enforced in Import by OpenReadStream.
                c.AddAttribute(51, "ChildContent", Text("Up to 10 MB"));
                c.CloseComponent();
            }));
            b.CloseComponent();
        }

        /// <summary>
        /// Static: the spinner depends on no state, since RenderContent has already chosen it.
        /// </summary>
        private static void RenderUploading(RenderTreeBuilder b)
        {
            b.OpenElement(68, "div");
            b.AddAttribute(69, "class", "d-flex justify-center pa-8 flex-column align-center gap-3");
            b.OpenComponent<MudProgressCircular>(70);
            b.AddComponentParameter(71, "Indeterminate", true);
            b.AddComponentParameter(72, "Color", Color.Primary);
            b.CloseComponent();
            b.AddMarkupContent(73, "\n                ");
            b.OpenComponent<MudText>(74);
            b.AddAttribute(75, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(76, "Uploading…")));
            b.CloseComponent();
            b.CloseElement();
        }

        private void RenderProgress(RenderTreeBuilder b, ImportJobDto job)
        {
            var done = job.Status is "Completed" or "Failed";
            // Guards against dividing by zero; e.g. 45 of 180 rows gives 25, and 0 total rows
            // gives 0.
            var percent = job.TotalRows > 0 ? Math.Round(job.ProcessedRows * 100d / job.TotalRows) : 0d;

            b.OpenElement(77, "div");
            b.AddAttribute(78, "class", "pa-2");

            b.OpenElement(79, "div");
            b.AddAttribute(80, "class", "d-flex justify-space-between mb-1");
            b.OpenComponent<MudText>(81);
            b.AddComponentParameter(82, "Typo", Typo.subtitle2);
            // Nested choice: "Import complete" or "Import failed" once the job is terminal,
            // otherwise "Importing…".
            b.AddAttribute(83, "ChildContent", Text(done ? job.Status == "Completed" ? "Import complete" : "Import failed" : "Importing…"));
            b.CloseComponent();
            b.AddMarkupContent(85, "\n                    ");
            b.OpenComponent<MudText>(86);
            b.AddComponentParameter(87, "Typo", Typo.caption);
            b.AddComponentParameter(88, "Class", "ix-muted ix-num");
            b.AddAttribute(89, "ChildContent", (RenderFragment)(c =>
            {
                c.AddContent(90, job.ProcessedRows);
                c.AddContent(91, " / ");
                c.AddContent(92, job.TotalRows);
                c.AddContent(93, " rows");
            }));
            b.CloseComponent();
            b.CloseElement();

            b.AddMarkupContent(94, "\n                ");
            b.OpenComponent<MudProgressLinear>(95);
            // Turns the bar red for a failed job, whatever its percent.
            b.AddComponentParameter(96, "Color", job.Status == "Failed" ? Color.Error : Color.Primary);
            b.AddComponentParameter(97, "Value", percent);
            // While the job runs with no row count yet, such as the "Queued" placeholder set by
            // Import, the bar spins instead of sitting at 0.
            b.AddComponentParameter(98, "Indeterminate", !done && job.TotalRows == 0);
            b.AddComponentParameter(99, "Rounded", true);
            b.AddComponentParameter(100, "Size", Size.Medium);
            b.AddComponentParameter(101, "Class", "mb-3");
            b.CloseComponent();

            b.AddMarkupContent(102, "\n                ");
            b.OpenElement(103, "div");
            b.AddAttribute(104, "class", "d-flex gap-2 flex-wrap mb-2");
            // Created and updated chips always show, even at zero; skipped and failed chips appear
            // only when their counts are above zero.
            RenderCountChip(b, 105, Color.Success, AddIcon, job.SuccessCount, " created");
            b.AddMarkupContent(113, "\n                    ");
            RenderCountChip(b, 114, Color.Info, EditIcon, job.UpdatedCount, " updated");
            if (job.SkippedCount > 0)
                RenderCountChip(b, 122, Color.Default, null, job.SkippedCount, " skipped");
            if (job.FailedCount > 0)
                RenderCountChip(b, 129, Color.Error, ErrorIcon, job.FailedCount, " failed");
            b.CloseElement();

            // Job-level error text from the server, separate from the per-row failures listed
            // below.
            if (!string.IsNullOrEmpty(job.ErrorMessage))
            {
                b.OpenComponent<MudAlert>(137);
                b.AddComponentParameter(138, "Severity", Severity.Error);
                b.AddComponentParameter(139, "Dense", true);
                b.AddAttribute(140, "ChildContent", Text(job.ErrorMessage));
                b.CloseComponent();
            }

            if (done && job.Status == "Completed")
            {
                b.OpenComponent<MudAlert>(142);
                b.AddComponentParameter(143, "Severity", Severity.Success);
                b.AddComponentParameter(144, "Dense", true);
                b.AddComponentParameter(145, "Class", "mt-2");
                b.AddAttribute(146, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(147, "Done — every till has been told to refresh its catalogue.")));
                b.CloseComponent();
            }

            // Fills from the job's Results, so it can stay empty even when FailedCount is above
            // zero.
            if (_failedRows.Count > 0)
            {
                // Captured in a local so the fragment renders the list that was current when this
                // render ran, even if PollAsync swaps in a new one.
                var rows = _failedRows;
                b.OpenComponent<MudText>(148);
                b.AddComponentParameter(149, "Typo", Typo.caption);
                b.AddComponentParameter(150, "Class", "mt-3 mb-1");
                b.AddComponentParameter(151, "Style", "font-weight:700");
                b.AddAttribute(152, "ChildContent", Text("Rows that failed"));
                b.CloseComponent();
                b.AddMarkupContent(154, "\n                    ");
                b.OpenComponent<MudPaper>(155);
                b.AddComponentParameter(156, "Outlined", true);
                b.AddComponentParameter(157, "Class", "pa-2");
                b.AddComponentParameter(158, "Style", "max-height:180px;overflow-y:auto;font-size:.78rem");
                b.AddAttribute(159, "ChildContent", (RenderFragment)(c =>
                {
                    foreach (var row in rows)
                    {
                        c.OpenElement(160, "div");
                        c.AddContent(161, "Row ");
                        c.AddContent(162, row.RowNumber);
                        c.AddContent(163, " ");
                        // The product name is wrapped in parentheses only when present, giving
                        // "Row 12 (Bread): message" or "Row 12 : message".
                        c.AddContent(164, string.IsNullOrEmpty(row.ProductName) ? "" : "(" + row.ProductName + ")");
                        c.AddContent(165, ": ");
                        c.AddContent(166, row.Message);
                        c.CloseElement();
                    }
                }));
                b.CloseComponent();
            }

            b.CloseElement();
        }

        /// <summary>
        /// Each chip uses sequence through sequence + 5, so callers space their start values at
        /// least six apart (105, 114, 122, 129).
        /// </summary>
        private static void RenderCountChip(RenderTreeBuilder b, int sequence, Color color, string? icon, int count, string label)
        {
            b.OpenComponent<MudChip<string>>(sequence);
            b.AddComponentParameter(sequence + 1, "Size", (Size?)Size.Small);
            b.AddComponentParameter(sequence + 2, "Variant", (Variant?)Variant.Text);
            b.AddComponentParameter(sequence + 3, "Color", (Color?)color);
            // A null icon omits the parameter entirely; the skipped chip relies on this.
            if (icon is not null)
                b.AddComponentParameter(sequence + 4, "Icon", icon);
            b.AddAttribute(sequence + 5, "ChildContent", (RenderFragment)(c =>
            {
                c.AddContent(0, count);
                c.AddContent(1, label);
            }));
            b.CloseComponent();
        }

        private void RenderActions(RenderTreeBuilder b)
        {
            b.OpenComponent<MudButton>(168);
            b.AddComponentParameter(169, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            // Both labels call the same Close handler; only the result it reports changes.
            b.AddAttribute(170, "ChildContent", Text(IsJobDone ? "Close" : "Cancel"));
            b.CloseComponent();

            // Import is offered only before any job exists and while no upload runs, so a second
            // import in the same dialog is not possible.
            if (_file is { } file && _job is null && !_uploading)
            {
                b.OpenComponent<MudButton>(172);
                b.AddComponentParameter(173, "Variant", Variant.Filled);
                b.AddComponentParameter(174, "Color", Color.Primary);
                b.AddComponentParameter(175, "StartIcon", PlayIcon);
                b.AddComponentParameter(176, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Import));
                b.AddAttribute(177, "ChildContent", (RenderFragment)(c =>
                {
                    c.AddContent(178, "Import ");
                    c.AddContent(179, file.Name);
                }));
                b.CloseComponent();
            }
        }

        private void OnFile(InputFileChangeEventArgs e)
        {
            // MaximumFileCount is 1, so e.File is the single chosen file; clearing _error hides a
            // stale alert for the previous file.
            _file = e.File;
            _error = null;
        }

        private void Close()
        {
            // Cancelling first stops polling even if the dialog closes while the job is still
            // running.
            _cts.Cancel();
            // Only a completed job returns Ok(true); a failed, running or never-started import
            // closes as cancelled.
            if (_job is { Status: "Completed" })
                MudDialog?.Close(DialogResult.Ok(true));
            else
                MudDialog?.Cancel();
        }

        /// <summary>Triggers a browser download of the import template.</summary>
        private async Task DownloadTemplate()
        {
            // Any failure during the fetch, read or script call lands in the catch below.
            try
            {
                // The response body is read as raw bytes, base64-encoded into a data: URI, and a
                // temporary link is created, clicked and removed in the page through eval.
                var resp = await ImportApi.GetTemplateAsync();
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                var base64 = Convert.ToBase64String(bytes);
                await JS.InvokeVoidAsync("eval",
                    $"(function(){{var a=document.createElement('a');a.href='data:text/csv;base64,{base64}';" +
                    "a.download='belvaTo_product_import_template.csv';document.body.appendChild(a);a.click();a.remove();})()");
            }
            catch
            {
                // Fall back to listing the columns if the download fails — the text above already explains the layout.
                Snackbar.Add("Could not fetch the template — columns are listed above.", Severity.Warning);
            }
        }

        private async Task Import()
        {
            // The guard protects against a direct call; the button only renders when a file is
            // set.
            if (_file is null) return;
            // The handler yields at its first await, and Blazor re-renders then, so the spinner
            // shows during the upload.
            _uploading = true;
            _error = null;

            try
            {
                using var content = new MultipartFormDataContent();
                // The limit is 10 × 1024 × 1024 = 10485760 bytes; a larger file makes the read
                // throw, which ends in the general catch below.
                using var stream = _file.OpenReadStream(10 * 1024 * 1024);
                // The whole file is buffered in memory and sent as one byte array part.
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                var fileContent = new ByteArrayContent(ms.ToArray());
                // Only a .csv extension gets text/csv; .xlsx and .xlsm both get the xlsx
                // spreadsheet media type.
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(
                    _file.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                        ? "text/csv"
                        : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                // The form field name "file" and the original file name go with the part.
                content.Add(fileContent, "file", _file.Name);

                var resp = await ImportApi.ImportAsync(ShopId, content);
                // A response that is not successful, or has no job data, is treated as not
                // started; the return still runs the finally block.
                if (!resp.Success || resp.Data is null)
                {
                    _error = resp.Message ?? "Import could not be started.";
                    return;
                }

                // A placeholder job switches the view to progress at once, with 0 of 0 rows and a
                // spinning bar, until the first poll returns real data.
                _job = new ImportJobDto { Id = resp.Data.Id, Status = "Queued" };
                // Not awaited, so Import finishes and the spinner clears while polling continues
                // in the background.
                _ = PollAsync(resp.Data.Id);
            }
            catch (ApiException ex)
            {
                // Prefers the JSON "message" from the error body; otherwise it falls back to the
                // status code, e.g. "Import failed (400).".
                _error = ExtractMessage(ex.Content) ?? $"Import failed ({(int)ex.StatusCode}).";
            }
            catch (Exception ex)
            {
                _error = UserMessages.ToUserMessage(ex);
            }
            finally
            {
                // Runs on every path, including the early return, so the view never stays stuck on
                // the spinner.
                _uploading = false;
            }
        }

        private async Task PollAsync(string jobId)
        {
            // The wait grows by 300 ms per round up to 2500: 700, 1000, 1300, 1600, 1900, 2200,
            // 2500, then 2500.
            var delay = 700;
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    var resp = await ImportApi.GetJobDetailAsync(jobId);
                    // An unsuccessful response or one with no data is ignored, and the loop simply
                    // waits and asks again.
                    if (resp.Success && resp.Data is { } job)
                    {
                        _job = job;
                        // A null Results becomes an empty list; otherwise only failed rows are
                        // kept, capped at 100.
                        _failedRows = job.Results?.Where(x => x.IsFailed).Take(100).ToList() ?? [];
                        // Polling runs outside any UI event, so the re-render must be queued
                        // through the component's dispatcher.
                        await InvokeAsync(StateHasChanged);

                        // A terminal status ends the loop; the success snackbar appears only for
                        // "Completed", while a failure is shown by the progress view alone.
                        if (job.Status is "Completed" or "Failed")
                        {
                            if (job.Status == "Completed")
                                Snackbar.Add($"Imported: {job.SuccessCount} new, {job.UpdatedCount} updated", Severity.Success);
                            break;
                        }
                    }
                }
                catch { /* transient — keep polling */ }

                // The empty continuation absorbs the cancellation from Close, so the loop exits
                // through its while condition instead of throwing.
                await Task.Delay(delay, _cts.Token).ContinueWith(_ => { });
                delay = Math.Min(delay + 300, 2500);
            }
        }

        /// <summary>
        /// Returns the string "message" property of a JSON error body, or null when the body is
        /// empty, not JSON, lacks the property or holds a non-string value.
        /// </summary>
        private static string? ExtractMessage(string? content)
        {
            if (string.IsNullOrEmpty(content)) return null;
            try
            {
                // Parse errors, and GetString on a non-string value, are caught by the empty catch
                // below.
                using var doc = System.Text.Json.JsonDocument.Parse(content);
                if (doc.RootElement.TryGetProperty("message", out var m)) return m.GetString();
            }
            catch { }
            return null;
        }
    }
}
