/*
 * Lets a user trade part of an existing sale for another in-stock product and records the exchange
 * in a SQLite database. The window is its own DataContext. The quantity, selection and search
 * properties raise change notifications and recompute the shown amounts and summary, while
 * RelayCommand instances enable or disable the buttons through their can-execute checks. The
 * constructor starts loading in-stock products in the background. CompleteExchange then runs one
 * transaction: it adjusts stock for both products, writes an expense row and an income row to
 * Transactions, reduces the original sale, inserts a new sale and links the two in
 * ExchangeTransactions. After commit it refreshes the sales page and, when it is on screen, the
 * cash page, then closes.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using System;
using RenviRio.Models;

namespace RenviRio
{
    public partial class ExchangeWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Page that opened the window; after a committed exchange its RefreshDataAsync reloads its
        /// list.
        /// </summary>
        private readonly SalesPage _salesPage;
        /// <summary>
        /// Sale being partly exchanged. Its Quantity caps ReturnQuantity and its TotalAmount is the
        /// basis of ReturnAmount.
        /// </summary>
        private readonly SalesPage.Sale _sale;
        /// <summary>
        /// Units of the original sale being given back. It starts at 0, so CanCompleteExchange
        /// stays false until the user raises it.
        /// </summary>
        private int _returnQuantity;
        /// <summary>
        /// Every stock row with a positive quantity read by LoadProductsAsync. The list is filled
        /// once and never replaced, and FilteredProducts is always rebuilt from it.
        /// </summary>
        private readonly List<Product> _allProducts = new();
        /// <summary>
        /// Each filter change assigns a new list and raises a notification instead of changing this
        /// list in place, because a plain List gives the bound view no signal when its contents
        /// change.
        /// </summary>
        public List<Product> FilteredProducts { get; private set; } = new();
        /// <summary>
        /// Null until the user picks a product; the summary, amounts and commands treat null as
        /// "nothing chosen".
        /// </summary>
        private Product _selectedProduct;
        private string _exchangeSummary;
        private string _articleSearch;
        // Set while an exchange is being written, so a second click cannot run it twice.
        private bool _isCompleting;

        public SalesPage.Sale Sale => _sale;

        public List<Product> Products => _allProducts;

        /// <summary>
        /// ReturnAmount and the summary are raised or rebuilt here as well, because both are
        /// derived from this value and have no setters of their own to do it.
        /// </summary>
        public int ReturnQuantity
        {
            get => _returnQuantity;
            set
            {
                if (_returnQuantity != value)
                {
                    // Clamps to 0..Sale.Quantity. For example, with a sale of 3 units, setting 5
                    // stores 3 and setting -1 stores 0.
                    _returnQuantity = value < 0 ? 0 : (value > _sale.Quantity ? _sale.Quantity : value);
                    OnPropertyChanged(nameof(ReturnQuantity));
                    OnPropertyChanged(nameof(ReturnAmount));
                    UpdateExchangeSummary();
                }
            }
        }

        // The unit price paid, TotalAmount / Quantity, not the list price before the discount.
        public decimal ReturnAmount => _sale.Quantity > 0 ? _sale.TotalAmount * ReturnQuantity / _sale.Quantity : 0;

        /// <summary>
        /// Unlike the quantity setters, this one notifies even when the same product is set again.
        /// NewQuantity is not re-clamped to the new product's stock; CompleteExchange checks that
        /// bound before writing anything.
        /// </summary>
        public Product SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                _selectedProduct = value;
                OnPropertyChanged(nameof(SelectedProduct));
                OnPropertyChanged(nameof(NewAmount));
                OnPropertyChanged(nameof(ProductInfo));
                UpdateExchangeSummary();
            }
        }

        /// <summary>
        /// Starts at 1 and the setter never lets it drop below 1. The upper bound, the selected
        /// product's stock, is enforced only by CanIncreaseNewQuantity and by the checks in
        /// CompleteExchange.
        /// </summary>
        private int _newQuantity = 1;
        public int NewQuantity
        {
            get => _newQuantity;
            set
            {
                if (_newQuantity != value)
                {
                    _newQuantity = value < 1 ? 1 : value;
                    OnPropertyChanged(nameof(NewQuantity));
                    OnPropertyChanged(nameof(NewAmount));
                    UpdateExchangeSummary();
                }
            }
        }

        /// <summary>
        /// List price times quantity, with no discount: price 250 and quantity 2 give 500; zero
        /// while no product is selected.
        /// </summary>
        public decimal NewAmount => _selectedProduct == null ? 0 : _selectedProduct.Price * NewQuantity;

        public string ExchangeSummary
        {
            get => _exchangeSummary;
            set
            {
                _exchangeSummary = value;
                OnPropertyChanged(nameof(ExchangeSummary));
            }
        }

        /// <summary>
        /// The list is filtered again before the search text itself is announced, so the view sees
        /// the matching products on the same change.
        /// </summary>
        public string ArticleSearch
        {
            get => _articleSearch;
            set
            {
                if (_articleSearch != value)
                {
                    _articleSearch = value;
                    UpdateFilteredProducts();
                    OnPropertyChanged(nameof(ArticleSearch));
                }
            }
        }

        /// <summary>
        /// Text block for the selected product, with prices to two decimals and the current stock
        /// count from the loaded snapshot.
        /// </summary>
        public string ProductInfo => _selectedProduct == null ? "Выберите товар для обмена." :
            $"Товар: {_selectedProduct.ProductName}\n" +
            $"Артикул: {_selectedProduct.Article}\n" +
            $"Цена: {_selectedProduct.Price:F2}, Закупка: {_selectedProduct.PurchasePrice:F2}\n" +
            $"Размер: {_selectedProduct.Size}\n" +
            $"Цвет: {_selectedProduct.Color}\n" +
            $"Наличие: {_selectedProduct.AvailableQuantity} ед.";

        public ICommand IncreaseReturnQuantityCommand { get; }
        public ICommand DecreaseReturnQuantityCommand { get; }
        public ICommand IncreaseNewQuantityCommand { get; }
        public ICommand DecreaseNewQuantityCommand { get; }
        public ICommand CompleteExchangeCommand { get; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Throws ArgumentNullException for a null sale or page, so every later member can use both
        /// without null checks.
        /// </summary>
        public ExchangeWindow(SalesPage.Sale sale, SalesPage salesPage)
        {
            InitializeComponent();
            _sale = sale ?? throw new ArgumentNullException(nameof(sale));
            _salesPage = salesPage ?? throw new ArgumentNullException(nameof(salesPage));
            _returnQuantity = 0;
            // Binds the XAML to this instance's properties and commands.
            DataContext = this;

            IncreaseReturnQuantityCommand = new RelayCommand(IncreaseReturnQuantity, CanIncreaseReturnQuantity);
            DecreaseReturnQuantityCommand = new RelayCommand(DecreaseReturnQuantity, CanDecreaseReturnQuantity);
            IncreaseNewQuantityCommand = new RelayCommand(IncreaseNewQuantity, CanIncreaseNewQuantity);
            DecreaseNewQuantityCommand = new RelayCommand(DecreaseNewQuantity, CanDecreaseNewQuantity);
            CompleteExchangeCommand = new RelayCommand(CompleteExchange, CanCompleteExchange);

            // Fire-and-forget call to an async void method: the constructor returns at its first
            // await, so the window opens while products are still loading. Its errors are caught
            // and shown inside the method.
            LoadProductsAsync();
        }

        /// <summary>
        /// Reads stock rows with Property1 above zero, using column aliases to map them onto
        /// Product fields. Null text becomes an empty string and a null quantity becomes 0, so
        /// Article is never null for the filter. Prices go through SafeGetDecimal because the
        /// column types are not fixed. Any failure is shown in a message box, and the list keeps
        /// whatever rows were added before the failure.
        /// </summary>
        private async void LoadProductsAsync()
        {
            try
            {
                using var connection = DatabaseSales.GetConnection();
                await connection.OpenAsync();

                string query = @"
                        SELECT 
                            Property2 AS ProductName, 
                            Property6 AS Article, 
                            Property14 AS Price, 
                            Property12 AS PurchasePrice, 
                            Property1 AS AvailableQuantity, 
                            Property3 AS Size, 
                            Property8 AS Color 
                        FROM Stock 
                        WHERE Property1 > 0";
                using var command = connection.CreateCommand();
                command.CommandText = query;
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var price = SafeGetDecimal(reader, "Price");
                    var purchasePrice = SafeGetDecimal(reader, "PurchasePrice");
                    _allProducts.Add(new Product
                    {
                        ProductName = reader.IsDBNull(reader.GetOrdinal("ProductName")) ? "" : reader.GetString("ProductName"),
                        Article = reader.IsDBNull(reader.GetOrdinal("Article")) ? "" : reader.GetString("Article"),
                        Price = price,
                        PurchasePrice = purchasePrice,
                        AvailableQuantity = reader.IsDBNull(reader.GetOrdinal("AvailableQuantity")) ? 0 : reader.GetInt32("AvailableQuantity"),
                        Size = reader.IsDBNull(reader.GetOrdinal("Size")) ? "" : reader.GetString("Size"),
                        Color = reader.IsDBNull(reader.GetOrdinal("Color")) ? "" : reader.GetString("Color")
                    });
                }
                // Re-filters after loading, so search text typed while the query ran is applied to
                // the full list.
                UpdateFilteredProducts();
                OnPropertyChanged(nameof(FilteredProducts));
                // An empty result only warns; the window stays open with nothing to choose.
                if (_allProducts.Count == 0)
                {
                    MessageBox.Show("Нет товаров в наличии для обмена.", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки товаров: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// SQLite can hand back a stored number as long, double or text, so each type is converted
        /// to decimal. Text goes through decimal.TryParse with the current culture. A value such as
        /// "199,90" parses only where the comma is the decimal separator, and text that does not
        /// parse gives 0, the same as a null.
        /// </summary>
        private static decimal SafeGetDecimal(SqliteDataReader reader, string columnName)
        {
            var value = reader[columnName];
            if (value == null || value == DBNull.Value) return 0;
            if (value is decimal d) return d;
            if (value is double dbl) return (decimal)dbl;
            if (value is float flt) return (decimal)flt;
            if (value is long lng) return lng;
            if (value is int intg) return intg;
            if (decimal.TryParse(value.ToString(), out var parsed)) return parsed;
            return 0;
        }

        /// <summary>
        /// Matches the search as a case-insensitive substring of Article. For example, "ab1"
        /// matches "XAB12". Blank or whitespace-only input shows a copy of every loaded product.
        /// </summary>
        private void UpdateFilteredProducts()
        {
            if (string.IsNullOrWhiteSpace(_articleSearch))
            {
                FilteredProducts = new List<Product>(_allProducts);
            }
            else
            {
                FilteredProducts = _allProducts.Where(p => p.Article.ToLower().Contains(_articleSearch.ToLower())).ToList();
            }
            OnPropertyChanged(nameof(FilteredProducts));
        }

        /// <summary>
        /// Shows what the customer pays or gets back. Difference = NewAmount - ReturnAmount. For
        /// example, a sale of 3 units totalling 900 with 2 returned gives a ReturnAmount of 600. A
        /// new item of 250 × 2 = 500 then gives -100, shown as a refund of 100.00. With no
        /// selection or no units returned, a prompt is shown instead.
        /// </summary>
        private void UpdateExchangeSummary()
        {
            if (_selectedProduct == null || _returnQuantity <= 0 || _newQuantity <= 0)
            {
                ExchangeSummary = "Выберите товар и укажите количество.";
                return;
            }
            decimal returnAmount = ReturnAmount;
            decimal difference = NewAmount - returnAmount;
            ExchangeSummary = difference > 0
                ? $"К доплате: {difference:F2} "
                : difference < 0
                    ? $"К возврату: {-difference:F2} "
                    : "Сумма обмена равна, доплата не требуется.";
        }

        /// <summary>
        /// The commands change quantities through the properties, so clamping, notifications and
        /// the summary update all still apply.
        /// </summary>
        private void IncreaseReturnQuantity(object parameter) => ReturnQuantity++;
        private bool CanIncreaseReturnQuantity(object parameter) => ReturnQuantity < _sale.Quantity;
        private void DecreaseReturnQuantity(object parameter) => ReturnQuantity--;
        private bool CanDecreaseReturnQuantity(object parameter) => ReturnQuantity > 0;

        private void IncreaseNewQuantity(object parameter) => NewQuantity++;
        /// <summary>
        /// Disabled while no product is chosen, and once NewQuantity reaches the stock count loaded
        /// for the selected product.
        /// </summary>
        private bool CanIncreaseNewQuantity(object parameter) => _selectedProduct != null && NewQuantity < _selectedProduct.AvailableQuantity;
        private void DecreaseNewQuantity(object parameter) => NewQuantity--;
        private bool CanDecreaseNewQuantity(object parameter) => NewQuantity > 1;

        /// <summary>
        /// Also false while an exchange is being written, so the button greys out when the command
        /// manager next re-queries.
        /// </summary>
        private bool CanCompleteExchange(object parameter) => ReturnQuantity > 0 && _selectedProduct != null && NewQuantity > 0 && !_isCompleting;

        /// <summary>
        /// Async void command handler. The outer try shows any error and keeps the window open, and
        /// the finally block clears the guard flag. The checks before the transaction repeat the
        /// can-execute rules, because Execute can run without CanExecute being asked first. The
        /// database steps must run in this order: sale exists, stock suffices, stock changes,
        /// Transactions rows, reduce the old sale, insert the new sale, then read its rowid.
        /// </summary>
        private async void CompleteExchange(object parameter)
        {
            if (_isCompleting) return;
            _isCompleting = true;
            try
            {
                if (ReturnQuantity <= 0 || _selectedProduct == null || NewQuantity <= 0)
                {
                    MessageBox.Show("Укажите количество возврата и выберите новый товар.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Checks against the stock count loaded when the window opened. The same check is
                // made against the database inside the transaction, because the count there may
                // have changed since.
                if (NewQuantity > _selectedProduct.AvailableQuantity)
                {
                    MessageBox.Show($"Недостаточно товара с артикулом {_selectedProduct.Article} на складе. Доступно: {_selectedProduct.AvailableQuantity} ед.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                using var connection = DatabaseSales.GetConnection();
                await connection.OpenAsync();

                // Each command below sets Transaction, because Microsoft.Data.Sqlite rejects a
                // command on a connection with an active transaction unless that transaction is
                // assigned to it.
                using var transaction = connection.BeginTransaction();
                try
                {
                    // Проверка существования записи о продаже
                    string checkSaleQuery = "SELECT COUNT(*) FROM Sales WHERE SaleID = $SaleID";
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = checkSaleQuery;
                        cmd.Parameters.AddWithValue("$SaleID", _sale.SaleID);
                        // The early returns inside this block leave the transaction uncommitted.
                        // Disposing it rolls back any change already made, so nothing is written,
                        // and the window stays open.
                        if (Convert.ToInt64(await cmd.ExecuteScalarAsync()) == 0)
                        {
                            MessageBox.Show($"Позиция с SaleID={_sale.SaleID} не найдена.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    // Проверка доступности нового товара перед обновлением
                    string checkNewStockQuery = "SELECT Property1 FROM Stock WHERE Property6 = $Article";
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = checkNewStockQuery;
                        cmd.Parameters.AddWithValue("$Article", _selectedProduct.Article);
                        // ExecuteScalar returns null when no stock row has this article, and that
                        // case is refused along with too little stock.
                        var stock = await cmd.ExecuteScalarAsync();
                        if (stock == null || Convert.ToInt32(stock) < NewQuantity)
                        {
                            MessageBox.Show($"Недостаточно товара с артикулом {_selectedProduct.Article} на складе.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    // Обновление склада: списание нового товара
                    string updateNewStockQuery = "UPDATE Stock SET Property1 = Property1 - $Qty WHERE Property6 = $Article";
                    // Subtracts from every stock row with this article; no row affected means the
                    // article vanished since the check, and the work is abandoned.
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = updateNewStockQuery;
                        cmd.Parameters.AddWithValue("$Qty", NewQuantity);
                        cmd.Parameters.AddWithValue("$Article", _selectedProduct.Article);
                        if (await cmd.ExecuteNonQueryAsync() == 0)
                        {
                            MessageBox.Show($"Товар с артикулом {_selectedProduct.Article} не найден на складе.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    // Обновление склада: добавление возвращённого товара
                    string checkStockQuery = "SELECT COUNT(*) FROM Stock WHERE Property6 = $Article";
                    // The returned units go back to stock: if no row has the sale's article, a row
                    // is inserted with the returned quantity, otherwise the quantity is added to
                    // the existing row or rows.
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = checkStockQuery;
                        cmd.Parameters.AddWithValue("$Article", _sale.Article);
                        if (Convert.ToInt64(await cmd.ExecuteScalarAsync()) == 0)
                        {
                            // The new row stores the original sale price as the base price
                            // (Property13) and the selling price (Property14) that
                            // LoadProductsAsync reads, in the ru-RU text the stock table holds.
                            string insertStockQuery = "INSERT INTO Stock (Property6, Property1, Property2, Property13, Property14, Property12) VALUES ($Article, $Qty, $Product, $Price, $Price, $PurchasePrice)";
                            using (var insCmd = connection.CreateCommand())
                            {
                                insCmd.Transaction = transaction;
                                insCmd.CommandText = insertStockQuery;
                                insCmd.Parameters.AddWithValue("$Article", _sale.Article);
                                insCmd.Parameters.AddWithValue("$Qty", ReturnQuantity);
                                insCmd.Parameters.AddWithValue("$Product", _sale.Product);
                                insCmd.Parameters.AddWithValue("$Price", _sale.Price.ToString("F2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")));
                                insCmd.Parameters.AddWithValue("$PurchasePrice", _sale.PurchasePrice.ToString("F2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")));
                                await insCmd.ExecuteNonQueryAsync();
                            }
                        }
                        else
                        {
                            // Adds the returned units onto the existing stock quantity for the
                            // original article.
                            string updateStockQuery = "UPDATE Stock SET Property1 = Property1 + $Qty WHERE Property6 = $Article";
                            using (var insCmd = connection.CreateCommand())
                            {
                                insCmd.Transaction = transaction;
                                insCmd.CommandText = updateStockQuery;
                                insCmd.Parameters.AddWithValue("$Qty", ReturnQuantity);
                                insCmd.Parameters.AddWithValue("$Article", _sale.Article);
                                await insCmd.ExecuteNonQueryAsync();
                            }
                        }
                    }

                    // Сумма возврата товара
                    decimal returnAmount = ReturnAmount;
                    // Expense row for the returned goods. Price holds the sale's list price, while
                    // Total is the negated amount actually paid for those units, so the two can
                    // differ when the sale had a discount.
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = @"
                                    INSERT INTO Transactions (Date, Time, Article, Description, Quantity, Discount, Price, Total, Type, CostItemId)
                                    VALUES ($Date, $Time, $Article, $Description, $Qty, 0, $Price, $Total, 'Расходы', NULL)";
                        cmd.Parameters.AddWithValue("$Date", DateTime.Now.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("$Time", DateTime.Now.ToString("HH:mm:ss"));
                        cmd.Parameters.AddWithValue("$Article", _sale.Article);
                        cmd.Parameters.AddWithValue("$Description", $"(Возврат при обмене: {ReturnQuantity} × {_sale.Product})");
                        cmd.Parameters.AddWithValue("$Qty", ReturnQuantity);
                        cmd.Parameters.AddWithValue("$Price", _sale.Price);
                        cmd.Parameters.AddWithValue("$Total", -returnAmount);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Доход от новой продажи
                    decimal newAmount = _selectedProduct.Price * NewQuantity;
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = @"
                                    INSERT INTO Transactions (Date, Time, Article, Description, Quantity, Discount, Price, Total, Type, CostItemId)
                                    VALUES ($Date, $Time, $Article, $Description, $Qty, 0, $Price, $Total, 'Доходы', NULL)";
                        cmd.Parameters.AddWithValue("$Date", DateTime.Now.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("$Time", DateTime.Now.ToString("HH:mm:ss"));
                        cmd.Parameters.AddWithValue("$Article", _selectedProduct.Article);
                        cmd.Parameters.AddWithValue("$Description", $"(Обмен/продажа: {NewQuantity} × {_selectedProduct.ProductName})");
                        cmd.Parameters.AddWithValue("$Qty", NewQuantity);
                        cmd.Parameters.AddWithValue("$Price", _selectedProduct.Price);
                        cmd.Parameters.AddWithValue("$Total", newAmount);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Обновление существующей продажи
                    string updateSaleQuery = @"
                                UPDATE Sales
                                SET
                                    Quantity = Quantity - $ReturnQty,
                                    TotalAmount = TotalAmount - $ReturnAmount
                                WHERE SaleID = $SaleID";
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = updateSaleQuery;
                        cmd.Parameters.AddWithValue("$SaleID", _sale.SaleID);
                        cmd.Parameters.AddWithValue("$ReturnQty", ReturnQuantity);
                        cmd.Parameters.AddWithValue("$ReturnAmount", returnAmount);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Рассчитываем новые колонки для новой позиции
                    decimal newPurchasePrice = _selectedProduct.PurchasePrice;
                    decimal newProfit = newAmount - (newPurchasePrice * NewQuantity);
                    // A zero amount gives a margin of 0 instead of dividing by zero.
                    decimal newMargin = newAmount > 0 ? Math.Round(((newAmount - (newPurchasePrice * NewQuantity))/newAmount)*100, 2) : 0;

                    // Новая строка в Sales
                    string insertSaleQuery = @"
                                INSERT INTO Sales (SalesN, Client, SaleDate, SaleTime, Status, Article, Product, Size, Manufacturer, Color, Unit,
                                    Quantity, Price, DiscountPercent, Markdown, Markup, TotalAmount, PurchasePrice, Margin, Profit,
                                    SaleMonth, SaleYear, User, DeliveryAddress, ClientName, ClientPhoneNumber)
                                VALUES ($SalesN, $Client, $SaleDate, $SaleTime, 'Completed', $Article, $Product, $Size, $Manufacturer, $Color, $Unit,
                                    $Quantity, $Price, 0, 0, 0, $TotalAmount, $PurchasePrice, $Margin, $Profit,
                                    $SaleMonth, $SaleYear, $User, $DeliveryAddress, $ClientName, $ClientPhoneNumber)";
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = insertSaleQuery;
                        cmd.Parameters.AddWithValue("$SalesN", _sale.SalesN);
                        cmd.Parameters.AddWithValue("$Client", _sale.Client ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("$SaleDate", DateTime.Now.Date);
                        cmd.Parameters.AddWithValue("$SaleTime", DateTime.Now.TimeOfDay);
                        cmd.Parameters.AddWithValue("$Article", _selectedProduct.Article);
                        cmd.Parameters.AddWithValue("$Product", _selectedProduct.ProductName);
                        cmd.Parameters.AddWithValue("$Size", _sale.Size ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("$Manufacturer", _sale.Manufacturer ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("$Color", _sale.Color ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("$Unit", _sale.Unit ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("$Quantity", NewQuantity);
                        cmd.Parameters.AddWithValue("$Price", _selectedProduct.Price);
                        cmd.Parameters.AddWithValue("$TotalAmount", newAmount);
                        cmd.Parameters.AddWithValue("$PurchasePrice", newPurchasePrice);
                        cmd.Parameters.AddWithValue("$Margin", newMargin);
                        cmd.Parameters.AddWithValue("$Profit", newProfit);
                        cmd.Parameters.AddWithValue("$SaleMonth", DateTime.Now.Month);
                        cmd.Parameters.AddWithValue("$SaleYear", DateTime.Now.Year);
                        cmd.Parameters.AddWithValue("$User", _sale.User ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("$DeliveryAddress", _sale.DeliveryAddress ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("$ClientName", _sale.ClientName ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("$ClientPhoneNumber", _sale.ClientPhoneNumber ?? (object)DBNull.Value);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Получаем новый SaleID
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        // last_insert_rowid reports the rowid of the latest insert on this
                        // connection, so this must stay directly after the Sales insert to yield
                        // the new sale's id.
                        cmd.CommandText = "SELECT last_insert_rowid();";
                        var newSaleId = await cmd.ExecuteScalarAsync();

                        string insertExchangeQuery = @"
                                    INSERT INTO ExchangeTransactions (OriginalSaleID, NewSaleID, Amount, TransactionType, TransactionDate)
                                    VALUES ($OriginalSaleID, $NewSaleID, $Amount, $Type, $Date)";
                        using (var insCmd = connection.CreateCommand())
                        {
                            insCmd.Transaction = transaction;
                            insCmd.CommandText = insertExchangeQuery;
                            insCmd.Parameters.AddWithValue("$OriginalSaleID", _sale.SaleID);
                            insCmd.Parameters.AddWithValue("$NewSaleID", newSaleId);
                            // Records the size of the difference as a positive number, with its
                            // direction in Type. Equal amounts are recorded as a Refund of 0.
                            insCmd.Parameters.AddWithValue("$Amount", Math.Abs(newAmount - returnAmount));
                            insCmd.Parameters.AddWithValue("$Type", newAmount > returnAmount ? "Payment" : "Refund");
                            insCmd.Parameters.AddWithValue("$Date", DateTime.Now);
                            await insCmd.ExecuteNonQueryAsync();
                        }
                    }

                    // Nothing before this point is permanent; all the stock, Transactions and
                    // Sales changes take effect together here.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Undoes every step of the exchange, then rethrows with a wrapped message that
                    // the outer catch shows. The window stays open so the user can try again.
                    transaction.Rollback();
                    throw new Exception("Ошибка при выполнении обмена: " + ex.Message, ex);
                }

                // Runs only after a commit. A failure in either refresh reaches the outer catch,
                // even though the exchange is already saved.
                await _salesPage.RefreshDataAsync();
                // The cash page is reloaded only when it is the current content of the main
                // window; otherwise it is left to load fresh when it is next shown.
                var cashPage = (Application.Current.MainWindow as MainWindow)?.MainContent.Content as CashPage;
                if (cashPage != null)
                {
                    await cashPage.LoadTransactionsAsync();
                }

                // Same difference as in the summary, but N2 formatting adds group separators,
                // while the summary uses F2.
                decimal difference = (_selectedProduct.Price * NewQuantity) - ReturnAmount;
                string diffMessage = difference > 0
                    ? $"Доплата клиента: {difference:N2}"
                    : difference < 0
                        ? $"Возврат клиенту: {-difference:N2}"
                        : "Без доплаты/возврата";
                MessageBox.Show($"Обмен успешно выполнен.\n" +
                    $"Возврат: {ReturnQuantity} ед. '{_sale.Product}'\n" +
                    $"Новая позиция: {NewQuantity} ед. '{_selectedProduct.ProductName}'\n" +
                    diffMessage,
                    "Успех", MessageBoxButton.OK, MessageBoxImage.Information);

                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including validation returns and errors, so the command
                // becomes available again.
                _isCompleting = false;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// In-memory copy of one stock row, filled by LoadProductsAsync and read by the list, the
        /// info text and CompleteExchange.
        /// </summary>
        public class Product
        {
            public string ProductName { get; set; }
            public string Article { get; set; }
            public decimal Price { get; set; }
            public decimal PurchasePrice { get; set; }
            public int AvailableQuantity { get; set; }
            public string Size { get; set; }
            public string Color { get; set; }
        }

        /// <summary>
        /// Minimal ICommand that wraps two delegates. CanExecuteChanged forwards to
        /// CommandManager.RequerySuggested, so WPF asks the can-execute delegates again after input
        /// events without the window raising anything. A null canExecute makes the command always
        /// enabled.
        /// </summary>
        public class RelayCommand : ICommand
        {
            private readonly Action<object> _execute;
            private readonly Func<object, bool> _canExecute;

            public event EventHandler CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }

            public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
            public void Execute(object parameter) => _execute(parameter);
        }
    }
}
