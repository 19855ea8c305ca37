/*
 * Builds CSV rows whose cells are quoted when needed and kept from being read as spreadsheet
 * formulas.
 */
using System.Globalization;

namespace IxneMex.Application.Common;

public static class Csv
{
    public static string Cell(string? value)
    {
        var s = value ?? "";
        // Text starting with =, +, -, @, tab or CR gets a leading apostrophe, but numbers such as
        // "-3.5" are left alone.
        if (s.Length > 0 && (s[0] == '=' || s[0] == '+' || s[0] == '-' || s[0] == '@' || s[0] == '\t' || s[0] == '\r') && !IsNumber(s))
            s = "'" + s;
        return s.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    public static string Row(IEnumerable<string> cells) => string.Join(",", cells.Select(Cell));

    private static bool IsNumber(string s) => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
}
