/*
 * Walks the first start of the program end to end on a fresh database. It seeds roles, sets up the
 * store with a password-confirmation check and signs in. It then registers the till, opens a shift
 * and makes one cash sale. Each step relies on the state the previous one left in the shared
 * session.
 */
using IxneMex.Application.Inventory;
using IxneMex.Application.Platform;
using IxneMex.Application.Sales;
using IxneMex.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace IxneMex.Tests;

public class StartPathTests
{
    [Fact]
    public async Task First_start_sets_up_the_store_signs_in_registers_the_till_and_sells()
    {
        using var shop = new Shop();
        await using (var db = shop.Db.Create()) await RoleSeeder.EnsureAsync(db);   // as DatabaseInitializer runs it
        Assert.True(await shop.Setup.IsRequiredAsync());

        var store = new StoreSettings("متجر", "Shop", "", "", "KWD", "ar", true);
        // A confirmation that differs from the password is refused, and setup stays required.
        var mismatch = await shop.Setup.CompleteAsync(new SetupRequest(store, "Admin", "admin", Shop.AdminPassword, "Other123"));
        Assert.Equal("err.password.mismatch", mismatch.ErrorKey);
        Assert.True((await shop.Setup.CompleteAsync(new SetupRequest(store, "Admin", "admin", Shop.AdminPassword, Shop.AdminPassword))).Ok);
        Assert.False(await shop.Setup.IsRequiredAsync());

        Assert.Equal("err.login.invalid", (await shop.Auth.SignInAsync("admin", "Wrong123")).ErrorKey);
        Assert.True((await shop.Auth.SignInAsync("admin", Shop.AdminPassword)).Ok);
        Assert.Equal("Administrator", shop.Session.User!.RoleCode);

        // The first registered machine gets code T1; the session keeps it, and it later prefixes
        // sale numbers.
        Assert.Equal("T1", await shop.Terminals.EnsureThisTerminalAsync("TILL-1"));
        Assert.Equal("T1", shop.Session.TerminalCode);

        var id = await shop.ProductAsync("TEA", 1.5m);
        Assert.True((await shop.Shifts.OpenAsync(10)).Ok);
        var catalog = new PosCatalog(shop.Db, shop.PosSettings);
        await catalog.LoadAsync();
        var cart = new Cart();
        Assert.True(cart.Add(catalog.Lookup("TEA"), 2, null).Ok);

        // Two teas at 1.5 make 3.000. Paying 5 in cash leaves 2 change, and the first sale at T1
        // is numbered T1-000001.
        var sale = await shop.Sales.CompleteAsync(cart, [new PaymentInput(PaymentMethod.Cash, 5, null)]);

        Assert.True(sale.Ok, sale.ErrorKey);
        Assert.Equal("T1-000001", sale.Value!.Number);
        Assert.Equal(2m, sale.Value.Change);
        await using var check = shop.Db.Create();
        // Nothing was ever received, so selling 2 leaves on-hand at −2, summed over all balance
        // rows of the product.
        Assert.Equal(-2m, await check.StockBalances.Where(b => b.ProductId == id).SumAsync(b => b.OnHand));
    }
}
