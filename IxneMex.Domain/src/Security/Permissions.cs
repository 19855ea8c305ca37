namespace IxneMex.Domain.Security;

/// <summary>The permission keys a role can hold, and the defaults of the system roles.</summary>
public static class Permissions
{
    private static readonly string[] Cashier = ["pos.sell", "pos.hold"];

    private static readonly string[] Supervisor =
        [.. Cashier, "pos.discount.large", "pos.price.change", "sale.void", "return.approve", "drawer.open",
         "shift.manage", "stock.view"];

    private static readonly string[] Manager =
        [.. Supervisor, "products.manage", "stock.adjust", "purchases.manage", "expenses.manage", "reports.view",
         "audit.view"];

    public static readonly IReadOnlyList<string> All = [.. Manager, "users.manage", "settings.manage", "backup.manage"];

    /// <summary>Permissions added after the first release, with the version that added them.</summary>
    public static readonly IReadOnlyList<(int Version, string Permission)> Added = [(2, "drawer.open")];

    public static IReadOnlyList<string> DefaultsFor(string roleCode) => roleCode switch
    {
        "Cashier" => Cashier,
        "Supervisor" => Supervisor,
        "Manager" => Manager,
        "Administrator" => All,
        _ => [],
    };
}
