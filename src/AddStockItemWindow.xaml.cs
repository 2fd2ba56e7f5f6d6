/*
 * Collects the fields for a new stock item in a category fixed when the window is created,
 * validates them and inserts one row into the Stock table. On the add button, required-field,
 * category and numeric checks run in order, and the first failure shows a message and stops before
 * the database is touched. Decimal inputs are stored as trimmed text with commas as separators,
 * and the stock limit is stored as a whole number. After a successful insert, the StockPage shown
 * in the main window is asked to reload its current tab, and this window closes.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;
using System.Linq;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;

namespace RenviRio
{
    public partial class AddStockItemWindow : Window
    {
        /// <summary>
        /// Set once by the constructor and used as the Category column of the inserted row; it can
        /// never be null, but it can still be empty.
        /// </summary>
        private readonly string category;

        public AddStockItemWindow(string category)
        {
            InitializeComponent();
            // Only null is rejected here; an empty string passes and is caught later by the
            // category check in the click handler.
            this.category = category ?? throw new ArgumentNullException(nameof(category));
        }

        /// <summary>
        /// Runs as an async void event handler, so an exception that escaped the try block could
        /// not be caught by the caller. Size, application, unit, color, invoice, supplier and code
        /// are optional and are stored as typed, even when empty.
        /// </summary>
        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Проверка обязательных полей
            if (string.IsNullOrWhiteSpace(AvailabilityTextBox.Text) ||
                string.IsNullOrWhiteSpace(ProductTextBox.Text) ||
                string.IsNullOrWhiteSpace(ManufacturerTextBox.Text) ||
                string.IsNullOrWhiteSpace(ArticleTextBox.Text) ||
                string.IsNullOrWhiteSpace(PurchasePriceTextBox.Text) ||
                string.IsNullOrWhiteSpace(PriceTextBox.Text) ||
                string.IsNullOrWhiteSpace(PriceWithPercentTextBox.Text) ||
                string.IsNullOrWhiteSpace(StockLimitTextBox.Text))
            {
                MessageBox.Show(
                    "Пожалуйста, заполните все обязательные поля, отмеченные *.",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            // Проверка категории
            if (string.IsNullOrEmpty(category))
            {
                MessageBox.Show(
                    "Не удалось определить активную категорию.",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            // Нормализация числовых полей
            string availabilityStr = NormalizeDecimalInput(AvailabilityTextBox.Text);
            // These normalized strings, not the raw text, are what gets written, so " 12.5 " is
            // stored as "12,5".
            string purchasePriceStr = NormalizeDecimalInput(PurchasePriceTextBox.Text);
            string priceStr = NormalizeDecimalInput(PriceTextBox.Text);
            string priceWithPercentStr = NormalizeDecimalInput(PriceWithPercentTextBox.Text);
            string stockLimitStr = NormalizeDecimalInput(StockLimitTextBox.Text);

            // Проверяем что поля можно конвертнуть в числа
            if (!decimal.TryParse(availabilityStr, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out _))
            {
                MessageBox.Show(
                    "Наличие должно быть числом (можно использовать запятую для дробной части).",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            if (!decimal.TryParse(purchasePriceStr, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out _))
            {
                MessageBox.Show(
                    "Закупочная цена должна быть числом.",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            if (!decimal.TryParse(priceStr, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out _))
            {
                MessageBox.Show(
                    "Цена должна быть числом.",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            if (!decimal.TryParse(priceWithPercentStr, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out _))
            {
                MessageBox.Show(
                    "Цена с % должна быть числом.",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            // Конвертим лимит остатка из строки в число
            if (!int.TryParse(stockLimitStr.Replace(",", "."), out int stockLimit))
            {
                MessageBox.Show(
                    "Лимит остатка должен быть целым числом.",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            try
            {
                // The connection is disposed at the end of the block, right after the single
                // insert.
                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    await connection.OpenAsync();

                    // добавляем товар
                    var query = @"
            INSERT INTO Stock (
                Category, Property1, Property2, Property3, Property4, Property5,
                Property6, Property7, Property8, Property9, Property10, Property11,
                Property12, Property13, Property14, Property15, Property16
            ) VALUES (
                $Category, $Property1, $Property2, $Property3, $Property4, $Property5,
                $Property6, $Property7, $Property8, $Property9, $Property10, $Property11,
                $Property12, $Property13, $Property14, $Property15, $Property16
            )";

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = query;

                        command.Parameters.AddWithValue("$Category", category);
                        command.Parameters.AddWithValue("$Property1", availabilityStr);
                        command.Parameters.AddWithValue("$Property2", ProductTextBox.Text);
                        command.Parameters.AddWithValue("$Property3", SizeTextBox.Text);
                        command.Parameters.AddWithValue("$Property4", ManufacturerTextBox.Text);
                        command.Parameters.AddWithValue("$Property5", ApplicationTextBox.Text);
                        command.Parameters.AddWithValue("$Property6", ArticleTextBox.Text);
                        command.Parameters.AddWithValue("$Property7", UnitTextBox.Text);
                        command.Parameters.AddWithValue("$Property8", ColorTextBox.Text);
                        command.Parameters.AddWithValue("$Property9", InvoiceTextBox.Text);
                        // A selected date becomes text such as "2024-03-07"; with no date the
                        // column gets NULL.
                        command.Parameters.AddWithValue("$Property10",
                            DatePicker.SelectedDate.HasValue
                                ? DatePicker.SelectedDate.Value.ToString("yyyy-MM-dd")
                                : DBNull.Value);
                        command.Parameters.AddWithValue("$Property11", SupplierTextBox.Text);
                        command.Parameters.AddWithValue("$Property12", purchasePriceStr);
                        command.Parameters.AddWithValue("$Property13", priceStr);
                        command.Parameters.AddWithValue("$Property14", priceWithPercentStr);
                        command.Parameters.AddWithValue("$Property15", CodeTextBox.Text);
                        // This writes the re-formatted integer, so an input of "007" is stored as
                        // "7".
                        command.Parameters.AddWithValue("$Property16", stockLimit.ToString());

                        await command.ExecuteNonQueryAsync();
                    }
                }
                // The success message is reached only after ExecuteNonQueryAsync completes and the
                // connection has been disposed.
                MessageBox.Show("Товар успешно добавлен!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // The reload happens only if a MainWindow is open and its MainContent currently
                // shows a StockPage; otherwise the step is skipped silently.
                var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                // Получаем ссылку на StockPage через содержимое главного окна
                var stockPage = mainWindow?.MainContent?.Content as StockPage;
                // This call is not awaited, so the window closes without waiting for the reload.
                stockPage?.ForceReloadCurrentTabAsync();

                // The window closes only on success; on an error it stays open with the entered
                // values, so the user can correct them.
                Close(); // Закрываем окно добавления
            }
            catch (Exception ex)
            {
                // This catches failures from opening the connection and from the insert, and also
                // from the code after it inside the try block.
                MessageBox.Show(
                    $"Ошибка при добавлении товара: {ex.Message}",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        // Метод для замены точек на запятые
        internal static string NormalizeDecimalInput(string input)
        {
            // Trims surrounding whitespace and replaces every dot with a comma, so "3.50" becomes
            // "3,50", which matches the ru-RU decimal separator used by the parse checks.
            return input.Trim().Replace(".", ",");
        }
    }
}
