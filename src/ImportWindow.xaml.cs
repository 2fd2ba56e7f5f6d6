/*
 * Collects the parameters for an Excel import: the file, sheet, category, start row, and a column
 * number for each known header. Each supplier's settings are kept in the Suppliers table as one
 * slash-separated string. Choosing a supplier loads that string into the start-row box and the
 * mapping grid, and the save button writes the current state back. Sheet names are read from the
 * workbook package on a background task. Import copies the control values into the public result
 * properties and closes with a true dialog result, so callers read them after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Win32;
using System.IO;
using System.IO.Packaging;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Threading.Tasks;


namespace RenviRio
{
    public partial class ImportWindow : Window
    {
        /// <summary>
        /// Lists made from the constructor's sequences; the sequences are read once here.
        /// </summary>
        private List<string> availableHeaders;
        private List<string> availableCategories;

        // Результаты
        public string? SelectedFilePath { get; private set; }
        public string? SelectedCategory { get; private set; }
        public string? SelectedSheet { get; private set; }
        /// <summary>
        /// Always at least 1 after Import, because non-numeric or non-positive input is replaced by
        /// 1.
        /// </summary>
        public int ImportStartRow { get; private set; }
        public List<MappingItem>? ResultMappings { get; private set; }
        public string? SelectedSupplier { get; private set; }

        public ImportWindow(IEnumerable<string> headers, IEnumerable<string> categories)
        {
            InitializeComponent();

            // Each header becomes a grid row with ColumnNumber 0, which means the header is not
            // mapped.
            availableHeaders = headers.ToList();
            availableCategories = categories.ToList();

            CategoryComboBox.ItemsSource = availableCategories;
            MappingGrid.ItemsSource = availableHeaders
                .Select(h => new MappingItem { Header = h, ColumnNumber = 0 }).ToList();

            
            var suppliers = LoadSupplierNames();
            // The placeholder at index 0 stands for "no supplier". The handler and the save button
            // compare against this exact text.
            suppliers.Insert(0, "— выберите поставщика —");
            SupplierComboBox.ItemsSource = suppliers;
            // Index 0 is selected before the handler is attached, so opening the window does not
            // query settings.
            SupplierComboBox.SelectedIndex = 0;
            SupplierComboBox.SelectionChanged += SupplierComboBox_SelectionChanged;
        }

        /// <summary>
        /// Получаем список поставщиков
        /// </summary>
        private List<string> LoadSupplierNames()
        {
            // If the query fails, the user sees a message and the method returns whatever names
            // were read before the failure, possibly none.
            var list = new List<string>();
            try
            {
                using (var conn = new SqliteConnection(App.ConnectionString))
                {
                    conn.Open();
                    
                    string sql = "SELECT Name FROM Suppliers ORDER BY Name";
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;

                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                                list.Add(r.GetString("Name"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке поставщиков: " + ex.Message);
            }

            return list;
        }

        /// <summary>
        /// Попытка загрузить настройки импорта из базы.
        /// </summary>
        private void SupplierComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SupplierComboBox.SelectedItem is string supplier)
            {
                // Picking the placeholder clears the supplier and resets the grid instead of
                // querying the database.
                if (supplier == "— выберите поставщика —")
                {
                    SelectedSupplier = null;
                    ResetImportSettings();
                    return;
                }

                SelectedSupplier = supplier;

                try
                {
                    using (var conn = new SqliteConnection(App.ConnectionString))
                    {
                        conn.Open();
                         var sql = "SELECT ImportSettings FROM Suppliers WHERE Name = $name LIMIT 1";
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.Parameters.AddWithValue("$name", supplier);
                            // Gives null when no supplier row matches and DBNull when the row has
                            // no settings. Both cases reset the form.
                            var settings = cmd.ExecuteScalar();
                            if (settings != null && settings != DBNull.Value)
                            {
                                // A malformed number in the stored string makes int.Parse throw.
                                // The catch below then reports it, and grid rows filled before the
                                // failure keep their new values.
                                ApplyImportSettings(settings.ToString()!);
                            }
                            else
                            {
                                ResetImportSettings();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при загрузке настроек: " + ex.Message);
                }
            }
        }

        // Сохранение настроек
        private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string? supplier = SupplierComboBox.SelectedItem as string;
            if (supplier == null || supplier == "— выберите поставщика —")
            {
                MessageBox.Show("Выберите поставщика для сохранения настроек.");
                return;
            }

            int startRow;
            int.TryParse(StartRowTextBox.Text, out startRow);
            // An empty or invalid start row is stored as 1, the same rule ImportButton_Click uses.
            if (startRow <= 0) startRow = 1;

            string settings = startRow.ToString();
            foreach (MappingItem row in MappingGrid.Items)
            {
                settings += '/' + (row.ColumnNumber > 0 ? row.ColumnNumber.ToString() : "*");
            }

            try
            {
                using (SqliteConnection conn = new SqliteConnection(App.ConnectionString))
                {
                    conn.Open();
                    
                    // Only rows whose Name equals the selected supplier are updated. No new row is
                    // inserted.
                    string sql = "UPDATE Suppliers SET ImportSettings = $settings WHERE Name = $name";
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Parameters.AddWithValue("$settings", settings);
                        cmd.Parameters.AddWithValue("$name", supplier);
                        cmd.ExecuteNonQuery();
                    }
                }
                MessageBox.Show("Настройки успешно сохранены.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при сохранении настроек: " + ex.Message);
            }
        }

        /// <summary>
        /// Метод для применения настроек импорта
        /// </summary>
        private void ApplyImportSettings(string settings)
        {
            string[] parts = settings.Split('/');
            if (parts.Length == 0)
            {
                ResetImportSettings();
                return;
            }

            // The first part is copied as text without validation. The save and import handlers
            // later turn it into a number.
            StartRowTextBox.Text = parts[0];

            List<MappingItem> items = MappingGrid.Items.Cast<MappingItem>().ToList();

            // Part i+1 belongs to grid row i. Stored parts beyond the grid are ignored, and grid
            // rows beyond the stored parts keep their current column numbers.
            for (int i = 0; i < items.Count && i + 1 < parts.Length; i++)
            {
                if (parts[i + 1] != "*")
                {
                    items[i].ColumnNumber = int.Parse(parts[i + 1]);
                }
                else
                {
                    items[i].ColumnNumber = 0;
                }
            }

            // Clearing and then reassigning ItemsSource makes the grid rebuild its rows from the
            // modified items.
            MappingGrid.ItemsSource = null;
            MappingGrid.ItemsSource = items;
        }

        /// <summary>
        /// Сбросить настройки импорта
        /// </summary>
        private void ResetImportSettings()
        {
            // The shown "0" becomes start row 1 when settings are saved or the import runs.
            StartRowTextBox.Text = "0";
            List<MappingItem> items = MappingGrid.Items.Cast<MappingItem>().ToList();
            foreach (var item in items)
            {
                item.ColumnNumber = 0;
            }
            MappingGrid.ItemsSource = null;
            MappingGrid.ItemsSource = items;
        }

        // Выбор файла и загрузка листов
        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*" };
            if (ofd.ShowDialog() == true)
            {
                // The path is kept even if reading the sheets fails below.
                SelectedFilePath = ofd.FileName;
                FileTextBox.Text = Path.GetFileName(SelectedFilePath);
                try
                {
                    // The package is read on the thread pool so the UI stays responsive.
                    // Exceptions come back through the await and reach the catch.
                    var sheets = await Task.Run(() => GetSheetNames(SelectedFilePath));
                    SheetComboBox.ItemsSource = sheets;
                    if (sheets.Any())
                        SheetComboBox.SelectedIndex = 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при чтении листов: " + ex.Message);
                }
            }
        }

        // Получение имен листов
        private List<string> GetSheetNames(string filePath)
        {
            // FileShare.ReadWrite lets the file open even while another program has it open for
            // writing.
            using (var pkg = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // GetPart throws if the package has no workbook part, and BrowseButton_Click
                // reports that error.
                var wbPart = pkg.GetPart(new Uri("/xl/workbook.xml", UriKind.Relative));
                using (var stream = wbPart.GetStream())
                {
                    var wbDoc = XDocument.Load(stream);
                    XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                    // Returns sheet names in the order the workbook lists them and leaves out
                    // sheet elements with no name or an empty name.
                    return wbDoc.Descendants(ns + "sheet")
                                .Select(s => s.Attribute("name")?.Value)
                                .Where(n => !string.IsNullOrEmpty(n))
                                .Select(n => n!)
                                .ToList();
                }
            }
        }

        // Импорт
        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Category and sheet stay null if nothing is selected in their combo boxes.
            SelectedCategory = CategoryComboBox.SelectedItem as string;
            SelectedSheet = SheetComboBox.SelectedItem as string;
            int startRow;
            int.TryParse(StartRowTextBox.Text, out startRow);
            ImportStartRow = startRow > 0 ? startRow : 1;
            // The grid's current rows, including rows with ColumnNumber 0, are handed over as the
            // mappings.
            ResultMappings = MappingGrid.Items.OfType<MappingItem>().ToList();
            DialogResult = true;
            Close();
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Result properties set earlier, such as the file path or supplier, keep their values
            // after Cancel.
            DialogResult = false;
            Close();
        }
    }
}
