/*
 * Builds an Excel price list from the Stock table. The constructor adds one check box per
 * category, and StartExport_Click turns each checked category into its own worksheet. Each sheet
 * gets a header row at row 6 and that category's rows fetched through
 * GetStockRowsForCategoryAsync: the nine exportColumns values, an order quantity and a per-row
 * amount formula, with a grand total in B2:B3. The workbook is saved to the temp folder and opened
 * with the shell's associated program. The window then closes whether or not the export succeeded.
 * exportColumns is shared by the sheet writer and the SQL query, so each Property must name both a
 * StockRow property and a Stock table column.
 */
using System.Windows;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data;
using ClosedXML.Excel;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace RenviRio
{
    public partial class ExportWindow : Window
    {
        /// <summary>
        /// Filled in the constructor, in CategoryManager order; StartExport_Click reads each box's
        /// IsChecked state and Tag to decide which categories to export.
        /// </summary>
        private readonly List<System.Windows.Controls.CheckBox> categoryCheckBoxes = new List<System.Windows.Controls.CheckBox>();
        // Определяем столбцы экспорта как кортежи (Заголовок, Property, Порядковый номер)
        private readonly (string Header, string Property, int Order)[] exportColumns = new[]
        {
            ("Наличие", "Property1", 1),
            ("Товар", "Property2", 2),
            ("Размер", "Property3", 3),
            ("Производитель", "Property4", 4),
            ("Применение", "Property5", 5),
            ("Артикул", "Property6", 6),
            ("Ед.Изм.", "Property7", 7),
            ("Цвет", "Property8", 8),
            ("Цена", "Property13", 9)
        };

        /// <summary>
        /// Check boxes are built only here, so the set of categories offered is fixed when the
        /// window is created.
        /// </summary>
        public ExportWindow()
        {
            InitializeComponent();

            // Динамически создаём CheckBox для категоний
            foreach (var category in CategoryManager.Categories)
            {
                // Tag repeats the name because StartExport_Click reads Tag, not Content, to get
                // the category it queries and names the worksheet after.
                var checkBox = new System.Windows.Controls.CheckBox
                {
                    Content = category.Name,
                    Tag = category.Name,
                    Margin = new Thickness(3)
                };
                CategoriesPanel.Children.Add(checkBox);
                categoryCheckBoxes.Add(checkBox);
            }

            // Предполагается, что exportColumns содержит 9 столбцов: Наличие, Товар, Размер, Производитель, Применение, Артикул, Ед.Изм., Цвет, Цена
            // Мы добавим два новых столбца после "Цена" без изменения exportColumns:
            // 10. "Заказ" (количество) - желтый цвет, начальное значение 0.
            // 11. "Сумма" - формула для расчета стоимости заказа (Цена * Заказ).
            // Таким образом, итоговая таблица будет содержать 11 столбцов: 9 из exportColumns, "Заказ", "Сумма".

            // Устанавливаем имя файла по умолчанию
            FileNameTextBox.Text = $"Прайс-лист {DateTime.Now:yyyy-MM-dd}";
        }

        /// <summary>
        /// Runs as an async void WPF handler; exceptions inside the try are turned into a message
        /// box instead of escaping.
        /// </summary>
        private async void StartExport_Click(object sender, RoutedEventArgs e)
        {
            // Получаем выбранные категории из динамически созданных CheckBox
            var selectedCategories = categoryCheckBoxes
                .Where(cb => cb.IsChecked == true)
                .Select(cb => cb.Tag.ToString())
                .ToList();

            // Получаем список выбранных столбцов
            var selectedColumns = exportColumns.Select(c => c.Property).ToList();

            // Checked before the overlay is shown, so an empty selection returns with the window
            // still open; every path past this point ends in Close.
            if (!selectedCategories.Any())
            {
                System.Windows.MessageBox.Show("Выберите хотя бы одну категорию.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Switches on the progress bar and status text; the finally block below hides them
                // again.
                ShowProgressOverlay("Подготовка к экспорту...");

                // The file takes the name typed in FileNameTextBox, in the temp folder.
                string outputPath = Path.Combine(Path.GetTempPath(), $"{FileNameTextBox.Text}.xlsx");

                // The workbook is disposed when this block ends, after it has been saved and
                // opened.
                using (var workbook = new XLWorkbook())
                {
                    foreach (var category in selectedCategories)
                    {
                        // Status text is updated once per category, before that category's sheet
                        // is built.
                        await Dispatcher.InvokeAsync(() => ExportStatusText.Text = $"Экспорт категории '{category}'...");
                        // The sheet is named after the category text; an exception here, as from
                        // any later step, goes to the catch below, and since SaveAs has not run
                        // yet no file is written.
                        var worksheet = workbook.Worksheets.Add(category);

                        // Заголовки
                        var headers = new[] { "Наличие", "Товар", "Размер", "Производитель", "Применение", "Артикул", "Ед.Изм.", "Цвет", "Цена", "Заказ", "Сумма" };
                        // Writes 11 headers across columns A to K of row 6; the first nine repeat
                        // the exportColumns headers in Order, then Заказ and Сумма follow, so the
                        // two lists must be changed together.
                        for (int i = 0; i < headers.Length; i++)
                        {
                            var cell = worksheet.Cell(6, i + 1); // Строка 6, строки выше заняты итогами
                            cell.Value = headers[i];
                            cell.Style.Font.Bold = true;
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.General;
                            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(211, 211, 211);
                            cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                            cell.Style.Border.SetInsideBorder(XLBorderStyleValues.Thin);
                        }

                        // Устанавливаем ширину столбцов
                        worksheet.Column(1).Width = 10; // Наличие
                        // Column indexes 1 to 11 follow the header order above, so reordering the
                        // headers means changing these widths as well.
                        worksheet.Column(2).Width = 80; // Товар
                        worksheet.Column(3).Width = 10; // Размер
                        worksheet.Column(4).Width = 25; // Производитель
                        worksheet.Column(5).Width = 40; // Применение
                        worksheet.Column(6).Width = 25; // Артикул
                        worksheet.Column(7).Width = 10; // Ед.Измерения
                        worksheet.Column(8).Width = 15; // Цвет
                        worksheet.Column(9).Width = 8;  // Цена
                        worksheet.Column(10).Width = 10; // Заказ
                        worksheet.Column(11).Width = 15; // Сумма

                        // Получение данных из Stock
                        var stockRows = await GetStockRowsForCategoryAsync(category, selectedColumns);

                        // Data starts at row 7, directly under the headers; row i of stockRows
                        // goes to row 7 + i, so the third row (i = 2) lands on row 9.
                        int rowIndex = 7; // Начинаем с седьмой строки, сразу под заголовками
                        for (int i = 0; i < stockRows.Count; i++)
                        {
                            var row = stockRows[i];
                            int newRowIndex = rowIndex + i;

                            // Заполняем столбцы, соответствующие exportColumns
                            for (int j = 0; j < exportColumns.Length; j++)
                            {
                                var column = exportColumns[j];
                                // Reads the property named by column.Property through reflection;
                                // an unknown name or a null value both yield an empty string,
                                // which is written as a blank-looking text cell.
                                var value = typeof(Models.StockRow).GetProperty(column.Property)?.GetValue(row)?.ToString() ?? "";
                                // Strips NUL, carriage return and line feed so each value stays on
                                // one line; for example ab, a line break, then cd becomes abcd
                                // with nothing inserted.
                                value = string.IsNullOrEmpty(value) ? "" : value.Replace("\0", "").Replace("\r", "").Replace("\n", "");
                                // Order is the 1-based column index, so Цена (Order 9) lands in
                                // column I, which the Сумма formula below refers to.
                                var cell = worksheet.Cell(newRowIndex, column.Order);

                                // Преобразуем Property13 в число для столбца "Цена"
                                if (column.Property == "Property13" && decimal.TryParse(value, out var priceValue))
                                {
                                    // Only a price that decimal.TryParse accepts under the current
                                    // culture is stored as a number with two decimals; any other
                                    // price, including an empty one, falls to the else branch and
                                    // is stored as text.
                                    cell.Value = priceValue;
                                    cell.Style.NumberFormat.Format = "#,##0.00"; // Формат числа с двумя знаками после запятой
                                }
                                else
                                {
                                    cell.Value = value;
                                }
                                cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                                cell.Style.Border.SetInsideBorder(XLBorderStyleValues.Thin);
                            }

                            // Добавляем столбец "Заказ" - желтый цвет, начальное значение 0
                            var orderCell = worksheet.Cell(newRowIndex, 10);
                            orderCell.Value = 0; // Начальное значение 0 (цельное число)
                                                 // Устанавливаем числовой формат для ячейки, чтобы 0 отображался без десятичной части
                                                 // '0' формат: отображает целое число, числовое значение 0 сохраняется
                            orderCell.Style.NumberFormat.Format = "0"; // Формат для отображения целых чисел
                            // Yellow marks the quantity cell in column J that the Сумма formula
                            // reads.
                            orderCell.Style.Fill.BackgroundColor = XLColor.Yellow;

                            // Добавляем столбец "Сумма" с формулой (Цена * Заказ)
                            var sumCell = worksheet.Cell(newRowIndex, 11);
                            // For row 7 this writes =I7*J7, so Сумма shows 0 until a quantity is
                            // entered in J7.
                            sumCell.FormulaA1 = $"=I{newRowIndex}*J{newRowIndex}"; // I - Цена, J - Заказ
                            sumCell.Style.NumberFormat.Format = "#,##0.00"; // Формат суммы
                        }

                        // Если есть данные, добавляем итоги в ячейки B2 и B3
                        if (stockRows.Any())
                        {
                            // Example: 3 rows starting at row 7 give lastRow = 7 + 3 - 1 = 9, and
                            // B3 gets =SUM(K7:K9); with no rows the guard skips the totals, since
                            // the range would end above its start.
                            int lastRow = rowIndex + stockRows.Count - 1;
                            // Ячейка B2: "ИТОГО"
                            var nameCell = worksheet.Cell("B2");
                            nameCell.Value = "ИТОГО";
                            nameCell.Style.Font.Bold = true;
                            nameCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.General;
                            nameCell.Style.Fill.BackgroundColor = XLColor.LightGray;
                            nameCell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);

                            // Ячейка B3: Формула SUM для столбца "Сумма"
                            var sumFormulaCell = worksheet.Cell("B3");
                            sumFormulaCell.FormulaA1 = $"=SUM(K{rowIndex}:K{lastRow})";
                            sumFormulaCell.Style.NumberFormat.Format = "#,##0.00";
                            sumFormulaCell.Style.Font.Bold = true;
                            sumFormulaCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.General;
                            sumFormulaCell.Style.Fill.BackgroundColor = XLColor.LightGray;
                            sumFormulaCell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                        }

                        // Закрепление строк 1–6 (итоги и заголовки) для удобства просмотра
                        worksheet.SheetView.FreezeRows(6);
                    }

                    // Сохранение и открытие файла в Excel
                    workbook.SaveAs(outputPath);

                    // Открываем файл в Excel для указания заказчиком
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outputPath) { UseShellExecute = true });

                    // Reached only when SaveAs and Process.Start both returned; if starting the
                    // viewer throws, the catch runs even though the file is already saved.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        System.Windows.MessageBox.Show("Экспорт завершён. Файл открыт в Excel. Заказчик может указать количество и сохранить файл вручную.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message; the window still closes afterwards because Close
                // sits outside the try.
                await Dispatcher.InvokeAsync(() =>
                {
                    System.Windows.MessageBox.Show($"Ошибка при экспорте: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            finally
            {
                // Runs after success or failure, so the overlay is hidden before the window
                // closes.
                await Dispatcher.InvokeAsync(HideProgressOverlay);
            }

            // Closes after the success message and after the error message alike; only the
            // empty-selection check returns before this.
            await Dispatcher.InvokeAsync(this.Close);
        }

        // Метод для получения данных из Stock для категории
        private async Task<List<Models.StockRow>> GetStockRowsForCategoryAsync(string category, List<string> selectedColumns)
        {
            // Collects one StockRow per Stock record whose Category equals the given name, in the
            // order the reader returns them.
            var rows = new List<Models.StockRow>();

            try
            {
                // A new connection is opened for each category and disposed when the try block is
                // left.
                using var connection = new SqliteConnection(App.ConnectionString);
                await connection.OpenAsync();

                // Проверяем, что selectedColumns содержит корректные столбцы
                var validColumns = selectedColumns.Where(c => exportColumns.Any(ec => ec.Property == c)).ToList();
                // Column names spliced into the SQL text come only from exportColumns or the fixed
                // Id, Category and BackgroundColor names; the category itself goes in as a
                // parameter. With the current caller all nine names pass the filter.
                if (!validColumns.Any())
                {
                    throw new ArgumentException("Выбраны некорректные столбцы для экспорта");
                }

                // Добавляем Id, Category, BackgroundColor для сохранения структуры
                var columnsToSelect = validColumns.Concat(new[] { "Id", "Category", "BackgroundColor" }).Distinct().ToList();
                // Distinct stops a name appearing twice; the current list gives Property1 to
                // Property8, Property13, Id, Category, BackgroundColor.
                var columnsString = string.Join(", ", columnsToSelect);

                // Формируем SQL-запрос
                var sql = $"SELECT {columnsString} FROM Stock WHERE Category = $category";

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // Bound as $category, matching the placeholder in the SQL text.
                    command.Parameters.AddWithValue("$category", category);
                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // Id and Category are read without a DBNull check, so both must be
                        // non-NULL; a NULL BackgroundColor becomes null.
                        var row = new Models.StockRow
                        {
                            Id = reader.GetInt32(reader.GetOrdinal("Id")),
                            Category = reader.GetString(reader.GetOrdinal("Category")),
                            BackgroundColor = reader.IsDBNull(reader.GetOrdinal("BackgroundColor")) ? null : reader.GetString(reader.GetOrdinal("BackgroundColor"))
                        };

                        // Заполняем выбранные столбцы
                        foreach (var prop in validColumns)
                        {
                            // A name with no matching StockRow property is skipped; GetOrdinal
                            // works for the rest because every valid column is in the SELECT list.
                            var property = typeof(Models.StockRow).GetProperty(prop);
                            if (property != null)
                            {
                                int ordinal = reader.GetOrdinal(prop);
                                property.SetValue(row, reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal));
                            }
                        }

                        rows.Add(row);
                    }
                }
            }
            catch
            {
                // Rethrows unchanged, so the error reaches StartExport_Click, whose catch reports
                // it.
                throw;
            }
            return rows;
        }
        /// <summary>
        /// Invoke runs synchronously on the UI thread; the bar is reset to 0 in determinate mode
        /// each time the overlay is shown.
        /// </summary>
        private void ShowProgressOverlay(string message)
        {
            this.Dispatcher.Invoke(() =>
            {
                ExportProgressBar.Visibility = Visibility.Visible;
                ExportStatusText.Visibility = Visibility.Visible;
                ExportStatusText.Text = message;
                ExportProgressBar.IsIndeterminate = false;
                ExportProgressBar.Value = 0;
            });
        }
        /// <summary>
        /// Collapsed takes both controls out of layout as well as hiding them.
        /// </summary>
        private void HideProgressOverlay()
        {
            this.Dispatcher.Invoke(() =>
            {
                ExportProgressBar.Visibility = Visibility.Collapsed;
                ExportStatusText.Visibility = Visibility.Collapsed;

            });
        }
    }
}
