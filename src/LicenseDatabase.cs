using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using MySqlConnector; // Серверный провайдер

namespace RenviRio
{
    public static class LicenseDatabase
    {
        /// <summary>
        /// Reads appsettings.json from the assembly's folder, not the working directory. The file
        /// is required, so building the configuration throws if it is missing.
        /// </summary>
        private static string GetConnectionString()
        {
            // Заружаем appsettings.json из папки, где запущено само приложение WPF (ОФИС или ПК)
            var builder = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);

            var configuration = builder.Build();

            // Возвращаем строку подключения по ключу
            return configuration.GetConnectionString("IDbConnection");
        }

        /// <summary>
        /// Returns an unopened connection; the caller opens and disposes it.
        /// </summary>
        public static MySqlConnection GetConnection()
        {
            string connectionString = GetConnectionString();
            return new MySqlConnection(connectionString);
        }
    }
}
