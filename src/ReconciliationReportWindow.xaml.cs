/*
 * Builds a reconciliation report for one day or one month from the Transactions table and shows it
 * both as grid rows of name and value and as a text summary, which can then be saved as a
 * semicolon-separated file. The generate handler checks the date, awaits GenerateReportAsync and
 * puts its ReportResult into the grid and the text block. The export handler reads those two
 * controls back, so a report must be generated before it can be exported. GenerateReportAsync runs
 * five queries over one connection, all filtered by the same period condition.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.IO;

namespace RenviRio
{
    /// <summary>
    /// Окно сверочного отчёта между программой и кассой.
    /// </summary>
    public partial class ReconciliationReportWindow : Window
    {
        public ReconciliationReportWindow()
        {
            InitializeComponent();
            // Preselecting today means the null check in the generate handler only fires if the
            // user clears the picker.
            ReportDatePicker.SelectedDate = DateTime.Today;
        }

        private async void GenerateReport_Click(object sender, RoutedEventArgs e)
        {
            if (ReportDatePicker.SelectedDate == null)
            {
                MessageBox.Show("Выберите дату.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Grid and summary are assigned only after the whole report has succeeded, so on
                // any exception the previously shown report stays on screen.
                var result = await GenerateReportAsync(ReportDatePicker.SelectedDate.Value);
                ReportDataGrid.ItemsSource = result.Items;
                SummaryTextBlock.Text = result.Summary;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при генерации отчёта: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns grid rows in a fixed order: four totals, then one row per sold product, per
        /// other income and per expense, plus the same figures as text. Sums come straight from
        /// SQL; the only C# arithmetic is adding product sums into grossSales and taking grossSales
        /// minus netCash.
        /// </summary>
        private async System.Threading.Tasks.Task<ReportResult> GenerateReportAsync(DateTime date)
        {
            var items = new List<ReportItem>();

            // Определяем тип периода
            string dateCondition;
            string periodValue;
            string displayPeriod;

            // SelectedIndex 1 picks a calendar month; any other index, including -1 when nothing
            // is selected, gives a single day. For 17 May 2024 the month case binds "2024-05"
            // against strftime('%Y-%m', Date), and the day case binds "2024-05-17" against
            // date(Date).
            if (ReportTypeComboBox.SelectedIndex == 1) // Месяц
            {
                string monthStr = date.ToString("yyyy-MM");
                dateCondition = "strftime('%Y-%m', Date) = $period";
                periodValue = monthStr;
                displayPeriod = $"за {date:MMMM yyyy}";
            }
            else // День
            {
                string dateStr = date.ToString("yyyy-MM-dd");
                dateCondition = "date(Date) = $period";
                periodValue = dateStr;
                displayPeriod = $"за {date:dd.MM.yyyy}";
            }

            // All queries share this one connection, which the using declaration disposes when the
            // method returns.
            using var connection = RenviRio.Models.DatabaseSales.GetConnection();
            await connection.OpenAsync();

            // 1. Чистая выручка из кассы
            decimal netCash;
            using (var cmd = connection.CreateCommand())
            {
                // Only the fixed condition text is spliced into the SQL, while the period itself
                // goes in as a parameter. Each command adds its own $period because parameters
                // belong to the command. This sum has no Type filter, so it covers every
                // transaction in the period.
                cmd.CommandText = $@"
                SELECT IFNULL(SUM(Total), 0) 
                FROM Transactions 
                WHERE {dateCondition}";
                cmd.Parameters.AddWithValue("$period", periodValue);

                var netCashResult = await cmd.ExecuteScalarAsync();
                // IFNULL already turns an empty period into 0, so the DBNull branch is only a
                // fallback.
                netCash = netCashResult != DBNull.Value ? Convert.ToDecimal(netCashResult) : 0;
            }

            // 2. Детализация продаж из раздела "Доходы" (по товарам)
            var salesItems = new List<(string Description, int Occurrences, decimal TotalQuantity, decimal TotalSum)>();
            decimal grossSales = 0;

            using (var cmd = connection.CreateCommand())
            {
                // Groups product sales by description. Rows with a positive Quantity land here,
                // and the next query takes the rows whose Quantity is NULL or <= 0, so each income
                // row with a non-empty description falls into exactly one of the two lists.
                cmd.CommandText = $@"
                SELECT 
                    Description,
                    COUNT(*) AS Occurrences,
                    IFNULL(SUM(Quantity), 0) AS TotalQuantity,
                    IFNULL(SUM(Total), 0) AS TotalSum
                FROM Transactions
                WHERE {dateCondition}
                  AND Type = 'Доходы'
                  AND IFNULL(Quantity, 0) > 0
                  AND Description IS NOT NULL
                  AND Description != ''
                GROUP BY Description
                ORDER BY TotalSum DESC";
                cmd.Parameters.AddWithValue("$period", periodValue);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var desc = reader["Description"].ToString();
                        var occ = Convert.ToInt32(reader["Occurrences"]);
                        var qty = Convert.ToDecimal(reader["TotalQuantity"]);
                        var sum = Convert.ToDecimal(reader["TotalSum"]);

                        salesItems.Add((desc, occ, qty, sum));
                        // Only product sales feed grossSales; other incomes are listed but never
                        // added to it.
                        grossSales += sum;
                    }
                }
            }

            // 3. Прочие доходы (без количества)
            var otherIncomes = new List<(string Description, decimal TotalSum, int Occurrences)>();

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = $@"
                SELECT 
                    Description,
                    IFNULL(SUM(Total), 0) AS TotalSum,
                    COUNT(*) AS Occurrences
                FROM Transactions
                WHERE {dateCondition}
                  AND Type = 'Доходы'
                  AND (Quantity IS NULL OR Quantity <= 0)
                  AND Description IS NOT NULL
                  AND Description != ''
                GROUP BY Description
                ORDER BY TotalSum DESC";
                cmd.Parameters.AddWithValue("$period", periodValue);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var desc = reader["Description"].ToString();
                        var sum = Convert.ToDecimal(reader["TotalSum"]);
                        var occ = Convert.ToInt32(reader["Occurrences"]);

                        otherIncomes.Add((desc, sum, occ));
                    }
                }
            }

            // 4. Возвраты
            decimal returns;
            using (var cmd = connection.CreateCommand())
            {
                // Returns are expense rows whose description contains "Возврат" but not "обмене".
                // ABS makes the total positive whatever sign Total is stored with. SQLite's
                // built-in LIKE folds case only for ASCII letters, so these Cyrillic patterns
                // match case-sensitively.
                cmd.CommandText = $@"
                SELECT IFNULL(SUM(ABS(Total)), 0)
                FROM Transactions
                WHERE {dateCondition}
                  AND Type = 'Расходы'
                  AND Description LIKE '%Возврат%'
                  AND Description NOT LIKE '%обмене%'";
                cmd.Parameters.AddWithValue("$period", periodValue);

                var returnsResult = await cmd.ExecuteScalarAsync();
                returns = returnsResult != DBNull.Value ? Convert.ToDecimal(returnsResult) : 0;
            }

            // 4.1 Прочие расходы (не возвраты, не обмены)
            var expenses = new List<(string Description, decimal TotalSum, int Occurrences)>();

            using (var cmd = connection.CreateCommand())
            {
                // Lists expenses other than the returns above. The first NOT removes exactly the
                // rows that the returns query counted. The second also drops rows containing
                // "Возврат при обмене", so those rows appear in neither figure.
                cmd.CommandText = $@"
                SELECT 
                    Description,
                    IFNULL(SUM(ABS(Total)), 0) AS TotalSum,
                    COUNT(*) AS Occurrences
                FROM Transactions
                WHERE {dateCondition}
                  AND Type = 'Расходы'
                  AND NOT (Description LIKE '%Возврат%' AND Description NOT LIKE '%обмене%')
                  AND NOT Description LIKE '%Возврат при обмене%'
                  AND Description IS NOT NULL
                  AND Description != ''
                GROUP BY Description
                ORDER BY TotalSum DESC";
                cmd.Parameters.AddWithValue("$period", periodValue);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var desc = reader["Description"].ToString();
                        var sum = Convert.ToDecimal(reader["TotalSum"]);
                        var occ = Convert.ToInt32(reader["Occurrences"]);

                        expenses.Add((desc, sum, occ));
                    }
                }
            }

            // Формируем итоговые показатели
            items.Add(new ReportItem("Валовые продажи (только товары)", grossSales));
            items.Add(new ReportItem("Чистая выручка (касса)", netCash));
            // Positive when product sales exceed the till total: 50 000 gross against 45 000 net
            // gives 5 000.
            items.Add(new ReportItem("Фактическая разница", grossSales - netCash));
            // Returns are shown as a separate row and are not subtracted from any other figure.
            items.Add(new ReportItem("— Возвраты", returns));

            // Детализация продаж
            foreach (var sale in salesItems)
            {
                // N1 prints the summed quantity with one decimal place in the current culture, so
                // fractional quantities stay visible.
                string itemName = $"— Продажа: {sale.Description} ({sale.Occurrences} раз, всего {sale.TotalQuantity:N1} шт)";
                items.Add(new ReportItem(itemName, sale.TotalSum));
            }

            // Прочие доходы
            foreach (var income in otherIncomes)
            {
                string itemName = $"— Доход: {income.Description} ({income.Occurrences} раз)";
                items.Add(new ReportItem(itemName, income.TotalSum));
            }

            // Расходы
            foreach (var expense in expenses)
            {
                string itemName = $"— Расход: {expense.Description} ({expense.Occurrences} раз)";
                items.Add(new ReportItem(itemName, expense.TotalSum));
            }

            // Формируем текст для отчёта
            string summary = $"Сверочный отчёт {displayPeriod}\n\n" +
                             $"Валовые продажи (только товары): {grossSales:N0} ₸\n" +
                             $"Чистая выручка (касса): {netCash:N0} ₸\n" +
                             $"Фактическая разница: {grossSales - netCash:N0} ₸\n\n";

            // The text rounds every sum to whole units with N0, using the current culture's digit
            // grouping.
            if (salesItems.Count > 0)
            {
                summary += "Детализация продаж:\n";
                foreach (var sale in salesItems)
                {
                    summary += $" • {sale.Description}: {sale.Occurrences} раз, {sale.TotalQuantity:N1} шт → {sale.TotalSum:N0} ₸\n";
                }
            }
            else
            {
                summary += "Продажи не найдены\n";
            }

            // Returns are always printed, even when zero. Other incomes are omitted when there are
            // none, while expenses get an explicit "none" line.
            summary += $"\nВозвраты: {returns:N0} ₸\n";

            if (otherIncomes.Count > 0)
            {
                summary += "\nПрочие доходы:\n";
                foreach (var income in otherIncomes)
                {
                    summary += $" • {income.Description}: {income.Occurrences} раз → {income.TotalSum:N0} ₸\n";
                }
            }

            if (expenses.Count > 0)
            {
                summary += "\nРасходы:\n";
                foreach (var expense in expenses)
                {
                    summary += $" • {expense.Description}: {expense.Occurrences} раз → {expense.TotalSum:N0} ₸\n";
                }
            }
            else
            {
                summary += "\nРасходы: отсутствуют\n";
            }

            return new ReportResult
            {
                Items = items,
                Summary = summary
            };
        }

        private void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            // ItemsSource is set only by a successful generation, so null here means no report has
            // been produced yet.
            if (ReportDataGrid.ItemsSource == null)
            {
                MessageBox.Show("Сначала сформируйте отчёт.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The default name carries the current date, not the report's period: on 17 May 2024
            // it is "Сверочный_отчёт_17052024.xlsx".
            var saveDialog = new SaveFileDialog
            {
                Filter = "Файлы Excel (*.xlsx)|*.xlsx|Все файлы (*.*)|*.*",
                FileName = $"Сверочный_отчёт_{DateTime.Now:ddMMyyyy}.xlsx"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // The grid source goes back in as the List<ReportItem> that
                    // GenerateReportAsync built, and the summary is taken from the text block as
                    // displayed.
                    ExportToExcel(saveDialog.FileName,
                                  ReportDataGrid.ItemsSource as List<ReportItem>,
                                  SummaryTextBlock.Text);

                    MessageBox.Show("Отчёт успешно сохранён!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка экспорта: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes a header, then one name;value line per item with values rounded by N0, then a
        /// blank line and the summary. Every ".xlsx" in the path is replaced by ".csv", so a name
        /// chosen under the all-files filter without that extension is written as given.
        /// Encoding.UTF8 writes a byte order mark before the text.
        /// </summary>
        private void ExportToExcel(string filePath, List<ReportItem> items, string summary)
        {
            var lines = new List<string> { "Показатель;Значение" };
            foreach (var item in items)
            {
                lines.Add($"{item.Name};{item.Value:N0}");
            }
            lines.Add("");
            // The summary's "\n" breaks become platform newlines. It is added as one entry, so it
            // spans several lines of the file.
            lines.Add(summary.Replace("\n", Environment.NewLine));

            File.WriteAllLines(filePath.Replace(".xlsx", ".csv"), lines, Encoding.UTF8);

            MessageBox.Show("Экспорт выполнен в CSV (Excel может открыть).", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // Классы для данных
    public class ReportItem
    {
        public string Name { get; set; }
        public decimal Value { get; set; }

        public ReportItem() { }

        public ReportItem(string name, decimal value)
        {
            Name = name;
            Value = value;
        }
    }

    public class ReportResult
    {
        /// <summary>
        /// Carries both views of one report from GenerateReportAsync to the click handler, which
        /// binds Items to the grid and Summary to the text block.
        /// </summary>
        public List<ReportItem> Items { get; set; }
        public string Summary { get; set; }
    }
}
