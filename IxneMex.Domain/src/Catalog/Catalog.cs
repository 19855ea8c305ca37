/*
 * Holds the catalog records and the rules for barcodes. A Product must have a unit, set by UnitId
 * and the Unit reference, while its category, tax rate and supplier are optional ids. Variants,
 * barcodes and images point back to their product by ProductId. Internal builds the store's
 * barcodes with CheckDigit, and IsValid tests any 13-digit numeric code with the same method.
 */
namespace IxneMex.Domain.Catalog;

public class Category
{
    public int Id { get; set; }
    public int? ParentId { get; set; }
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    /// <summary>"#RRGGBB", or null.</summary>
    public string? Color { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public class Unit
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string? NameEn { get; set; }
    public bool AllowsDecimal { get; set; }
    public bool IsSystem { get; set; }
}

public class TaxRate
{
    public int Id { get; set; }
    public string NameAr { get; set; } = "";
    public string? NameEn { get; set; }
    public decimal Percent { get; set; }
    public bool IsInclusive { get; set; }
    public bool IsActive { get; set; } = true;
}

public enum TrackingType { None = 0, Serial, Batch }

public class Product
{
    public int Id { get; set; }
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string Sku { get; set; } = "";
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    public int UnitId { get; set; }
    /// <summary>
    /// null! leaves the property null when the object is built, even though its type says it is
    /// never null; it must be set or loaded before it is read.
    /// </summary>
    public Unit Unit { get; set; } = null!;
    public int? TaxRateId { get; set; }
    public TaxRate? TaxRate { get; set; }
    public int? SupplierId { get; set; }
    public decimal Cost { get; set; }
    public decimal Price { get; set; }
    public decimal MinStock { get; set; }
    public TrackingType Tracking { get; set; }
    public bool TrackStock { get; set; } = true;
    public bool IsWeighed { get; set; }
    public int? Plu { get; set; }
    public int? WarrantyMonths { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
    public byte[] RowVersion { get; set; } = [];
    public List<ProductVariant> Variants { get; set; } = [];
    public List<ProductBarcode> Barcodes { get; set; } = [];
}

public class ProductVariant
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string? Size { get; set; }
    public string? Color { get; set; }
    public string? Model { get; set; }
    public string Sku { get; set; } = "";
    public decimal? Price { get; set; }
    public bool IsActive { get; set; } = true;
}

public class ProductBarcode
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string Code { get; set; } = "";
    public int? VariantId { get; set; }
    public int UnitId { get; set; }
    public decimal Factor { get; set; } = 1;
    public decimal? Price { get; set; }
}

public class ProductImage
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public byte[] Data { get; set; } = [];
}

/// <summary>Barcode rules: EAN-13 check digits, and the store's own internal codes.</summary>
public static class Barcodes
{
    /// <summary>The EAN-13 check digit of twelve digits.</summary>
    public static int CheckDigit(string digits12)
    {
        // Weights the digits 1, 3, 1, 3 … from the left, adds them up and returns what brings the
        // sum to the next multiple of ten. Only the first twelve characters are read, so a full
        // 13-character code can be passed as it is. The characters must be ASCII digits, and a
        // string shorter than twelve throws.
        var sum = 0;
        for (var i = 0; i < 12; i++)
            sum += (digits12[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The outer % 10 turns a sum that is already a multiple of ten into 0 rather than 10.
        // Example: 290000000005 sums to 2 + 9×3 + 5×3 = 44, so the digit is (10 − 4) % 10 = 6.
        return (10 - sum % 10) % 10;
    }

    /// <summary>The n-th internal code: an EAN-13 in the in-store range 29.</summary>
    public static string Internal(long n)
    {
        // Pads n to ten digits after the two-digit prefix, which gives twelve digits: n = 5 gives
        // 290000000005. The code stays 13 digits long only while n is between 0 and 9,999,999,999.
        var core = "29" + n.ToString("D10");
        // With the check digit appended, the code passes IsValid's 13-digit rule; the example
        // becomes 2900000000056.
        return core + CheckDigit(core);
    }

    /// <summary>1 to 40 visible characters; a 13-digit code must carry its EAN-13 check digit.</summary>
    public static bool IsValid(string code)
        => code.Length is > 0 and <= 40 && code.All(c => c > ' ' && c < 127)
           && (code.Length != 13 || !code.All(char.IsAsciiDigit) || CheckDigit(code) == code[12] - '0');
}
