/*
 * Tests the administration services on a fresh shop in each test: employee accounts, lockout and
 * manager cards, roles, the settings pages and the licence. Each test opens its own Shop with
 * using and drives the services that the BackOffice extensions build on it. It checks each Result
 * by Ok and ErrorKey. The licence tests move the shared test clock forward and back between calls,
 * so each EvaluateAsync sees a later or an earlier now. They give the LicenseService a unique temp
 * folder, and the finally block deletes it with everything in it.
 */
using IxneMex.Application.Licensing;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;

namespace IxneMex.Tests;

/// <summary>The administration pages (jobs 30–33), through the services as their view models call them.</summary>
public class AdminTests
{
    [Fact] // job 30
    public async Task Employee_is_created_updated_locked_out_reset_and_given_a_manager_card_that_is_revoked()
    {
        using var shop = await Shop.OpenAsync();
        // Role ids are looked up by code, so the user can be created as Cashier and then moved to
        // Manager.
        var roles = await shop.Users.RolesAsync();
        // The password is passed twice, as the entry and its confirmation. made.Value is the new
        // user's id, and every later call uses it.
        var made = await shop.Users.CreateAsync(new UserInput("sara", "Sara", roles.Single(r => r.Code == "Cashier").Id, true, "en"), "Sara1234", "Sara1234");
        Assert.True(made.Ok, made.ErrorKey);
        Assert.True((await shop.Users.UpdateAsync(made.Value, new UserInput("sara", "Sara Ali", roles.Single(r => r.Code == "Manager").Id, true, "en"))).Ok);

        // A second AuthService with its own SessionContext stands for another till, so the failed
        // sign-ins run apart from the shop's own session.
        var till = new AuthService(shop.Db, new SessionContext(), shop.Audit, shop.Clock);   // she signs in at another till
        // With MaxFailedAttempts at, say, 5, attempts 1 to 4 are plain invalid and the 5th reports
        // the lock.
        for (var i = 1; i < AuthService.MaxFailedAttempts; i++)
            Assert.Equal("err.login.invalid", (await till.SignInAsync("sara", "Wrong123")).ErrorKey);
        Assert.Equal("err.login.locked", (await till.SignInAsync("sara", "Wrong123")).ErrorKey);
        // Once the account is locked, even the right password is refused with the lock key.
        Assert.Equal("err.login.locked", (await till.SignInAsync("sara", "Sara1234")).ErrorKey);
        var row = (await shop.Users.ListAsync()).Single(u => u.Id == made.Value);
        // The list row shows the renamed user, the new role and the lock together.
        Assert.Equal(("Sara Ali", "Manager", true), (row.FullName, row.RoleCode, row.IsLocked));
        // Resetting the password lifts the lock, since the next sign-in with the new password
        // succeeds.
        Assert.True((await shop.Users.ResetPasswordAsync(made.Value, "Sara5678", "Sara5678")).Ok);
        Assert.True((await till.SignInAsync("sara", "Sara5678")).Ok);

        // The card takes a UID, a PIN with its confirmation, and a label.
        var card = await shop.Cards.RegisterAsync(made.Value, "04:a1:b2:c3", "1234", "1234", "Sara's card");
        Assert.True(card.Ok, card.ErrorKey);
        Assert.True((await shop.Cards.RevokeAsync(card.Value)).Ok);
        var listed = Assert.Single(await shop.Cards.ListAsync(made.Value));
        // Revoking stamps RevokedAtUtc with the test clock's now, which is why the exact clock
        // value can be compared.
        Assert.Equal((false, shop.Clock.UtcNow), (listed.IsActive, listed.RevokedAtUtc));
    }

    [Fact] // job 31
    public async Task Roles_are_saved_and_deleted_and_the_administrator_role_stays_locked()
    {
        using var shop = await Shop.OpenAsync();
        // A null id means a new role. The second save passes the returned id and narrows the
        // permissions to one.
        var saved = await shop.Roles.SaveAsync(new RoleInput(null, "أمين مخزن", "Storekeeper", ["stock.view", "stock.adjust"]));
        Assert.True(saved.Ok, saved.ErrorKey);
        Assert.True((await shop.Roles.SaveAsync(new RoleInput(saved.Value, "أمين مخزن", "Storekeeper", ["stock.view"]))).Ok);
        var role = (await shop.Roles.ListAsync()).Single(r => r.Id == saved.Value);
        // The service generates the code rather than taking it from the input, and the first
        // custom role becomes Custom1.
        Assert.Equal("Custom1", role.Code);
        Assert.Equal(["stock.view"], role.Permissions);

        // The administrator role is the one listed as locked. Editing it and deleting it are both
        // refused, each with its own key.
        var admin = (await shop.Roles.ListAsync()).Single(r => r.IsLocked);
        Assert.Equal("err.role.adminLocked", (await shop.Roles.SaveAsync(new RoleInput(admin.Id, admin.NameAr, admin.NameEn, ["stock.view"]))).ErrorKey);
        Assert.Equal("err.role.system", (await shop.Roles.DeleteAsync(admin.Id)).ErrorKey);
        Assert.True((await shop.Roles.DeleteAsync(saved.Value)).Ok);
        Assert.DoesNotContain(await shop.Roles.ListAsync(), r => r.Id == saved.Value);
    }

    [Fact] // job 32
    public async Task Settings_keep_the_store_own_password_pos_options_approval_rules_and_hardware_and_audit_the_drawer()
    {
        using var shop = await Shop.OpenAsync();
        var store = new StoreSettings("متجري", "My shop", "555", "Street 1", "SAR", "en", false);
        Assert.True((await shop.Settings.SaveStoreAsync(store)).Ok);
        // The whole value is compared with the one read back, so every field must survive the
        // save.
        Assert.Equal(store, await shop.Settings.GetStoreAsync());
        // Changing the admin's own password needs the current one. Signing in with the new one
        // proves it was stored.
        Assert.True((await shop.Auth.ChangeOwnPasswordAsync(Shop.AdminPassword, "NewPass99", "NewPass99")).Ok);
        Assert.True((await shop.Auth.SignInAsync("admin", "NewPass99")).Ok);

        // 12.5 is the maximum discount percent. The prefix list is checked apart from the other
        // two fields so that it is compared by content.
        Assert.True((await shop.PosSettings.SaveAsync(new PosSettings(12.5m, ["21", "22"], ScaleMode.Price))).Ok);
        var pos = await shop.PosSettings.GetAsync();
        Assert.Equal((12.5m, ScaleMode.Price), (pos.MaxDiscountPercent, pos.ScaleMode));
        Assert.Equal(["21", "22"], pos.ScalePrefixes);
        var rules = new AuthRules(false, true, false, true, false);
        Assert.True((await shop.AuthRules.SaveAsync(rules)).Ok);
        Assert.Equal(rules, await shop.AuthRules.GetAsync());
        var hardware = new HardwareSettings(PrinterMode.EscPos, "POS-80", 58, false, "شكرا", "Thanks");
        Assert.True((await shop.Hardware.SaveAsync(hardware)).Ok);
        Assert.Equal(hardware, await shop.Hardware.GetAsync());
        // The drawer audit is read back as the single most recent entry, with the action
        // drawer.opened and the entity id T1.
        await shop.Hardware.AuditDrawerAsync("test from settings", null);
        var last = (await shop.Audit.RecentAsync(1))[0];
        Assert.Equal(("drawer.opened", "T1", "test from settings"), (last.Action, last.EntityId, last.Details));
    }

    [Fact] // job 33
    public async Task Licence_runs_its_trial_then_ends_it_reads_a_wrong_machine_and_a_clock_moved_back_and_refuses_a_bad_key()
    {
        using var shop = await Shop.OpenAsync();
        // A unique folder under the temp path keeps each run's licence file apart from other runs.
        var folder = Path.Combine(Path.GetTempPath(), $"ixnemex-lic-{Guid.NewGuid():N}");
        // The service is built on the shop's shared clock, so moving shop.Clock moves the
        // service's now.
        var license = new LicenseService(shop.Db, shop.Session, shop.Audit, shop.Clock, "ABCD-1234-EF56-7890", folder);
        try
        {
            var trial = await license.EvaluateAsync();
            Assert.Equal((LicenseState.Trial, LicenseRules.TrialDays, true), (trial.State, trial.DaysLeft, trial.CanSell));
            // Moving exactly TrialDays ahead ends the trial, and selling stops.
            shop.Clock.UtcNow = shop.Clock.UtcNow.AddDays(LicenseRules.TrialDays);
            var ended = await license.EvaluateAsync();
            Assert.Equal((LicenseState.TrialEnded, false), (ended.State, ended.CanSell));
            // Going back 3 days from the last evaluated time is reported as ClockBack.
            shop.Clock.UtcNow = shop.Clock.UtcNow.AddDays(-3);
            Assert.Equal(LicenseState.ClockBack, (await license.EvaluateAsync()).State);

            // A made-up key is refused with err.license.invalid.
            Assert.Equal("err.license.invalid", (await license.ActivateAsync("eyJJZCI6IngifQ.c2lnbmF0dXJl")).ErrorKey);
            var other = new LicenseData("L-1", "Shop", "Co", "FFFF-0000-1111-2222", shop.Today, shop.Today.AddYears(1), false);
            // LicenseRules.Evaluate is static and is called directly here. A licence issued for
            // another machine code is WrongMachine even though its dates cover today.
            Assert.Equal(LicenseState.WrongMachine, LicenseRules.Evaluate(other, license.MachineCode, shop.Today, shop.Today, null).State);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task Licence_trial_survives_clearing_either_store_and_an_ended_licence_sells_only_through_its_grace_days()
    {
        using var shop = await Shop.OpenAsync();
        var folder = Path.Combine(Path.GetTempPath(), $"ixnemex-lic-{Guid.NewGuid():N}");
        var license = new LicenseService(shop.Db, shop.Session, shop.Audit, shop.Clock, "ABCD-1234-EF56-7890", folder);
        try
        {
            // The first evaluation starts the trial. Five days later the two stores are cleared
            // one at a time.
            await license.EvaluateAsync();
            shop.Clock.UtcNow = shop.Clock.UtcNow.AddDays(5);
            await using (var db = shop.Db.CreateContext())
            {
                // Every setting whose key starts with license. is removed. The days left still
                // read TrialDays − 5, so clearing this store alone does not restart the trial.
                db.Settings.RemoveRange(db.Settings.Where(s => s.Key.StartsWith("license.")));
                await db.SaveChangesAsync();
            }
            Assert.Equal(LicenseRules.TrialDays - 5, (await license.EvaluateAsync()).DaysLeft);
            // license.dat in the service's folder is the other store. Deleting it still leaves
            // TrialDays − 5.
            File.Delete(Path.Combine(folder, "license.dat"));
            Assert.Equal(LicenseRules.TrialDays - 5, (await license.EvaluateAsync()).DaysLeft);
        }
        finally { Directory.Delete(folder, true); }

        // Builds a one-year licence for this machine that ended the given number of days ago and
        // evaluates it at today.
        LicenseEvaluation EndedDaysAgo(int days) => LicenseRules.Evaluate(new LicenseData("L-1", "Shop", "Co", license.MachineCode,
            shop.Today.AddYears(-1), shop.Today.AddDays(-days), false), license.MachineCode, shop.Today, shop.Today.AddYears(-1), null);
        // A licence that ended exactly GraceDays ago is still in Grace and can sell. One more day
        // makes it Expired, and selling stops.
        Assert.Equal((LicenseState.Grace, true), (EndedDaysAgo(LicenseRules.GraceDays).State, EndedDaysAgo(LicenseRules.GraceDays).CanSell));
        Assert.Equal((LicenseState.Expired, false), (EndedDaysAgo(LicenseRules.GraceDays + 1).State, EndedDaysAgo(LicenseRules.GraceDays + 1).CanSell));
    }
}
