/*
 * Holds default point-of-sale settings: a maximum discount of 10 percent, and scale barcodes
 * recognized by prefixes 20 through 28 and read as weight.
 */
using IxneMex.Application.Abstractions;
using IxneMex.Application.Security;
using IxneMex.Domain.Platform;
using Microsoft.EntityFrameworkCore;

namespace IxneMex.Application.Platform;

public sealed record PosSettings(decimal MaxDiscountPercent, IReadOnlyList<string> ScalePrefixes, ScaleMode ScaleMode) {
    public static PosSettings Defaults => new(10, ["20", "21", "22", "23", "24", "25", "26", "27", "28"], ScaleMode.Weight);
}
