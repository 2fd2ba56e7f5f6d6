/*
 * Shows warehouse stock as one tab per category, each tab a ScrollViewer around a DataGrid whose
 * columns bind to StockRow.Property1 through Property16. Selecting a tab or pressing a paging
 * button runs LoadDataForSelectedTab, which fetches one page of 30 rows from Database. The
 * search-results and duplicate-article tabs are built on demand and show whole in-memory lists
 * with paging turned off. Grid edits, Excel imports, deletes, row colors and barcode changes write
 * through Database, DatabasePrices or SQLite and then reload the tab through RefreshTab. Every tab
 * shares the page counters and the _isLoadingPage guard.
 */
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using RenviRio.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection; // Для использования PropertyInfo
using System.Runtime.CompilerServices; // Для CallerMemberName
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace RenviRio
{
    public partial class StockPage : UserControl, INotifyPropertyChanged
    {
        // Событие INotifyPropertyChanged для поддержки привязки данных
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name, which defaults to the calling member's name
        /// through CallerMemberName.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Column titles in display order. Index i here pairs with index i in columnWidths, and
        /// GetPropertyNameFromHeader turns each title into a StockRow property name, so the three
        /// must be kept in step. The same list is handed to ImportWindow as the targets a sheet
        /// column can be mapped to.
        /// </summary>
        private readonly string[] columnHeaders = new[] { "Наличие", "Товар", "Размер", "Производитель", "Применение", "Артикул", "Ед.Изм.", "Цвет", "Накладная", "Дата", "Поставщик", "Закупочная цена", "Цена", "Цена с %", "Код", "Лимит остатка" };
        /// <summary>
        /// One fixed pixel width per header, 16 in all. CreateConfiguredDataGrid reads this array
        /// by header position, so a title added to columnHeaders needs a width added at the same
        /// place.
        /// </summary>
        private readonly DataGridLength[] columnWidths = new[] { new DataGridLength(50), new DataGridLength(760), new DataGridLength(140), new DataGridLength(160), new DataGridLength(100), new DataGridLength(140), new DataGridLength(180), new DataGridLength(70), new DataGridLength(100), new DataGridLength(170), new DataGridLength(70), new DataGridLength(150), new DataGridLength(130), new DataGridLength(110), new DataGridLength(110), new DataGridLength(100) };

        // Флаг для предотвращения повторной загрузки при переключении страниц
        private bool _isLoadingPage = false;

        /// <summary>
        /// Page size for category tabs. The database offset is (_currentPage - 1) * _itemsPerPage,
        /// so page 3 starts after row 60.
        /// </summary>
        private int _itemsPerPage = 30; // Количество элементов на одной странице
        /// <summary>
        /// Shared by all tabs. Switching tabs keeps this value, so a new category opens at the same
        /// page number, which LoadDataForSelectedTab clamps to that category's last page.
        /// </summary>
        private int _currentPage = 1; // Текущая страница
        /// <summary>
        /// Set to at least 1 after every load, even for an empty category.
        /// </summary>
        private int _totalPages = 1; // Общее количество страниц
        /// <summary>
        /// For the search and duplicates tabs this is the size of the whole list, because those
        /// tabs show everything as a single page.
        /// </summary>
        private int _totalItems = 0; // Общее количество элементов в текущей категории

        private List<StockRow> _fullDataForSearch = new List<StockRow>(); // Полный список данных для поиска
        /// <summary>
        /// Bound as the search grid's ItemsSource. Searches refill it in place, and edits or color
        /// changes replace items by index, so the grid updates without being rebound.
        /// </summary>
        private ObservableCollection<StockRow> _searchResultData = new ObservableCollection<StockRow>(); // Данные для вкладки поиска

        // --- Поля для вкладки дубликатов ---
        private TabItem? _duplicatesTab;
        /// <summary>
        /// The grid and its tab are created together and set back to null together in
        /// RemoveDuplicatesTab, so a duplicates tab present in StockTabs always has its grid.
        /// </summary>
        private DataGrid? _duplicatesDataGrid;
        /// <summary>
        /// Holds every row whose article occurs more than once across all categories. It is cleared
        /// and refilled rather than replaced, so a grid bound to it stays bound.
        /// </summary>
        private ObservableCollection<StockRow> _duplicatesResultData = new ObservableCollection<StockRow>(); // Данные для вкладки дубликатов

        /// <summary>
        /// Created by the first Enter search and dropped by RemoveSearchTab. Its header text
        /// 'Результаты поиска' is how the other methods recognise it.
        /// </summary>
        private TabItem? _searchTab;
        private DataGrid? _searchDataGrid;

        /// <summary>
        /// Reset in the search's finally block and by both clear actions, so a search that throws
        /// does not leave Enter blocked.
        /// </summary>
        private bool _isPerformingSearch = false; // Флаг, чтобы KeyDown не срабатывал повторно при переключении вкладок
        private bool _isLoadingAllData = false; // Флаг, чтобы UpdatePaginationControls не вызывал лишние обновления
        private bool _isCheckingDuplicates = false; // Флаг для предотвращения множественных вызовов CheckDuplicatesButton_Click


        /// <summary>
        /// Sets the control as its own DataContext and wires the button and tab handlers. It then
        /// builds the category tabs and subscribes to category and price-setting changes, so tabs
        /// are rebuilt and the percentage labels reloaded when those change elsewhere.
        /// </summary>
        public StockPage()
        {
            InitializeComponent(); // Стандартный вызов
            // Bindings declared in XAML for this page resolve against the control's own members.
            DataContext = this; // Устанавливаем DataContext для привязки

            // Явная подписка на KeyDown, если XAML не работает должным образом
            if (SearchTextBox != null)
            {
                // Enter in this box runs the search. Enter on an empty box removes the search and
                // duplicates tabs instead.
                SearchTextBox.KeyDown += SearchTextBox_KeyDown;
            }

            // Подписка на Click события пагинации (чтобы Visual Studio "увидела" методы, если XAML его не активирует сразу)
            FirstPageButton.Click += FirstPageButton_Click;
            PrevPageButton.Click += PrevPageButton_Click;
            NextPageButton.Click += NextPageButton_Click;
            LastPageButton.Click += LastPageButton_Click;
            RedColorButton.Click += RedColorButton_Click;
            GreenColorButton.Click += GreenColorButton_Click;
            YellowColorButton.Click += YellowColorButton_Click;
            ResetColorButton.Click += ResetColorButton_Click;
            CheckDuplicatesButton.Click += CheckDuplicatesButton_Click;

            StockTabs.SelectionChanged += StockTabs_SelectionChanged; // Подписываемся на событие смены вкладки

            // Also runs on every CategoriesChanged event. Because it clears StockTabs, it drops an
            // open search or duplicates tab from the control while the fields still point at it;
            // the Contains checks in the other methods allow for that.
            PopulateTabs(); // Создаем вкладки при создании страницы
            CategoryManager.CategoriesChanged += PopulateTabs; // Подписываемся на событие обновления категорий

            this.Loaded += StockPage_Loaded;
            // The returned task is discarded, so failures surface only through LoadPriceSettings'
            // own error MessageBox.
            DatabasePrices.PriceSettingsChanged += () => _ = LoadPriceSettings();
        }

        /// <summary>
        /// Fills the percentage labels once the control is loaded. Rows are not loaded here; the
        /// first tab selection in PopulateTabs does that.
        /// </summary>
        private async void StockPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Для простоты, данные будут загружаться при выборе первой вкладки или через кнопки пагинации
            await LoadPriceSettings();
        }

        /// <summary>
        /// Reads the markdown, discount and surcharge percentages as one tuple and shows each with
        /// two decimals. A failure shows a MessageBox and leaves the labels unchanged.
        /// </summary>
        private async Task LoadPriceSettings()
        {
            try
            {
                var (markdown, discount, surcharge) = await DatabasePrices.GetPriceSettingsAsync();
                // Runs through the application Dispatcher so the labels are written on the UI
                // thread, whichever thread raised PriceSettingsChanged.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // F2 follows the current culture, so 12.5 shows as 12.50% or 12,50% depending
                    // on its decimal separator.
                    MarkdownPercentageText.Text = $"{markdown:F2}%";
                    DiscountPercentageText.Text = $"{discount:F2}%";
                    SurchargePercentageText.Text = $"{surcharge:F2}%";
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки настроек цен: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds an editable grid that lets the user add rows, with recycling virtualization and a
        /// row style driven by StockRow.BackgroundColor. A value of exactly 'Red', 'Green' or
        /// 'Yellow' picks that brush. Any other value, such as the '#FFFFFF' sent by the reset
        /// button, leaves the Transparent default.
        /// </summary>
        private DataGrid CreateConfiguredDataGrid()
        {
            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = false,
                CanUserAddRows = true,
                AllowDrop = true,
                HeadersVisibility = DataGridHeadersVisibility.All
            };

            dataGrid.ContextMenu = null; // Принудительно сбрасываем контекстное меню

            VirtualizingPanel.SetIsVirtualizing(dataGrid, true);
            // Row containers are reused while scrolling, so row color has to come from the bound
            // data through the triggers below. A brush set directly on a row object would carry
            // over to whatever item that container shows next.
            VirtualizingPanel.SetVirtualizationMode(dataGrid, VirtualizationMode.Recycling);
            // Every grid built here, including the search and duplicates grids, saves committed
            // row edits through this handler.
            dataGrid.RowEditEnding += DataGrid_RowEditEnding;

            // Стили строк с триггерами на цвет фона
            var rowStyle = new Style(typeof(DataGridRow));
            // The background for rows whose BackgroundColor matches no trigger.
            rowStyle.Setters.Add(new Setter(DataGridRow.BackgroundProperty, Brushes.Transparent));

            // The trigger compares the bound value with the string 'Red' exactly, so 'red' or
            // '#FF0000' leaves the row uncolored.
            var triggerRed = new DataTrigger { Binding = new Binding("BackgroundColor"), Value = "Red" };
            triggerRed.Setters.Add(new Setter(DataGridRow.BackgroundProperty, Brushes.Red));
            rowStyle.Triggers.Add(triggerRed);

            var triggerGreen = new DataTrigger { Binding = new Binding("BackgroundColor"), Value = "Green" };
            triggerGreen.Setters.Add(new Setter(DataGridRow.BackgroundProperty, Brushes.Green));
            rowStyle.Triggers.Add(triggerGreen);

            var triggerYellow = new DataTrigger { Binding = new Binding("BackgroundColor"), Value = "Yellow" };
            triggerYellow.Setters.Add(new Setter(DataGridRow.BackgroundProperty, Brushes.Yellow));
            rowStyle.Triggers.Add(triggerYellow);

            dataGrid.RowStyle = rowStyle;

            // Создание колонок из заголовков
            for (int i = 0; i < columnHeaders.Length; i++)
            {
                // Each column's binding path comes from GetPropertyNameFromHeader. A cell's edit
                // is pushed into the StockRow when the cell loses focus, before RowEditEnding
                // commits the whole row.
                var column = new DataGridTextColumn
                {
                    Header = columnHeaders[i],
                    Binding = new Binding(GetPropertyNameFromHeader(columnHeaders[i]))
                    {
                        UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                    },
                    Width = columnWidths[i],
                    MinWidth = 40
                };

                // Price columns are matched by header text, so renaming one of these headers in
                // columnHeaders also drops its N2 format.
                if (columnHeaders[i] == "Закупочная цена" || columnHeaders[i] == "Цена" || columnHeaders[i] == "Цена с %")
                {
                    column.Binding.StringFormat = "N2";
                }

                dataGrid.Columns.Add(column);
            }

            return dataGrid;
        }

        /// <summary>
        /// Maps a header to its StockRow property, from 'Наличие' to Property1 through 'Лимит
        /// остатка' to Property16, in columnHeaders order. The import also uses it to find
        /// properties by reflection. An unknown header returns an empty string, which the import's
        /// IsNullOrEmpty check skips.
        /// </summary>
        private string GetPropertyNameFromHeader(string header)
        {
            switch (header)
            {
                case "Наличие": return "Property1";
                case "Товар": return "Property2";
                case "Размер": return "Property3";
                case "Производитель": return "Property4";
                case "Применение": return "Property5";
                case "Артикул": return "Property6";
                case "Ед.Изм.": return "Property7";
                case "Цвет": return "Property8";
                case "Накладная": return "Property9";
                case "Дата": return "Property10";
                case "Поставщик": return "Property11";
                case "Закупочная цена": return "Property12";
                case "Цена": return "Property13";
                case "Цена с %": return "Property14";
                case "Код": return "Property15";
                case "Лимит остатка": return "Property16";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Finds articles (Property6) that appear on more than one row across all categories and
        /// lists every such row in a duplicates tab, creating the tab on first use. It runs only
        /// while a tab with a string header is selected. Otherwise the overlay is shown and hidden
        /// and nothing else happens.
        /// </summary>
        private async void CheckDuplicatesButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isCheckingDuplicates) return; // Выходим, если проверка уже выполняется
            _isCheckingDuplicates = true;

            try
            {
                ShowProgressOverlay("Проверка дубликатов артикулов...");

                if (StockTabs.SelectedItem is TabItem selectedTab && selectedTab.Header is string currentCategory)
                {
                    var allRows = await Database.GetAllStockRowsAsync(null); // Передаем null, чтобы получить ВСЕ данные

                    // Matching trims and lower-cases the article. For example, articles 'A1 ',
                    // 'a1' and 'B2' give group 'a1' with two rows and group 'b2' with one, so only
                    // the two 'a1' rows are kept. Null or blank articles get a null or empty key
                    // and are dropped, however many there are.
                    var duplicates = allRows
                        .GroupBy(row => row.Property6?.Trim().ToLower())
                        .Where(g => !string.IsNullOrEmpty(g.Key) && g.Count() > 1)
                        .SelectMany(g => g)
                        .ToList();

                    // Refilled in place, so a grid already bound to this collection sees the new
                    // rows.
                    _duplicatesResultData.Clear();
                    foreach (var row in duplicates) _duplicatesResultData.Add(row);

                    if (_duplicatesResultData.Count == 0)
                    {
                        MessageBox.Show("Дубликаты артикулов не найдены.", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                        // The return still passes through the finally block below, which clears
                        // the guard flag and hides the overlay.
                        RemoveDuplicatesTab();
                        return;
                    }

                    // The Contains check also catches a tab that PopulateTabs removed from
                    // StockTabs while this field still referred to it.
                    if (_duplicatesTab == null || !StockTabs.Items.Contains(_duplicatesTab))
                    {
                        _duplicatesDataGrid = CreateConfiguredDataGrid();
                        _duplicatesTab = new TabItem
                        {
                            Header = "Дубликаты артикулов",
                            Content = new ScrollViewer
                            {
                                Content = _duplicatesDataGrid,
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                            }
                        };
                        StockTabs.Items.Add(_duplicatesTab);
                    }

                    // The grid is non-null here because it is assigned whenever the tab is created
                    // above, and both are cleared together.
                    _duplicatesDataGrid.ItemsSource = _duplicatesResultData;
                    // Selecting the tab raises SelectionChanged, whose handler rebinds the same
                    // collection. The counter assignments below keep the values correct even if
                    // that handler returns early because a page load is running.
                    StockTabs.SelectedItem = _duplicatesTab;

                    // Обновляем информацию о пагинации для дубликатов
                    _totalItems = _duplicatesResultData.Count;
                    _totalPages = 1;
                    _currentPage = 1;
                    UpdatePaginationControls();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при проверке дубликатов: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isCheckingDuplicates = false;
                HideProgressOverlay();
            }
        }


        // Вспомогательный метод для удаления вкладки дубликатов
        private void RemoveDuplicatesTab()
        {
            // Does nothing unless the tab is still in StockTabs. A tab already dropped by
            // PopulateTabs keeps its fields and list until the next duplicate check replaces them.
            if (_duplicatesTab != null && StockTabs.Items.Contains(_duplicatesTab))
            {
                StockTabs.Items.Remove(_duplicatesTab);
                _duplicatesTab = null;
                _duplicatesDataGrid = null;
                _duplicatesResultData.Clear();
            }
        }


        /// <summary>
        /// Imports rows from one Excel sheet into one category, using the column mapping chosen in
        /// ImportWindow. Each used sheet row from the start row on becomes a StockRow stamped with
        /// today's date and the chosen supplier. A row whose (Товар, Артикул) pair already exists
        /// in the category raises that row's quantity instead, and repeats within the sheet are
        /// summed. New rows are inserted in batches, updates follow in one call, and the category
        /// tab is then reloaded.
        /// </summary>
        private async void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            var dbCategories = CategoryManager.Categories.Select(c => c.Name).ToList();
            var importWindow = new ImportWindow(columnHeaders.ToList(), dbCategories);
            if (importWindow.ShowDialog() == true)
            {
                string filePath = importWindow.SelectedFilePath;
                string worksheetName = importWindow.SelectedSheet;
                // A sheet row number, compared with RowNumber() in the loop below, not an index
                // into the list of used rows.
                int startRow = importWindow.ImportStartRow;
                string category = importWindow.SelectedCategory;
                List<MappingItem> mappings = importWindow.ResultMappings;
                string supplier = importWindow.SelectedSupplier;

                if (!File.Exists(filePath))
                {
                    MessageBox.Show("Файл не найден.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Проверяем, что поставщик выбран и это не заглушка
                if (string.IsNullOrEmpty(supplier) || supplier == "— выберите поставщика —")
                {
                    MessageBox.Show("Поставщик не выбран.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Получаем текущую дату в нужном формате
                string currentDate = DateTime.Now.ToString("yyyy-MM-dd");
                ShowProgressOverlay("Импорт данных...");
                try
                {
                    int importedCount = 0;
                    int updatedCount = 0;
                    using (var workbook = new XLWorkbook(filePath))
                    {
                        var worksheet = workbook.Worksheet(worksheetName);
                        if (worksheet == null) throw new Exception("Выбранный лист не найден в файле Excel.");

                        // Only used rows are listed, so empty sheet rows are neither processed nor
                        // counted toward the progress total.
                        var rows = worksheet.RowsUsed().ToList();

                        // Загружаем существующие товары в память один раз
                        // Rows that share name and article keep the first one.
                        var existingItemsDict = (await Database.GetAllStockRowsAsync(category))
                            .DistinctBy(row => (row.Property2 ?? string.Empty, row.Property6 ?? string.Empty))
                            .ToDictionary(
                                row => (row.Property2 ?? string.Empty, row.Property6 ?? string.Empty), // Ключ: (Товар, Артикул)
                                row => (row.Id, decimal.TryParse(row.Property1, out var q) ? q : 0m)     // Значение: (Id, Количество)
                            );

                        // Counts the used rows at or below startRow by their sheet row numbers, as
                        // the loop below tests them, so the figure matches the rows processed
                        // wherever the used range begins.
                        int totalRowsToProcess = rows.Count(r => r.RowNumber() >= startRow);
                        int processedCount = 0;

                        var rowsToImport = new List<StockRow>();
                        // Each entry carries the row Id and the new absolute quantity, not the
                        // increment, together with today's date and the supplier. Several sheet
                        // rows for one existing product add one entry each, and each entry holds
                        // the running total at that point, so the last one carries the full sum.
                        var rowsToUpdate = new List<(int Id, decimal NewQuantity, string CurrentDate, string Supplier)>();
                        // New rows by (Товар, Артикул), so a product listed twice in the sheet is added once.
                        var newItemsDict = new Dictionary<(string, string), StockRow>();

                        // Walks every used row and skips those above startRow by their sheet row
                        // number.
                        for (int i = 0; i < rows.Count; i++)
                        {
                            var excelRow = rows[i];
                            if (excelRow.RowNumber() < startRow) continue;

                            // Date and supplier are set once here. The header loop below skips
                            // 'Дата' and 'Поставщик', so mapped sheet columns cannot overwrite
                            // them.
                            var newRow = new StockRow { Category = category, Property10 = currentDate, Property11 = supplier };
                            bool hasData = false;
                            // Maps each header to this row's cell text. A mapping with
                            // ColumnNumber 0 or less counts as unmapped and gives empty text. The
                            // row is used only if at least one mapped cell has text.
                            var mappedValues = new Dictionary<string, string>();
                            foreach (var mapping in mappings)
                            {
                                int column = mapping.ColumnNumber;
                                if (column > 0)
                                {
                                    string value = excelRow.Cell(column).GetString();
                                    if (!string.IsNullOrEmpty(value)) hasData = true;
                                    mappedValues[mapping.Header] = value ?? string.Empty;
                                }
                                else
                                {
                                    mappedValues[mapping.Header] = string.Empty;
                                }
                            }

                            if (hasData)
                            {
                                // Copies every mapped value onto its StockRow property by
                                // reflection. 'Наличие' therefore lands in Property1 here as well;
                                // the branches below set it again for the case they handle.
                                // Headers missing from the mappings leave their property unset.
                                foreach (var header in columnHeaders)
                                {
                                    var propName = GetPropertyNameFromHeader(header);
                                    if (!string.IsNullOrEmpty(propName) && mappedValues.ContainsKey(header) && header != "Дата" && header != "Поставщик")
                                    {
                                        var prop = typeof(StockRow).GetProperty(propName);
                                        if (prop != null) prop.SetValue(newRow, mappedValues[header]);
                                    }
                                }

                                // --- ЛОГИКА ИМПОРТА/ОБНОВЛЕНИЯ ---
                                if (!string.IsNullOrEmpty(newRow.Property2) && !string.IsNullOrEmpty(newRow.Property6) && mappedValues.ContainsKey("Наличие") && !string.IsNullOrEmpty(mappedValues["Наличие"]))
                                {
                                    // A row gets here only with a name, an article and non-empty
                                    // quantity text; a row missing any of these is dropped and not
                                    // counted. Quantity text that does not parse as a decimal
                                    // under the current culture skips the matching below and is
                                    // inserted as a new row with quantity '0'.
                                    if (decimal.TryParse(mappedValues["Наличие"], out decimal importedQuantity))
                                    {
                                        // Keys compare exactly, including case and spaces, so
                                        // 'Болт ' and 'Болт' are different products here, unlike
                                        // the trimmed, lower-case article match in the duplicates
                                        // check.
                                        var lookupKey = (newRow.Property2, newRow.Property6); // Ключ: (Товар, Артикул)

                                        // Stored quantity 10 plus an imported 5 queues an update
                                        // to 15. A later sheet row with 3 for the same key gives
                                        // 18, because the dictionary now holds 15. A stored
                                        // quantity that is not a decimal counts as 0.
                                        if (existingItemsDict.TryGetValue(lookupKey, out var existingData))
                                        {
                                            // НАЙДЕН ТОВАР С ТАКИМ Ж НОМЕНКЛАТУРОЙ И АРТИКУЛОМ
                                            decimal newTotalQuantity = existingData.Item2 + importedQuantity;
                                            // При обновлении по совпадению Номенклатуры и Артикула сохраняем Лимит остатка существующей записи
                                            rowsToUpdate.Add((existingData.Id, newTotalQuantity, currentDate, supplier));
                                            // A later row of the same product adds to this total.
                                            existingItemsDict[lookupKey] = (existingData.Id, newTotalQuantity);
                                            // Counted per sheet row, so one product appearing
                                            // three times in the sheet adds 3 here.
                                            updatedCount++;
                                        }
                                        else if (newItemsDict.TryGetValue(lookupKey, out var addedRow))
                                        {
                                            // Товар уже добавлен выше в этом листе: складываем количество
                                            addedRow.Property1 = (decimal.Parse(addedRow.Property1) + importedQuantity).ToString();
                                            updatedCount++;
                                        }
                                        else
                                        {
                                            // НЕ НАЙДЕН ТОВАР -> НОВАЯ ЗАПИСЬ
                                            newRow.Property1 = mappedValues["Наличие"];
                                            // The same object is kept in newItemsDict, so later
                                            // sheet rows for this product change its Property1
                                            // before the batch insert sends it.
                                            rowsToImport.Add(newRow);
                                            newItemsDict[lookupKey] = newRow;
                                            importedCount++;
                                        }
                                    }
                                    else
                                    {
                                        // This row is not added to newItemsDict, so a repeat of it
                                        // with another unparsable quantity becomes a second new
                                        // row.
                                        newRow.Property1 = "0";
                                        rowsToImport.Add(newRow);
                                        importedCount++;
                                    }
                                }
                            }

                            processedCount++;
                            // processedCount and totalRowsToProcess count the same rows, so the
                            // value stays between 0 and 100, and the division runs only once the
                            // total is at least 1. For example, 50 of 200 sets 25.
                            ImportProgressBar.Value = (double)processedCount / totalRowsToProcess * 100;
                            ImportStatusText.Text = $"Обработка строки {processedCount} из {totalRowsToProcess}...";
                        }

                        // --- ПАКЕТНАЯ ОБРАБОТКА ---
                        for (int i = 0; i < rowsToImport.Count; i += 500)
                        {
                            // Sends 500 rows per call, so 1234 new rows go as 500, 500 and 234. No
                            // call is made when there are no new rows.
                            var batch = rowsToImport.Skip(i).Take(500).ToList();
                            await Database.InsertRowsBatchAsync(category, batch);
                        }
                        // Runs after all inserts, even with an empty list when nothing matched.
                        await Database.UpdateStockRowsBatchAsync(rowsToUpdate);
                        // --- КОНЕЦ ПАКЕТНОЙ ОБРАБОТКИ ---
                    }
                    // The updated count also includes sheet rows merged into a product first added
                    // from this same sheet.
                    MessageBox.Show($"Импортировано новых строк: {importedCount}, Обновлено строк: {updatedCount}", "Импорт завершен", MessageBoxButton.OK, MessageBoxImage.Information);
                    // If the category's tab is open, it is reloaded from page 1. If not, it is
                    // only selected, which loads it through SelectionChanged at the current page
                    // number. A category with no tab causes no reload.
                    await RefreshTab(category);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при импорте: " + ex.Message + "\nInnerException: " + ex.InnerException?.Message, "Ошибка импорта", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    HideProgressOverlay();
                }
            }
        }

        /// <summary>
        /// Opens ExportWindow modally, owned by the window that hosts this control. Nothing is
        /// reloaded afterwards.
        /// </summary>
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var exportWindow = new ExportWindow { Owner = Window.GetWindow(this) };
            exportWindow.ShowDialog();
        }

        /// <summary>
        /// Deletes the selected row of the open tab after a Yes confirmation, then reloads that
        /// tab. Rows with Id 0 or less, such as a new row not yet saved, are ignored without any
        /// message.
        /// </summary>
        private async void DeleteRowButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedTab = StockTabs.SelectedItem as TabItem;
            if (selectedTab != null)
            {
                DataGrid? source = null;
                if (selectedTab.Content is ScrollViewer outerScroll && outerScroll.Content is DataGrid grid)
                    source = grid;

                if (source != null)
                {
                    if (source.SelectedItem is StockRow selectedRow && selectedRow.Id > 0)
                    {
                        var result = MessageBox.Show("Вы уверены, что хотите удалить выбранную строку? Это действие нельзя отменить!",
                                                     "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (result == MessageBoxResult.Yes)
                        {
                            ShowProgressOverlay("Удаление строки...");
                            try
                            {
                                // Task.Run starts the database call off the UI thread, and its
                                // task is awaited before the success message is shown.
                                await Task.Run(() => Database.DeleteStockRowAsync(selectedRow.Id));
                                MessageBox.Show("Строка успешно удалена.", "Удалено", MessageBoxButton.OK, MessageBoxImage.Information);
                                // RefreshTab reloads the open tab from page 1 and also clears
                                // SearchTextBox.
                                await RefreshTab(selectedTab.Header.ToString());
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Ошибка при удалении: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            finally
                            {
                                HideProgressOverlay();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each color button passes the exact trigger value used by the row style in
        /// CreateConfiguredDataGrid.
        /// </summary>
        private async void RedColorButton_Click(object sender, RoutedEventArgs e)
        {
            await SetRowColorAsync("Red");
        }

        private async void GreenColorButton_Click(object sender, RoutedEventArgs e)
        {
            await SetRowColorAsync("Green");
        }

        private async void YellowColorButton_Click(object sender, RoutedEventArgs e)
        {
            await SetRowColorAsync("Yellow");
        }

        private async void ResetColorButton_Click(object sender, RoutedEventArgs e)
        {
            // '#FFFFFF' matches no trigger, so the row goes back to the Transparent default.
            await SetRowColorAsync("#FFFFFF");
        }

        /// <summary>
        /// Stores a color for the selected row and reloads its tab at the same page. It returns at
        /// once while a page is loading. For the search and duplicates tabs, the item is replaced
        /// by a fresh copy read from the database, because those tabs reshow their in-memory lists
        /// instead of querying.
        /// </summary>
        private async Task SetRowColorAsync(string color)
        {
            if (_isLoadingPage) return;

            var selectedTab = StockTabs.SelectedItem as TabItem;
            if (selectedTab != null)
            {
                DataGrid? source = null;
                if (selectedTab.Content is ScrollViewer outerScroll && outerScroll.Content is DataGrid grid)
                    source = grid;

                if (source != null && source.SelectedItem is StockRow selectedRow)
                {
                    // Id 0 or less is a row not yet stored, so there is nothing in the database to
                    // update.
                    if (selectedRow.Id <= 0) return;

                    ShowProgressOverlay("Изменение цвета строки...");
                    try
                    {
                        string categoryName = selectedTab.Header.ToString();
                        int savedPage = _currentPage;

                        // Passes the row Id and the color string to
                        // DatabasePrices.UpdateStockPriceAsync. The row is then read back by Id,
                        // so the list copy shows what was actually stored.
                        await DatabasePrices.UpdateStockPriceAsync(selectedRow.Id, color);

                        // Получаем актуальные данные из БД и обновляем объект в коллекции
                        var updatedRow = await Database.GetStockRowByIdAsync(selectedRow.Id);
                        if (updatedRow != null)
                        {
                            // Category tabs need no replacement here, because RefreshTab queries
                            // their page again.
                            if (categoryName == "Результаты поиска")
                            {
                                int idx = _searchResultData.IndexOf(selectedRow);
                                if (idx >= 0) _searchResultData[idx] = updatedRow;
                            }
                            else if (categoryName == "Дубликаты артикулов")
                            {
                                int idx = _duplicatesResultData.IndexOf(selectedRow);
                                if (idx >= 0) _duplicatesResultData[idx] = updatedRow;
                            }
                        }

                        // savedPage was taken before the awaits so the same page reopens. The
                        // search and duplicates tabs always show page 1.
                        await RefreshTab(categoryName, true, savedPage);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Ошибка при установке цвета: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        HideProgressOverlay();
                    }
                }
                else
                {
                    MessageBox.Show("Выберите строку для изменения цвета.", "Уведомление", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("Выберите вкладку склада.", "Уведомление", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Empties the search box and removes both list tabs. It also forces the search and
        /// duplicate guard flags off and resets paging to page 1 of 1 with no items. If removing a
        /// tab left nothing selected, the first category is selected, which loads it through
        /// SelectionChanged.
        /// </summary>
        private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            SearchTextBox.Text = string.Empty;
            RemoveSearchTab();
            RemoveDuplicatesTab();
            _isPerformingSearch = false;
            _isCheckingDuplicates = false;
            if (StockTabs.Items.Count > 0 && StockTabs.SelectedItem == null)
            {
                StockTabs.SelectedIndex = 0;
            }
            _totalItems = 0;
            _totalPages = 1;
            _currentPage = 1;
            UpdatePaginationControls();
        }

        /// <summary>
        /// Same rule as RemoveDuplicatesTab: it acts only while the tab is still in StockTabs, and
        /// then clears the tab, grid and list together.
        /// </summary>
        private void RemoveSearchTab()
        {
            if (_searchTab != null && StockTabs.Items.Contains(_searchTab))
            {
                StockTabs.Items.Remove(_searchTab);
                _searchTab = null;
                _searchDataGrid = null;
                _searchResultData.Clear();
            }
        }

        /// <summary>
        /// Shows the shared overlay, progress bar and status text with the given message. It does
        /// nothing if any of the three elements is null. HideProgressOverlay collapses the same
        /// three.
        /// </summary>
        private void ShowProgressOverlay(string message)
        {
            if (LoadingOverlay != null && ImportProgressBar != null && ImportStatusText != null)
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                ImportProgressBar.Visibility = Visibility.Visible;
                ImportStatusText.Visibility = Visibility.Visible;
                ImportStatusText.Text = message;
            }
        }

        private void HideProgressOverlay()
        {
            if (LoadingOverlay != null && ImportProgressBar != null && ImportStatusText != null)
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                ImportProgressBar.Visibility = Visibility.Collapsed;
                ImportStatusText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sets the paging buttons and labels from the shared counters. First and Prev need a page
        /// before the current one, and Next and Last need a page after it. All four stay off while
        /// loading, when there are no items, or while the search or duplicates tab is selected.
        /// Page 2 of 3 enables all four; page 1 of 1 enables none.
        /// </summary>
        private void UpdatePaginationControls()
        {
            bool isSpecialTabActive = (_searchTab != null && StockTabs.SelectedItem == _searchTab) || (_duplicatesTab != null && StockTabs.SelectedItem == _duplicatesTab);
            Application.Current.Dispatcher.Invoke(() =>
            {
                // All writes go through the application Dispatcher, so this can be called from any
                // thread.
                FirstPageButton.IsEnabled = !isSpecialTabActive && !_isLoadingPage && _currentPage > 1 && _totalItems > 0;
                PrevPageButton.IsEnabled = !isSpecialTabActive && !_isLoadingPage && _currentPage > 1 && _totalItems > 0;
                NextPageButton.IsEnabled = !isSpecialTabActive && !_isLoadingPage && _currentPage < _totalPages && _totalItems > 0;
                LastPageButton.IsEnabled = !isSpecialTabActive && !_isLoadingPage && _currentPage < _totalPages && _totalItems > 0;
                CurrentPageTextBox.Text = _currentPage.ToString();
                TotalPagesTextBlock.Text = _totalPages.ToString();
                TotalItemsTextBlock.Text = $"Всего: {_totalItems}";
            });
        }

        /// <summary>
        /// Rebuilds one tab per CategoryManager category, each with a fresh grid, after removing
        /// every existing tab, including the search and duplicates tabs. Any rows shown before are
        /// gone until the new first tab loads.
        /// </summary>
        private void PopulateTabs()
        {
            if (StockTabs == null) return; // Убедимся, что StockTabs инициализирован
            StockTabs.Items.Clear();

            foreach (var category in CategoryManager.Categories)
            {
                // The header holds the category name as a string. Other methods read it back as
                // the category passed to Database, and LoadDataForSelectedTab ignores tabs whose
                // header is not a string.
                var tabItem = new TabItem { Header = category.Name };
                var dataGrid = CreateConfiguredDataGrid();
                var scrollViewer = new ScrollViewer
                {
                    Content = dataGrid,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
                scrollViewer.ContextMenu = dataGrid.ContextMenu;
                dataGrid.ContextMenu = null;
                tabItem.Content = scrollViewer;
                StockTabs.Items.Add(tabItem);
            }
            if (StockTabs.Items.Count > 0)
            {
                // Setting index 0 raises SelectionChanged, which loads the first category. This is
                // the only initial load of rows, so the constructor attaches that handler first.
                StockTabs.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Opens BarcodeWindow for the selected row's article. If the window returns a different,
        /// non-empty code, it writes that code to this one row's Property6 by Id and updates the
        /// object in memory. An empty article is refused with a warning. With no tab, viewer or
        /// grid found, nothing happens.
        /// </summary>
        private async void GenerateBarcodeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedTab = StockTabs.SelectedItem as TabItem;
                if (selectedTab != null)
                {
                    var scrollViewer = selectedTab.Content as ScrollViewer;
                    if (scrollViewer != null)
                    {
                        var dataGrid = scrollViewer.Content as DataGrid;
                        if (dataGrid != null)
                        {
                            var selectedItem = dataGrid.SelectedItem as StockRow;
                            if (selectedItem != null)
                            {
                                string originalArticle = selectedItem.Property6 ?? "";
                                string productName = selectedItem.Property2 ?? "";
                                if (string.IsNullOrEmpty(originalArticle))
                                {
                                    MessageBox.Show("Артикул (Property6) отсутствует.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    return;
                                }
                                var barcodeWindow = new BarcodeWindow(originalArticle, productName, App.ConnectionString);
                                // An empty code or one equal to the old article is ignored, so
                                // cancelling or keeping the same code makes no database call.
                                if (barcodeWindow.ShowDialog() == true && !string.IsNullOrEmpty(barcodeWindow.GeneratedBarcode) && barcodeWindow.GeneratedBarcode != originalArticle)
                                {
                                    using (SqliteConnection conn = new SqliteConnection(App.ConnectionString))
                                    {
                                        await conn.OpenAsync();
                                        using (SqliteCommand cmd = conn.CreateCommand())
                                        {
                                            // Uses named parameters with the $ prefix that
                                            // Microsoft.Data.Sqlite accepts, so the barcode text
                                            // is passed as a value and not placed into the SQL
                                            // text.
                                            cmd.CommandText = @"UPDATE Stock SET Property6 = $NewBarcode WHERE Id = $Id";
                                            cmd.Parameters.AddWithValue("$NewBarcode", barcodeWindow.GeneratedBarcode);
                                            cmd.Parameters.AddWithValue("$Id", selectedItem.Id);
                                            await cmd.ExecuteNonQueryAsync();
                                        }
                                    }
                                    // Обновляем значение в выбранном объекте
                                    selectedItem.Property6 = barcodeWindow.GeneratedBarcode;
                                    MessageBox.Show("Артикул заменён на штрихкод.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                            }
                            else
                            {
                                MessageBox.Show("Выберите строку с товаром.", "Уведомление", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Context-menu version of barcode generation. Unlike the button, it works with an empty
        /// article, accepts a code equal to the old one, and rewrites the article on every matching
        /// row as the SQL below shows.
        /// </summary>
        private async void GenerateBarcodeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedTab = StockTabs.SelectedItem as TabItem;
                var scrollViewer = selectedTab?.Content as ScrollViewer;
                var dataGrid = scrollViewer?.Content as DataGrid;
                if (dataGrid?.SelectedItem is StockRow selectedItem)
                {
                    string productName = selectedItem.Property2 ?? "Товар";
                    string originalArticle = selectedItem.Property6 ?? "";
                    var barcodeWindow = new BarcodeWindow(originalArticle, productName, App.ConnectionString);
                    if (barcodeWindow.ShowDialog() == true && !string.IsNullOrEmpty(barcodeWindow.GeneratedBarcode))
                    {
                        using (SqliteConnection conn = new SqliteConnection(App.ConnectionString))
                        {
                            await conn.OpenAsync();
                            using (SqliteCommand cmd = conn.CreateCommand())
                            {
                                // Every row that shares the old article is rewritten, in every
                                // category, not only the selected row. An empty old article
                                // matches only the selected row, chosen by Id.
                                cmd.CommandText = @"UPDATE Stock SET Property6 = $NewBarcode WHERE Id = $Id OR (Property6 = $OldArticle AND $OldArticle <> '')";
                                cmd.Parameters.AddWithValue("$NewBarcode", barcodeWindow.GeneratedBarcode);
                                cmd.Parameters.AddWithValue("$OldArticle", originalArticle);
                                cmd.Parameters.AddWithValue("$Id", selectedItem.Id);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                        // Only the selected object is updated in memory. Other rows changed by the
                        // UPDATE show the new article after their tab is reloaded.
                        selectedItem.Property6 = barcodeWindow.GeneratedBarcode;
                        MessageBox.Show("Уникальный штрихкод сохранён.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    MessageBox.Show("Выберите строку с товаром для генерации штрихкода.", "Уведомление", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при генерации штрихкода: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves a committed row edit; cancelled edits are ignored. The handler detaches itself
        /// from the grid while it works, so further commits on that grid are not handled until the
        /// save and reload are awaited, and it reattaches before returning. Category tabs reload
        /// their saved page from the database. The search tab is reshown from its list, and the
        /// duplicates list is recomputed.
        /// </summary>
        private async void DataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
            {
                if (sender is not DataGrid grid) return;
                grid.RowEditEnding -= DataGrid_RowEditEnding;

                StockRow editedRow = null;
                try
                {
                    // If the row item is not a StockRow, the cast fails and the edit is left
                    // unsaved.
                    editedRow = (StockRow)e.Row.Item;
                }
                catch (InvalidCastException)
                {
                    grid.RowEditEnding += DataGrid_RowEditEnding;
                    return;
                }

                if (editedRow != null)
                {
                    var selectedTab = StockTabs.SelectedItem as TabItem;
                    string categoryName = selectedTab?.Header.ToString() ?? "Unknown";

                    // The list tabs' headers are not categories, so the row's own Category is used
                    // there. A row without one is refused.
                    if (categoryName == "Результаты поиска" || categoryName == "Дубликаты артикулов")
                    {
                        if (string.IsNullOrEmpty(editedRow.Category))
                        {
                            MessageBox.Show("Невозможно сохранить изменения: категория не определена для строки.",
                                            "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            grid.RowEditEnding += DataGrid_RowEditEnding;
                            return;
                        }
                        categoryName = editedRow.Category;
                    }

                    try
                    {
                        ShowProgressOverlay("Сохранение изменений...");

                        // СОХРАНЯЕМ текущую страницу ДО сохранения в БД
                        int savedPage = _currentPage;

                        // Saved under categoryName, which is the tab header on category tabs and
                        // the row's own Category on the two list tabs.
                        await Task.Run(() => Database.SaveStockRowAsync(editedRow, categoryName));

                        if (selectedTab != null)
                        {
                            if (selectedTab.Header.ToString() == "Результаты поиска")
                            {
                                // The edited object is already in the list. Putting it back at its
                                // own index raises a replace notification, which makes the grid
                                // redraw the row.
                                int index = _searchResultData.IndexOf(editedRow);
                                if (index >= 0)
                                {
                                    _searchResultData[index] = editedRow;
                                }
                                // The search tab is reshown from _searchResultData, not searched
                                // again.
                                await RefreshTab("Результаты поиска", preservePage: true, savedPage: savedPage);
                            }
                            else if (selectedTab.Header.ToString() == "Дубликаты артикулов")
                            {
                                int index = _duplicatesResultData.IndexOf(editedRow);
                                if (index >= 0)
                                {
                                    _duplicatesResultData[index] = editedRow;
                                }
                                // Recomputed from all rows with the same trimmed, lower-case rule
                                // as CheckDuplicatesButton_Click, so an edit that makes an article
                                // unique removes its rows from the list.
                                var newDuplicates = (await Database.GetAllStockRowsAsync(null))
                                    .GroupBy(row => row.Property6?.Trim().ToLower())
                                    .Where(g => !string.IsNullOrEmpty(g.Key) && g.Count() > 1)
                                    .SelectMany(g => g)
                                    .ToList();

                                _duplicatesResultData.Clear();
                                foreach (var row in newDuplicates)
                                {
                                    _duplicatesResultData.Add(row);
                                }

                                if (_duplicatesResultData.Count == 0)
                                {
                                    // With no duplicates left, the tab is removed and the first
                                    // tab is selected, which loads that category.
                                    RemoveDuplicatesTab();
                                    if (StockTabs.Items.Count > 0) StockTabs.SelectedIndex = 0;
                                }
                                else
                                {
                                    _duplicatesDataGrid.ItemsSource = _duplicatesResultData;
                                }
                            }
                            else
                            {
                                await RefreshTab(categoryName, preservePage: true, savedPage: savedPage);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Ошибка при сохранении: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        // On a failed save, a row that has not been stored yet (Id 0) is removed
                        // from the cross-category lists so that a phantom row is not left on
                        // screen. The tab title tells which list, since categoryName now holds
                        // the row's own category there.
                        string tabTitle = selectedTab?.Header.ToString();
                        if (editedRow.Id == 0 && (tabTitle == "Результаты поиска" || tabTitle == "Дубликаты артикулов"))
                        {
                            if (tabTitle == "Результаты поиска") _searchResultData.Remove(editedRow);
                            else _duplicatesResultData.Remove(editedRow);
                        }
                    }
                    finally
                    {
                        HideProgressOverlay();
                    }
                }
                grid.RowEditEnding += DataGrid_RowEditEnding;
            }
        }

        /// <summary>
        /// Inner grids' SelectionChanged is a routed event that bubbles up to StockTabs. Those
        /// events carry StockRow items, and the TabItem type check filters them out, so only tab
        /// switches load data.
        /// </summary>
        private async void StockTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is TabItem)
            {
                // НЕ сбрасываем страницу при переключении вкладок
                await LoadDataForSelectedTab();
            }
        }

        /// <summary>
        /// Loads whichever tab is selected. The two list tabs just rebind their collections and
        /// report a single page. A category tab gets its row count and one page of rows on a worker
        /// thread, retrying up to three times, then gets a new collection as its grid's
        /// ItemsSource. _isLoadingPage turns away overlapping calls. The finally block clears it
        /// and refreshes the paging controls, including after the list-tab returns.
        /// </summary>
        private async Task LoadDataForSelectedTab()
        {
            if (_isLoadingPage)
            {
                return;
            }

            _isLoadingPage = true;
            string? categoryName = null;

            try
            {
                if (StockTabs.SelectedItem is TabItem selectedTab && selectedTab.Header is string category)
                {
                    categoryName = category;

                    if (categoryName == "Результаты поиска")
                    {
                        if (_searchDataGrid != null)
                        {
                            _searchDataGrid.ItemsSource = _searchResultData;
                        }
                        // The list tabs have no paging, so everything is page 1 of 1.
                        _totalItems = _searchResultData.Count;
                        _totalPages = 1;
                        _currentPage = 1;
                        UpdatePaginationControls();
                        return;
                    }

                    if (categoryName == "Дубликаты артикулов")
                    {
                        if (_duplicatesDataGrid != null)
                        {
                            _duplicatesDataGrid.ItemsSource = _duplicatesResultData;
                        }
                        _totalItems = _duplicatesResultData.Count;
                        _totalPages = 1;
                        _currentPage = 1;
                        UpdatePaginationControls();
                        return;
                    }

                    ShowProgressOverlay($"Загрузка данных для категории '{categoryName}' (страница {_currentPage})...");

                    List<StockRow>? data = null;

                    // Both the count and the page query run off the UI thread. The fields and data
                    // they set are used on the UI thread after the await.
                    await Task.Run(async () =>
                    {
                        // Waits 1 s after the first failure and 2 s after the second, then
                        // rethrows the third failure to the catch below. Two failures followed by
                        // a success add about 3 s.
                        for (int attempt = 0; attempt < 3; attempt++)
                        {
                            try
                            {
                                _totalItems = await Database.GetRowCountAsync(categoryName);
                                // Pages are rounded up, for example 61 items at 30 per page give 3
                                // pages. An empty category still reports 1 page. The page is clamped
                                // before the offset is computed, so a page past the end loads the last.
                                _totalPages = (int)Math.Ceiling((double)_totalItems / _itemsPerPage);
                                if (_totalPages == 0) _totalPages = 1;
                                if (_currentPage > _totalPages) _currentPage = _totalPages;
                                if (_currentPage < 1) _currentPage = 1;
                                // On page 3 at 30 per page, this skips 60 rows and takes up to 30.
                                data = await Database.GetStockRowsAsync(categoryName, _itemsPerPage, (_currentPage - 1) * _itemsPerPage);
                                break;
                            }
                            catch (Exception)
                            {
                                if (attempt == 2) throw;
                                await Task.Delay(1000 * (attempt + 1));
                            }
                        }
                        if (data == null) throw new Exception("Failed to load data after multiple attempts.");
                    });

                    if (selectedTab.Content is ScrollViewer scrollViewer && scrollViewer.Content is DataGrid dataGrid)
                    {
                        // A fresh collection replaces the grid's source on every load, so no rows
                        // from the previous page remain.
                        var observableData = new ObservableCollection<StockRow>(data ?? new List<StockRow>());
                        dataGrid.ItemsSource = observableData;
                    }
                }
                else
                {
                    // With no tab selected or a non-string header, the counters reset so the
                    // controls show page 1 of 1 with no items.
                    _totalItems = 0;
                    _totalPages = 1;
                    _currentPage = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке данных для категории '" + (categoryName ?? "Неизвестная") + "': " + ex.Message, "Ошибка загрузки", MessageBoxButton.OK, MessageBoxImage.Error);
                _totalItems = 0;
                _totalPages = 1;
                _currentPage = 1;
            }
            finally
            {
                _isLoadingPage = false;
                HideProgressOverlay();
                UpdatePaginationControls();
            }
        }

        /// <summary>
        /// Finds the tab whose header equals categoryName. If it is selected, sets the page to
        /// savedPage or 1, clears SearchTextBox and reloads. If not, it only selects the tab, which
        /// loads through SelectionChanged at the current _currentPage and ignores preservePage.
        /// With no matching tab, nothing happens.
        /// </summary>
        private async Task RefreshTab(string categoryName, bool preservePage = false, int savedPage = 1)
        {
            var tab = StockTabs.Items.Cast<TabItem>().FirstOrDefault(t => t.Header.ToString() == categoryName);
            if (tab != null)
            {
                if (StockTabs.SelectedItem == tab)
                {
                    if (preservePage)
                        _currentPage = savedPage;
                    else
                        _currentPage = 1;
                    SearchTextBox.Clear();
                    await LoadDataForSelectedTab();
                }
                else
                {
                    StockTabs.SelectedItem = tab;
                }
            }
        }

        /// <summary>
        /// Each paging handler refuses while a load runs or while a list tab is selected, matching
        /// the enable rules in UpdatePaginationControls. It then sets _currentPage and reloads, and
        /// the load clamps the page again against a fresh row count.
        /// </summary>
        private async void FirstPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoadingPage) return;
            if (_currentPage > 1 && (_searchTab == null || StockTabs.SelectedItem != _searchTab) && (_duplicatesTab == null || StockTabs.SelectedItem != _duplicatesTab))
            {
                _currentPage = 1;
                await LoadDataForSelectedTab();
            }
        }

        private async void PrevPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoadingPage) return;
            if (_currentPage > 1 && (_searchTab == null || StockTabs.SelectedItem != _searchTab) && (_duplicatesTab == null || StockTabs.SelectedItem != _duplicatesTab))
            {
                _currentPage--;
                await LoadDataForSelectedTab();
            }
        }

        private async void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoadingPage) return;
            if (_currentPage < _totalPages && (_searchTab == null || StockTabs.SelectedItem != _searchTab) && (_duplicatesTab == null || StockTabs.SelectedItem != _duplicatesTab))
            {
                // Page 2 of 3 becomes 3. If rows were deleted meanwhile so that only 2 pages
                // remain, the load clamps it back to 2.
                _currentPage++;
                await LoadDataForSelectedTab();
            }
        }

        private async void LastPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoadingPage) return;
            if (_currentPage < _totalPages && (_searchTab == null || StockTabs.SelectedItem != _searchTab) && (_duplicatesTab == null || StockTabs.SelectedItem != _duplicatesTab))
            {
                _currentPage = _totalPages;
                await LoadDataForSelectedTab();
            }
        }

        /// <summary>
        /// Enter with text runs Database.SearchStockRowsAsync and shows every result in the search
        /// tab, creating the tab on first use. Enter on an empty or blank box removes both list
        /// tabs and resets paging, as the clear button does. Other keys are ignored, and a second
        /// Enter while a search is awaited returns at once.
        /// </summary>
        private async void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Trimmed, so surrounding spaces are not part of the search, and a box holding
                // only spaces counts as empty.
                var searchText = SearchTextBox.Text?.Trim();
                if (string.IsNullOrEmpty(searchText))
                {
                    RemoveSearchTab();
                    RemoveDuplicatesTab();
                    _isPerformingSearch = false;
                    _isCheckingDuplicates = false;
                    if (StockTabs.Items.Count > 0 && StockTabs.SelectedItem == null) StockTabs.SelectedIndex = 0;
                    _totalItems = 0;
                    _totalPages = 1;
                    _currentPage = 1;
                    UpdatePaginationControls();
                    return;
                }
                if (_isPerformingSearch) return;
                _isPerformingSearch = true;
                try
                {
                    ShowProgressOverlay("Поиск...");
                    var results = await Task.Run(() => Database.SearchStockRowsAsync(searchText));
                    _searchResultData.Clear();
                    foreach (var row in results) _searchResultData.Add(row);
                    if (_searchTab == null || !StockTabs.Items.Contains(_searchTab))
                    {
                        _searchDataGrid = CreateConfiguredDataGrid();
                        _searchTab = new TabItem { Header = "Результаты поиска", Content = new ScrollViewer { Content = _searchDataGrid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
                        StockTabs.Items.Add(_searchTab);
                    }
                    _searchDataGrid.ItemsSource = _searchResultData;
                    StockTabs.SelectedItem = _searchTab;
                    _totalItems = _searchResultData.Count;
                    _totalPages = 1;
                    _currentPage = 1;
                    UpdatePaginationControls();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при поиске: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    _isPerformingSearch = false;
                    HideProgressOverlay();
                }
            }
        }

        /// <summary>
        /// Reloads the selected tab from page 1 for callers outside this control. If a load is
        /// already running, that load goes on and this call returns without loading.
        /// </summary>
        public async Task ForceReloadCurrentTabAsync()
        {
            // Принудительно перезагружаем данные для текущей вкладки, сбрасывая страницу
            _currentPage = 1;
            await LoadDataForSelectedTab();
        }

        /// <summary>
        /// Opens AddStockItemWindow with the selected tab's header as the category. The grid is not
        /// reloaded after the window closes.
        /// </summary>
        private void AddItemButton_Click(object sender, RoutedEventArgs e)
        {
            // Логика: отправять в открытую вкладку, когда не получится определить вкладку то выскочит предупреждение!
            string currentCategory = string.Empty;
            TabItem selectedTab = StockTabs.SelectedItem as TabItem;
            if (selectedTab != null)
            {
                currentCategory = selectedTab.Header?.ToString() ?? string.Empty;
            }

            if (string.IsNullOrEmpty(currentCategory))
            {
                MessageBox.Show("Пожалуйста, выберите активную категорию перед добавлением товара.", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var addWindow = new AddStockItemWindow(currentCategory);
            addWindow.ShowDialog();
        }
    }
}
