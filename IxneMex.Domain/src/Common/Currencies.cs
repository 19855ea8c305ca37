namespace IxneMex.Domain.Common;

/// <summary>A currency the store can trade in: its code, how many decimals it keeps, and its symbols.</summary>
public sealed record CurrencyInfo(string Code, int Decimals, string SymbolAr, string SymbolEn);

public static class Currencies
{
    public static readonly CurrencyInfo KWD = new("KWD", 3, "د.ك", "KD");

    public static readonly IReadOnlyList<CurrencyInfo> All =
    [
        KWD,
        new("SAR", 2, "ر.س", "SR"),
        new("AED", 2, "د.إ", "AED"),
        new("QAR", 2, "ر.ق", "QR"),
        new("BHD", 3, "د.ب", "BD"),
        new("OMR", 3, "ر.ع", "OMR"),
        new("USD", 2, "$", "$"),
    ];

    /// <summary>Never null: an unknown code falls back to KWD.</summary>
    public static CurrencyInfo Get(string? code) => All.FirstOrDefault(c => c.Code == code) ?? KWD;
}
