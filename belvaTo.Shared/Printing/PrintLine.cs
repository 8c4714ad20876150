namespace belvaTo.Shared.Printing;

public enum PrintAlign { Left, Center, Right }

/// <summary>
/// One printed line: text on the left and, when given, text pushed to the right edge (an amount).
/// The layout to the paper's width happens when the receipt is built.
/// </summary>
public sealed record PrintLine(string Left, string? Right = null, PrintAlign Align = PrintAlign.Left, bool Bold = false, bool Large = false)
{
    public static PrintLine Rule { get; } = new("-");
    public static PrintLine Blank { get; } = new("");

    /// <summary>The line laid out in <paramref name="columns"/> characters (a rule fills the width).</summary>
    public string Layout(int columns)
    {
        if (ReferenceEquals(this, Rule)) return new string('-', columns);
        if (Right is null) return Left.Length > columns ? Left[..columns] : Left;
        var left = Left.Length > columns - Right.Length - 1 ? Left[..Math.Max(0, columns - Right.Length - 1)] : Left;
        return left + new string(' ', Math.Max(1, columns - left.Length - Right.Length)) + Right;
    }
}

/// <summary>A receipt printer paired with the device.</summary>
public sealed record PairedPrinter(string Name, string Address);

/// <summary>The device's link to receipt printers (Bluetooth on a handheld till).</summary>
public interface IReceiptPrinterPort
{
    bool IsSupported { get; }
    Task<(bool Granted, string Message)> EnsurePermissionAsync();
    Task<IReadOnlyList<PairedPrinter>> GetPairedAsync();
    void OpenBluetoothSettings();
    Task<(bool Ok, string Message)> SendAsync(string address, byte[] data, CancellationToken ct);
}

/// <summary>For tills with no direct printer link: receipts print through the browser's print dialog instead.</summary>
public sealed class NoReceiptPrinterPort : IReceiptPrinterPort
{
    public bool IsSupported => false;
    public Task<(bool Granted, string Message)> EnsurePermissionAsync() => Task.FromResult((false, "This till has no direct printer link."));
    public Task<IReadOnlyList<PairedPrinter>> GetPairedAsync() => Task.FromResult<IReadOnlyList<PairedPrinter>>([]);
    public void OpenBluetoothSettings() { }
    public Task<(bool Ok, string Message)> SendAsync(string address, byte[] data, CancellationToken ct) =>
        Task.FromResult((false, "This till has no direct printer link."));
}
