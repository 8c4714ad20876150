using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Receipt text → PNG share/WhatsApp flows, used by the till (`TillReceiptMenu`) and
/// the back-office receipts grid. Each method returns null on success or a message the
/// caller shows in its own toast/snackbar/alert.
/// </summary>
public static class ReceiptPicture
{
    /// <summary>
    /// Returns the saved PNG path, or null on any failure (no JS reply, bad base64, file error),
    /// which callers treat as "fall back to text".
    /// </summary>
    public static async Task<string?> CreateAsync(IJSRuntime js, string text, string? number)
    {
        try
        {
            var b64 = await js.InvokeAsync<string?>("posInterop.receiptPng", text);
            var dir = Path.Combine(FileSystem.CacheDirectory, "receipts");
            Directory.CreateDirectory(dir);
            // old pictures go once the OS share sheet has surely taken the file
            foreach (var old in Directory.GetFiles(dir).Where(p => File.GetCreationTimeUtc(p) < DateTime.UtcNow.AddDays(-2)))
                try { File.Delete(old); } catch { }
            // Only letters, digits and '-' survive, so a number like "INV/0012" becomes "INV0012";
            // an all-symbol number leaves an empty prefix.
            var safe = new string((number ?? "receipt").Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
            // The time suffix separates repeat pictures of one receipt, but two in the same second
            // share a name and the later write overwrites.
            var path = Path.Combine(dir, $"{safe}-{DateTime.Now:HHmmss}.png");
            await File.WriteAllBytesAsync(path, Convert.FromBase64String(b64!));
            return path;
        }
        catch { return null; }
    }

    /// <summary>
    /// Tries the picture through the share sheet first; only when no picture was made or sharing
    /// threw does it open a WhatsApp text link.
    /// </summary>
    public static async Task<string?> WhatsAppAsync(IJSRuntime js, string text, string? number,
        string? internationalNumber, string caption)
    {
        var png = await CreateAsync(js, text, number);
        if (png != null)
        {
            try
            {
                // opens the phone's share sheet with the receipt picture attached
                await Share.Default.RequestAsync(new ShareFileRequest
                {
                    Title = caption,
                    File = new ShareFile(png, "image/png"),
                });
                return null;
            }
            catch { /* no share target handled it — fall through to the text-link route */ }
        }
        try
        {
            // Triple backticks make WhatsApp show the receipt in monospace so its printer columns
            // stay aligned.
            var body = "```" + text + "```";
            await Launcher.Default.OpenAsync(new Uri(
                belvaTo.Shared.Infrastructure.State.PhoneNumbers.WhatsAppLink(internationalNumber, body)));
            return null;
        }
        catch { return "WhatsApp couldn't be opened on this device — use Share instead."; }
    }

    /// <summary>
    /// Unlike WhatsAppAsync, a failed picture here still shares the receipt as plain text.
    /// </summary>
    public static async Task<string?> ShareAsync(IJSRuntime js, string text, string? number, string title)
    {
        var png = await CreateAsync(js, text, number);
        try
        {
            if (png != null)
                await Share.Default.RequestAsync(new ShareFileRequest { Title = title, File = new ShareFile(png, "image/png") });
            else
                await Share.Default.RequestAsync(new ShareTextRequest { Title = title, Text = text });
            return null;
        }
        catch { return "Sharing isn't available on this device."; }
    }
}
