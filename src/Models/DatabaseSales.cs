/*
 * Hands out a SQLite connection already opened on App.ConnectionString; the caller owns it and
 * must dispose it.
 */
using Microsoft.Data.Sqlite;

namespace RenviRio.Models
{
    public static class DatabaseSales
    {
        public static SqliteConnection GetConnection()
        {
            var connection = new SqliteConnection(App.ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
