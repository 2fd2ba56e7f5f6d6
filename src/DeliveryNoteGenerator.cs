/*
 * Produces a filled delivery-note workbook from an Excel template and SQLite data. The constructor
 * looks up the address of the named organization, loads the shop's requisites and reads a
 * persisted note counter. CreateDeliveryNote then copies the template to the temp folder and, on a
 * worker task, fills the header, one inserted row per product, a totals row and sums in words; it
 * then opens the result and offers to save a copy. The counter is a static field shared by every
 * instance. The sheet shows counter + 1, and the counter is raised and stored only after the user
 * confirms the save dialog.
 */
using Microsoft.Data.Sqlite;
using RenviRio.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using ClosedXML.Excel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace RenviRio
{
    /// <summary>
    /// Raises PropertyChanged for Products, CompanyName and Address so bound controls refresh;
    /// setting CompanyName also re-reads Address from the database.
    /// </summary>
    public class DeliveryNoteGenerator : INotifyPropertyChanged
    {
        // Поля класса
        private readonly string _connectionString;
        private readonly string _saleNumber;
        /// <summary>
        /// Holds the constructor's snapshot list, or whatever sequence is later assigned through
        /// Products; CreateDeliveryNote enumerates it once with ToList on the worker thread.
        /// </summary>
        private IEnumerable<ProductNew> _products;
        private string _companyName;
        private string _address;
        /// <summary>
        /// Keyed by ShopRequisites column names; NULL columns are stored as empty strings, and the
        /// dictionary is empty when there is no connection string, no row with id 1 or a read
        /// error.
        /// </summary>
        private Dictionary<string, string> _shopRequisites;
        /// <summary>
        /// Static, so all generators in the process share one value, and each new instance
        /// overwrites it from the database. It holds the last saved note number; a note being built
        /// uses this value plus one.
        /// </summary>
        private static int deliveryNoteCounter;

        // Свойства
        public IEnumerable<ProductNew> Products
        {
            get => _products;
            // The setter stores the sequence as given, without copying it; a null assigned here
            // makes the later ToList in CreateDeliveryNote throw, which its catch reports in a
            // message box.
            set { _products = value; OnPropertyChanged(nameof(Products)); }
        }

        public string CompanyName
        {
            get => _companyName;
            set
            {
                _companyName = value;
                OnPropertyChanged(nameof(CompanyName));
                // Each assignment runs a synchronous database query through UpdateAddress on the
                // calling thread; the constructor sets the field directly and calls UpdateAddress
                // itself, so it raises no CompanyName change.
                UpdateAddress();
            }
        }

        public string Address
        {
            get => _address;
            set { _address = value; OnPropertyChanged(nameof(Address)); }
        }

        // Конструктор
        public DeliveryNoteGenerator(string companyName, IEnumerable<ProductNew> products, object selectedOrganization, string connectionString, int salesNumber)
        {
            _connectionString = connectionString;
            _saleNumber = salesNumber.ToString();
            _companyName = companyName;
            // ToList takes a snapshot, so later changes to the caller's collection do not alter
            // the note; a null argument becomes an empty list, which yields a note with no product
            // rows and zero totals.
            _products = products?.ToList() ?? new List<ProductNew>();
            // UpdateAddress reads CompanyName, so it must run after the field is set above; each
            // of the three loaders opens its own connection.
            UpdateAddress();
            LoadShopRequisites();
            // Re-reads the shared static counter, replacing whatever another instance left in
            // memory.
            InitializeDeliveryNoteCounter();
        }

        // Инициализация счётчика
        private void InitializeDeliveryNoteCounter()
        {
            // Creates the counter table if needed, then reads the row with Id 1, inserting it with
            // 0 when absent so that SaveDeliveryNoteCounter has a row to update. Any failure, such
            // as a database that cannot be opened, falls back to 0, so the next note is numbered
            // 0000001.
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                string createTableQuery = @"
                        CREATE TABLE IF NOT EXISTS DeliveryNoteCounter (
                            Id INTEGER PRIMARY KEY,
                            Counter INTEGER NOT NULL
                        )";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = createTableQuery;
                    command.ExecuteNonQuery();
                }

                string selectQuery = "SELECT Counter FROM DeliveryNoteCounter WHERE Id = 1";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = selectQuery;
                    var result = command.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches; the column is NOT NULL, so a
                    // present row yields a number.
                    if (result == null)
                    {
                        string insertQuery = "INSERT INTO DeliveryNoteCounter (Id, Counter) VALUES (1, 0)";
                        using (var insertCommand = connection.CreateCommand())
                        {
                            insertCommand.CommandText = insertQuery;
                            insertCommand.ExecuteNonQuery();
                        }
                        deliveryNoteCounter = 0;
                    }
                    else
                    {
                        deliveryNoteCounter = Convert.ToInt32(result);
                    }
                }
            }
            catch (Exception)
            {
                deliveryNoteCounter = 0;
            }
        }

        /// <summary>
        /// Writes the in-memory counter into row 1. It changes nothing if that row is absent, and
        /// errors are ignored, so on failure the stored value stays behind the in-memory one until
        /// the next instance reloads it.
        /// </summary>
        private void SaveDeliveryNoteCounter()
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                string updateQuery = "UPDATE DeliveryNoteCounter SET Counter = $Counter WHERE Id = 1";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = updateQuery;
                    command.Parameters.AddWithValue("$Counter", deliveryNoteCounter);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        private void UpdateAddress()
        {
            // Either missing value gives an empty Address without touching the database; assigning
            // through the property still raises PropertyChanged.
            if (string.IsNullOrEmpty(CompanyName) || string.IsNullOrEmpty(_connectionString))
            {
                Address = string.Empty;
                return;
            }

            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                // Matches Name exactly; ExecuteScalar returns the first matching row's value, or
                // null when none matches, which becomes an empty string below.
                string query = "SELECT Address FROM Organizations WHERE Name = $Name";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Parameters.AddWithValue("$Name", CompanyName);
                    var result = command.ExecuteScalar();
                    Address = result?.ToString() ?? string.Empty;
                }
            }
            catch (Exception)
            {
                Address = string.Empty;
            }
        }

        /// <summary>
        /// Reads the requisites row with id 1 and fills eleven keys, one per selected column, only
        /// when that row exists.
        /// </summary>
        private void LoadShopRequisites()
        {
            if (string.IsNullOrEmpty(_connectionString))
            {
                _shopRequisites = new Dictionary<string, string>();
                return;
            }

            // Инициализируем словарь даже при ошибках
            _shopRequisites = new Dictionary<string, string>();

            try
            {
                using (var connection = new SqliteConnection(_connectionString))
                {
                    connection.Open();

                    string query = @"
                SELECT store_name, beneficiary, beneficiary_bank, iik, kbe, bik, 
                       payment_purpose_code, iin_bin, director, accountant, nds 
                FROM ShopRequisites 
                WHERE id = 1";

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = query;
                        using (var reader = command.ExecuteReader())
                        {
                            // With no row the dictionary stays empty, and every lookup in
                            // CreateDeliveryNote falls back to an empty string.
                            if (reader.Read())
                            {
                                _shopRequisites["store_name"] = reader.IsDBNull(0) ? "" : reader.GetString(0);
                                _shopRequisites["beneficiary"] = reader.IsDBNull(1) ? "" : reader.GetString(1);
                                _shopRequisites["beneficiary_bank"] = reader.IsDBNull(2) ? "" : reader.GetString(2);
                                _shopRequisites["iik"] = reader.IsDBNull(3) ? "" : reader.GetString(3);
                                _shopRequisites["kbe"] = reader.IsDBNull(4) ? "" : reader.GetString(4);
                                _shopRequisites["bik"] = reader.IsDBNull(5) ? "" : reader.GetString(5);
                                _shopRequisites["payment_purpose_code"] = reader.IsDBNull(6) ? "" : reader.GetString(6);
                                _shopRequisites["iin_bin"] = reader.IsDBNull(7) ? "" : reader.GetString(7);
                                _shopRequisites["director"] = reader.IsDBNull(8) ? "" : reader.GetString(8);
                                _shopRequisites["accountant"] = reader.IsDBNull(9) ? "" : reader.GetString(9);
                                // Stored as a number; written back as text in the current culture, which the VAT columns parse.
                                _shopRequisites["nds"] = reader.IsDBNull(10) ? "" : reader.GetDecimal(10).ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Replacing the dictionary discards entries filled before an error partway through
                // the row, so callers see either every key or none.
                _shopRequisites = new Dictionary<string, string>();
            }
        }



        /// <summary>
        /// async void: the caller cannot await it or observe its errors, so every exception is
        /// caught below and shown in a message box. It must be started on the UI thread, since it
        /// sets progressBar properties and shows dialogs directly; the code after the await resumes
        /// there. Progress goes from 0 to 10 after the header and unit lookups, then through 10–70
        /// across products, then to 90 after the workbook is saved, and the bar is collapsed at the
        /// end.
        /// </summary>
        public async void CreateDeliveryNote(ProgressBar progressBar)
        {
            try
            {
                // Resolved under the application's base directory, not the working directory.
                string templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "DeliveryNote_Template.xlsx");
                if (!File.Exists(templatePath))
                {
                    MessageBox.Show($"Шаблон Excel не найден:\n{templatePath}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The number is counter + 1 padded to seven digits: a counter of 41 gives
                // Накладная_0000042.xlsx. The temp copy uses the same name and overwrites any
                // earlier temp file with that number.
                string outputFileName = $"Накладная_{deliveryNoteCounter + 1:0000000}.xlsx";
                string tempPath = Path.Combine(Path.GetTempPath(), outputFileName);
                File.Copy(templatePath, tempPath, true);

                // Показываем прогресс-бар
                progressBar.Visibility = Visibility.Visible;
                // A determinate 0–100 scale; the worker raises Value through the Dispatcher.
                progressBar.IsIndeterminate = false;
                progressBar.Maximum = 100;
                progressBar.Value = 0;

                // The workbook is built on a thread-pool thread; each Dispatcher.Invoke inside
                // blocks it until the UI thread has applied the progress value. CompanyName,
                // Products and the counter are read from this thread as well.
                await Task.Run(() =>
                {
                    // Копируем данные из UI потока
                    var shopReq = _shopRequisites != null
                        ? new Dictionary<string, string>(_shopRequisites)
                        : new Dictionary<string, string>();

                    // Opens the temp copy, so the template itself is never written.
                    using (var workbook = new XLWorkbook(tempPath))
                    {
                        // Only the first worksheet is filled; the cell addresses below follow the
                        // template's fixed layout.
                        var worksheet = workbook.Worksheet(1);

                        // ЗАПОЛНЯЕМ ВСЕ РЕКВИЗИТЫ И ПОЛЯ ЗДЕСЬ ДО ЦИКЛА ПО ТОВАРАМ
                        worksheet.Cell("N9").Value = shopReq.GetValueOrDefault("store_name", "");
                        worksheet.Cell("AQ9").Value = shopReq.GetValueOrDefault("iin_bin", "");
                        // Matches the file name: a counter of 41 prints 0000042.
                        worksheet.Cell("AP13").Value = (deliveryNoteCounter + 1).ToString("D7");
                        // The local date at generation time.
                        worksheet.Cell("AT13").Value = DateTime.Now.ToString("dd.MM.yyyy");
            
                        worksheet.Cell("A18").Value = shopReq.GetValueOrDefault("store_name", "");
                        // A null company name prints a placeholder instead of leaving the cell
                        // empty.
                        worksheet.Cell("L18").Value = CompanyName ?? "Не указано";
            
                        string accountant = shopReq.GetValueOrDefault("accountant", "");
                        worksheet.Cell("W18").Value = accountant;
                        // L31 lies below the product area and is written before the rows are
                        // inserted, so each product row pushes it down; with three products the
                        // name ends up in L34.
                        worksheet.Cell("L31").Value = accountant;

                        // КЭШИРУЕМ ЕДИНИЦЫ ИЗ STOCK
                        var productsList = Products.ToList();
                        // Makes one database query per distinct non-blank article rather than one
                        // per row. Keys compare case-sensitively, and an article with no Stock row
                        // is cached as null.
                        var unitCache = new Dictionary<string, string>();
                        foreach (var product in productsList)
                        {
                            string article = product.Article;
                            if (!string.IsNullOrWhiteSpace(article) && !unitCache.ContainsKey(article))
                            {
                                unitCache[article] = GetUnitFromStock(article);
                            }
                        }

                        // ЗАПОЛНЯЕМ ТОВАРЫ
                        int firstProductRow = 22;
                        // Dispatcher.Invoke is needed because the bar belongs to the UI thread and
                        // this code runs on the worker.
                        progressBar.Dispatcher.Invoke(() => progressBar.Value = 10);

                        for (int i = 0; i < productsList.Count; i++)
                        {
                            // Product i goes to row 23 + i. Each pass first inserts an empty row
                            // below row - 1, pushing the template rows beneath it down by one; for
                            // i = 0 that is row 22 itself, so both branches do the same thing.
                            // With three products, rows 23–25 are filled and the template's former
                            // row 23 ends up at row 26, which is where totalRowIndex points.
                            int row = firstProductRow + 1 + i; // 23, 24, ...

                            // Вставляем строку ВЫШЕ текущей позиции
                            if (i == 0)
                            {
                                worksheet.Row(firstProductRow).InsertRowsBelow(1);
                            }
                            else
                            {
                                worksheet.Row(row - 1).InsertRowsBelow(1);
                            }
                            var product = productsList[i];

                            // № пп (A:B)
                            worksheet.Range($"A{row}:B{row}").Merge();
                            // Ordinal numbers start at 1.
                            worksheet.Cell($"A{row}").Value = i + 1;
                            worksheet.Cell($"A{row}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                            // Название продукта (C:N)
                            worksheet.Range($"C{row}:N{row}").Merge();
                            worksheet.Cell($"C{row}").Value = product.Name ?? "";
                            worksheet.Cell($"C{row}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Justify;
                            worksheet.Cell($"C{row}").Style.Alignment.WrapText = true;
                            // Every product row gets a fixed height of 30 points, whatever the
                            // length of the name.
                            worksheet.Row(row).Height = 30;

                            // Артикул (O:S)
                            string article = product.Article;
                            worksheet.Range($"O{row}:S{row}").Merge();
                            worksheet.Cell($"O{row}").Value = article ?? "";
                            worksheet.Cell($"O{row}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                            worksheet.Cell($"O{row}").Style.Alignment.WrapText = true;

                            // Ед. изм. (T:V) — берём из кэша (подставит ТОЛЬКО то, что есть в Stock);
                            // a product with no article looks up "", which no entry has.
                            string unit = unitCache.GetValueOrDefault(article ?? "", "шт.");
                            // A cached null or blank unit from Stock also ends up here, since
                            // GetValueOrDefault returns a stored null as is; both fall back to шт.
                            if (string.IsNullOrWhiteSpace(unit)) unit = "шт.";
                            worksheet.Range($"T{row}:V{row}").Merge();
                            worksheet.Cell($"T{row}").Value = unit;
                            worksheet.Cell($"T{row}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                            // Кол-во по документу (W:AA)
                            worksheet.Range($"W{row}:AA{row}").Merge();
                            worksheet.Cell($"W{row}").Value = product.Quantity;
                            worksheet.Cell($"W{row}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                            // Кол-во отпущено (AB:AE)
                            worksheet.Range($"AB{row}:AE{row}").Merge();
                            // The released quantity is always the same as the quantity by
                            // document.
                            worksheet.Cell($"AB{row}").Value = product.Quantity;
                            worksheet.Cell($"AB{row}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                            // Цена (AF:AK)
                            worksheet.Range($"AF{row}:AK{row}").Merge();
                            worksheet.Cell($"AF{row}").Value = product.Price;
                            worksheet.Cell($"AF{row}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                            worksheet.Cell($"AF{row}").Style.NumberFormat.Format = "#,##0.00";

                            // Сумма с НДС (AL:AQ)
                            decimal costWithVat = product.Quantity * product.Price;
                            // The price is treated as VAT-inclusive, so this product is the gross
                            // amount: 3 × 1 500.00 gives 4 500.00.
                            worksheet.Range($"AL{row}:AQ{row}").Merge();

                            // НДС (AR:AW)
                            string nds = shopReq.GetValueOrDefault("nds", "");
                            // With no nds value stored, the amount column is left blank, while the
                            // totals in words below are still computed from the same products.
                            if (!string.IsNullOrWhiteSpace(nds))
                            {
                                worksheet.Cell($"AL{row}").Value = costWithVat;
                            }
                            else
                            {
                                worksheet.Cell($"AL{row}").Value = "";
                            }
                            worksheet.Cell($"AL{row}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                            worksheet.Cell($"AL{row}").Style.NumberFormat.Format = "#,##0.00";

                            worksheet.Range($"AR{row}:AW{row}").Merge();
                            // Text that does not parse as a decimal in the current culture leaves
                            // the VAT cell blank, while the amount beside it is still filled.
                            if (!string.IsNullOrWhiteSpace(nds) && decimal.TryParse(nds, out decimal ndsRate))
                            {
                                // Extracts the VAT contained in a gross amount, rounded to two
                                // places: 4 500.00 at a rate of 12 gives 4500 × 12 / 112 =
                                // 482.142…, written as 482.14.
                                decimal ndsAmount = Math.Round((costWithVat * ndsRate) / (100 + ndsRate), 2);
                                worksheet.Cell($"AR{row}").Value = ndsAmount;
                            }
                            else
                            {
                                worksheet.Cell($"AR{row}").Value = "";
                            }
                            worksheet.Cell($"AR{row}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                            worksheet.Cell($"AR{row}").Style.NumberFormat.Format = "#,##0.00";

                            // Обновляем прогресс
                            int progress = 10 + (int)(((double)i / productsList.Count) * 60);
                            // The progress value is taken before the row is counted: four products
                            // give 10, 25, 40 and 55, so the loop itself never reaches 70.
                            // productsList.Count is at least 1 here, so there is no division by
                            // zero.
                            progressBar.Dispatcher.Invoke(() => progressBar.Value = progress);
                        }

                        // Итоговая строка
                        int totalRowIndex = firstProductRow + 1 + productsList.Count;
                        // totalRowIndex is 23 + count, which is the template row that followed row
                        // 22 before the insertions; with no products it is row 23 and both
                        // quantity totals are 0.
                        int totalQuantity = productsList.Sum(p => p.Quantity);
                        worksheet.Cell($"W{totalRowIndex}").Value = totalQuantity;
                        worksheet.Cell($"W{totalRowIndex}").Style.Font.Bold = true;
                        worksheet.Cell($"W{totalRowIndex}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                        worksheet.Cell($"AB{totalRowIndex}").Value = totalQuantity;
                        worksheet.Cell($"AB{totalRowIndex}").Style.Font.Bold = true;
                        worksheet.Cell($"AB{totalRowIndex}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                        worksheet.Cell($"AF{totalRowIndex}").Value = "Х";
                        worksheet.Cell($"AF{totalRowIndex}").Style.Font.Bold = true;
                        worksheet.Cell($"AF{totalRowIndex}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                        // Количество и сумма прописью под итогами
                        int footerRowIndex = totalRowIndex + 2;
                        // The words go two rows below the totals and the accountant label four
                        // rows below, all relative to the shifted layout.
                        worksheet.Range($"N{footerRowIndex}:V{footerRowIndex}").Merge();
                        // A total quantity of 2 reads две here.
                        worksheet.Cell($"N{footerRowIndex}").Value = ConvertNumberToText_Quantity(totalQuantity);
                        worksheet.Cell($"N{footerRowIndex}").Style.Font.Bold = true;
                        worksheet.Cell($"N{footerRowIndex}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Justify;

                        var costRange = worksheet.Range($"AE{footerRowIndex}:AW{footerRowIndex}");
                        costRange.Merge();
                        // The unrounded sum of quantity × price over all products, whether or not
                        // a VAT rate is set; its fraction is cut to whole tiyn when spelled.
                        decimal totalCost = productsList.Sum(p => p.Quantity * p.Price);
                        costRange.Cell(1, 1).Value = ConvertNumberToText(totalCost);
                        costRange.Cell(1, 1).Style.Font.Bold = true;
                        costRange.Cell(1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Justify;
                        costRange.Cell(1, 1).Style.Alignment.WrapText = true;

                        int accountantRow = totalRowIndex + 4;
                        worksheet.Range($"F{accountantRow}:J{accountantRow}").Merge();
                        worksheet.Cell($"F{accountantRow}").Value = "Бухгалтер";
                        worksheet.Cell($"F{accountantRow}").Style.Font.Bold = true;
                        worksheet.Cell($"F{accountantRow}").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                        // Saves over the temp copy; the chosen destination only receives it
                        // through the copy after the dialog.
                        workbook.Save();
                    }
                });

                // Back on the UI thread after the await, so this Invoke runs at once.
                progressBar.Dispatcher.Invoke(() => progressBar.Value = 90);

                // Запускаем временный файл
                Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });

                // Предлагаем сохранить
                var saveDialog = new SaveFileDialog
                {
                    FileName = outputFileName,
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    Title = "Сохранить накладную"
                };

                // The file has already been opened with the shell's default handler for .xlsx when
                // the dialog appears. Cancelling leaves the counter unchanged, so the next note
                // reuses this number and temp file name.
                if (saveDialog.ShowDialog() == true)
                {
                    File.Copy(tempPath, saveDialog.FileName, true);
                    // Raised only after the copy succeeds, then written to the database; a failed
                    // copy jumps to the catch with the number still unused.
                    deliveryNoteCounter++;
                    SaveDeliveryNoteCounter();
                    MessageBox.Show("Накладная успешно сохранена!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // The temp file is left to Excel, which holds it open after Process.Start; it
                // stays in the temp folder.
                progressBar.Dispatcher.Invoke(() => progressBar.Visibility = Visibility.Collapsed);
            }
            catch (Exception ex)
            {
                // Any failure from the template copy to the final copy ends here; the counter has
                // moved only if the failure came after it was raised.
                MessageBox.Show($"Ошибка при создании накладной:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                progressBar.Dispatcher.Invoke(() => progressBar.Visibility = Visibility.Collapsed);
            }
        }

        #region Методы преобразования чисел в текст
        /// <summary>
        /// Spells an amount in tenge and tiyn: the whole part in words, by millions, thousands and
        /// the rest, and the tiyn as digits. For 21 501.75 the thousands give двадцать одна тысяча
        /// and the rest пятьсот один, giving двадцать одна тысяча пятьсот один тенге 75 тиынов.
        /// </summary>
        private string ConvertNumberToText(decimal number)
        {
            if (number == 0) return "ноль тенге ноль тиын";

            long wholePart = (long)number;
            // The fraction is truncated, not rounded, to two digits: 10.999 gives 99 tiyn.
            int decimalPart = (int)((number - wholePart) * 100);

            string result = "";

            if (wholePart >= 1000000)
            {
                long millions = wholePart / 1000000;
                result += NumberToTextShort(millions);
                // The form is chosen by the last digits: 1, 21, 31 (but not 11) take миллион; 2–4
                // and 22–24 (but not 12–14) take миллиона; all others take миллионов.
                if (millions % 10 == 1 && millions % 100 != 11)
                    result += " миллион ";
                else if (millions % 10 >= 2 && millions % 10 <= 4 && (millions % 100 < 10 || millions % 100 >= 20))
                    result += " миллиона ";
                else
                    result += " миллионов ";
                // After each step wholePart keeps only the lower digits, so the checks below see
                // just the last three digits.
                wholePart %= 1000000;
            }

            if (wholePart >= 1000)
            {
                result += ThousandsToText(wholePart / 1000);
                wholePart %= 1000;
            }

            if (wholePart > 0)
            {
                result += NumberToTextShort(wholePart);
            }
            // Below 1 tenge the whole part is spelled as "ноль", as in the zero phrase above.
            if (number < 1)
                result += "ноль";

            // All three branches append the same word, so the ending does not depend on the
            // number.
            if (wholePart % 10 == 1 && wholePart % 100 != 11)
                result += " тенге";
            else if (wholePart % 10 >= 2 && wholePart % 10 <= 4 && (wholePart % 100 < 10 || wholePart % 100 >= 20))
                result += " тенге";
            else
                result += " тенге";

            // Only exactly 1 takes тиын and 2–4 take тиына; 21 or 22 take тиынов. An amount of
            // 0.50 reads ноль тенге 50 тиынов.
            if (decimalPart == 0)
                result += " ноль тиын";
            else if (decimalPart == 1)
                result += $" {decimalPart} тиын";
            else if (decimalPart >= 2 && decimalPart <= 4)
                result += $" {decimalPart} тиына";
            else result += $" {decimalPart} тиынов";

            return result.Trim();
        }

        /// <summary>
        /// Spells a count of thousands (1–999) with its word, e.g. 21 gives "двадцать одна тысяча ";
        /// shared by amounts and quantities here and by the invoice's amount in words.
        /// </summary>
        internal static string ThousandsToText(long thousands)
        {
            // Особый случай: "одна тысяча", "две тысячи"
            string hundredPart;
            // Thousands is feminine, so a count ending in 1 or 2 (but not 11 or 12) needs
            // "одна" and "две", as in "двадцать одна".
            hundredPart = NumberToTextShort(thousands);
            // NumberToTextShort ends with один whenever the count ends in 1 but not 11, so those
            // last four letters are cut and replaced: 31 becomes тридцать одна.
            if (thousands % 10 == 1 && thousands % 100 != 11)
            {
                hundredPart = hundredPart[..^"один".Length] + "одна";
            }
            else if (thousands % 10 == 2 && thousands % 100 != 12)
            {
                // Likewise два becomes две: 2 gives две тысячи, while 112 stays сто двенадцать
                // тысяч.
                hundredPart = hundredPart[..^"два".Length] + "две";
            }

            string result = hundredPart;

            // The same rule as for millions: 5 gives пять тысяч and 24 gives двадцать четыре
            // тысячи.
            if (thousands % 10 == 1 && thousands % 100 != 11)
                result += " тысяча ";
            else if (thousands % 10 >= 2 && thousands % 10 <= 4 && (thousands % 100 < 10 || thousands % 100 >= 20))
                result += " тысячи ";
            else
                result += " тысяч ";
            return result;
        }

        /// <summary>
        /// Spells 1–999 in masculine forms, joined by single spaces; 0 returns an empty string so
        /// callers can append the result unconditionally.
        /// </summary>
        private static string NumberToTextShort(long num)
        {
            if (num == 0) return "";

            string[] units = { "", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять" };
            string[] teens = { "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
            string[] tens = { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };
            string[] hundreds = { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" };

            string result = "";

            if (num >= 100)
            {
                result += hundreds[num / 100] + " ";
                num %= 100;
            }

            if (num >= 20)
            {
                result += tens[num / 10] + " ";
                num %= 10;
            }
            else if (num >= 10)
            {
                // The numbers 10–19 replace both tens and units, so the method returns early: 115
                // gives сто пятнадцать.
                return result + teens[num - 10];
            }

            if (num > 0)
            {
                result += units[num] + " ";
            }

            // Trim drops the space left after the last word.
            return result.Trim();
        }

        /// <summary>
        /// Quantity words use the feminine forms for 1 and 2 only, and thousands are spelled as
        /// in amounts; the fraction is dropped.
        /// </summary>
        private string ConvertNumberToText_Quantity(decimal quantity)
        {
            // The cast drops the fraction: 2.9 counts as 2.
            long wholePart = (long)quantity;
            if (wholePart == 0) return "ноль";
            // Only totals of exactly 1 and 2 take the feminine form; 22 stays двадцать два, and 1
            // 001 gives одна тысяча один.
            if (wholePart == 1) return "одна";
            if (wholePart == 2) return "две";

            string thousandsPart = wholePart >= 1000 ? ThousandsToText(wholePart / 1000) : "";
            // An exact number of thousands adds an empty remainder, and Trim removes the trailing
            // space: 3 000 gives три тысячи.
            return (thousandsPart + NumberToTextShort(wholePart % 1000)).Trim();
        }
        #endregion
        /// <summary>
        /// Returns the Property7 value of the first Stock row whose Property6 equals the article.
        /// It returns null for a blank article or connection string, when nothing matches, or on
        /// any database error; the caller substitutes шт. for a null or blank result.
        /// </summary>
        private string GetUnitFromStock(string article)
        {
            if (string.IsNullOrWhiteSpace(article) || string.IsNullOrWhiteSpace(_connectionString))
                return null;

            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                string query = "SELECT Property7 FROM Stock WHERE Property6 = $Article";
                using var command = connection.CreateCommand();
                command.CommandText = query;
                command.Parameters.AddWithValue("$Article", article);
                var result = command.ExecuteScalar();
                return result?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// month must be 1–12; any other value indexes outside the array and throws
        /// IndexOutOfRangeException.
        /// </summary>
        private string GetMonthName(int month)
        {
            string[] months = { "января", "февраля", "марта", "апреля", "мая", "июня",
                               "июля", "августа", "сентября", "октября", "ноября", "декабря" };
            return months[month - 1];
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member when no name is passed; the properties here
        /// pass theirs with nameof. Handlers run on the thread that set the property.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
