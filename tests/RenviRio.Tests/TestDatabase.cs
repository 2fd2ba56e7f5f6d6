/*
 * Gives every test its own SQLite file and a started schema, and deletes the file afterwards.
 * Parallel runs are off for the assembly because App.ConnectionString is one static value that
 * concurrent tests would overwrite.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using RenviRio;
using RenviRio.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenviRio.Tests
{
    /// <summary>
    /// Points App.ConnectionString at a new temporary database and runs the start's schema step,
    /// as App.Main does.
    /// </summary>
    public abstract class TestDatabase : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), $"renvirio-test-{Guid.NewGuid():N}.db");

        protected TestDatabase()
        {
            App.ConnectionString = $"Data Source={_path}";
            Database.InitializeDatabaseAsync().GetAwaiter().GetResult();
        }

        protected static object Scalar(string sql)
        {
            using var connection = new SqliteConnection(App.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            // Pooled connections, including those Scalar opened, can keep the file open, so the
            // pools are cleared before the delete.
            SqliteConnection.ClearAllPools();
            File.Delete(_path);
        }
    }
}
