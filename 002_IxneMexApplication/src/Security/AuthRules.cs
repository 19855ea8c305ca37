/*
 * Maps each sensitive till permission string to a flag saying whether it needs a manager override,
 * and Defaults turns every flag on.
 */
namespace IxneMex.Application.Security;

/// <summary>
/// Any permission not listed in Requires gets true, so unknown actions always need an override.
/// </summary>
public sealed record AuthRules(
    bool Returns, bool Voids, bool PriceChanges, bool LargeDiscounts, bool DrawerOpen)
{
    public static AuthRules Defaults => new(true, true, true, true, true);

    /// <summary>Manager override is needed for the action?</summary>
    public bool Requires(string permission) => permission switch
    {
        "return.approve"       => Returns,
        "sale.void"            => Voids,
        "pos.price.change"     => PriceChanges,
        "pos.discount.large"   => LargeDiscounts,
        "drawer.open"          => DrawerOpen,
        _                       => true,
    };
}
