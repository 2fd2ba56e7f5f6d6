/*
 * Shows the machine ID and the subscription expiry kept in the single row with id 1 of a local
 * SQLite table, and lets the user either open a prefilled renewal request or activate online.
 * Online activation downloads a text file of "ID date" lines, picks the line whose ID matches the
 * machine_id stored in that same row, parses its date and writes it to blocked_until.
 * _currentExpiryDate holds the last date shown so the renewal message can quote it. The load sets
 * it, and so does a successful activation. Failures become a null date, a red status text or a
 * message box rather than an escaping exception.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace RenviRio
{
    public partial class SubscriptionWindow : Window
    {
        /// <summary>
        /// Set once in the constructor, and empty when there is no owner or its ID is blank; in
        /// that case the expiry is never loaded.
        /// </summary>
        private readonly string _machineId; // может быть пустым, если не открыт через MainWindow
        /// <summary>
        /// Null means no valid date was read or no activation has succeeded yet; SendButton_Click
        /// picks its message wording from this.
        /// </summary>
        private DateTime? _currentExpiryDate;

        /// <summary>
        /// Each line of this file is expected to be an ID, a space, then a date.
        /// </summary>
        private const string DateFileUrl = "https://license-host.example/activation-date.cfg";

        public SubscriptionWindow(MainWindow ownerMainWindow)
        {
            InitializeComponent();

            if (ownerMainWindow != null && !string.IsNullOrWhiteSpace(ownerMainWindow.MachineId))
            {
                _machineId = ownerMainWindow.MachineId.Trim();
                MachineIdTextBox.Text = _machineId;
                // The constructor cannot await an async void method, so the status text may update
                // after the window is already shown.
                LoadExpiryDate();
            }
            else
            {
                _machineId = string.Empty;
                // SendButton_Click compares against this exact text to refuse sending, so the two
                // strings must stay identical.
                MachineIdTextBox.Text = "ID недоступен";
                ExpiryDateText.Text = "Не удалось загрузить данные подписки";
                ExpiryDateText.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Callers cannot await this method or see its errors, so every failure, including a
        /// missing table, is caught here and shown as status text.
        /// </summary>
        private async void LoadExpiryDate()
        {
            try
            {
                using var connection = new SqliteConnection(App.ConnectionString);
                await connection.OpenAsync();

                using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT blocked_until FROM license_block WHERE id = 1";

                var result = await cmd.ExecuteScalarAsync();
                string dateStr = result?.ToString();

                // A NULL column makes dateStr null, so this takes the not-activated branch;
                // TryParse here uses the current culture.
                if (!string.IsNullOrEmpty(dateStr) && DateTime.TryParse(dateStr, out DateTime expiry))
                {
                    _currentExpiryDate = expiry;
                    ExpiryDateText.Text = $"Подписка активна до: {expiry:dd.MM.yyyy}";
                    ExpiryDateText.Foreground = Brushes.Black;
                }
                else
                {
                    _currentExpiryDate = null;
                    ExpiryDateText.Text = "Подписка: не активирована";
                    ExpiryDateText.Foreground = Brushes.Red;
                }
            }
            catch (Exception)
            {
                _currentExpiryDate = null;
                ExpiryDateText.Text = "Ошибка загрузки даты";
                ExpiryDateText.Foreground = Brushes.Red;
            }
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // The text box is read instead of _machineId, so whatever the box shows is what gets
            // sent.
            string machineIdToSend = MachineIdTextBox.Text.Trim();
            if (string.IsNullOrEmpty(machineIdToSend) || machineIdToSend == "ID недоступен")
            {
                MessageBox.Show("ID устройства недоступен.", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string currentDateInfo = _currentExpiryDate.HasValue
                ? $"Текущая подписка до: {_currentExpiryDate.Value:dd.MM.yyyy}. "
                : "Подписка не активирована. ";

            // The requested date is one month from today, not from the current expiry; on 15.03 it
            // asks for 15.04 even if the subscription already runs until June.
            string message = $"{currentDateInfo}" +
                             $"Прошу продлить подписку до {DateTime.Now.AddMonths(1):dd.MM.yyyy}.\n" +
                             $"ID: {machineIdToSend}";

            // Escaping percent-encodes the spaces, the newline and the Cyrillic text as UTF-8, so
            // the whole message stays one query parameter.
            string encodedMessage = Uri.EscapeDataString(message);
            string url = $"https://wa.me/70000000000?text={encodedMessage}";

            try
            {
                // UseShellExecute hands the URL to the system's default handler; without it
                // Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось открыть WhatsApp:\n" + ex.Message,
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void BtnActivateOnline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 1. Получаем дату из файла
                DateTime? newExpiry = await FetchExpiryDateFromTxtAsync();
                // A null result covers every fetch failure: no network, a timeout, no machine ID
                // in the database, no matching line, or a date that will not parse.
                if (newExpiry == null)
                {
                    MessageBox.Show(
                        "Не удалось получить дату подписки с сервера.\n\n" +
                        "Возможные причины:\n" +
                        "• Нет интернета\n" +
                        "Рекомендуемый формат в файле: 2027-06-30 23:59:59\n\n" +
                        "Обратитесь к разработчику.",
                        "Ошибка активации",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // 2. Обновляем базу
                using var sqliteConn = new SqliteConnection(App.ConnectionString);
                await sqliteConn.OpenAsync();

                using var cmd = sqliteConn.CreateCommand();
                cmd.CommandText = @"
                    UPDATE license_block
                    SET blocked_until = $Date,
                        block_message = '',
                        updated_at = datetime('now')
                    WHERE id = 1";

                // The sortable yyyy-MM-dd HH:mm:ss form is one that LoadExpiryDate's TryParse can
                // read back.
                cmd.Parameters.AddWithValue("$Date", newExpiry.Value.ToString("yyyy-MM-dd HH:mm:ss"));

                int rows = await cmd.ExecuteNonQueryAsync();
                // The UPDATE never creates the id 1 row, so when it is absent nothing is written
                // and the cached date and UI stay unchanged.
                if (rows == 0)
                {
                    MessageBox.Show("Не удалось обновить локальную запись (id=1 не найден).",
                        "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 3. Обновляем UI
                _currentExpiryDate = newExpiry.Value;
                ExpiryDateText.Text = $"Подписка активна до: {newExpiry.Value:dd.MM.yyyy}";
                ExpiryDateText.Foreground = Brushes.Green;

                MessageBox.Show(
                    $"Подписка успешно продлена до {newExpiry.Value:dd.MM.yyyy HH:mm:ss}",
                    "Успех",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при активации:\n" + ex.Message,
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Загружает дату блокировки из файла
        /// Формат ответа на сервере: MachineID Дата-Время
        /// </summary>
        private async Task<DateTime?> FetchExpiryDateFromTxtAsync()
        {
            try
            {
                using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

                // The ID comes from the database row, not from _machineId, so the two can differ.
                string currentMachineId = await GetLocalMachineIdAsync();
                if (string.IsNullOrEmpty(currentMachineId)) return null;

                // The changing Ticks value makes each request URL unique, so intermediate caches
                // do not return an older copy of the file.
                string text = await httpClient.GetStringAsync(
                    $"{DateFileUrl}?nocache={DateTime.UtcNow.Ticks}");

                // Splitting on both CR and LF handles either line ending, and the empty entries
                // between CRLF pairs are dropped.
                foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                           .Select(l => l.Trim())
                                           .Where(l => !string.IsNullOrWhiteSpace(l)))
                {
                    // A limit of 2 keeps the rest of the line in parts[1], including the space
                    // between date and time; "ABC123 2027-06-30 23:59:59" gives "ABC123" and
                    // "2027-06-30 23:59:59".
                    string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                    if (parts.Length >= 2)
                    {
                        string lineMachineId = parts[0];
                        string lineDateStr = parts[1];

                        // The first matching line with a parseable date wins; a matching line with
                        // a bad date is skipped and later lines are still tried.
                        if (string.Equals(lineMachineId, currentMachineId, StringComparison.OrdinalIgnoreCase))
                        {
                            string[] formats = new[]
                            {
                        "yyyy-MM-dd HH:mm:ss",
                        "yyyy-MM-dd HH:mm",
                        "yyyy-MM-dd",
                        "dd.MM.yyyy HH:mm:ss",
                        "dd.MM.yyyy HH:mm",
                        "dd.MM.yyyy"
                    };

                            // The exact invariant formats are tried first so that both 2027-06-30
                            // and 30.06.2027 parse the same on any culture; the culture-dependent
                            // TryParse is only a fallback.
                            if (DateTime.TryParseExact(lineDateStr, formats,
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None, out DateTime parsedDate) ||
                                DateTime.TryParse(lineDateStr, out parsedDate))
                            {
                                return parsedDate;
                            }
                        }
                    }
                    // НЕТ else → пропускаем строку, как и любую другую, не начинающуюся с нашего machineId
                }

                // Если ни одна строка не подошла → не активизируем
                return null;
            }
            catch
            {
                // Timeouts and HTTP error statuses also end here as null, so the caller cannot
                // tell the causes apart.
                return null;
            }
        }

        

        private async Task<string> GetLocalMachineIdAsync()
        {
            try
            {
                using var conn = new SqliteConnection(App.ConnectionString);
                await conn.OpenAsync();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT machine_id FROM license_block WHERE id = 1";
                var res = await cmd.ExecuteScalarAsync();
                // A missing row and a NULL column both give an empty string, which makes the fetch
                // return null.
                return res?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }
    }
}
