/*
 * Shows a blocking window that displays this machine's ID and lets the user re-activate online.
 * Pressing activate downloads a text list of "ID date" lines and finds the line whose first token
 * matches the ID. It parses that line's date and writes it into the license_block row. It then
 * starts a fresh copy of its own executable and shuts the current instance down. The copy button
 * puts the ID on the clipboard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;

namespace RenviRio
{
    public partial class ActivationBlockWindow : Window
    {
        /// <summary>
        /// Matched against the first token of each downloaded line; never null once the constructor
        /// has run.
        /// </summary>
        private readonly string _machineId;

        // URL файла активации
        private const string DateFileUrl = "https://activation.example/activation-date.cfg";  

        public ActivationBlockWindow(string message, string machineId)
        {
            InitializeComponent();

            // Falls back to "unknown" so that later clipboard and comparison calls never receive
            // null.
            _machineId = machineId ?? "unknown";

            if (TxtMachineId != null)
            {
                TxtMachineId.Text = _machineId;
            }
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Null covers every failure alike: no network, an ID not in the list, or an
                // unparseable date. That is why the warning below names all three causes.
                DateTime? newBlockedUntil = await FetchBlockedUntilFromTxtAsync();

                if (!newBlockedUntil.HasValue)
                {
                    MessageBox.Show(
                        "Активация не найдена для данного ID.\n\n" +
                        "Возможные причины:\n" +
                        "• Нет интернета\n" +
                        "• Ваш ID отсутствует в файле активации\n" +
                        "• Дата в файле в неверном формате\n\n" +
                        "Обратитесь к разработчику.",
                        "Ошибка активации",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Both the connection and the command are disposed even if the update throws; the
                // exception then reaches the outer catch.
                await using var sqliteConn = new SqliteConnection(App.ConnectionString);
                await sqliteConn.OpenAsync();

                await using var cmd = sqliteConn.CreateCommand();
                // Only the row with id 1 is changed, and its block message is cleared. If that row
                // is absent, the UPDATE affects no rows and raises no error.
                cmd.CommandText = @"
                    UPDATE license_block
                    SET blocked_until = $Date,
                        block_message = '',
                        updated_at = datetime('now')
                    WHERE id = 1";

                // For example, 30 June 2027 at 23:59:59 is stored as "2027-06-30 23:59:59", the
                // same text layout that datetime('now') writes into updated_at.
                cmd.Parameters.AddWithValue("$Date", newBlockedUntil.Value.ToString("yyyy-MM-dd HH:mm:ss"));

                await cmd.ExecuteNonQueryAsync();

                MessageBox.Show(
                    $"Программа активирована до: {newBlockedUntil.Value:dd.MM.yyyy HH:mm:ss}",
                    "Успех",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Перезапуск
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                // MainModule may yield no path; in that case no restart is attempted and the
                // program only exits.
                if (!string.IsNullOrEmpty(exePath))
                {
                    try
                    {
                        // The working directory is set to the executable's folder, so relative
                        // paths in the new instance resolve against it.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = exePath,
                            UseShellExecute = true,
                            WorkingDirectory = Path.GetDirectoryName(exePath)
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failed restart is reported, but the shutdown below still runs because
                        // the new date is already saved.
                        MessageBox.Show($"Не удалось перезапустить программу:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Database and any other errors land here; the window stays open, so the user can
                // try again.
                MessageBox.Show($"Ошибка активации:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Чтение даты из TXT-файла.
        /// Формат одной строки:  ID  YYYY-MM-DD HH:mm:ss
        /// Игнорируем пустые строки.
        /// </summary>
        private async Task<DateTime?> FetchBlockedUntilFromTxtAsync()
        {
            // A new client is created per call, with a 12-second limit so that a stalled server
            // fails the request instead of hanging activation.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

            try
            {
                string content;

                try
                {
                    // The ticks value makes every request URL different, so caches along the way
                    // cannot serve an older copy of the list.
                    var requestUrl = $"{DateFileUrl}?nocache={DateTime.UtcNow.Ticks}";
                    content = await http.GetStringAsync(requestUrl);
                }
                catch
                {
                    // Any download failure, including a timeout, becomes null rather than an
                    // exception.
                    return null;
                }

                // Splitting on both CR and LF handles either line ending; the empty piece between
                // CR and LF is dropped.
                var lines = content
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim())
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .ToArray();

                foreach (var line in lines)
                {
                    // Runs of spaces collapse, so "ABC   2027-06-30  23:59:59" gives three parts.
                    // Tabs are not separators, so a tab-separated line stays one token and fails
                    // the length check.
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                    if (parts.Length >= 2)
                    {
                        var idPart = parts[0];
                        var datePart = string.Join(" ", parts, 1, parts.Length - 1);

                        // The comparison is ordinal and case-insensitive. The first matching line
                        // with a parseable date wins; a matching line with a bad date is skipped,
                        // so a later line can still succeed.
                        if (string.Equals(idPart, _machineId, StringComparison.OrdinalIgnoreCase))
                        {
                            var formats = new[]
                            {
                                "yyyy-MM-dd HH:mm:ss",
                                "yyyy-MM-dd HH:mm",
                                "yyyy-MM-dd",
                                "dd.MM.yyyy HH:mm:ss",
                                "dd.MM.yyyy HH:mm",
                                "dd.MM.yyyy"
                            };

                            // Exact invariant formats are tried first, so "30.06.2027" gives
                            // midnight on that day. Only if none fits does the culture-dependent
                            // TryParse run, so other layouts depend on the user's regional
                            // settings.
                            if (DateTime.TryParseExact(datePart, formats, System.Globalization.CultureInfo.InvariantCulture,
                                                        System.Globalization.DateTimeStyles.None, out var dt) ||
                                DateTime.TryParse(datePart, out dt))
                            {
                                return dt;
                            }
                        }
                    }
                }

                // Reached when no line carries this ID, or every matching line failed to parse.
                return null;
            }
            finally
            {
                http.Dispose();
            }
        }

        /// <summary>
        /// Ends the whole application rather than closing only this window.
        /// </summary>
        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void BtnCopyId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_machineId);
                // The current caption is kept so that the timer can put it back.
                var original = BtnCopyId.Content;
                BtnCopyId.Content = "Скопировано!";
                BtnCopyId.Background = System.Windows.Media.Brushes.LightGreen;

                // This is a one-shot timer: after three seconds its tick restores the caption,
                // sets a light blue background and stops itself.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                timer.Tick += (_, _) =>
                {
                    BtnCopyId.Content = original;
                    BtnCopyId.Background = System.Windows.Media.Brushes.LightBlue;
                    timer.Stop();
                };
                timer.Start();
            }
            catch
            {
                // игнорируем ошибки буфера обмена
            }
        }
    }
}
