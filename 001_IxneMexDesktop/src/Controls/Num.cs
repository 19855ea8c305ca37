using System.Globalization;

namespace IxneMex.Desktop.Controls;

/// <summary>Numbers as the screens show and read them: invariant digits, money in the shop's three decimals, a fourth where a cost has one.</summary>
public static class Num
{
    public static string Money(decimal v) => v.ToString("#,0.000#", CultureInfo.InvariantCulture);

    /// <summary>A quantity without trailing zeros: 2 → "2", 1.250 → "1.25".</summary>
    public static string Qty(decimal v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    public static bool TryParse(string? text, out decimal value) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>A blank field is a valid "no value" (null).</summary>
    public static bool TryParseOptional(string? text, out decimal? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!TryParse(text, out var v)) return false;
        value = v;
        return true;
    }
}

/// <summary>Stored UTC times shown in local time.</summary>
public static class Format
{
    public static string Local(DateTime utc) =>
        utc.ToLocalTime().ToString("dd-MM-yyyy  HH:mm", CultureInfo.InvariantCulture);

    public static string Local(DateTime? utc) => utc is { } t ? Local(t) : "";
}
