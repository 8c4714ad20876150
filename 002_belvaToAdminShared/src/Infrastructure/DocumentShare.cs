using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.JSInterop;
using MudBlazor;

namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>
/// How a document (a receipt, a slip) leaves the admin app: through the shop's own WhatsApp on the
/// server when it can, else as a PDF saved on this device and offered to the customer's chat.
/// </summary>
public static class DocumentShare
{
    /// <summary>The number with its country code, or null when it isn't a phone number.</summary>
    public static string? International(string? phone) =>
        PhoneNumbers.ToInternational(phone, PosLocale.Current.CountryIsoCode) is { } to && PhoneNumbers.LooksValid(to) ? to : null;

    /// <summary>True when the server sent it. A shop with no WhatsApp connected answers false quietly; a refusal says why.</summary>
    public static async Task<bool> TrySendOnServerAsync(Func<Task<ApiResponse<DeliveryResultDto>>> send, string to, ISnackbar snackbar)
    {
        try
        {
            var r = await send();
            if (r.Data is { Sent: true } sent)
            {
                snackbar.Add(sent.Message ?? $"Sent on WhatsApp to {to}.", Severity.Success);
                return true;
            }
            if (r.Data is not { NotConnected: true })
                snackbar.Add((r.Data?.Message ?? r.Message ?? "WhatsApp didn't send it.") + " Making the PDF instead.", Severity.Warning);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or Refit.ApiException) { }
        return false;
    }

    /// <summary>The PDF's bytes, or null when the answer isn't a PDF.</summary>
    public static async Task<byte[]?> ReadPdfAsync(HttpResponseMessage? response) =>
        response is { IsSuccessStatusCode: true } && response.Content.Headers.ContentType?.MediaType == "application/pdf"
            ? await response.Content.ReadAsByteArrayAsync()
            : null;

    /// <summary>Saves the PDF on the device; with the customer's number, opens their WhatsApp chat to attach it.</summary>
    public static async Task ShareAsync(byte[] pdf, string fileName, string what, string? phone, IFileSaver? saver, IJSRuntime js, ISnackbar snackbar)
    {
        if (saver is null)
        {
            snackbar.Add("This device can't save files.", Severity.Warning);
            return;
        }
        await saver.SaveAsync(fileName, "application/pdf", pdf);
        snackbar.Add($"The {what} is saved as {fileName}.", Severity.Success);
        if (International(phone) is { } to)
            await js.InvokeVoidAsync("open", PhoneNumbers.WhatsAppLink(to, $"Here is your {what}."), "_blank");
    }
}
