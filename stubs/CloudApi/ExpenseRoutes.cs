// Stand-in for the cloud API's expense routes: expenses kept per shop, slip photos kept and read by Debian's tesseract-ocr.
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static partial class ExpenseRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/shops/{shopId}/expenses", (string shopId, CreateExpenseRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (req.Amount <= 0) return Api.Fail("Enter the amount paid.");
            if (string.IsNullOrWhiteSpace(req.Description)) return Api.Fail("Say what the expense was for.");
            var photoId = req.ReceiptImageUrl?.Split('/').Last();
            var expense = new ExpenseDto
            {
                Id = Guid.NewGuid().ToString("N"), Category = req.Category, Description = req.Description.Trim(), Amount = req.Amount,
                VendorName = req.VendorName, ReceiptPhotoId = photoId is not null && s.ReceiptPhotos.ContainsKey(photoId) ? photoId : null,
                ExpenseDate = req.ExpenseDate ?? DateTime.UtcNow.Date, CreatedAt = DateTime.UtcNow,
            };
            s.Expenses.Add(expense);
            return Api.Ok(expense);
        }));

        api.MapPost("/shops/{shopId}/expenses/receipts", async (string shopId, HttpRequest request, HttpContext ctx) =>
        {
            if (ctx.Shop(shopId) is null) return Api.Fail("You don't have access to this shop.", StatusCodes.Status403Forbidden);
            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            if (file is null || file.Length == 0) return Api.Fail("Send the slip photo.");
            if (file.Length > 8 * 1024 * 1024) return Api.Fail("That photo is too big (8 MB at most).");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var photo = ms.ToArray();
            var text = await OcrAsync(photo);
            var read = text is null ? null : Read(text);
            var id = Guid.NewGuid().ToString("N");
            return Api.WithShop(ctx, shopId, s =>
            {
                s.ReceiptPhotos[id] = photo;
                return Api.Ok(new ReceiptScanDto
                {
                    PhotoId = id, ReceiptImageUrl = $"/api/shops/{shopId}/expenses/receipts/{id}", Read = read,
                    Message = text is null ? "The slip reader isn't available: the photo is kept, fill in the details by hand."
                        : read is null ? "Nothing could be read from this photo: the photo is kept, fill in the details by hand."
                        : "Read from the slip: " + Found(read, s.Locale.CurrencySymbol) + ". Check them before you save.",
                });
            });
        });

        api.MapGet("/shops/{shopId}/expenses/receipts/{photoId}", (string shopId, string photoId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            s.ReceiptPhotos.TryGetValue(photoId, out var photo) ? Results.File(photo, "image/jpeg") : Api.NotFound("Photo")));
    }

    /// <summary>The text tesseract reads off the photo, or null when it can't be run.</summary>
    private static async Task<string?> OcrAsync(byte[] photo)
    {
        var path = Path.Combine(Path.GetTempPath(), "slip-" + Guid.NewGuid().ToString("N"));
        await File.WriteAllBytesAsync(path, photo);
        try
        {
            using var p = Process.Start(new ProcessStartInfo("tesseract", [path, "stdout", "--psm", "4"]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            var stdout = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await p.WaitForExitAsync(timeout.Token);
            return p.ExitCode == 0 ? await stdout : "";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or OperationCanceledException) { return null; }
        finally { File.Delete(path); }
    }

    /// <summary>The fields a till slip's text shows, or null when it shows none of them.</summary>
    private static ReceiptReadDto? Read(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        static decimal? LastAmount(string line) => Amount().Matches(line) is { Count: > 0 } m
            ? decimal.Parse(m[^1].Groups[1].Value.Replace(" ", "").Replace(",", "") + "." + m[^1].Groups[2].Value, CultureInfo.InvariantCulture) : null;
        bool Has(string line, string word) => line.Contains(word, StringComparison.OrdinalIgnoreCase);
        var vatNumber = lines.Where(l => Has(l, "vat")).Select(l => VatNumber().Match(l)).FirstOrDefault(m => m.Success)?.Value;
        var read = new ReceiptReadDto
        {
            Vendor = lines.FirstOrDefault(l => l.Count(char.IsLetter) >= 3),
            VendorVatNumber = vatNumber,
            Total = lines.Where(l => Has(l, "total") && !Has(l, "sub") && !Has(l, "vat") && !Has(l, "tax")).Select(LastAmount).FirstOrDefault(a => a is not null)
                ?? lines.Where(l => Has(l, "due") || Has(l, "to pay")).Select(LastAmount).FirstOrDefault(a => a is not null),
            Vat = lines.Where(l => (Has(l, "vat") || Has(l, "tax")) && (vatNumber is null || !l.Contains(vatNumber))).Select(LastAmount).FirstOrDefault(a => a is not null),
            Date = lines.Select(SlipDate).FirstOrDefault(d => d is not null),
            Reference = lines.Select(l => Reference().Match(l)).FirstOrDefault(m => m.Success && m.Groups[1].Value.Any(char.IsDigit))?.Groups[1].Value,
        };
        return read.Total is null && read.Vat is null && read.Date is null && read.Reference is null && read.VendorVatNumber is null && read.Vendor is null ? null : read;
    }

    private static DateTime? SlipDate(string line)
    {
        var m = Date().Match(line);
        if (!m.Success) return null;
        var (y, mo, d) = m.Groups["y1"].Success
            ? (m.Groups["y1"].Value, m.Groups["m1"].Value, m.Groups["d1"].Value)
            : (m.Groups["y2"].Value, m.Groups["m2"].Value, m.Groups["d2"].Value);
        return DateTime.TryParseExact($"{y}-{int.Parse(mo):00}-{int.Parse(d):00}", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
    }

    private static string Found(ReceiptReadDto r, string symbol) => string.Join(", ", new[]
    {
        r.Vendor is null ? null : r.Vendor,
        r.Total is null ? null : $"total {symbol}{r.Total:0.00}",
        r.Vat is null ? null : $"VAT {symbol}{r.Vat:0.00}",
        r.Date is null ? null : $"dated {r.Date:yyyy-MM-dd}",
        r.Reference is null ? null : $"invoice {r.Reference}",
    }.Where(p => p is not null));

    [GeneratedRegex(@"(\d{1,3}(?:[ ,]\d{3})+|\d+)[.,](\d{2})(?!\d)")]
    private static partial Regex Amount();

    [GeneratedRegex(@"\b4\d{9}\b")]
    private static partial Regex VatNumber();

    [GeneratedRegex(@"\b(?:(?<y1>20\d{2})[-/.](?<m1>\d{1,2})[-/.](?<d1>\d{1,2})|(?<d2>\d{1,2})[-/.](?<m2>\d{1,2})[-/.](?<y2>20\d{2}))\b")]
    private static partial Regex Date();

    [GeneratedRegex(@"\b(?:inv(?:oice)?|slip|ref(?:erence)?)\s*(?:no\.?|nr\.?|number|#)?\s*[:#]?\s*([A-Z0-9][A-Z0-9-]{2,})", RegexOptions.IgnoreCase)]
    private static partial Regex Reference();
}
