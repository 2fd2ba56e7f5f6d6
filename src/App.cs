using System;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Data.Sqlite;
using RenviRio.Models;

namespace RenviRio
{
    /// <summary>
    /// The program's start. Not a WPF Application, so that the data classes that read
    /// ConnectionString load where no WPF runtime exists.
    /// </summary>
    public static class App
    {
        private static readonly string DatabaseFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenviRio");

        public static string ConnectionString { get; set; } = $"Data Source={Path.Combine(DatabaseFolder, "renvirio.db")}";

        // Путь к последнему файлу этикеток (пишет LabelPrintWindow)
        public static string LastBarcodeFilePath { get; set; }

        [STAThread]
        public static void Main()
        {
            Directory.CreateDirectory(DatabaseFolder);
            Database.InitializeDatabaseAsync().GetAwaiter().GetResult();
            // Categories are loaded here, before any page asks for them, so that the lazy getter
            // never fills them on a pool thread.
            CategoryManager.LoadCategoriesAsync().GetAwaiter().GetResult();

            string machineId = null, blockedUntil = null, blockMessage = null;
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT machine_id, blocked_until, block_message FROM license_block WHERE id = 1";
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    machineId = reader.IsDBNull(0) ? null : reader.GetString(0);
                    blockedUntil = reader.IsDBNull(1) ? null : reader.GetString(1);
                    blockMessage = reader.IsDBNull(2) ? null : reader.GetString(2);
                }
            }

            // Лицензия: нет даты, дата не читается или уже прошла — программа заблокирована
            bool licensed = DateTime.TryParse(blockedUntil, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime until)
                            && until >= DateTime.Now;
            var app = new Application();
            app.Run(licensed ? new LoginWindow() : new ActivationBlockWindow(blockMessage, machineId));
        }
    }
}
