/*
 * Builds a payment invoice as a Word document for one buyer organization and the products of a
 * sale, and passes the delivery-note request to a separate generator. The constructor fills the
 * window from one SQLite database, in order: the buyer's address, the shop's bank requisites, then
 * the invoice counter. The invoice button builds the document on a worker thread in the temp
 * folder, opens it, then offers to save a copy. Only a confirmed save advances and stores the
 * counter. The on-screen grand total and the printed one are both the sum of the products' Total
 * values, and the printed amount is also written out in Russian words as tenge and tiyn.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using RenviRio.Models;
using Microsoft.Data.Sqlite;
using Xceed.Document.NET;
using Xceed.Words.NET;
using VerticalAlignment = Xceed.Document.NET.VerticalAlignment;

namespace RenviRio
{
    public partial class InvoiceBillWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Used by every database helper here. Each helper opens and disposes its own connection,
        /// so no connection outlives a single call.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Holds the integer sale number as text. The delivery-note button parses it back to an
        /// int, which round-trips because it was produced by int.ToString.
        /// </summary>
        private readonly string _saleNumber;
        /// <summary>
        /// Backing list for Products. The constructor always stores a materialized List, never
        /// null, so the several enumerations during invoice building (Count, foreach, Sum) see the
        /// same items.
        /// </summary>
        private IEnumerable<ProductNew> _products;
        private string _companyName;
        private string _address;
        /// <summary>
        /// Filled by LoadShopRequisites. It is always non-null after the constructor, but holds
        /// keys only if a ShopRequisites row with id 1 was read, so every reader checks ContainsKey
        /// and supplies its own fallback.
        /// </summary>
        private Dictionary<string, string> _shopRequisites;
        /// <summary>
        /// Static, so all windows in the process share it. It holds the last number that was saved,
        /// and the next invoice is printed as this value plus one. Each new window reloads it from
        /// the database, which overwrites whatever an earlier window held.
        /// </summary>
        private static int _invoiceCounter;

        /// <summary>
        /// Bound list of sale lines. Setting it raises change notification and recomputes the
        /// on-screen total at once, so TotalSumTextBlock must already exist when it is assigned.
        /// </summary>
        public IEnumerable<ProductNew> Products
        {
            get => _products;
            // Assigning a new sequence refreshes TotalSumTextBlock through UpdateGrandTotal.
            // Mutating the existing list in place does not, because only the setter triggers the
            // recompute.
            set
            {
                _products = value;
                OnPropertyChanged(nameof(Products));
                UpdateGrandTotal();
            }
        }

        /// <summary>
        /// Buyer organization name. Each assignment re-queries the Organizations table through
        /// UpdateAddress, so Address always follows the most recent name.
        /// </summary>
        public string CompanyName
        {
            get => _companyName;
            set
            {
                _companyName = value;
                OnPropertyChanged(nameof(CompanyName));
                UpdateAddress();
            }
        }

        public string Address
        {
            get => _address;
            set
            {
                _address = value;
                OnPropertyChanged(nameof(Address));
            }
        }

        /// <summary>
        /// The order matters. InitializeComponent must run before the Products setter touches
        /// TotalSumTextBlock, and _connectionString must be set before CompanyName so the address
        /// lookup has a database to query. The counter is loaded last, after DataContext is set.
        /// </summary>
        public InvoiceBillWindow(string companyName, IEnumerable<ProductNew> products, object selectedOrganization, string connectionString, int salesNumber)
        {
            InitializeComponent();
            _connectionString = connectionString;
            _saleNumber = salesNumber.ToString();
            CompanyName = companyName;
            // A null products argument becomes an empty list, which shows a total of 0,00 and
            // prints an invoice with only the header row.
            Products = products?.ToList() ?? new List<ProductNew>();
            SelectedOrganization.Text = companyName ?? string.Empty;
            UpdateAddress();
            LoadShopRequisites();
            // Set after the properties are filled, so the first binding pass reads populated
            // values. Later property changes arrive through PropertyChanged.
            DataContext = this;
            InitializeInvoiceCounter();
        }

        /// <summary>
        /// Makes sure the single-row InvoiceCounter table exists with row Id 1, then copies its
        /// Counter into the static field. If no row exists, it inserts Counter 0, so a fresh
        /// database starts invoices at 00001. Any database error leaves the counter at 0 instead of
        /// stopping the window from opening.
        /// </summary>
        private void InitializeInvoiceCounter()
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                var createTableQuery = @"
                        CREATE TABLE IF NOT EXISTS InvoiceCounter (
                            Id INTEGER PRIMARY KEY,
                            Counter INTEGER NOT NULL
                        )";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = createTableQuery;
                    cmd.ExecuteNonQuery();
                }

                var query = "SELECT Counter FROM InvoiceCounter WHERE Id = 1";
                using var cmd2 = conn.CreateCommand();
                cmd2.CommandText = query;
                // ExecuteScalar returns null when the SELECT matches no row. That is the signal to
                // create the row below.
                var result = cmd2.ExecuteScalar();
                if (result == null)
                {
                    var initQuery = "INSERT INTO InvoiceCounter (Id, Counter) VALUES (1, 0)";
                    using var initCmd = conn.CreateCommand();
                    initCmd.CommandText = initQuery;
                    initCmd.ExecuteNonQuery();
                    _invoiceCounter = 0;
                }
                else
                {
                    _invoiceCounter = Convert.ToInt32(result);
                }
            }
            catch (Exception)
            {
                // On failure the in-memory counter restarts at 0, so the next invoice number
                // printed is 00001.
                _invoiceCounter = 0;
            }
        }

        /// <summary>
        /// Writes the in-memory counter back to row Id 1. It uses UPDATE only, so it depends on
        /// InitializeInvoiceCounter having inserted that row. Errors are caught with no message,
        /// and the in-memory value keeps its increment even if the store fails.
        /// </summary>
        private void SaveInvoiceCounter()
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                var query = "UPDATE InvoiceCounter SET Counter = $Counter WHERE Id = 1";
                using var cmd = conn.CreateCommand();
                cmd.CommandText = query;
                // The value is bound as a parameter named $Counter, matching the placeholder in
                // the SQL text.
                cmd.Parameters.AddWithValue("$Counter", _invoiceCounter);
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks up the buyer's address by exact name match in Organizations. The result becomes
        /// Address, which the invoice prints after the company name.
        /// </summary>
        private void UpdateAddress()
        {
            // With no name or no connection string there is nothing to query, so Address is
            // cleared rather than left holding the previous organization's value.
            if (string.IsNullOrEmpty(CompanyName) || string.IsNullOrEmpty(_connectionString))
            {
                Address = string.Empty;
                return;
            }

            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                var query = "SELECT Address FROM Organizations WHERE Name = $Name";
                using var cmd = conn.CreateCommand();
                cmd.CommandText = query;
                // The name is bound as a parameter, not spliced into the SQL, so quotes in
                // organization names do not change the query.
                cmd.Parameters.AddWithValue("$Name", CompanyName);
                var result = cmd.ExecuteScalar();
                // No matching organization, or a NULL Address column, both give an empty string.
                Address = result?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                // On a database error the message text itself becomes Address. It is then shown in
                // the window and printed in the buyer cell of the invoice.
                Address = $"Ошибка при загрузке адреса: {ex.Message}";
            }
        }

        /// <summary>
        /// Recomputes the on-screen total from the current products. A null list counts as 0.
        /// </summary>
        private void UpdateGrandTotal()
        {
            var total = _products?.Sum(p => p.Total) ?? 0;
            // The ru-RU culture gives grouped thousands and a comma for decimals with two places,
            // so 12345.6 is shown as 12 345,60, whatever the machine's culture is.
            TotalSumTextBlock.Text = total.ToString("N2", CultureInfo.GetCultureInfo("ru-RU"));
        }

        /// <summary>
        /// Writes a tenge amount in Russian words, followed by the tiyn as a two-digit number. It
        /// works in blocks: millions, then thousands (through
        /// DeliveryNoteGenerator.ThousandsToText), then the last three digits. Each block is
        /// spelled by NumberToTextUnderThousand. For example, 2531045.50 gives "Два миллиона", then
        /// the thousands text for 531, then "сорок пять тенге 50 тиынов".
        /// </summary>
        private string NumberToWords(decimal number)
        {
            // Negative amounts get the same phrase as zero.
            if (number < 0)
                return "Ноль тенге 00 тиынов";
            if (number == 0)
                return "Ноль тенге 00 тиынов";

            // The cast truncates toward zero, so 1234.99 gives 1234 whole tenge.
            long amountInt = (long)number;
            // The fraction is truncated, not rounded. 10.567 gives 56 tiyn, and 10.5 gives 50.
            int amountFrac = (int)((number - amountInt) * 100);
            string result = "";

            // Обработка миллионов
            if (amountInt >= 1_000_000)
            {
                // The million count is spelled with the same under-thousand routine, so the count
                // must stay within 1–999 to index its word tables.
                long millions = amountInt / 1_000_000;
                result += $"{NumberToTextUnderThousand(millions)} ";
                // Picks the Russian plural form from the last two digits. 1, 21 and 101 take
                // "миллион". 2–4, 22–24 and so on take "миллиона". 11–14 and all other endings
                // take "миллионов", so 12 gives "двенадцать миллионов".
                if (millions % 10 == 1 && millions % 100 != 11)
                    result += "миллион ";
                else if (millions % 10 >= 2 && millions % 10 <= 4 && (millions % 100 < 10 || millions % 100 >= 20))
                    result += "миллиона ";
                else
                    result += "миллионов ";
                // Keeps only the part below a million for the thousands and units steps. 2531045
                // becomes 531045.
                amountInt %= 1_000_000;
            }

            // Обработка тысяч
            if (amountInt >= 1000)
            {
                // Thousands are feminine in Russian ("двадцать одна тысяча"), spelled as in the
                // delivery note.
                result += DeliveryNoteGenerator.ThousandsToText(amountInt / 1000);
                amountInt %= 1000;
            }

            // Обработка единиц и десятков
            if (amountInt > 0)
            {
                // What is left here is 1–999 after the earlier reductions. For 45 it adds "сорок
                // пять ".
                result += $"{NumberToTextUnderThousand(amountInt)} ";
            }
            // Below 1 tenge the whole part is spelled as "ноль", as in the zero phrase above.
            if (number < 1)
                result += "ноль ";
            // "тенге" is always added, so the result is never empty when its first character is
            // capitalised below. The tiyn count is padded to two digits, so 5 becomes "05".
            result += "тенге";

            // Добавление тиынов
            result += $" {amountFrac:D2} тиынов";

            // Приведение первой буквы к верхнему регистру
            return char.ToUpper(result[0]) + result.Substring(1).Trim();
        }

        /// <summary>
        /// Spells 0–999 in Russian words, using masculine forms for one and two. It returns an
        /// empty string for 0, so the callers skip empty blocks. Examples: 342 gives "триста сорок
        /// два", and 415 gives "четыреста пятнадцать".
        /// </summary>
        private string NumberToTextUnderThousand(long num)
        {
            // Zero gives an empty string rather than "ноль". Zero whole tenge is handled in
            // NumberToWords instead.
            if (num == 0) return "";

            // Index 0 is empty in units, tens and hundreds, so a zero digit adds no word. Tens
            // also leaves index 1 empty because 10–19 come from teens.
            var units = new[] { "", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять" };
            var teens = new[] { "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
            var tens = new[] { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };
            var hundreds = new[] { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" };

            string result = "";

            // Hundreds are written first, then only the last two digits are processed. For 415,
            // "четыреста " is added and num becomes 15.
            if (num >= 100)
            {
                result += $"{hundreds[num / 100]} ";
                num %= 100;
            }

            // For 20–99 the tens word is added and only the last digit remains. 42 gives "сорок "
            // and leaves 2.
            if (num >= 20)
            {
                result += $"{tens[num / 10]} ";
                num %= 10;
            }
            else if (num >= 10)
            {
                // For 10–19 a single teen word ends the number, so no units word follows. The
                // early return needs no Trim, because any hundreds text already ends in one space.
                return $"{result}{teens[num - 10]}";
            }

            // A remaining 0, as in 340, adds nothing, so no trailing "ноль" appears.
            if (num > 0)
            {
                result += $"{units[num]} ";
            }

            // Removes the trailing space left by the last word added.
            return result.Trim();
        }

        /// <summary>
        /// Returns the genitive month name used in the invoice date line. It expects 1–12, as
        /// DateTime.Month supplies, and maps month 3 to "марта".
        /// </summary>
        private string GetMonthName(int month)
        {
            var months = new[] { "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };
            return months[month - 1];
        }

        /// <summary>
        /// Reads the shop's payment requisites from row id 1 of ShopRequisites into
        /// _shopRequisites. Only the ten listed keys are stored, and NULL columns become empty
        /// strings. It ends with an empty dictionary when there is no connection string, when no
        /// row matches, or when any database call throws.
        /// </summary>
        private void LoadShopRequisites()
        {
            if (string.IsNullOrEmpty(_connectionString))
            {
                _shopRequisites = new Dictionary<string, string>();
                return;
            }

            // A fresh dictionary replaces any earlier one, so a reload does not keep keys from a
            // previous read.
            _shopRequisites = new Dictionary<string, string>();

            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                // The result of this lookup is discarded. The code goes on to the next query
                // either way.
                var tableCheckQuery = "SELECT name FROM sqlite_master WHERE type='table' AND name='ShopRequisites';";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = tableCheckQuery;
                    cmd.ExecuteScalar();
                }

                // If the ShopRequisites table does not exist, this query throws. The catch below
                // then leaves the dictionary empty.
                var countQuery = "SELECT COUNT(*) FROM ShopRequisites WHERE id = 1;";
                using (var cmd2 = conn.CreateCommand())
                {
                    cmd2.CommandText = countQuery;
                    Convert.ToInt32(cmd2.ExecuteScalar());
                }

                var selectQuery = @"
                SELECT store_name, beneficiary, beneficiary_bank, iik, kbe, bik, 
                       payment_purpose_code, iin_bin, director, accountant 
                FROM ShopRequisites 
                WHERE id = 1";

                using var cmd3 = conn.CreateCommand();
                cmd3.CommandText = selectQuery;
                // This limit is in seconds.
                cmd3.CommandTimeout = 30;

                using var reader = cmd3.ExecuteReader();

                // Fills the dictionary only when a row was returned. With no row it stays empty,
                // and the invoice uses its per-field fallbacks.
                if (reader.Read())
                {
                    // Columns are read by position, so each index must match the column's place in
                    // the SELECT list above.
                    _shopRequisites["store_name"] = !reader.IsDBNull(0) ? reader.GetString(0) : "";
                    _shopRequisites["beneficiary"] = !reader.IsDBNull(1) ? reader.GetString(1) : "";
                    _shopRequisites["beneficiary_bank"] = !reader.IsDBNull(2) ? reader.GetString(2) : "";
                    _shopRequisites["iik"] = !reader.IsDBNull(3) ? reader.GetString(3) : "";
                    _shopRequisites["kbe"] = !reader.IsDBNull(4) ? reader.GetString(4) : "";
                    _shopRequisites["bik"] = !reader.IsDBNull(5) ? reader.GetString(5) : "";
                    _shopRequisites["payment_purpose_code"] = !reader.IsDBNull(6) ? reader.GetString(6) : "";
                    _shopRequisites["iin_bin"] = !reader.IsDBNull(7) ? reader.GetString(7) : "";
                    _shopRequisites["director"] = !reader.IsDBNull(8) ? reader.GetString(8) : "";
                    _shopRequisites["accountant"] = !reader.IsDBNull(9) ? reader.GetString(9) : "";
                }
            }
            catch (Exception)
            {
                // Any failure, including a partly read row, resets the dictionary to empty, so it
                // never holds half a set of requisites.
                _shopRequisites = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Builds the invoice in the temp folder, opens it in the default viewer, then offers a
        /// Save dialog. Only after a file is saved does the counter advance and get stored. If the
        /// dialog is cancelled, the same number is printed next time. Every exception, including
        /// ones from the worker thread surfaced by await, ends in an error message box.
        /// </summary>
        private async void CreateInvoiceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The temp file name uses the number about to be printed, so printing number 7
                // writes Invoice_7.docx. A later invoice with the same number replaces it, since
                // DocX.Create starts a new file at that path.
                string tempWordPath = Path.Combine(Path.GetTempPath(), $"Invoice_{_invoiceCounter + 1}.docx");

                if (!Directory.Exists(Path.GetTempPath()))
                {
                    MessageBox.Show("Временная папка недоступна.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The document is built off the UI thread while the window stays responsive. It
                // reads the requisites, CompanyName, Address and Products from this window while
                // it runs.
                await Task.Run(() =>
                {
                    // Content is appended in document order: disclaimer, two requisites tables,
                    // numbered header and rule, the supplier and buyer table, product table,
                    // totals, amount in words and the signature line. Reordering the Insert calls
                    // reorders the printed invoice.
                    using (var document = DocX.Create(tempWordPath))
                    {
                        document.MarginTop = 40;
                        document.MarginBottom = 40;
                        document.MarginLeft = 60;
                        document.MarginRight = 60;

                        string disclaimerText = "Внимание! Оплата данного счета означает согласие с условиями поставки товара.\n" +
                                                "Уведомление об оплате обязательно, в противном случае не гарантируется наличие товара на складе.\n" +
                                                "Товар отпускается по факту прихода денег на р/с Поставщика, самовывозом, при наличии доверенности и документов удостоверяющих личность.";
                        var disclaimerParagraph = document.InsertParagraph(disclaimerText)
                                                            .Font("Times New Roman")
                                                            .FontSize(11);
                        disclaimerParagraph.Alignment = Alignment.center;
                        // Shifts the disclaimer block right of the left margin, while the text
                        // inside stays centered.
                        disclaimerParagraph.IndentationBefore = 127.5f;
                        disclaimerParagraph.SpacingAfter(5);

                        var specimenParagraph1 = document.InsertParagraph("Образец платежного поручения")
                            .Font("Times New Roman")
                            .FontSize(11)
                            .Bold();
                        specimenParagraph1.Alignment = Alignment.left;
                        specimenParagraph1.SpacingAfter(0);

                        // Both payment-specimen tables are laid out with two rows and three
                        // columns: labels in the first row and the shop's values under them in the
                        // second.
                        var table1 = document.AddTable(2, 3);
                        table1.Design = TableDesign.TableGrid;
                        // The header row gets a replaced bottom border and the value row a
                        // replaced top border below, so the edge between label and value differs
                        // from the grid lines.
                        table1.Rows[0].Cells[0].SetBorder(TableCellBorderType.Bottom, new Border());
                        table1.Rows[0].Cells[1].SetBorder(TableCellBorderType.Bottom, new Border());
                        table1.Rows[0].Cells[2].SetBorder(TableCellBorderType.Bottom, new Border());

                        // Column widths are 300, 105 and 105, for 510 in total. The second
                        // requisites table also totals 510 (300, 80 and 130), so the two tables
                        // line up.
                        table1.SetWidths(new float[] { 300f, 105f, 105f }, true);

                        table1.Rows[0].Height = 18;
                        table1.Rows[1].Height = 18;

                        var cell1_1 = table1.Rows[0].Cells[0];
                        cell1_1.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        cell1_1.MarginTop = 0;
                        cell1_1.MarginBottom = 0;
                        // Removes whatever paragraphs the new cell already holds, so the inserted
                        // paragraph is its only content and the zero spacing set on it applies.
                        // Every cell below repeats this step for the same reason.
                        while (cell1_1.Paragraphs.Any())
                            cell1_1.RemoveParagraphAt(0);
                        var benef1Header = cell1_1.InsertParagraph("Бенефициар:");
                        benef1Header.Font("Times New Roman");
                        benef1Header.FontSize(9);
                        benef1Header.Bold();
                        benef1Header.Alignment = Alignment.left;
                        benef1Header.SpacingBefore(0);
                        benef1Header.SpacingAfter(0);

                        var cell1_2 = table1.Rows[0].Cells[1];
                        cell1_2.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        cell1_2.MarginTop = 0;
                        cell1_2.MarginBottom = 0;
                        while (cell1_2.Paragraphs.Any())
                            cell1_2.RemoveParagraphAt(0);
                        var iikHeader1 = cell1_2.InsertParagraph("ИИК");
                        iikHeader1.Font("Times New Roman");
                        iikHeader1.FontSize(9);
                        iikHeader1.Bold();
                        iikHeader1.Alignment = Alignment.center;
                        iikHeader1.SpacingBefore(0);
                        iikHeader1.SpacingAfter(0);

                        var cell1_3 = table1.Rows[0].Cells[2];
                        cell1_3.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        cell1_3.MarginTop = 0;
                        cell1_3.MarginBottom = 0;
                        while (cell1_3.Paragraphs.Any())
                            cell1_3.RemoveParagraphAt(0);
                        var kbe1Header = cell1_3.InsertParagraph("Кбе");
                        kbe1Header.Font("Times New Roman");
                        kbe1Header.FontSize(9);
                        kbe1Header.Bold();
                        kbe1Header.Alignment = Alignment.center;
                        kbe1Header.SpacingBefore(0);
                        kbe1Header.SpacingAfter(0);

                        var cell1_4 = table1.Rows[1].Cells[0];
                        cell1_4.SetBorder(TableCellBorderType.Top, new Border());
                        cell1_4.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        cell1_4.MarginTop = 0;
                        cell1_4.MarginBottom = 0;
                        while (cell1_4.Paragraphs.Any())
                            cell1_4.RemoveParagraphAt(0);
                        // Only the beneficiary falls back to "Не указано" when requisites are
                        // missing. IIK, KBE, BIK and the payment code fall back to empty cells.
                        var benefName = _shopRequisites.ContainsKey("beneficiary") ? _shopRequisites["beneficiary"] : "Не указано";
                        var beneficiaryParagraph = cell1_4.InsertParagraph(benefName);
                        beneficiaryParagraph.Font("Times New Roman");
                        beneficiaryParagraph.FontSize(9);
                        beneficiaryParagraph.Bold();
                        beneficiaryParagraph.Alignment = Alignment.left;
                        beneficiaryParagraph.SpacingBefore(0);
                        beneficiaryParagraph.SpacingAfter(0);

                        var cell1_5 = table1.Rows[1].Cells[1];
                        cell1_5.SetBorder(TableCellBorderType.Top, new Border());
                        cell1_5.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        cell1_5.MarginTop = 0;
                        cell1_5.MarginBottom = 0;
                        while (cell1_5.Paragraphs.Any())
                            cell1_5.RemoveParagraphAt(0);
                        var iikPara = cell1_5.InsertParagraph(_shopRequisites.ContainsKey("iik") ? _shopRequisites["iik"] : "");
                        iikPara.Font("Times New Roman");
                        iikPara.FontSize(9);
                        iikPara.Bold();
                        iikPara.Alignment = Alignment.center;
                        iikPara.SpacingBefore(0);
                        iikPara.SpacingAfter(0);

                        var cell1_6 = table1.Rows[1].Cells[2];
                        cell1_6.SetBorder(TableCellBorderType.Top, new Border());
                        cell1_6.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        cell1_6.MarginTop = 0;
                        cell1_6.MarginBottom = 0;
                        while (cell1_6.Paragraphs.Any())
                            cell1_6.RemoveParagraphAt(0);
                        var kbePara = cell1_6.InsertParagraph(_shopRequisites.ContainsKey("kbe") ? _shopRequisites["kbe"] : "");
                        kbePara.Font("Times New Roman");
                        kbePara.FontSize(9);
                        kbePara.Bold();
                        kbePara.Alignment = Alignment.center;
                        kbePara.SpacingBefore(0);
                        kbePara.SpacingAfter(0);

                        // A table built with AddTable appears in the document only once
                        // InsertTable is called, at the current end of the body.
                        document.InsertTable(table1);

                        var table2 = document.AddTable(2, 3);
                        table2.Design = TableDesign.TableGrid;
                        table2.Rows[0].Cells[0].SetBorder(TableCellBorderType.Bottom, new Border());
                        table2.Rows[0].Cells[1].SetBorder(TableCellBorderType.Bottom, new Border());
                        table2.Rows[0].Cells[2].SetBorder(TableCellBorderType.Bottom, new Border());
                        table2.SetWidths(new float[] { 300f, 80f, 130f }, true);

                        table2.Rows[0].Height = 18;
                        table2.Rows[1].Height = 18;

                        var row0_1 = table2.Rows[0].Cells[0];
                        row0_1.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        row0_1.MarginTop = 0;
                        row0_1.MarginBottom = 0;
                        while (row0_1.Paragraphs.Any())
                            row0_1.RemoveParagraphAt(0);
                        var bankBenHeader = row0_1.InsertParagraph("Банк бенефициара:");
                        bankBenHeader.Font("Times New Roman");
                        bankBenHeader.FontSize(9);
                        bankBenHeader.Bold();
                        bankBenHeader.Alignment = Alignment.left;
                        bankBenHeader.SpacingBefore(0);
                        bankBenHeader.SpacingAfter(0);

                        var row0_2 = table2.Rows[0].Cells[1];
                        row0_2.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        row0_2.MarginTop = 0;
                        row0_2.MarginBottom = 0;
                        while (row0_2.Paragraphs.Any())
                            row0_2.RemoveParagraphAt(0);
                        var bicHeader = row0_2.InsertParagraph("БИК");
                        bicHeader.Font("Times New Roman");
                        bicHeader.FontSize(9);
                        bicHeader.Bold();
                        bicHeader.Alignment = Alignment.center;
                        bicHeader.SpacingBefore(0);
                        bicHeader.SpacingAfter(0);

                        var row0_3 = table2.Rows[0].Cells[2];
                        row0_3.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        row0_3.MarginTop = 0;
                        row0_3.MarginBottom = 0;
                        while (row0_3.Paragraphs.Any())
                            row0_3.RemoveParagraphAt(0);
                        var purposeHeader = row0_3.InsertParagraph("Код назначения платежа");
                        purposeHeader.Font("Times New Roman");
                        purposeHeader.FontSize(9);
                        purposeHeader.Bold();
                        purposeHeader.Alignment = Alignment.center;
                        purposeHeader.SpacingBefore(0);
                        purposeHeader.SpacingAfter(0);

                        var row1_1 = table2.Rows[1].Cells[0];
                        row1_1.SetBorder(TableCellBorderType.Top, new Border());
                        row1_1.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        row1_1.MarginTop = 0;
                        row1_1.MarginBottom = 0;
                        while (row1_1.Paragraphs.Any())
                            row1_1.RemoveParagraphAt(0);
                        var bankName = _shopRequisites.ContainsKey("beneficiary_bank") ? _shopRequisites["beneficiary_bank"] : "";
                        var bankPara = row1_1.InsertParagraph(bankName);
                        bankPara.Font("Times New Roman");
                        bankPara.FontSize(9);
                        bankPara.Bold();
                        bankPara.Alignment = Alignment.left;
                        bankPara.SpacingBefore(0);
                        bankPara.SpacingAfter(0);

                        var row1_2 = table2.Rows[1].Cells[1];
                        row1_2.SetBorder(TableCellBorderType.Top, new Border());
                        row1_2.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        row1_2.MarginTop = 0;
                        row1_2.MarginBottom = 0;
                        while (row1_2.Paragraphs.Any())
                            row1_2.RemoveParagraphAt(0);
                        var bikPara = row1_2.InsertParagraph(_shopRequisites.ContainsKey("bik") ? _shopRequisites["bik"] : "");
                        bikPara.Font("Times New Roman");
                        bikPara.FontSize(9);
                        bikPara.Bold();
                        bikPara.Alignment = Alignment.center;
                        bikPara.SpacingBefore(0);
                        bikPara.SpacingAfter(0);

                        var row1_3 = table2.Rows[1].Cells[2];
                        row1_3.SetBorder(TableCellBorderType.Top, new Border());
                        row1_3.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        row1_3.MarginTop = 0;
                        row1_3.MarginBottom = 0;
                        while (row1_3.Paragraphs.Any())
                            row1_3.RemoveParagraphAt(0);
                        var purposeCode = _shopRequisites.ContainsKey("payment_purpose_code") ? _shopRequisites["payment_purpose_code"] : "";
                        var purposePara = row1_3.InsertParagraph(purposeCode);
                        purposePara.Font("Times New Roman");
                        purposePara.FontSize(9);
                        purposePara.Bold();
                        purposePara.Alignment = Alignment.center;
                        purposePara.SpacingBefore(0);
                        purposePara.SpacingAfter(0);

                        document.InsertTable(table2);
                        // An empty paragraph with space after it separates the requisites block
                        // from the invoice header. The same spacer appears after each later table.
                        document.InsertParagraph().SpacingAfter(5);

                        // The printed number is the stored counter plus one. The counter itself
                        // changes only after a successful save in the click handler.
                        int nextInvoiceNumber = _invoiceCounter + 1;
                        // Padded to five digits, so 42 prints as "00042".
                        var invoiceNumber = nextInvoiceNumber.ToString("D5");
                        var now = DateTime.Now;
                        // The date comes from the local clock at build time. The day is written
                        // without padding, the month in genitive case from GetMonthName, and the
                        // year in full.
                        var headerText = $"Счет№ {invoiceNumber} от {now.Day} {GetMonthName(now.Month)} {now.Year} г.";
                        var headerParagraph = document.InsertParagraph(headerText)
                            .Font("Times New Roman")
                            .FontSize(14)
                            .Bold();
                        headerParagraph.Alignment = Alignment.left;
                        headerParagraph.SpacingAfter(0);
                        headerParagraph.SpacingBefore(0);

                        // The usable line width is the page width minus both side margins. The
                        // rule below and the company and totals tables are sized from this value.
                        float pageWidth = document.PageWidth - document.MarginLeft - document.MarginRight;
                        // Roughly one underscore for every 8.5 units of width at 14 pt bold, so a
                        // usable width of 510 gives 60 underscores, which form the rule under the
                        // header.
                        int lineLength = (int)(pageWidth / 8.5);
                        var lineParagraph = document.InsertParagraph(new string('_', lineLength))
                            .Font("Times New Roman")
                            .FontSize(14)
                            .Bold();
                        lineParagraph.Alignment = Alignment.left;
                        lineParagraph.SpacingBefore(0);
                        lineParagraph.SpacingAfter(0);
                        lineParagraph.IndentationBefore = 0;
                        document.InsertParagraph().SpacingAfter(5);

                        var companyTable = document.AddTable(3, 2);
                        companyTable.Design = TableDesign.None;
                        float col1Width = 90;
                        // The label column is fixed at 90, and the value column takes the rest of
                        // the usable width.
                        float col2Width = pageWidth - col1Width;
                        companyTable.SetWidths(new float[] { col1Width, col2Width }, true);

                        companyTable.Rows[0].Height = 28;
                        companyTable.Rows[1].Height = 28;
                        companyTable.Rows[2].Height = 28;

                        var companyCell1_1 = companyTable.Rows[0].Cells[0];
                        companyCell1_1.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        companyCell1_1.MarginTop = 0;
                        companyCell1_1.MarginBottom = 0;
                        while (companyCell1_1.Paragraphs.Any())
                            companyCell1_1.RemoveParagraphAt(0);
                        var supplierHeader = companyCell1_1.InsertParagraph("Поставщик:");
                        supplierHeader.Font("Times New Roman");
                        supplierHeader.FontSize(11);
                        supplierHeader.Alignment = Alignment.left;
                        supplierHeader.SpacingBefore(0);
                        supplierHeader.SpacingAfter(0);

                        var companyCell1_2 = companyTable.Rows[0].Cells[1];
                        companyCell1_2.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        companyCell1_2.MarginTop = 0;
                        companyCell1_2.MarginBottom = 0;
                        while (companyCell1_2.Paragraphs.Any())
                            companyCell1_2.RemoveParagraphAt(0);
                        var supplierName = _shopRequisites.ContainsKey("store_name") ? _shopRequisites["store_name"] : "";
                        var supplierNameParagraph = companyCell1_2.InsertParagraph(supplierName);
                        supplierNameParagraph.Font("Times New Roman");
                        supplierNameParagraph.FontSize(11);
                        supplierNameParagraph.Bold();
                        supplierNameParagraph.Alignment = Alignment.left;
                        supplierNameParagraph.SpacingBefore(0);
                        supplierNameParagraph.SpacingAfter(0);

                        var companyCell2_1 = companyTable.Rows[1].Cells[0];
                        companyCell2_1.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        companyCell2_1.MarginTop = 0;
                        companyCell2_1.MarginBottom = 0;
                        while (companyCell2_1.Paragraphs.Any())
                            companyCell2_1.RemoveParagraphAt(0);
                        var buyerHeader = companyCell2_1.InsertParagraph("Покупатель:");
                        buyerHeader.Font("Times New Roman");
                        buyerHeader.FontSize(11);
                        buyerHeader.Alignment = Alignment.left;
                        buyerHeader.SpacingBefore(0);
                        buyerHeader.SpacingAfter(0);

                        var companyCell2_2 = companyTable.Rows[1].Cells[1];
                        companyCell2_2.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        companyCell2_2.MarginTop = 0;
                        companyCell2_2.MarginBottom = 0;
                        while (companyCell2_2.Paragraphs.Any())
                            companyCell2_2.RemoveParagraphAt(0);
                        // The buyer line joins the name and the address with a comma. The fallback
                        // applies only to null, so an empty address prints as "Name, ". If the
                        // address lookup failed, the error text stored in Address is printed here.
                        var buyerInfo = $"{CompanyName ?? "Не указано"}, {Address ?? "Не указано"}";
                        var buyerInfoParagraph = companyCell2_2.InsertParagraph(buyerInfo);
                        buyerInfoParagraph.Font("Times New Roman");
                        buyerInfoParagraph.FontSize(11);
                        buyerInfoParagraph.Bold();
                        buyerInfoParagraph.Alignment = Alignment.left;
                        buyerInfoParagraph.SpacingBefore(0);
                        buyerInfoParagraph.SpacingAfter(0);

                        var companyCell3_1 = companyTable.Rows[2].Cells[0];
                        companyCell3_1.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        companyCell3_1.MarginTop = 0;
                        companyCell3_1.MarginBottom = 0;
                        while (companyCell3_1.Paragraphs.Any())
                            companyCell3_1.RemoveParagraphAt(0);
                        var contractHeader = companyCell3_1.InsertParagraph("Договор:");
                        contractHeader.Font("Times New Roman");
                        contractHeader.FontSize(11);
                        contractHeader.Alignment = Alignment.left;
                        contractHeader.SpacingBefore(0);
                        contractHeader.SpacingAfter(0);

                        var companyCell3_2 = companyTable.Rows[2].Cells[1];
                        companyCell3_2.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        companyCell3_2.MarginTop = 0;
                        companyCell3_2.MarginBottom = 0;
                        while (companyCell3_2.Paragraphs.Any())
                            companyCell3_2.RemoveParagraphAt(0);
                        // The contract cell is left empty, with its formatting already set.
                        var contractPara = companyCell3_2.InsertParagraph("");
                        contractPara.Font("Times New Roman");
                        contractPara.FontSize(11);
                        contractPara.Bold();
                        contractPara.Alignment = Alignment.left;
                        contractPara.SpacingBefore(0);
                        contractPara.SpacingAfter(0);

                        document.InsertTable(companyTable);
                        document.InsertParagraph().SpacingAfter(5);

                        // One header row plus one row for each product. Rows are filled by
                        // position, so the row count must match the number of items enumerated
                        // below.
                        var table = document.AddTable(Products.Count() + 1, 7);
                        table.Design = TableDesign.TableGrid;
                        float numWidth = 26.25f;
                        float qtyWidth = 52.5f;
                        float nameWidth = 206.25f;
                        // Column widths follow the header order: number, name, quantity, unit,
                        // price, discount, sum. They add up to 468.75.
                        table.SetWidths(new float[] { numWidth, nameWidth, qtyWidth, numWidth, qtyWidth, qtyWidth, qtyWidth }, true);

                        table.Rows[0].Height = 28;
                        var headers = new[] { "№", "Наименование", "Кол-во", "Ед. Изм.", "Цена", "Скидка%", "Сумма" };
                        // The header row is centered both ways and set in bold.
                        for (int i = 0; i < headers.Length; i++)
                        {
                            var cell = table.Rows[0].Cells[i];
                            cell.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Center;
                            cell.MarginTop = 0;
                            cell.MarginBottom = 0;
                            while (cell.Paragraphs.Any())
                                cell.RemoveParagraphAt(0);
                            var paragraph = cell.InsertParagraph(headers[i]);
                            paragraph.Font("Times New Roman");
                            paragraph.FontSize(10);
                            paragraph.Bold();
                            paragraph.Alignment = Alignment.center;
                            paragraph.SpacingBefore(0);
                            paragraph.SpacingAfter(0);
                        }

                        // Starts at 1 because row 0 holds the headers. The same counter is printed
                        // as the line number, so the first product is numbered 1.
                        int rowIndex = 1;
                        foreach (var product in Products)
                        {
                            // These N2 values use the current thread culture, unlike the ru-RU
                            // totals. Every line prints the unit as "шт.", and a null name prints
                            // as "Не указано".
                            var cellData = new[] { rowIndex.ToString(), product.Name ?? "Не указано", product.Quantity.ToString("N2"), "шт.", product.Price.ToString("N2"), product.Discount.ToString("N2"), product.Total.ToString("N2") };
                            for (int i = 0; i < cellData.Length; i++)
                            {
                                var cell = table.Rows[rowIndex].Cells[i];
                                cell.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                                cell.MarginTop = 0;
                                cell.MarginBottom = 0;
                                while (cell.Paragraphs.Any())
                                    cell.RemoveParagraphAt(0);
                                var paragraph = cell.InsertParagraph(cellData[i]);
                                paragraph.Font("Times New Roman");
                                paragraph.FontSize(10);
                                // Only the name column is left-aligned, and every other column is
                                // centered.
                                paragraph.Alignment = i == 1 ? Alignment.left : Alignment.center;
                                paragraph.SpacingBefore(0);
                                paragraph.SpacingAfter(0);
                            }
                            rowIndex++;
                        }
                        document.InsertTable(table);
                        document.InsertParagraph().SpacingAfter(5);

                        // Computed the same way as the on-screen total, so the two figures agree
                        // for the same product list.
                        decimal totalSum = _products?.Sum(p => p.Total) ?? 0;
                        // The four rows hold the total, the VAT note, the amount to pay, and the
                        // item-count summary. The right column holds the figures, and both figure
                        // cells show the same totalSum.
                        var totalSumTable = document.AddTable(4, 2);
                        totalSumTable.Design = TableDesign.None;
                        float tableWidth = pageWidth;
                        // The label column takes 80% of the usable width, and the figure column
                        // takes 20%.
                        float totalColWidth = tableWidth * 0.8f;
                        float vatColWidth = tableWidth * 0.2f;
                        totalSumTable.SetWidths(new float[] { totalColWidth, vatColWidth }, true);

                        totalSumTable.Rows[0].Height = 20;
                        totalSumTable.Rows[1].Height = 20;
                        totalSumTable.Rows[2].Height = 20;
                        totalSumTable.Rows[3].Height = 20;

                        var totalSumCell1_1 = totalSumTable.Rows[0].Cells[0];
                        totalSumCell1_1.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        totalSumCell1_1.MarginTop = 0;
                        totalSumCell1_1.MarginBottom = 0;
                        while (totalSumCell1_1.Paragraphs.Any())
                            totalSumCell1_1.RemoveParagraphAt(0);
                        var totalHeader1 = totalSumCell1_1.InsertParagraph("Итого:");
                        totalHeader1.Font("Times New Roman");
                        totalHeader1.FontSize(11);
                        totalHeader1.Bold();
                        totalHeader1.Alignment = Alignment.right;

                        var totalSumCell1_2 = totalSumTable.Rows[0].Cells[1];
                        totalSumCell1_2.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        totalSumCell1_2.MarginTop = 0;
                        totalSumCell1_2.MarginBottom = 0;
                        while (totalSumCell1_2.Paragraphs.Any())
                            totalSumCell1_2.RemoveParagraphAt(0);
                        var totalPara1 = totalSumCell1_2.InsertParagraph(totalSum.ToString("N2", CultureInfo.GetCultureInfo("ru-RU")));
                        totalPara1.Font("Times New Roman");
                        totalPara1.FontSize(11);
                        totalPara1.Alignment = Alignment.right;

                        var totalSumCell2_1 = totalSumTable.Rows[1].Cells[0];
                        totalSumCell2_1.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        totalSumCell2_1.MarginTop = 0;
                        totalSumCell2_1.MarginBottom = 0;
                        while (totalSumCell2_1.Paragraphs.Any())
                            totalSumCell2_1.RemoveParagraphAt(0);
                        var vatHeader = totalSumCell2_1.InsertParagraph("Без налога (НДС)");
                        vatHeader.Font("Times New Roman");
                        vatHeader.FontSize(11);
                        vatHeader.Bold();
                        vatHeader.Alignment = Alignment.right;

                        var totalSumCell2_2 = totalSumTable.Rows[1].Cells[1];
                        totalSumCell2_2.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        totalSumCell2_2.MarginTop = 0;
                        totalSumCell2_2.MarginBottom = 0;
                        while (totalSumCell2_2.Paragraphs.Any())
                            totalSumCell2_2.RemoveParagraphAt(0);
                        // The VAT figure cell is left blank, beside the "Без налога (НДС)" label.
                        var vatPara = totalSumCell2_2.InsertParagraph("");
                        vatPara.Font("Times New Roman");
                        vatPara.FontSize(11);
                        vatPara.Alignment = Alignment.right;

                        var totalSumCell3_1 = totalSumTable.Rows[2].Cells[0];
                        totalSumCell3_1.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        totalSumCell3_1.MarginTop = 0;
                        totalSumCell3_1.MarginBottom = 0;
                        while (totalSumCell3_1.Paragraphs.Any())
                            totalSumCell3_1.RemoveParagraphAt(0);
                        var toPayHeader = totalSumCell3_1.InsertParagraph("Всего к оплате:");
                        toPayHeader.Font("Times New Roman");
                        toPayHeader.FontSize(11);
                        toPayHeader.Bold();
                        toPayHeader.Alignment = Alignment.right;

                        var totalSumCell3_2 = totalSumTable.Rows[2].Cells[1];
                        totalSumCell3_2.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        totalSumCell3_2.MarginTop = 0;
                        totalSumCell3_2.MarginBottom = 0;
                        while (totalSumCell3_2.Paragraphs.Any())
                            totalSumCell3_2.RemoveParagraphAt(0);
                        var toPayPara = totalSumCell3_2.InsertParagraph(totalSum.ToString("N2", CultureInfo.GetCultureInfo("ru-RU")));
                        toPayPara.Font("Times New Roman");
                        toPayPara.FontSize(11);
                        toPayPara.Alignment = Alignment.right;

                        var totalSumCell4_1 = totalSumTable.Rows[3].Cells[0];
                        totalSumCell4_1.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        totalSumCell4_1.MarginTop = 0;
                        totalSumCell4_1.MarginBottom = 0;
                        while (totalSumCell4_1.Paragraphs.Any())
                            totalSumCell4_1.RemoveParagraphAt(0);
                        // The item count is the number of product lines, not the sum of
                        // quantities. The sum here is formatted with the current culture, not
                        // ru-RU.
                        var totalText = $"Всего наименований {Products?.Count() ?? 0}, на сумму {totalSum:N2} тенге";
                        var totalPara2 = totalSumCell4_1.InsertParagraph(totalText);
                        totalPara2.Font("Times New Roman");
                        totalPara2.FontSize(11);
                        totalPara2.Alignment = Alignment.left;

                        var totalSumCell4_2 = totalSumTable.Rows[3].Cells[1];
                        totalSumCell4_2.VerticalAlignment = Xceed.Document.NET.VerticalAlignment.Top;
                        totalSumCell4_2.MarginTop = 0;
                        totalSumCell4_2.MarginBottom = 0;
                        while (totalSumCell4_2.Paragraphs.Any())
                            totalSumCell4_2.RemoveParagraphAt(0);
                        var vatPara2 = totalSumCell4_2.InsertParagraph("");
                        vatPara2.Font("Times New Roman");
                        vatPara2.FontSize(11);
                        vatPara2.Alignment = Alignment.right;

                        document.InsertTable(totalSumTable);

                        // The same totalSum is written out in words. With 1500.75, for example,
                        // the whole part comes from the thousands text and the line ends with
                        // "тенге 75 тиынов".
                        var totalInWordsParagraph = document.InsertParagraph(NumberToWords(totalSum))
                            .Font("Times New Roman")
                            .FontSize(11)
                            .Bold();
                        totalInWordsParagraph.Alignment = Alignment.left;
                        totalInWordsParagraph.SpacingBefore(5);
                        totalInWordsParagraph.SpacingAfter(5);
                        document.InsertParagraph().SpacingAfter(5);

                        var footerParagraph = document.InsertParagraph("Исполнитель______________________________________________________________/Бухгалтер/")
                            .Font("Times New Roman")
                            .FontSize(11);
                        footerParagraph.Alignment = Alignment.left;
                        footerParagraph.SpacingBefore(0);
                        footerParagraph.SpacingAfter(0);

                        // Save writes the file and the using block disposes the document, both
                        // before the worker task ends. The file is complete before the shell opens
                        // it below.
                        document.Save();
                    }
                });

                // UseShellExecute opens the .docx in whatever application is registered for that
                // extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempWordPath) { UseShellExecute = true });

                // The suggested file name uses counter plus one, the same number printed inside
                // the document.
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Word Document (*.docx)|*.docx",
                    FileName = $"Invoice_{_invoiceCounter + 1}.docx",
                    Title = "Сохранить счёт"
                };

                // ShowDialog returns a nullable bool, so only an explicit true counts as a save.
                // Cancel or closing the dialog leaves the counter unchanged.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // The temp file is copied, and an existing file with the chosen name is
                    // overwritten.
                    File.Copy(tempWordPath, saveFileDialog.FileName, true);
                    MessageBox.Show("Счёт успешно сохранён!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The increment happens after the copy and the success message, so a failed
                    // copy jumps to the catch block and does not use up a number.
                    _invoiceCounter++;
                    SaveInvoiceCounter();
                }
                // The temp copy is left to Word, which holds it open; it stays in the temp folder.
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при создании счёта: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Passes the window's data and controls to DeliveryNoteGenerator and runs it synchronously
        /// on the UI thread. Any exception it throws ends in an error message box.
        /// </summary>
        private void CreateDeliveryNoteButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The SelectedOrganization control itself is passed, not its text. The sale number
                // is parsed back from the stored string.
                var deliveryNoteGenerator = new DeliveryNoteGenerator(CompanyName, Products, SelectedOrganization, _connectionString, int.Parse(_saleNumber));
                // The window's ProgressBar is passed to the generator.
                deliveryNoteGenerator.CreateDeliveryNote(ProgressBar);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при создании накладной: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the property name when none is given. The setters here pass
        /// nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raised by the three property setters. It is null when nothing has subscribed, and the
        /// data binding set up through DataContext is what subscribes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
