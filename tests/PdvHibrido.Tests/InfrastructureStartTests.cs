/*
 * Starts the full application over a SQLite database through the TestApp helper. It checks what a
 * new install seeds, the login and permission rules, password recovery and license state. Two
 * facts reuse one temp folder across two starts, proving that seeding runs only once and that
 * changes made by the first start survive the second. The facts go through the same services the
 * screens use. Where a rule is visible only in stored rows, they read the tables directly through
 * a DbContext factory.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.License;
using PdvHibrido.Core.Security;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Tests;

public class InfrastructureStartTests
{
    [Fact]
    public async Task New_database_is_created_seeded_and_starts_again()
    {
        // A shared folder lets the second start open the database the first one created.
        var folder = Directory.CreateTempSubdirectory("pdv-test-").FullName;
        await using (var first = await TestApp.StartAsync(signIn: false, folder: folder))
        {
            await using var db = await first.Get<IDbContextFactory<PdvDbContext>>().CreateDbContextAsync();
            Assert.True(await db.Users.AnyAsync(u => u.Email == TestApp.AdminEmail));
            Assert.True(await db.Roles.AnyAsync() && await db.Permissions.AnyAsync() && await db.RolePermissions.AnyAsync());
            // The seeded default customer holds code 1, which is why customers created later start
            // at 2.
            Assert.Equal("Consumidor Final", (await db.Customers.SingleAsync(c => c.Codigo == 1)).Nome);
            Assert.True(await db.PaymentMethods.AnyAsync());
            Assert.True(await db.SystemParameters.AnyAsync(p => p.Id == 1));
            Assert.True(await db.StockReasons.AnyAsync(r => r.Code == "LOSS"));
            // The schema version row is compared as a string.
            Assert.Equal("22", (await db.AppMeta.SingleAsync(m => m.Key == "schema_version")).Value);
            // The admin's e-mail is changed, so the restart must not seed another default admin.
            Assert.True((await first.LoginAsync(TestApp.AdminEmail, TestApp.AdminPassword)).Success);
            // Single works because a new database holds only the seeded admin.
            var admin = await db.Users.SingleAsync();
            Assert.True((await first.Get<IUserAdminService>().UpdateAsync(admin.Id, admin.Name, "dono@padaria.local", UserRole.Admin)).Success);
        }

        await using var second = await TestApp.StartAsync(signIn: false, folder: folder);
        // The old e-mail now fails, so no second default admin was seeded on restart.
        Assert.False((await second.LoginAsync(TestApp.AdminEmail, TestApp.AdminPassword)).Success);
        await using var again = await second.Get<IDbContextFactory<PdvDbContext>>().CreateDbContextAsync();
        // Both counts stay at 1, which shows seeding did not run again.
        Assert.Equal(1, await again.Users.CountAsync());
        Assert.Equal(1, await again.Customers.CountAsync());
        // The services are disposed before the folder, which holds the database file, is deleted.
        await second.Services.DisposeAsync();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Admin_logs_in_and_a_wrong_password_is_refused()
    {
        await using var app = await TestApp.StartAsync(signIn: false);

        var wrong = await app.LoginAsync(TestApp.AdminEmail, "errada");
        Assert.False(wrong.Success);
        // A refused login leaves the session unauthenticated.
        Assert.False(app.Get<SessionManager>().IsAuthenticated);

        var ok = await app.LoginAsync(TestApp.AdminEmail, TestApp.AdminPassword);
        Assert.True(ok.Success);
        Assert.True(app.Get<AuthSession>().CanAccessSecurity);
        Assert.True(app.Get<SessionManager>().HasPermission(PermissionCodes.Security.ManageUsers));
    }

    [Fact]
    public async Task Cashier_created_by_admin_logs_in_with_the_permissions_of_its_role()
    {
        await using var app = await TestApp.StartAsync();
        // The cashier is created through IUserAdminService with the Caixa role, then logs in with
        // its own password.
        var created = await app.Get<IUserAdminService>().CreateAsync("Ana Caixa", "ana@padaria.local", "senha-ana-1", UserRole.Caixa);
        Assert.True(created.Success, created.Message);

        // Logging in as the new user replaces the session user, and the checks below read that
        // session.
        Assert.True((await app.LoginAsync("ana@padaria.local", "senha-ana-1")).Success);
        var session = app.Get<SessionManager>();
        Assert.Contains(UserRoleCodes.Caixa, session.User!.RoleCodes);
        Assert.True(session.HasPermission(PermissionCodes.Sales.Sell));
        // The Caixa role can sell but cannot manage users or open settings.
        Assert.False(session.HasPermission(PermissionCodes.Security.ManageUsers));
        Assert.False(app.Get<AuthSession>().CanAccessSettings);
    }

    [Fact]
    public async Task Permission_admin_changes_what_a_role_may_do_and_a_restart_keeps_it()
    {
        var folder = Directory.CreateTempSubdirectory("pdv-test-").FullName;
        int caixaId;
        await using (var app = await TestApp.StartAsync(folder: folder))
        {
            var admin = app.Get<IPermissionAdminService>();
            // The role id is kept outside the block so the second start can ask for the same role.
            caixaId = (await admin.ListRolesAsync()).Single(r => r.Code == UserRoleCodes.Caixa).Id;
            var before = await admin.GetRolePermissionCodesAsync(caixaId);
            Assert.Contains(PermissionCodes.Sales.Sell, before);

            // An unknown permission code is passed on purpose; the next check shows it is dropped
            // and only the withdrawal permission remains.
            await admin.SetRolePermissionsAsync(caixaId, new[] { PermissionCodes.Cash.Withdraw, "nao.existe" });

            Assert.Equal(new[] { PermissionCodes.Cash.Withdraw }, await admin.GetRolePermissionCodesAsync(caixaId));
        }

        await using var again = await TestApp.StartAsync(folder: folder);
        // The same list comes back after a restart, so the change was saved to the database.
        Assert.Equal(new[] { PermissionCodes.Cash.Withdraw }, await again.Get<IPermissionAdminService>().GetRolePermissionCodesAsync(caixaId));
        await again.Services.DisposeAsync();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Password_recovery_refuses_a_wrong_unlock_code_and_resets_with_the_right_one()
    {
        await using var app = await TestApp.StartAsync(signIn: false);
        var recovery = app.Get<IPasswordRecoveryService>();
        var machine = recovery.CurrentMachineCode();
        // The correct code is computed from this machine's code and the current time.
        var right = PasswordRecoveryCodes.UnlockCode(machine, DateTimeOffset.UtcNow);
        // Swapping the first character between A and B gives a code that always differs from the
        // right one.
        var wrong = (right[0] == 'A' ? 'B' : 'A') + right[1..];

        Assert.False((await recovery.ResetAdminPasswordAsync(TestApp.AdminEmail, wrong, "senha-errada-1")).Success);
        Assert.True((await recovery.ResetAdminPasswordAsync(TestApp.AdminEmail, right, "nova-senha-1")).Success);
        // The old password stops working once the reset succeeds.
        Assert.False((await app.LoginAsync(TestApp.AdminEmail, TestApp.AdminPassword)).Success);
        Assert.True((await app.LoginAsync(TestApp.AdminEmail, "nova-senha-1")).Success);

        await using var db = await app.Get<IDbContextFactory<PdvDbContext>>().CreateDbContextAsync();
        // Exactly one PasswordReset audit row must exist; it records the user id as a string and
        // stores no new values.
        var reset = await db.AuditLogs.SingleAsync(x => x.Action == "PasswordReset");
        Assert.Equal((app.UserId.ToString(), null), (reset.EntityId, reset.NewValuesJson));
    }

    [Fact]
    public async Task Fresh_install_is_not_activated_and_does_not_block_login()
    {
        await using var app = await TestApp.StartAsync();
        var evaluation = await app.Get<ILicenseService>().EvaluateForLoginAsync();

        // A fresh install reports not_activated and is not allowed, yet login still proceeds.
        Assert.Equal("not_activated", evaluation.Code);
        Assert.False(evaluation.Allowed);
        Assert.False(evaluation.BlocksLogin);
    }
}
