using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Quotes;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Quotes.Dialogs;

/// <summary>
/// Makes a quote, or opens one: an open quote can be changed, sent (on WhatsApp or as a PDF) or
/// cancelled; a sold, expired or cancelled one is shown as it stands. Closes with the quote.
/// </summary>
public partial class QuoteDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>The quote to open, or null for a new one.</summary>
    [Parameter] public QuoteDto? Quote { get; set; }

    [Inject] private QuoteService Quotes { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IReceiptApi Documents { get; set; } = default!;
    [Inject] private IFileSaver Saver { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private QuoteDto? _quote;
    private string _customer = "", _phone = "", _notes = "";
    private DateTime? _validUntil = DateTime.Today.AddDays(7);
    private List<QuoteLineDto> _lines = [];
    private ProductDto? _pick;
    /// <summary>Counts the products picked; a new picker (with an empty search) follows each.</summary>
    private int _picked;
    private string? _error;
    private bool _busy;

    private bool Editable => _quote is null or { Status: "Open" };

    /// <summary>A quote needs a customer and at least one line.</summary>
    private bool CanSave => !_busy && _lines.Count > 0 && !string.IsNullOrWhiteSpace(_customer);

    protected override void OnInitialized()
    {
        if (Quote is null) return;
        _quote = Quote;
        _customer = Quote.CustomerName;
        _phone = Quote.CustomerPhone ?? "";
        _notes = Quote.Notes ?? "";
        _validUntil = Quote.ValidUntil;
        _lines = Quote.Lines.Select(l => new QuoteLineDto { ProductId = l.ProductId, Name = l.Name, Quantity = l.Quantity, UnitPrice = l.UnitPrice }).ToList();
    }

    /// <summary>A product picked goes on as one more at its shelf price, or adds one to its line.</summary>
    private void Add(ProductDto? product)
    {
        if (product is null) return;
        if (_lines.FirstOrDefault(l => l.ProductId == product.Id) is { } line) line.Quantity++;
        else _lines.Add(new QuoteLineDto { ProductId = product.Id, Name = product.Name, Quantity = 1, UnitPrice = product.Price });
        _picked++;
    }

    private async Task Save()
    {
        if (!CanSave) return;
        _busy = true; _error = null;
        var (saved, error) = await Quotes.SaveAsync(_quote?.Id, new SaveQuoteRequest(Session.ShopId ?? "", _customer.Trim(),
            string.IsNullOrWhiteSpace(_phone) ? null : _phone.Trim(), (_validUntil ?? DateTime.Today).Date, _lines,
            string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim()));
        _busy = false;
        if (saved is null) { _error = error ?? "The quote wasn't saved."; return; }
        Snackbar.Add($"Quote {saved.Number} saved", Severity.Success);
        _quote = saved;
    }

    private async Task CancelQuote()
    {
        _busy = true;
        var (cancelled, error) = await Quotes.CancelAsync(_quote!.Id);
        _busy = false;
        if (cancelled is null) { _error = error; return; }
        MudDialog.Close(DialogResult.Ok(cancelled));
    }

    /// <summary>Sends the saved quote on the shop's WhatsApp when a number is given and it is connected, else saves it as a PDF
    /// (and opens the customer's chat to attach it).</summary>
    private async Task Share(string? phone)
    {
        _busy = true;
        try
        {
            var title = "Quote " + _quote!.Number;
            var text = QuoteService.ToText(_quote, Session.ShopName ?? "", 32);
            if (DocumentShare.International(phone) is { } to && await DocumentShare.TrySendOnServerAsync(
                    () => Documents.SlipWhatsAppAsync(new SlipWhatsAppRequest(Session.ShopId ?? "", title, text, to, _quote.Number)), to, Snackbar))
                return;
            if (await DocumentShare.ReadPdfAsync(await Documents.SlipPdfAsync(new SlipDocumentRequest(title, text))) is not { } pdf)
            {
                Snackbar.Add("Couldn't make the PDF. Try again.", Severity.Error);
                return;
            }
            await DocumentShare.ShareAsync(pdf, title.Replace(' ', '-') + ".pdf", "quote", phone, Saver, JS, Snackbar);
        }
        catch (Exception ex) { Snackbar.Add(ex.ToUserMessage(), Severity.Error); }
        finally { _busy = false; }
    }
}
