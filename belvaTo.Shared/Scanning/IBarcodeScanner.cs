namespace belvaTo.Shared.Scanning;

/// <summary>A barcode scanner the till reads from (a camera or a paired device).</summary>
public interface IBarcodeScanner
{
    /// <summary>Whether this device has a camera scanner; without one, codes come in typed.</summary>
    bool IsSupported { get; }

    /// <summary>Keeps scanning until the scanner is closed, handing each code to <paramref name="onCode"/>, whose answer is shown.</summary>
    Task ScanContinuousAsync(Func<string, Task<string?>> onCode, string title);
}

/// <summary>For tills with no scanner of their own: barcodes come in through the keyboard wedge.</summary>
public sealed class NoBarcodeScanner : IBarcodeScanner
{
    public bool IsSupported => false;

    public Task ScanContinuousAsync(Func<string, Task<string?>> onCode, string title) => Task.CompletedTask;
}
