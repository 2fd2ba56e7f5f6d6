/*
 * Hands out SQLite connections that are not yet opened; callers open and dispose them.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace RenviRio.Models
{
    public static class DatabaseKlients
    {
        public static IDbConnection CreateConnection()
        {
            return new SqliteConnection(App.ConnectionString);
        }
    }
}
