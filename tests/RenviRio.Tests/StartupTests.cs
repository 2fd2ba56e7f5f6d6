/*
 * Checks the start-up path against a fresh database from TestDatabase. The schema step must create
 * every table, one licence row and the admin user, and a second run must change none of these.
 * UserRepository and Database.AuthenticateUserAsync must accept and reject the same passwords. The
 * last test adds, changes and removes a user through the repository.
 */
using System.Threading.Tasks;
using RenviRio.Models;
using Xunit;

namespace RenviRio.Tests
{
    public class StartupTests : TestDatabase
    {
        [Fact]
        public async Task SchemaStepCreatesEveryTableAdminAndOneLicenceRowWithoutDate()
        {
            string[] tables =
            {
                "Categories", "Stock", "Suppliers", "Users", "license_block", "Notes", "Sales", "Debts",
                "Transactions", "CostItems", "Clients", "Organizations", "PreordersGeneral", "PreorderDetails",
                "ShopRequisites", "PriceSettings", "SupplierOrders", "OrderItems", "ExchangeTransactions"
            };
            foreach (var table in tables)
            {
                // Each name is put straight into the query text. sqlite_master lists each table
                // once, so a count of 1 means the schema step created it. ExecuteScalar returns
                // COUNT(*) as a long, hence 1L.
                Assert.Equal(1L, Scalar($"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '{table}'"));
            }

            string machineId = (string)Scalar("SELECT machine_id FROM license_block WHERE id = 1");
            Assert.False(string.IsNullOrWhiteSpace(machineId));
            // ExecuteScalar gives DBNull, not null, for a NULL column, so this shows the licence
            // row starts with no block date.
            Assert.IsType<System.DBNull>(Scalar("SELECT blocked_until FROM license_block WHERE id = 1"));

            // A second start keeps the one licence row, its machine id and the one admin.
            await Database.InitializeDatabaseAsync();
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM license_block"));
            Assert.Equal(machineId, Scalar("SELECT machine_id FROM license_block WHERE id = 1"));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Users WHERE Username = 'admin'"));
        }

        [Fact]
        public async Task AdminLogsInWithSeededPasswordOnly()
        {
            var repo = new UserRepository(null);

            Assert.Contains("admin", await repo.GetAllUsernamesAsync());
            // Only the seeded password validates; a wrong password and an unknown username both
            // come back false rather than throwing.
            Assert.True(await repo.ValidateUserAsync("admin", "1234"));
            Assert.False(await repo.ValidateUserAsync("admin", "4321"));
            Assert.False(await repo.ValidateUserAsync("nobody", "1234"));

            // The data layer's own check reads the same hash.
            Assert.True(await Database.AuthenticateUserAsync("admin", "1234"));
            Assert.False(await Database.AuthenticateUserAsync("admin", "4321"));
        }

        [Fact]
        public async Task UsersAreAddedChangedAndDeleted()
        {
            var repo = new UserRepository(null);

            Assert.True(await repo.AddUserAsync("kassir", "pass1", "User"));
            // Adding a username that already exists is refused with false.
            Assert.False(await repo.AddUserAsync("kassir", "other", "User"));

            Assert.True(await repo.UpdatePasswordAsync("kassir", "pass2"));
            // The update replaces the stored hash, so the old password stops validating.
            Assert.False(await repo.ValidateUserAsync("kassir", "pass1"));
            Assert.True(await repo.ValidateUserAsync("kassir", "pass2"));

            Assert.True(await repo.DeleteUserAsync("kassir"));
            Assert.DoesNotContain("kassir", await repo.GetAllUsernamesAsync());
        }
    }
}
