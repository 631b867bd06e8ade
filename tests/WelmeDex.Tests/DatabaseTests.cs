/*
 * Checks a fresh scratch database: the seeded administrator's sign-in, salted password storage
 * with a one-time upgrade from a legacy hash, a second migrator run on an existing file, and zone
 * and table ordering. xUnit creates a new class instance for each test, so each test gets its own
 * database and disposes it afterwards.
 */
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Repositories;

namespace WelmeDex.Tests;

public sealed class DatabaseTests : IDisposable
{
    private readonly ScratchDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void NewDatabaseSignsInTheSeededAdminAndRefusesAWrongPassword()
    {
        var users = new UserRepository(_db.Factory);

        // The seeded administrator signs in with an empty password and holds the settings
        // permission.
        var admin = users.Authenticate("Admin", string.Empty);

        Assert.NotNull(admin);
        Assert.True(admin!.IsAdmin);
        Assert.True(admin.HasPermission("WELMEDEX_SETTINGS_ACCESS"));
        Assert.Null(users.Authenticate("Admin", "sai-mat-khau"));
    }

    [Fact]
    public void PasswordsAreStoredSaltedAndAnOldMd5PasswordSignsInAndIsStoredAgainSalted()
    {
        var users = new UserRepository(_db.Factory);
        users.AddUser(new AppUser { Username = "thungan1", DisplayName = "Thu ngân 1" }, "1234");
        users.AddUser(new AppUser { Username = "thungan2", DisplayName = "Thu ngân 2" }, "1234");
        // Counting distinct values shows the salting: two users with the same password still have
        // to get two different PBKDF2 hashes.
        const string saltedAndDistinct = "SELECT COUNT(DISTINCT MATKHAU) FROM SUSER WHERE MATKHAU STARTING WITH 'PBKDF2$'";

        Assert.Equal(2, Convert.ToInt32(_db.Scalar(saltedAndDistinct)));
        Assert.Equal("Thu ngân 1", users.Authenticate("thungan1", "1234")?.DisplayName);
        Assert.Null(users.Authenticate("thungan1", "4321"));

        // A password kept as MD5 hex before salted hashes signs in once and is then stored salted.
        _db.Scalar("UPDATE SUSER SET MATKHAU = '81DC9BDB52D04DC20036DBD8313ED055' WHERE TENDANGNHAP = 'thungan2'");
        // The legacy hash signs in, and afterwards the count of distinct salted hashes is back to
        // two. That shows the user's row was rewritten in salted form, and the second sign-in
        // confirms it still works.
        Assert.Equal("Thu ngân 2", users.Authenticate("thungan2", "1234")?.DisplayName);
        Assert.Equal(2, Convert.ToInt32(_db.Scalar(saltedAndDistinct)));
        Assert.NotNull(users.Authenticate("thungan2", "1234"));
    }

    [Fact]
    public void MigratorRunsAgainOnAnExistingDatabase()
    {
        DatabaseRuntimeMigrator.Ensure(_db.DatabasePath);

        // Running the migrator a second time must not seed the administrator again, so only one
        // user remains.
        Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM SUSER")));
    }

    [Fact]
    public void ZonesAndTablesAreAddedListedAndReordered()
    {
        var zones = new ZoneRepository(_db.Factory);
        var tables = new TableRepository(_db.Factory);
        zones.AddZone(new Zone { Name = "Tầng 1" });
        zones.AddZone(new Zone { Name = "Sân vườn" });
        var added = zones.GetAll();
        var garden = added.Single(zone => zone.Name == "Sân vườn");
        var floor = added.Single(zone => zone.Name == "Tầng 1");

        tables.AddTable(new Table { Name = "Bàn 1", ZoneId = floor.Id });
        tables.AddTable(new Table { Name = "Bàn 2", ZoneId = floor.Id });
        // Eleven zones saved against name order, so positions 10 and 11 must sort after 2.
        for (var i = 1; i <= 9; i++)
        {
            zones.AddZone(new Zone { Name = $"Khu {i}" });
        }
        var saved = zones.GetAll().OrderByDescending(zone => zone.Name).ToList();
        // The names in descending order are saved as positions, and GetAll has to return the zones
        // in that saved order instead of by name.
        zones.SaveZoneOrder(saved.Select(zone => zone.ExternalId).ToList());

        Assert.Equal(saved.Select(zone => zone.Name), zones.GetAll().Select(zone => zone.Name));
        Assert.Equal(["Bàn 1", "Bàn 2"], tables.GetByZone(floor.Id).Select(table => table.Name).Order());
        // HasTables tells the zone with tables apart from the zone without any.
        Assert.True(zones.HasTables(floor.Id));
        Assert.False(zones.HasTables(garden.Id));
        Assert.Equal(2, tables.GetSummariesByZone(floor.ExternalId).Count);
    }
}
