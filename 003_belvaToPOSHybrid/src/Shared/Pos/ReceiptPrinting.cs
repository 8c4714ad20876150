using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Printing;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Direct receipt printing from the Android till (BIZ-T59): paired Bluetooth printer,
/// 58/80 mm, auto-print toggle, and the print calls used by receipt completions — today
/// a sale completion, later account payment / layby collection / etc. (Hybrid
/// parity-in-slices). The chosen printer rides the same `Preferences` KV alongside
/// other pref-read-only shell state.
/// </summary>
public sealed class ReceiptPrinting(IReceiptPrinterPort port, UserSession session)
{
    private const string KeyAddress = "printer.address";
    private const string KeyName = "printer.name";
    private const string KeyPaper = "printer.paperMm";
    private const string KeyAuto = "printer.autoPrint";

    public bool IsSupported => port.IsSupported;
    public string? Address => Get(KeyAddress);
    public string? Name => Get(KeyName);
    public bool IsConfigured => port.IsSupported && !string.IsNullOrEmpty(Address);
    /// <summary>
    /// Only 58 and 80 are accepted; a missing or any other stored value reads as 58.
    /// </summary>
    public int PaperMm => int.TryParse(Get(KeyPaper), out var mm) && mm is 58 or 80 ? mm : 58;
    /// <summary>
    /// Only the exact stored "1" means on; anything else, including no value, is off.
    /// </summary>
    public bool AutoPrint => Get(KeyAuto) == "1";

    public event Action? Changed;

    public Task<(bool Granted, string Message)> EnsurePermissionAsync() => port.EnsurePermissionAsync();

    public Task<IReadOnlyList<PairedPrinter>> GetPairedAsync() => port.GetPairedAsync();

    public void OpenBluetoothSettings() => port.OpenBluetoothSettings();

    /// <summary>
    /// Address and name are stored as two separate keys; Changed fires once after both are written.
    /// </summary>
    public void Choose(PairedPrinter p)
    {
        Set(KeyAddress, p.Address); Set(KeyName, p.Name); Changed?.Invoke();
    }

    public void Forget()
    {
        Remove(KeyAddress); Remove(KeyName); Changed?.Invoke();
    }

    /// <summary>
    /// Any width other than 80 is stored as 58, matching what PaperMm will read back.
    /// </summary>
    public void SetPaper(int mm) { Set(KeyPaper, mm == 80 ? "80" : "58"); Changed?.Invoke(); }

    public void SetAutoPrint(bool on) { Set(KeyAuto, on ? "1" : "0"); Changed?.Invoke(); }

    /// <summary>
    /// Print one test page: the given paired printer if any, else the chosen printer.
    /// </summary>
    public Task<(bool Ok, string Message)> PrintTestAsync(PairedPrinter? printer = null)
        => SendAsync(printer?.Address ?? Address,
            EscPosReceipt.Build(EscPosReceipt.TestPage(session.ShopName ?? "belvaTo", PaperMm),
                PaperMm));

    /// <summary>
    /// Print a sale's receipt on the saved receipt printer (any paper size —
    /// columns scale by `PaperMm`).
    /// </summary>
    public Task<(bool Ok, string Message)> PrintSaleAsync(TransactionDto tx, string? banner = null)
        => SendAsync(
            Address,
            EscPosReceipt.Build(
                EscPosReceipt.FromSale(
                    tx,
                    session.ShopName ?? "",
                    PosLocale.Current,
                    banner),
                PaperMm));

    /// <summary>
    /// Print a laundry order's job ticket and/or per-item tags on the saved receipt
    /// printer, sent together as one print.
    /// </summary>
    public Task<(bool Ok, string Message)> PrintLaundryAsync(LaundryOrderDto o, bool ticket, bool tags)
    {
        // Ticket and tags are laid out for the same column count so they print as one job at one
        // width.
        var cols = EscPosReceipt.Columns(PaperMm);
        var sections = new List<IReadOnlyList<PrintLine>>();
        if (ticket)
            sections.Add(LaundryPrint.Ticket(
                o,
                session.ShopName ?? "",
                PosLocale.Current,
                cols));
        if (tags) sections.AddRange(LaundryPrint.Tags(o, cols));
        return SendAsync(
            Address,
            EscPosReceipt.BuildLines(
                sections,
                PaperMm));
    }

    /// <summary>
    /// Print an account payment receipt on the saved receipt printer.
    /// </summary>
    public Task<(bool Ok, string Message)> PrintAccountPaymentAsync(AccountPaymentSlip s)
        => SendAsync(
            Address,
            EscPosReceipt.BuildLines(
                new[]
                {
                    AccountPaymentPrint.Slip(
                        s,
                        session.ShopName ?? "",
                        PosLocale.Current,
                        EscPosReceipt.Columns(PaperMm)),
                },
                PaperMm));

    /// <summary>
    /// The same payment slip as plain text — the [WhatsApp] button's body.
    /// </summary>
    public string AccountPaymentText(AccountPaymentSlip s)
        => AccountPaymentPrint.Text(s, session.ShopName ?? "", PosLocale.Current, EscPosReceipt.Columns(PaperMm));

    /// <summary>
    /// The same receipt as plain text, for the history grid's WhatsApp button (it
    /// shares the transaction's own printer-column receipt either way).
    /// </summary>
    public string SaleText(TransactionDto tx, string? banner = null)
        => EscPosReceipt.Text(EscPosReceipt.FromSale(tx, session.ShopName ?? "", PosLocale.Current, banner), PaperMm);

    /// <summary>
    /// Checks run before any send: unsupported device, then missing address. A 25-second timeout
    /// turns a silent printer into a message; other exceptions from the port are not caught here.
    /// </summary>
    private async Task<(bool Ok, string Message)> SendAsync(string? address, byte[] data)
    {
        if (!port.IsSupported) return (false, "Direct printing works on Android tills.");
        if (string.IsNullOrEmpty(address))
            return (false, "No receipt printer chosen yet — Settings → Receipt printer.");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        try { return await port.SendAsync(address, data, cts.Token); }
        catch (OperationCanceledException) { return (false, "The printer didn't answer. Is it on and close by?"); }
    }

    private static string? Get(string k) => TillPlatform.GetPref(k);
    private static void Set(string k, string v) => TillPlatform.SetPref(k, v);
    private static void Remove(string k) => TillPlatform.RemovePref(k);
}
