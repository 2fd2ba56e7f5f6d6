/*
 * Runs a WPF page for supplier orders stored in SQLite. On load it reads suppliers, stock products
 * and saved orders with their items into observable collections, and the page binds to them
 * through DataContext. CurrentOrder is the single order shown in the editor: CreateOrder,
 * ViewOrder and EditOrder each replace it with a fresh object, and SaveOrder writes it back inside
 * a transaction and then puts a snapshot of it into Orders. IsEditingOrder and IsViewingOnly
 * together decide whether Save, Cancel and AddProduct are enabled, and those checks rerun whenever
 * CommandManager raises RequerySuggested. Product search text is debounced by a timer and filtered
 * through a small cache, and the current order can be exported to an Excel sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Threading;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace RenviRio
{
    public partial class SupplierOrdersPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Filled from the Suppliers table on load. ViewOrder and EditOrder look up an order's
        /// supplier here so the order holds the same instance the list holds.
        /// </summary>
        private ObservableCollection<Supplier> _suppliers = new ObservableCollection<Supplier>();
        private ObservableCollection<SupplierOrder> _orders = new ObservableCollection<SupplierOrder>();
        /// <summary>
        /// Holds every stock row with an article. The UI shows at most 100 of them at a time
        /// through FilteredProducts.
        /// </summary>
        private ObservableCollection<Product> _products = new ObservableCollection<Product>();
        private ObservableCollection<Product> _filteredProducts = new ObservableCollection<Product>();
        /// <summary>
        /// Starts as an empty order whose OrderItems is null. Only the commands that open the
        /// editor give it an item collection.
        /// </summary>
        private SupplierOrder _currentOrder = new SupplierOrder();
        /// <summary>
        /// Maps lower-cased search text to its result list. It is emptied once it grows past 100
        /// keys and whenever products reload, so a cached list never points at Product objects from
        /// an earlier load.
        /// </summary>
        private readonly Dictionary<string, List<Product>> _searchCache = new Dictionary<string, List<Product>>();
        private readonly DispatcherTimer _debounceTimer;
        /// <summary>
        /// Holds the most recent text typed while the debounce timer counts down. The timer's Tick
        /// filters on this value rather than on the text of each keystroke.
        /// </summary>
        private string _pendingSearchText;

        public ObservableCollection<Supplier> Suppliers
        {
            get => _suppliers;
            set
            {
                _suppliers = value;
                OnPropertyChanged(nameof(Suppliers));
            }
        }

        public ObservableCollection<SupplierOrder> Orders
        {
            get => _orders;
            set
            {
                _orders = value;
                OnPropertyChanged(nameof(Orders));
            }
        }

        public ObservableCollection<Product> FilteredProducts
        {
            get => _filteredProducts;
            set
            {
                _filteredProducts = value;
                OnPropertyChanged(nameof(FilteredProducts));
            }
        }

        /// <summary>
        /// Exposes the same collection the loader fills. It is never replaced, only cleared and
        /// refilled, so it needs no change notification.
        /// </summary>
        public ObservableCollection<Product> Products => _products;

        private string _productSearchText;
        public string ProductSearchText
        {
            get => _productSearchText;
            set
            {
                _productSearchText = value;
                OnPropertyChanged(nameof(ProductSearchText));
                // Each assignment, including the resets done by the editor commands, schedules a
                // new filter run. The list is therefore refiltered about 200 ms after any change
                // to the search text.
                _pendingSearchText = value;
                // Stop before Start restarts the countdown. For example, typing "a" and then "ab"
                // 120 ms later filters only once, on "ab", 200 ms after the second keystroke.
                _debounceTimer.Stop();
                _debounceTimer.Start();
            }
        }

        public SupplierOrder CurrentOrder
        {
            get => _currentOrder;
            set
            {
                _currentOrder = value;
                OnPropertyChanged(nameof(CurrentOrder));
            }
        }

        private bool _isEditingOrder;
        public bool IsEditingOrder
        {
            get => _isEditingOrder;
            set
            {
                _isEditingOrder = value;
                OnPropertyChanged(nameof(IsEditingOrder));
            }
        }

        private bool _isViewingOnly;
        public bool IsViewingOnly
        {
            get => _isViewingOnly;
            set
            {
                _isViewingOnly = value;
                OnPropertyChanged(nameof(IsViewingOnly));
            }
        }

        public ICommand CreateOrderCommand { get; }
        public ICommand SaveOrderCommand { get; }
        public ICommand ExportOrderToExcelCommand { get; }
        public ICommand CancelOrderCommand { get; }
        public ICommand AddProductCommand { get; }
        public ICommand ViewOrderCommand { get; }
        public ICommand DeleteOrderCommand { get; }
        public ICommand EditOrderCommand { get; }

        public SupplierOrdersPage()
        {
            // The timer is created before InitializeComponent because the ProductSearchText setter
            // dereferences it. Any assignment made before this line would throw.
            _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _debounceTimer.Tick += (s, e) =>
            {
                // Stopping inside Tick makes the timer fire once per pause instead of every 200
                // ms.
                _debounceTimer.Stop();
                UpdateFilteredProducts(_pendingSearchText);
            };

            InitializeComponent();
            // Pointing DataContext at the page itself makes the XAML bindings resolve to this
            // class's properties and commands.
            DataContext = this;

            // Commands built without a predicate are always enabled. The others re-check their
            // predicate each time RequerySuggested fires.
            CreateOrderCommand = new RelayCommand(CreateOrder);
            SaveOrderCommand = new RelayCommand(SaveOrder, CanExecuteAction);
            ExportOrderToExcelCommand = new RelayCommand(ExportOrderToExcel);
            CancelOrderCommand = new RelayCommand(CancelOrder, CanExecuteAction);
            AddProductCommand = new RelayCommand(AddProduct, CanAddProduct);
            ViewOrderCommand = new RelayCommand(ViewOrder);
            DeleteOrderCommand = new RelayCommand(DeleteOrder, CanDeleteOrder);
            EditOrderCommand = new RelayCommand(EditOrder, CanEditOrder);

            // The three loads run one after another. Each catches and reports its own errors, so a
            // failed supplier load still lets products and orders load; the outer catch only sees
            // what escapes them.
            Loaded += async (s, e) =>
            {
                try
                {
                    await LoadSuppliersAsync();
                    await LoadProductsAsync();
                    await LoadOrdersAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при инициализации страницы: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
        }

        private async Task LoadSuppliersAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Clearing first lets the method run again without duplicating rows.
                Suppliers.Clear();
                using var connection = new SqliteConnection(App.ConnectionString);
                await connection.OpenAsync(cancellationToken);

                string query = @"
                        SELECT Id, Name, ContractNumber
                        FROM Suppliers
                        ORDER BY Name";
                using var command = connection.CreateCommand();
                command.CommandText = query;
                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Null columns become 0 or an empty string, so a supplier is never added with
                    // a null name or contract number.
                    Suppliers.Add(new Supplier
                    {
                        Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        ContractNumber = reader.IsDBNull(2) ? string.Empty : reader.GetString(2)
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки поставщиков: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadProductsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The search cache is cleared together with the products because its lists
                // reference the Product objects being discarded.
                _products.Clear();
                _searchCache.Clear();
                using var connection = new SqliteConnection(App.ConnectionString);
                await connection.OpenAsync(cancellationToken);

                // Rows without an article are skipped, and results come sorted by article, which
                // fixes which 100 products the empty search shows.
                string query = "SELECT Property6 AS Article, Property2 AS ProductName, Property13 AS UnitPrice FROM Stock WHERE Property6 IS NOT NULL ORDER BY Property6";
                using var command = connection.CreateCommand();
                command.CommandText = query;
                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Prices are ru-RU text, parsed as the home page's sale does; an empty or
                    // unreadable price stays 0.
                    decimal unitPrice = 0;
                    if (!reader.IsDBNull(2))
                        decimal.TryParse(reader.GetString(2).Replace(".", ","), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), out unitPrice);
                    var product = new Product
                    {
                        Article = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                        ProductName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        UnitPrice = unitPrice,
                        IsSelected = false
                    };
                    _products.Add(product);
                }

                // Shows the first 100 products straight after loading, without waiting for the
                // debounce timer.
                UpdateFilteredProducts(string.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки товаров: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadOrdersAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                Orders.Clear();
                using var connection = new SqliteConnection(App.ConnectionString);
                await connection.OpenAsync(cancellationToken);

                // The LEFT JOIN keeps orders whose supplier row is missing; those get an empty
                // supplier name and supplier Id 0. Newest orders come first.
                string query = @"
                        SELECT o.Id, o.OrderDate, o.Status, o.TotalAmount, s.Name AS SupplierName, s.Id AS SupplierId, s.ContractNumber
                        FROM SupplierOrders o
                        LEFT JOIN Suppliers s ON o.SupplierId = s.Id
                        ORDER BY o.OrderDate DESC";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                    {
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Id and OrderDate are read without null checks, so those columns must
                            // hold values for every row.
                            var order = new SupplierOrder
                            {
                                Id = reader.GetInt32(0),
                                OrderDate = reader.GetDateTime(1),
                                Status = reader.IsDBNull(2) ? "Черновик" : reader.GetString(2),
                                TotalAmount = reader.IsDBNull(3) ? 0 : reader.GetDecimal(3),
                                ContractNumber = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                                SupplierName = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                SelectedSupplier = new Supplier
                                {
                                    Id = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                                    Name = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                    ContractNumber = reader.IsDBNull(6) ? string.Empty : reader.GetString(6)
                                },
                                OrderItems = new ObservableCollection<OrderItem>()
                            };
                            Orders.Add(order);
                        }
                    }
                }

                // Items are loaded in a second pass, after the order reader is disposed, with one
                // parameterised query per order on the same connection. ToList iterates over a
                // snapshot of Orders.
                foreach (var order in Orders.ToList())
                {
                    string itemQuery = "SELECT Article, ProductName, Quantity, UnitPrice FROM OrderItems WHERE OrderId = $OrderId";
                    using var itemCommand = connection.CreateCommand();
                    itemCommand.CommandText = itemQuery;
                    itemCommand.Parameters.AddWithValue("$OrderId", order.Id);
                    using var itemReader = await itemCommand.ExecuteReaderAsync(cancellationToken);
                    while (await itemReader.ReadAsync(cancellationToken))
                    {
                        var orderItem = new OrderItem
                        {
                            Article = itemReader.IsDBNull(0) ? string.Empty : itemReader.GetString(0),
                            ProductName = itemReader.IsDBNull(1) ? string.Empty : itemReader.GetString(1),
                            Quantity = itemReader.IsDBNull(2) ? 1 : itemReader.GetInt32(2),
                            UnitPrice = itemReader.IsDBNull(3) ? 0 : itemReader.GetDecimal(3)
                        };
                        orderItem.PropertyChanged += (s, e) => CalculateTotalAmount();
                        order.OrderItems.Add(orderItem);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки заказов: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateFilteredProducts(string searchText)
        {
            try
            {
                // Lower-casing the key lets "AB" and "ab" share one cache entry. The match itself
                // is case-insensitive either way.
                string searchKey = searchText?.ToLowerInvariant() ?? string.Empty;
                List<Product> filtered;
                // A cache hit reuses the stored list and skips scanning the whole product
                // collection.
                if (_searchCache.ContainsKey(searchKey))
                {
                    filtered = _searchCache[searchKey];
                }
                else
                {
                    // Empty text shows the first 100 products in article order. Any other text
                    // keeps products whose Article contains it, capped at 100; for example "12"
                    // matches both "A120" and "B012".
                    filtered = string.IsNullOrEmpty(searchKey)
                        ? _products.Take(100).ToList()
                        : _products.Where(p => p.Article?.Contains(searchKey, StringComparison.OrdinalIgnoreCase) == true).Take(100).ToList();

                    // The whole cache is dropped when it holds more than 100 keys. For example,
                    // with 101 keys the next new search clears it and leaves only that search's
                    // entry, so the cache never exceeds 101 keys.
                    if (_searchCache.Count > 100)
                        _searchCache.Clear();

                    _searchCache[searchKey] = filtered;
                }

                // The collection update runs through the page's Dispatcher, the thread that owns
                // the bound FilteredProducts collection.
                Dispatcher.Invoke(() =>
                {
                    FilteredProducts.Clear();
                    foreach (var product in filtered)
                    {
                        // Cached and reused Product objects may still carry ticks from an earlier
                        // display, so every shown product starts unticked.
                        product.IsSelected = false;
                        FilteredProducts.Add(product);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка фильтрации товаров: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Picking a product copies its article into the search text. After the debounce
                // delay, the list narrows to articles that contain it.
                if (sender is ListBox listBox && listBox.SelectedItem is Product selectedProduct)
                {
                    ProductSearchText = selectedProduct.Article;
                    // Forces the command predicates to re-run so AddProduct's enabled state
                    // follows the new selection.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка выбора товара: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CreateOrder(object parameter)
        {
            // A new order starts as a draft dated now, with Id 0. That Id is what makes SaveOrder
            // insert it rather than update it.
            CurrentOrder = new SupplierOrder
            {
                OrderItems = new ObservableCollection<OrderItem>(),
                OrderDate = DateTime.Now,
                Status = "Черновик",
                ContractNumber = string.Empty
            };
            // Adding or removing lines recalculates the total. Changes inside a line are handled
            // by the PropertyChanged handler AddProduct attaches to each item.
            CurrentOrder.OrderItems.CollectionChanged += (s, e) => CalculateTotalAmount();
            IsEditingOrder = true;
            IsViewingOnly = false;
            // Resetting the search text refilters the list to the first 100 products after the
            // debounce delay.
            ProductSearchText = string.Empty;
            foreach (var product in FilteredProducts)
            {
                product.IsSelected = false;
            }
        }

        private async void SaveOrder(object parameter)
        {
            try
            {
                // An order needs a supplier and at least one line before anything is written.
                if (CurrentOrder.SelectedSupplier == null || !CurrentOrder.OrderItems.Any())
                {
                    MessageBox.Show("Выберите поставщика и добавьте хотя бы один товар.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A new order whose save rolls back gets Id 0 again, so a retry inserts it anew.
                bool isNewOrder = CurrentOrder.Id == 0;
                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    await connection.OpenAsync();
                    // The order header and all its lines are written in one transaction, so a
                    // failure part way leaves neither in the database.
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            string orderQuery;
                            // Id 0 marks an order that has never been saved. Any other Id updates
                            // the existing row.
                            if (CurrentOrder.Id == 0)
                                orderQuery = "INSERT INTO SupplierOrders (OrderDate, SupplierId, Status, TotalAmount) VALUES ($OrderDate, $SupplierId, $Status, $TotalAmount)";
                            else
                                orderQuery = "UPDATE SupplierOrders SET OrderDate = $OrderDate, SupplierId = $SupplierId, Status = $Status, TotalAmount = $TotalAmount WHERE Id = $Id";

                            using var orderCommand = connection.CreateCommand();
                            orderCommand.Transaction = transaction;
                            orderCommand.CommandText = orderQuery;
                            orderCommand.Parameters.AddWithValue("$Id", CurrentOrder.Id);
                            orderCommand.Parameters.AddWithValue("$OrderDate", CurrentOrder.OrderDate);
                            // The supplier was already checked for null above, so this stores the
                            // chosen supplier's Id.
                            orderCommand.Parameters.AddWithValue("$SupplierId", CurrentOrder.SelectedSupplier?.Id ?? 0);
                            orderCommand.Parameters.AddWithValue("$Status", CurrentOrder.Status);
                            orderCommand.Parameters.AddWithValue("$TotalAmount", CurrentOrder.TotalAmount);
                            await orderCommand.ExecuteNonQueryAsync();

                            if (CurrentOrder.Id == 0)
                            {
                                // The same command, still on this connection and transaction,
                                // reads the new row's key. For example, if the insert created row
                                // 57, CurrentOrder.Id becomes 57.
                                orderCommand.CommandText = "SELECT last_insert_rowid();";
                                CurrentOrder.Id = Convert.ToInt32(await orderCommand.ExecuteScalarAsync());
                            }

                            // Existing lines are deleted and the whole current list is written
                            // again. Removed lines disappear and edited quantities are saved
                            // without comparing old and new rows.
                            if (CurrentOrder.Id != 0)
                            {
                                string deleteItemsQuery = "DELETE FROM OrderItems WHERE OrderId = $OrderId";
                                using var deleteCommand = connection.CreateCommand();
                                deleteCommand.Transaction = transaction;
                                deleteCommand.CommandText = deleteItemsQuery;
                                deleteCommand.Parameters.AddWithValue("$OrderId", CurrentOrder.Id);
                                await deleteCommand.ExecuteNonQueryAsync();
                            }

                            foreach (var item in CurrentOrder.OrderItems)
                            {
                                string itemQuery = "INSERT INTO OrderItems (OrderId, Article, ProductName, Quantity, UnitPrice) VALUES ($OrderId, $Article, $ProductName, $Quantity, $UnitPrice)";
                                using var itemCommand = connection.CreateCommand();
                                itemCommand.Transaction = transaction;
                                itemCommand.CommandText = itemQuery;
                                itemCommand.Parameters.AddWithValue("$OrderId", CurrentOrder.Id);
                                itemCommand.Parameters.AddWithValue("$Article", item.Article);
                                itemCommand.Parameters.AddWithValue("$ProductName", item.ProductName);
                                itemCommand.Parameters.AddWithValue("$Quantity", item.Quantity);
                                itemCommand.Parameters.AddWithValue("$UnitPrice", item.UnitPrice);
                                await itemCommand.ExecuteNonQueryAsync();
                            }
                            // Commit happens only after the header and every line succeed.
                            transaction.Commit();
                        }
                        catch
                        {
                            // After the rollback the exception is rethrown to the outer catch,
                            // which shows a message. The editor stays open with the order's data
                            // so the user can retry.
                            transaction.Rollback();
                            if (isNewOrder) CurrentOrder.Id = 0;
                            throw;
                        }
                    }
                }

                // Orders is refreshed by removing any entry with this Id and appending a new
                // snapshot. A saved order therefore moves to the end of the list rather than to
                // its date position.
                SupplierOrder? existingOrder = Orders.FirstOrDefault(o => o.Id == CurrentOrder.Id);
                if (existingOrder != null)
                {
                    Orders.Remove(existingOrder);
                }
                Orders.Add(new SupplierOrder
                {
                    Id = CurrentOrder.Id,
                    OrderDate = CurrentOrder.OrderDate,
                    SupplierName = CurrentOrder.SelectedSupplier?.Name,
                    Status = CurrentOrder.Status,
                    TotalAmount = CurrentOrder.TotalAmount,
                    ContractNumber = CurrentOrder.SelectedSupplier?.ContractNumber ?? string.Empty,
                    OrderItems = new ObservableCollection<OrderItem>(CurrentOrder.OrderItems),
                    SelectedSupplier = CurrentOrder.SelectedSupplier
                });

                // Closes the editor and replaces CurrentOrder with an empty order, the same idle
                // state CancelOrder leaves.
                IsEditingOrder = false;
                IsViewingOnly = false;
                CurrentOrder = new SupplierOrder();
                ProductSearchText = string.Empty;
                foreach (var product in FilteredProducts)
                {
                    product.IsSelected = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка сохранения заявки: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportOrderToExcel(object parameter)
        {
            try
            {
                // This guard also covers the idle empty order, whose OrderItems is null.
                if (CurrentOrder == null || CurrentOrder.OrderItems == null || !CurrentOrder.OrderItems.Any())
                {
                    MessageBox.Show("Нет данных для экспорта! Выберите или создайте заявку.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string sanitizedSupplierName = CurrentOrder.SupplierName ?? string.Empty;
                // Every character the file system forbids in a file name becomes an underscore.
                // For example, a supplier named "A/B" gives "A_B".
                foreach (char invalidChar in Path.GetInvalidFileNameChars())
                {
                    sanitizedSupplierName = sanitizedSupplierName.Replace(invalidChar, '_');
                }

                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    FileName = $"Заявка_{CurrentOrder.Id}_{sanitizedSupplierName}.xlsx"
                };

                // ShowDialog returns a nullable bool. Only an explicit true writes a file, so
                // cancelling the dialog does nothing.
                if (saveFileDialog.ShowDialog() == true)
                {
                    using (var workbook = new XLWorkbook())
                    {
                        var worksheet = workbook.Worksheets.Add("Order");

                        worksheet.Cell(1, 1).Value = $"ЗАЯВКА на поставку товара № {CurrentOrder.Id}";
                        // The title is merged across columns A to E so it spans the width of the
                        // item table below.
                        worksheet.Range("A1:E1").Merge();
                        worksheet.Cell(1, 1).Style.Font.FontSize = 16;
                        worksheet.Cell(1, 1).Style.Font.Bold = true;
                        worksheet.Cell(1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                        worksheet.Cell(2, 1).Value = "Дата:";
                        // The date is written as formatted text rather than as a date value.
                        worksheet.Cell(2, 2).Value = CurrentOrder.OrderDate.ToString("dd.MM.yyyy");
                        worksheet.Cell(3, 1).Value = "Поставщик:";
                        worksheet.Cell(3, 2).Value = CurrentOrder.SupplierName;
                        worksheet.Cell(4, 1).Value = "Номер договора:";
                        worksheet.Cell(4, 2).Value = CurrentOrder.ContractNumber;
                        worksheet.Cell(5, 1).Value = "Общая сумма:";
                        // The total, like the prices below, is written as "0.00"-formatted text,
                        // so its decimal separator follows the current culture.
                        worksheet.Cell(5, 2).Value = CurrentOrder.TotalAmount.ToString("0.00");

                        worksheet.Cell(7, 1).Value = "Артикул";
                        worksheet.Cell(7, 2).Value = "Товар";
                        worksheet.Cell(7, 3).Value = "Количество";
                        worksheet.Cell(7, 4).Value = "Цена за ед.";
                        worksheet.Cell(7, 5).Value = "Итого";
                        var headerRange = worksheet.Range("A7:E7");
                        headerRange.Style.Font.Bold = true;
                        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
                        headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        headerRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                        // Item rows begin at row 8, under the header on row 7, with row 6 left
                        // blank.
                        int row = 8;
                        foreach (var item in CurrentOrder.OrderItems)
                        {
                            worksheet.Cell(row, 1).Value = item.Article;
                            worksheet.Cell(row, 2).Value = item.ProductName;
                            // Quantity is written as a number, unlike the prices, and is
                            // left-aligned to match the text columns.
                            worksheet.Cell(row, 3).Value = item.Quantity;
                            worksheet.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                            worksheet.Cell(row, 4).Value = item.UnitPrice.ToString("0.00");
                            worksheet.Cell(row, 5).Value = item.TotalPrice.ToString("0.00");
                            row++;
                        }

                        // The bordered range runs from the header row to the last item row. For
                        // example, three items fill rows 8 to 10, row ends at 11, and the range is
                        // A7:E10.
                        var tableRange = worksheet.Range($"A7:E{row - 1}");
                        tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                        // Column widths are fitted after all cells are filled, so the widths
                        // account for the longest values.
                        worksheet.Columns().AdjustToContents();
                        workbook.SaveAs(saveFileDialog.FileName);
                    }
                    MessageBox.Show("Экспорт в Excel успешно завершен!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при экспорте в Excel: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelOrder(object parameter)
        {
            // Edits are simply discarded, because the editor always works on a copy; neither the
            // database nor the Orders entries are touched.
            CurrentOrder = new SupplierOrder();
            IsEditingOrder = false;
            IsViewingOnly = false;
            ProductSearchText = string.Empty;
            foreach (var product in FilteredProducts)
            {
                product.IsSelected = false;
            }
        }

        private void AddProduct(object parameter)
        {
            try
            {
                // Only ticked products that are currently shown count. A product ticked earlier
                // but filtered out since then is not added.
                var selectedProducts = FilteredProducts.Where(p => p.IsSelected).ToList();
                if (!selectedProducts.Any())
                {
                    MessageBox.Show("Выберите хотя бы один товар.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                foreach (var product in selectedProducts)
                {
                    // Each ticked product becomes a new line with quantity 1. Adding the same
                    // article twice gives two separate lines, not a larger quantity.
                    var orderItem = new OrderItem
                    {
                        Article = product.Article,
                        ProductName = product.ProductName,
                        UnitPrice = product.UnitPrice,
                        Quantity = 1
                    };
                    // Subscribing here makes later quantity or price edits on this line update the
                    // order total.
                    orderItem.PropertyChanged += (s, e) => CalculateTotalAmount();
                    CurrentOrder.OrderItems.Add(orderItem);
                    // Unticking each added product also triggers a command requery through the
                    // Product setter.
                    product.IsSelected = false;
                }

                ProductSearchText = string.Empty;
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка добавления товара: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CalculateTotalAmount()
        {
            // The total is the sum of each line's Quantity times UnitPrice. For example, lines of
            // 2 × 10.50 and 1 × 3.00 give 24.00.
            CurrentOrder.TotalAmount = CurrentOrder.OrderItems.Sum(item => item.TotalPrice);
            // SupplierOrder raises no change events of its own, so the page announces CurrentOrder
            // as changed to refresh every binding that reads its members.
            OnPropertyChanged(nameof(CurrentOrder));
        }

        private void ViewOrder(object parameter)
        {
            try
            {
                // A parameter that is not a SupplierOrder does nothing.
                if (parameter is SupplierOrder order)
                {
                    // The order and its lines are copied, so anything changed in the editor never
                    // reaches the Orders entry until a save replaces it.
                    CurrentOrder = new SupplierOrder
                    {
                        Id = order.Id,
                        OrderDate = order.OrderDate,
                        SupplierName = order.SupplierName,
                        Status = order.Status,
                        TotalAmount = order.TotalAmount,
                        ContractNumber = order.ContractNumber,
                        SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == order.SelectedSupplier?.Id) ?? order.SelectedSupplier,
                        OrderItems = new ObservableCollection<OrderItem>(order.OrderItems.Select(item => new OrderItem
                        {
                            Article = item.Article,
                            ProductName = item.ProductName,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice
                        }))
                    };
                    // The total-recalculation hooks are attached again because the copied
                    // collection and items are new objects with no subscribers.
                    CurrentOrder.OrderItems.CollectionChanged += (s, e) => CalculateTotalAmount();
                    foreach (var item in CurrentOrder.OrderItems)
                    {
                        item.PropertyChanged += (s, e) => CalculateTotalAmount();
                    }
                    IsEditingOrder = true;
                    // View mode keeps the editor visible but turns off Save, Cancel and AddProduct
                    // through their predicates, and stops supplier changes from rewriting the
                    // order.
                    IsViewingOnly = true;
                    ProductSearchText = string.Empty;
                    foreach (var product in FilteredProducts)
                    {
                        product.IsSelected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка просмотра заказа: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Editing acts on the single order ticked with IsChecked, not on the grid's row
        /// selection, which DataGrid_SelectionChanged always clears.
        /// </summary>
        private void EditOrder(object parameter)
        {
            try
            {
                // Orders are chosen by their IsChecked flag. Any count other than one is refused
                // here, matching CanEditOrder.
                var selectedOrders = Orders.Where(o => o.IsChecked).ToList();
                if (selectedOrders.Count != 1)
                {
                    MessageBox.Show("Выберите ровно одну заявку для редактирования.", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var order = selectedOrders.First();
                // EditOrder builds the same copy as ViewOrder, so edits stay local until SaveOrder
                // writes them and swaps the list entry.
                CurrentOrder = new SupplierOrder
                {
                    Id = order.Id,
                    OrderDate = order.OrderDate,
                    SupplierName = order.SupplierName,
                    Status = order.Status,
                    TotalAmount = order.TotalAmount,
                    ContractNumber = order.ContractNumber,
                    SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == order.SelectedSupplier?.Id) ?? order.SelectedSupplier,
                    OrderItems = new ObservableCollection<OrderItem>(order.OrderItems.Select(item => new OrderItem
                    {
                        Article = item.Article,
                        ProductName = item.ProductName,
                        Quantity = item.Quantity,
                        UnitPrice = item.UnitPrice
                    }))
                };
                // The new collection and the copied items get their own recalculation hooks,
                // because the copies start with no subscribers.
                CurrentOrder.OrderItems.CollectionChanged += (s, e) => CalculateTotalAmount();
                foreach (var item in CurrentOrder.OrderItems)
                {
                    item.PropertyChanged += (s, e) => CalculateTotalAmount();
                }
                IsEditingOrder = true;
                // Unlike ViewOrder, this leaves IsViewingOnly false, so Save, Cancel and
                // AddProduct become available.
                IsViewingOnly = false;
                ProductSearchText = string.Empty;
                foreach (var product in FilteredProducts)
                {
                    product.IsSelected = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка редактирования заказа: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DeleteOrder(object parameter)
        {
            try
            {
                // Every ticked order is deleted in one go.
                var selectedOrders = Orders.Where(o => o.IsChecked).ToList();
                if (!selectedOrders.Any())
                {
                    MessageBox.Show("Выберите хотя бы одну заявку для удаления.", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Any answer other than Yes, including closing the dialog, cancels the deletion
                // before the database is touched.
                if (MessageBox.Show("Вы уверены, что хотите удалить выбранные заявки?", "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    await connection.OpenAsync();
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // For each order its lines are deleted before its header row. All of
                            // it runs in one transaction, so either every ticked order goes or
                            // none does.
                            foreach (var order in selectedOrders)
                            {
                                string deleteItemsQuery = "DELETE FROM OrderItems WHERE OrderId = $OrderId";
                                using var itemCommand = connection.CreateCommand();
                                itemCommand.Transaction = transaction;
                                itemCommand.CommandText = deleteItemsQuery;
                                itemCommand.Parameters.AddWithValue("$OrderId", order.Id);
                                await itemCommand.ExecuteNonQueryAsync();

                                string deleteOrderQuery = "DELETE FROM SupplierOrders WHERE Id = $OrderId";
                                using var orderCommand = connection.CreateCommand();
                                orderCommand.Transaction = transaction;
                                orderCommand.CommandText = deleteOrderQuery;
                                orderCommand.Parameters.AddWithValue("$OrderId", order.Id);
                                await orderCommand.ExecuteNonQueryAsync();
                            }
                            transaction.Commit();
                            // Удаляем из коллекции локально, только после фиксации
                            foreach (var order in selectedOrders)
                                Orders.Remove(order);
                        }
                        catch
                        {
                            // After a rollback Orders is unchanged, because local removal only
                            // happens after the commit. The exception then reaches the outer
                            // catch.
                            transaction.Rollback();
                            throw;
                        }
                    }
                }

                // If the editor is showing an order that was just deleted, it is closed and reset
                // to an empty order.
                if (CurrentOrder != null && selectedOrders.Any(o => o.Id == CurrentOrder.Id))
                {
                    CurrentOrder = new SupplierOrder();
                    IsEditingOrder = false;
                    IsViewingOnly = false;
                    ProductSearchText = string.Empty;
                    foreach (var product in FilteredProducts)
                    {
                        product.IsSelected = false;
                    }
                }

                MessageBox.Show("Выбранные заявки успешно удалены.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка удаления заявки: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the chosen supplier's name and contract number into the order. This is skipped
        /// while viewing, so opening an order read-only never rewrites its stored contract.
        /// </summary>
        private void SupplierComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Besides skipping view mode, this needs the sender to be a ComboBox with a
                // Supplier selected; any other selection is ignored.
                if (sender is ComboBox comboBox && comboBox.SelectedItem is Supplier selectedSupplier && !IsViewingOnly)
                {
                    CurrentOrder.SupplierName = selectedSupplier.Name;
                    CurrentOrder.ContractNumber = selectedSupplier.ContractNumber ?? string.Empty;
                    // Raising the change for CurrentOrder refreshes the name and contract fields,
                    // since SupplierOrder itself sends no notifications.
                    OnPropertyChanged(nameof(CurrentOrder));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при выборе поставщика: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Save and Cancel need an open editor that is not in view mode.
        /// </summary>
        private bool CanExecuteAction(object parameter) => IsEditingOrder && !IsViewingOnly;
        /// <summary>
        /// Edit is enabled only when exactly one order is ticked.
        /// </summary>
        private bool CanEditOrder(object parameter) => Orders.Count(o => o.IsChecked) == 1;
        /// <summary>
        /// Delete is enabled when at least one order is ticked.
        /// </summary>
        private bool CanDeleteOrder(object parameter) => Orders.Any(o => o.IsChecked);
        /// <summary>
        /// AddProduct needs at least one ticked product in the shown list and an editable order.
        /// </summary>
        private bool CanAddProduct(object parameter) => FilteredProducts.Any(p => p.IsSelected) && IsEditingOrder && !IsViewingOnly;

        /// <summary>
        /// Row selection is cleared immediately on every change. Orders are chosen only through
        /// their IsChecked flag, which drives Edit and Delete.
        /// </summary>
        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is DataGrid dataGrid)
                {
                    // Row selection is undone as soon as it happens.
                    dataGrid.UnselectAll();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка в обработке события DataGrid_SelectionChanged: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Holds one row of the Suppliers table. It has no change notifications and uses reference
        /// equality.
        /// </summary>
        public class Supplier
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string ContractNumber { get; set; }
        }

        /// <summary>
        /// A stock item shown in the product list. IsSelected is the tick that AddProduct reads.
        /// </summary>
        public class Product : INotifyPropertyChanged
        {
            private string _article;
            private string _productName;
            private decimal _unitPrice;
            private bool _isSelected;

            public string Article
            {
                get => _article;
                set
                {
                    _article = value;
                    OnPropertyChanged(nameof(Article));
                }
            }

            public string ProductName
            {
                get => _productName;
                set
                {
                    _productName = value;
                    OnPropertyChanged(nameof(ProductName));
                }
            }

            public decimal UnitPrice
            {
                get => _unitPrice;
                set
                {
                    _unitPrice = value;
                    OnPropertyChanged(nameof(UnitPrice));
                }
            }

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                    // Changing the tick asks WPF to re-run command predicates, which enables or
                    // disables AddProduct straight away.
                    CommandManager.InvalidateRequerySuggested();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Holds one saved or edited order. It raises no change events, so the page raises
        /// CurrentOrder changes itself; IsChecked is the tick that Edit and Delete act on.
        /// </summary>
        public class SupplierOrder
        {
            public int Id { get; set; }
            public DateTime OrderDate { get; set; }
            public string SupplierName { get; set; }
            public string Status { get; set; }
            public decimal TotalAmount { get; set; }
            public string ContractNumber { get; set; }
            public Supplier SelectedSupplier { get; set; }
            public ObservableCollection<OrderItem> OrderItems { get; set; }
            public bool IsChecked { get; set; }
        }

        /// <summary>
        /// One line of an order. Every setter raises PropertyChanged, which the page uses to keep
        /// the order total current.
        /// </summary>
        public class OrderItem : INotifyPropertyChanged
        {
            private string _article;
            private string _productName;
            private int _quantity;
            private decimal _unitPrice;

            public string Article
            {
                get => _article;
                set
                {
                    _article = value;
                    OnPropertyChanged(nameof(Article));
                }
            }

            public string ProductName
            {
                get => _productName;
                set
                {
                    _productName = value;
                    OnPropertyChanged(nameof(ProductName));
                }
            }

            public int Quantity
            {
                get => _quantity;
                set
                {
                    _quantity = value;
                    OnPropertyChanged(nameof(Quantity));
                    // Changing Quantity also announces TotalPrice, because TotalPrice is computed
                    // from it. A subscriber therefore receives two events per change.
                    OnPropertyChanged(nameof(TotalPrice));
                }
            }

            public decimal UnitPrice
            {
                get => _unitPrice;
                set
                {
                    _unitPrice = value;
                    OnPropertyChanged(nameof(UnitPrice));
                    OnPropertyChanged(nameof(TotalPrice));
                }
            }

            /// <summary>
            /// TotalPrice is computed on every read and never stored. For example, 3 × 2.50 gives
            /// 7.50.
            /// </summary>
            public decimal TotalPrice => Quantity * UnitPrice;

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A minimal ICommand that wraps a delegate to run and an optional delegate that decides
        /// whether it is enabled.
        /// </summary>
        public class RelayCommand : ICommand
        {
            private readonly Action<object> _execute;
            private readonly Func<object, bool> _canExecute;
            public event EventHandler CanExecuteChanged
            {
                // Handlers attach to CommandManager.RequerySuggested. CanExecute therefore re-runs
                // whenever WPF or InvalidateRequerySuggested raises that event, not when this
                // command itself changes.
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }

            public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            /// <summary>
            /// With no predicate supplied, the command is always enabled.
            /// </summary>
            public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
            public void Execute(object parameter) => _execute(parameter);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the page's own change event, which the XAML bindings listen to for the page's
        /// properties.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
