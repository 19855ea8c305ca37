/*
 * Names how a product lookup by code ended: a match, no match, or a match that still needs a
 * variant or a weight.
 */
namespace IxneMex.Application.Sales;

/// <summary>
/// The four things a lookup can end with.
/// </summary>
public enum LookupStatus
{
    Found,

    /// <summary>Nothing was found.</summary>
    NotFound,

    /// <summary>The code stands for a product with sizes, and did not say which one.</summary>
    NeedsVariant,

    /// <summary>The code stands for a product sold by weight, and carried no weight.</summary>
    NeedsWeight,
}
