/*
 * Keeps the CostItems table of unique names: creates it if it is absent, lists the names in sorted
 * order, and adds or deletes one name at a time. Each method opens a new SQLite connection from
 * App.ConnectionString and disposes it before returning, so the methods share no state.
 * CreateCostItemsTableAsync must have run once before the others, or their statements fail with an
 * error on the missing table.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenviRio.Models
{
    /// <summary>
    /// Cost items (статьи расходов) in CostItems(Id, Name), which DatabaseCash joins by Id and
    /// selects by Name. Every member opens its own connection.
    /// </summary>
    public static class DatabaseCostItems
    {
        /// <summary>
        /// App.ConnectionString is read again on every call, so a changed value takes effect on the
        /// next method call.
        /// </summary>
        private static string ConnectionString => App.ConnectionString;

        public static async Task CreateCostItemsTableAsync()
        {
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS CostItems (
                    Id INTEGER PRIMARY KEY,
                    Name TEXT NOT NULL UNIQUE
                );";
            await command.ExecuteNonQueryAsync();
        }

        public static async Task<List<string>> GetCostItemsAsync()
        {
            var items = new List<string>();
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // SQLite sorts with the BINARY collation by default, which compares bytes, so upper
            // case sorts before lower case and Latin before Cyrillic.
            command.CommandText = "SELECT Name FROM CostItems ORDER BY Name";

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The schema declares Name NOT NULL, so GetString never meets a NULL here.
                items.Add(reader.GetString(0));
            }
            return items;
        }

        public static async Task AddCostItemAsync(string name)
        {
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // Id is omitted because an INTEGER PRIMARY KEY column gets the next free row number; a
            // name that already exists breaks the UNIQUE rule and the insert throws.
            command.CommandText = "INSERT INTO CostItems (Name) VALUES ($name)";
            command.Parameters.AddWithValue("$name", name);
            await command.ExecuteNonQueryAsync();
        }

        public static async Task DeleteCostItemAsync(string name)
        {
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // The match is exact and case-sensitive, and a name that is absent deletes nothing and
            // raises no error. No foreign key is declared, so rows elsewhere that hold this Id do
            // not block the delete.
            command.CommandText = "DELETE FROM CostItems WHERE Name = $name";
            command.Parameters.AddWithValue("$name", name);
            await command.ExecuteNonQueryAsync();
        }
    }
}
