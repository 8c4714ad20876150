namespace belvaTo.Shared.Scanning;

/// <summary>A barcode scanner the till reads from (a camera or a paired device).</summary>
public interface IBarcodeScanner
{
}

/// <summary>For tills with no scanner of their own: barcodes come in through the keyboard wedge.</summary>
public sealed class NoBarcodeScanner : IBarcodeScanner
{
}
