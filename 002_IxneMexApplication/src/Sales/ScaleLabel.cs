/*
 * Reads and builds 13-digit scale barcodes. TryParse checks the digits, a configured two-character
 * prefix and the check digit, then splits out the item number and a value in thousandths. Build
 * assembles the same layout.
 */
using IxneMex.Application.Platform;
using IxneMex.Domain.Catalog;

namespace IxneMex.Application.Sales;

/// <summary>
/// A scale's own barcode: prefix + pluCode(5) + value(5) + check
/// digit. The value is in thousandths: the weight in grams, or the
/// price, according to the configured mode.
/// </summary>
public sealed record ScaleReading(int Plu, decimal? WeightKg, decimal? Price);

public static class ScaleLabel
{
    /// <summary>
    /// Recognises a factory label against the configured scale
    /// prefixes. False — not a scale code, or the check digit fails.
    /// </summary>
    public static bool TryParse(string code, PosSettings settings,
        out ScaleReading? reading)
    {
        reading = null;
        // Only 13 ASCII digits pass, so the fixed slices and int.Parse calls below cannot fail.
        if (code.Length != 13 || !code.All(char.IsAsciiDigit))
            return false;
        if (!settings.ScalePrefixes.Contains(code[..2]))
            return false;

        // The thirteenth digit, converted from its char, must equal the check digit computed over
        // the first twelve.
        if (Barcodes.CheckDigit(code[..12]) != code[12] - '0')
            return false;

        var plu = int.Parse(code.Substring(2, 5));
        var value = int.Parse(code.Substring(7, 5));
        if (plu == 0 || value == 0)
            return false;

        // For example, a value of 01250 gives 1.25. That is 1.25 kg in weight mode, or a price of
        // 1.25 otherwise, and the unused field stays null.
        reading = settings.ScaleMode == ScaleMode.Weight
            ? new ScaleReading(plu, value / 1000m, null)
            : new ScaleReading(plu, null, value / 1000m);
        return true;
    }

    /// <summary>
    /// The inverse for tests and seeding: prefix, plu and the value
    /// (in thousandths) become a scale barcode with its check digit.
    /// </summary>
    public static string Build(string prefix, int plu, int value)
    {
        // D5 pads each number to five digits, so plu 42 becomes 00042.
        var core = prefix + plu.ToString("D5") + value.ToString("D5");
        return core + Barcodes.CheckDigit(core);
    }
}
