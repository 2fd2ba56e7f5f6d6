/*
 * Activates the program online from a separate window. One click downloads a text file whose whole
 * trimmed content must be a single date. That date is parsed and written into the license_block
 * row through UpdateLocalDatabaseAsync. The program then starts a new copy of its executable and
 * shuts this instance down. The fetch step reports each stage (download, blank content, parse
 * result) in its own message box before returning.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace RenviRio
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// The file is expected to hold one date, for example "2027-06-30 23:59:59", and no machine
        /// ID.
        /// </summary>
        private const string DateFileUrl = "https://activation.example/activation-date.txt";

        public ActivationWindow()
        {
            InitializeComponent();
        }

        private async void ActivateOnline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Null means the download failed, the content was blank, or the text did not
                // parse; each of these has already been shown to the user.
                DateTime? newBlockedUntil = await FetchBlockedUntilFromTxtFileAsync();

                if (!newBlockedUntil.HasValue)
                {
                    MessageBox.Show(
                        "Не удалось получить или распознать дату активации.\n" +
                        "\nВозможные причины:\n" +
                        "• Нет подключения к интернету\n" +
                        "• Файл недоступен: https://activation.example/activation-date.txt\n" +
                        "• Файл пустой\n" +
                        "• Дата записана в неподдерживаемом формате\n\n" +
                        "Рекомендуемый формат в файле:  2027-06-30 23:59:59\n\n" +
                        "Обратитесь к разработчику.",
                        "Ошибка активации",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // This must succeed before success is shown. If it throws, the outer catch reports
                // the error and the stored date stays unchanged.
                await UpdateLocalDatabaseAsync(newBlockedUntil.Value);

                MessageBox.Show(
                    $"Программа успешно активирована до:\n{newBlockedUntil.Value:dd.MM.yyyy HH:mm:ss}",
                    "Активация выполнена",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                // Without a path no restart happens. Restart errors are swallowed, and the
                // shutdown still follows.
                if (!string.IsNullOrEmpty(exePath))
                {
                    try { Process.Start(exePath); } catch { /* ignore */ }
                }

                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Произошла ошибка при активации:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Скачивает текстовый файл и пытается распарсить дату из него.
        /// Поддерживает самые частые форматы даты.
        /// </summary>
        private async Task<DateTime?> FetchBlockedUntilFromTxtFileAsync()
        {
            using var httpClient = new HttpClient();
            // Ten seconds is the limit; a timeout surfaces as an exception in the catch below.
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            try
            {
                string dateText;

                try
                {
                    // Any exception here is shown with its type and inner message, and the method
                    // then returns null.
                    dateText = await httpClient.GetStringAsync(DateFileUrl);
                    MessageBox.Show(
                        $"Успешно загружено!\n\nДлина: {dateText.Length} символов\n\nСодержимое:\n[{dateText}]",
                        "Отладка: Загрузка файла",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Ошибка при загрузке файла:\n{ex.GetType().Name}\n{ex.Message}\n\n(Inner: {ex.InnerException?.Message ?? "нет"})",
                        "Отладка: Ошибка сети",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return null;
                }

                // Trimming removes a trailing newline, so "2027-06-30 23:59:59\r\n" still matches
                // an exact format.
                dateText = dateText?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(dateText))
                {
                    MessageBox.Show(
                        "После Trim() строка пустая или состоит из пробелов",
                        "Отладка");
                    return null;
                }

                var formats = new[]
                {
                    "yyyy-MM-dd HH:mm:ss",
                    "yyyy-MM-dd HH:mm",
                    "yyyy-MM-dd",
                    "dd.MM.yyyy HH:mm:ss",
                    "dd.MM.yyyy HH:mm",
                    "dd.MM.yyyy"
                };

                // The invariant culture is used, so for example "30.06.2027 18:00" matches
                // dd.MM.yyyy HH:mm.
                if (DateTime.TryParseExact(dateText, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                {
                    MessageBox.Show(
                        $"Парсинг удался!\nДата: {dt:dd.MM.yyyy HH:mm:ss}",
                        "Отладка — успех");
                    return dt;
                }

                // Пробуем совсем гибко
                if (DateTime.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                {
                    MessageBox.Show(
                        $"Мягкий парсинг удался!\nДата: {dt}",
                        "Отладка");
                    return dt;
                }

                MessageBox.Show(
                    $"Не удалось распарсить строку:\n[{dateText}]",
                    "Отладка — неудача парсинга");

                return null;
            }
            finally
            {
                // HttpClient лучше не dispose'ить в using, но для одноразового — ок
            }
        }

        /// <summary>
        /// Stores the date as "yyyy-MM-dd HH:mm:ss" in the row with id 1 and clears block_message.
        /// If no row is affected, this goes unnoticed.
        /// </summary>
        private async Task UpdateLocalDatabaseAsync(DateTime newBlockedUntil)
        {
            await using var connection = new SqliteConnection(App.ConnectionString);
            await connection.OpenAsync();

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                UPDATE license_block
                SET blocked_until = $Date,
                    block_message = '',
                    updated_at = datetime('now')
                WHERE id = 1";

            cmd.Parameters.AddWithValue("$Date", newBlockedUntil.ToString("yyyy-MM-dd HH:mm:ss"));

            await cmd.ExecuteNonQueryAsync();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes only this window; the application keeps running.
            this.Close();
        }
    }
}
