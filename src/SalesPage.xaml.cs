/*
 * Shows the Sales table as a grid filtered by a client-phone search and a chosen day, keeps a list
 * of clients and organisations, and opens return, exchange and invoice windows for the selected
 * row. A change to SearchText or SelectedDate starts LoadSalesAsync. It reads matching rows into a
 * temporary list, then on the dispatcher swaps them into the shared sales list and resets the
 * grid's ItemsSource. Only one sales load runs at a time: a call made during a load only records a
 * request, and the running load performs it when it ends. Clients come from a static cache shared
 * by every page instance, which page start-up clears before refilling it.
 */
using Microsoft.Data.Sqlite;
using RenviRio.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;
using System.Linq;
using System.Collections;
using System.Threading.Tasks;
using MySqlConnector;
using System.Threading;

namespace RenviRio
{
    public partial class SalesPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every SalesPage shares one list. Null means the next LoadClientsAsync reads
        /// both tables again; that call stores its result here, and ClearClientsCache sets it back
        /// to null.
        /// </summary>
        private static List<ClientInfo> _clientsCache;
        private string _searchText;
        private DateTime? _selectedDate;
        private bool _isLoading;
        // A load asked for while one runs: its ignoreSelectedDate, run when the running one ends.
        private bool? _pendingIgnoreSelectedDate;
        private decimal _totalSalesAmount;

        /// <summary>
        /// Returns the same list object that each load clears and refills in place, so a held
        /// reference sees later loads' rows; no change notification is raised for this property.
        /// </summary>
        public List<Sale> Sales => sales;

        /// <summary>
        /// The setter raises a change so bound controls pick up the new sorted list that
        /// LoadClientsAsync assigns.
        /// </summary>
        public List<ClientInfo> Clients
        {
            get => clients;
            set { clients = value; OnPropertyChanged("Clients"); }
        }

        /// <summary>
        /// A non-blank search makes the load ignore the selected day, so matching sales from every
        /// date show. A blank or whitespace value filters by the day again. Assigning the value
        /// already held starts no load.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged("SearchText");
                    _ = LoadSalesAsync(ignoreSelectedDate: !string.IsNullOrWhiteSpace(value));
                }
            }
        }

        /// <summary>
        /// Always loads with the day filter on, so with a non-blank SearchText a day change narrows
        /// the phone matches to that day. The day filter is lifted again only when SearchText
        /// changes to a non-blank value.
        /// </summary>
        public DateTime? SelectedDate
        {
            get => _selectedDate;
            set
            {
                if (_selectedDate != value)
                {
                    _selectedDate = value;
                    OnPropertyChanged("SelectedDate");
                    _ = LoadSalesAsync(ignoreSelectedDate: false);
                }
            }
        }

        /// <summary>
        /// LoadSalesAsync checks the backing field for its guard. CanExecuteAction reads this
        /// property too, and the commands re-check it when WPF requeries them.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged("IsLoading");
                }
            }
        }

        /// <summary>
        /// Raises a change only when the value differs; LoadSalesAsync also raises the event
        /// directly after the grid is refilled.
        /// </summary>
        public decimal TotalSalesAmount
        {
            get => _totalSalesAmount;
            set
            {
                if (_totalSalesAmount != value)
                {
                    _totalSalesAmount = value;
                    OnPropertyChanged("TotalSalesAmount");
                }
            }
        }

        /// <summary>
        /// Read afresh on each get with no change notification, so a binding shows the date from
        /// the moment it last read the property.
        /// </summary>
        public DateTime CurrentDate => DateTime.Today;

        public ICommand ReturnCommand { get; }
        public ICommand ExchangeCommand { get; }
        public ICommand InvoiceBillCommand { get; }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// One row of the Sales table. Several rows can share a SalesN, and OnInvoiceBill gathers
        /// them by that number into one invoice.
        /// </summary>
        public class Sale
        {
            public int SaleID { get; set; }
            public int SalesN { get; set; }
            public string Client { get; set; }
            public DateTime SaleDate { get; set; }
            public TimeSpan SaleTime { get; set; }
            public string Status { get; set; }
            public string Article { get; set; }
            public string Product { get; set; }
            public string Size { get; set; }
            public string Manufacturer { get; set; }
            public string Color { get; set; }
            public string Unit { get; set; }
            public int Quantity { get; set; }
            public decimal Price { get; set; }
            public decimal DiscountPercent { get; set; }
            public decimal Markdown { get; set; }
            public decimal Markup { get; set; }
            public decimal TotalAmount { get; set; }
            public decimal PurchasePrice { get; set; }
            public decimal Margin { get; set; }
            public decimal Profit { get; set; }
            public int SaleMonth { get; set; }
            public int SaleYear { get; set; }
            public string User { get; set; }
            public string DeliveryAddress { get; set; }
            public string ClientName { get; set; }
            public string ClientPhoneNumber { get; set; }
        }

        /// <summary>
        /// One entry of the Clients list; IsOrganization is true only for rows read from the
        /// Organizations table.
        /// </summary>
        public class ClientInfo
        {
            public string Phone { get; set; }
            public string Name { get; set; }
            public bool IsOrganization { get; set; }
        }

        /// <summary>
        /// Wraps an execute delegate and an optional test; a null test leaves the command always
        /// enabled. CanExecuteChanged forwards to CommandManager.RequerySuggested, so WPF re-runs
        /// CanExecute on its own after input and focus changes, with no explicit raise.
        /// </summary>
        public class RelayCommand : ICommand
        {
            private readonly Action<object> _execute;
            private readonly Func<object, bool> _canExecute;
            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }
            public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }
            public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
            public void Execute(object parameter) => _execute(parameter);
        }

        /// <summary>
        /// DataContext is the page itself, so XAML bindings resolve against the properties above.
        /// </summary>
        public SalesPage()
        {
            InitializeComponent();
            DataContext = this;

            ReturnCommand = new RelayCommand(OnReturn, CanExecuteAction);
            ExchangeCommand = new RelayCommand(OnExchange, CanExecuteAction);
            InvoiceBillCommand = new RelayCommand(OnInvoiceBill, CanExecuteAction);

            // The setter runs here and starts the first sales load for today. If
            // UserControl_Loaded fires while that load still runs and finds no rows, its call is
            // recorded and the load repeats once at its end.
            SelectedDate = DateTime.Today;
            // Not awaited, because a constructor cannot await; LoadClientsAsync catches its own
            // errors and shows them in a message box.
            InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            // The cache is cleared each time the page opens, so clients added elsewhere show up.
            ClearClientsCache();
            await LoadClientsAsync();
        }

        /// <summary>
        /// Ignores the parameter: the commands are enabled only by a grid selection while no load
        /// runs. The Execute handlers check the parameter's type themselves.
        /// </summary>
        private bool CanExecuteAction(object parameter)
        {
            return DataGrid.SelectedItem != null && !IsLoading;
        }

        /// <summary>
        /// Opens the return dialog modally for the given sale and passes this page to it. A
        /// parameter that is not a Sale does nothing.
        /// </summary>
        private void OnReturn(object parameter)
        {
            if (parameter is Sale selectedSale)
            {
                var returnWindow = new ReturnWindow(selectedSale, this);
                returnWindow.ShowDialog();
            }
        }
        /// <summary>
        /// Shows the sale number, client name and product in a message first, then opens the
        /// exchange window modally with this page.
        /// </summary>
        private void OnExchange(object parameter)
        {
            if (parameter is Sale selectedSale)
            {
                MessageBox.Show($"Обмен для продажи №{selectedSale.SalesN}\nКлиент: {selectedSale.ClientName}\nТовар: {selectedSale.Product}", "Обмен", MessageBoxButton.OK, MessageBoxImage.Information);
                var exchangeWindow = new ExchangeWindow(selectedSale, this);
                exchangeWindow.ShowDialog();
            }
        }

        /// <summary>
        /// An async void event handler. After the date is applied, keyboard focus leaves the
        /// calendar and moves to the grid.
        /// </summary>
        private async void Calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.Calendar calendar && calendar.SelectedDate.HasValue)
            {
                SelectedDate = calendar.SelectedDate.Value;
                // The setter above has usually just started a load, so this call normally returns
                // at once because of the loading guard, and that load runs once more at its end.
                await LoadSalesAsync(ignoreSelectedDate: false);
                // Queued at Background priority so the focus change runs after pending layout and
                // input work rather than inside the calendar's selection handling.
                await Dispatcher.InvokeAsync(() =>
                {
                    Keyboard.ClearFocus();
                    DataGrid.Focus();
                }, DispatcherPriority.Background);
            }
        }
        /// <summary>
        /// With a cache present, no database access happens. Otherwise Clients and then
        /// Organizations are read over one connection, and rows with an empty or NULL phone are
        /// skipped. First and last names are joined and trimmed, so a row with only a first name
        /// gives that name with no trailing space.
        /// </summary>
        private async Task LoadClientsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var tempClients = new List<ClientInfo>();
                // The cached list itself is used, not a copy; the sort below builds a new list, so
                // the cache keeps its read order.
                if (_clientsCache != null)
                    tempClients = _clientsCache;
                else
                {
                    using (var connection = new SqliteConnection(App.ConnectionString))
                    {
                        await connection.OpenAsync(cancellationToken);

                        var clientQuery = "SELECT Phone, FirstName, LastName FROM Clients";
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = clientQuery;
                            using var reader = await command.ExecuteReaderAsync(cancellationToken);

                            while (await reader.ReadAsync(cancellationToken))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                var phone = reader.IsDBNull(0) ? "" : reader.GetString(0);
                                var firstName = reader.IsDBNull(1) ? "" : reader.GetString(1);
                                var lastName = reader.IsDBNull(2) ? "" : reader.GetString(2);

                                if (!string.IsNullOrEmpty(phone))
                                {
                                    tempClients.Add(new ClientInfo
                                    {
                                        Phone = phone,
                                        Name = ($"{firstName} {lastName}").Trim(),
                                        IsOrganization = false
                                    });
                                }
                            }
                        }

                        var orgQuery = "SELECT Phone, Name FROM Organizations";
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = orgQuery;
                            using var reader = await command.ExecuteReaderAsync(cancellationToken);

                            while (await reader.ReadAsync(cancellationToken))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                var phone = reader.IsDBNull(0) ? "" : reader.GetString(0);
                                var name = reader.IsDBNull(1) ? "" : reader.GetString(1);

                                // Organisations are stored in the same list with their phone, as
                                // the home page writes it to the sales, so the combo box shows
                                // both kinds side by side.
                                if (!string.IsNullOrEmpty(phone))
                                {
                                    tempClients.Add(new ClientInfo
                                    {
                                        Phone = phone,
                                        Name = name,
                                        IsOrganization = true
                                    });
                                }
                            }
                        }
                    }
                    // Stored only after both queries finish, so a failure partway leaves the cache
                    // null and the next call reads again.
                    _clientsCache = tempClients;
                }

                // Sorted by phone with the default string comparer, and assigned on the dispatcher
                // so the Clients change is raised on the UI thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    Clients = tempClients.OrderBy(c => c.Phone).ToList();
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // A failure to open the connection or run either query ends here; Clients keeps
                // whatever list it held before.
                await Dispatcher.InvokeAsync(() => MessageBox.Show($"Ошибка загрузки клиентов: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
            }
        }
        /// <summary>
        /// The one list instance behind Sales and the grid; loads replace its contents, never the
        /// reference.
        /// </summary>
        private List<Sale> sales = new List<Sale>();
        private List<ClientInfo> clients = new List<ClientInfo>();
        /// <summary>
        /// Each load swaps in a new source; UserControl_Unloaded cancels it and sets the field to
        /// null, which the null-conditional calls below handle.
        /// </summary>
        private CancellationTokenSource _loadSalesCts = new CancellationTokenSource();

        /// <summary>
        /// Builds a WHERE clause from the current filters. For example, with SearchText "55",
        /// ignoreSelectedDate false and a day selected, the query ends "WHERE ClientPhoneNumber
        /// LIKE $SearchText AND DATE(SaleDate) = $SelectedDate ORDER BY …" with $SearchText bound
        /// to "%55%". With a blank search and ignoreSelectedDate true, no WHERE is added and every
        /// sale loads.
        /// </summary>
        public async Task LoadSalesAsync(bool ignoreSelectedDate = false, CancellationToken cancellationToken = default)
        {
            // A load already in progress makes this call return at once; the running load then
            // loads again when it ends, so a SearchText or SelectedDate change that arrives
            // mid-load is shown.
            if (_isLoading) { _pendingIgnoreSelectedDate = ignoreSelectedDate; return; }
            IsLoading = true;
            // Any earlier recorded request is dropped, since this run already reads the current
            // SearchText and SelectedDate.
            _pendingIgnoreSelectedDate = null;

            try
            {
                // The caller's token is replaced by the new source's token, so this load stops
                // only when UserControl_Unloaded cancels that source.
                _loadSalesCts?.Cancel();
                _loadSalesCts?.Dispose();
                _loadSalesCts = new CancellationTokenSource();
                cancellationToken = _loadSalesCts.Token;

                // Sets the calling thread's culture to Russian with no group separator and a comma
                // decimal point, so later formatting on that thread writes 1500.5 as "1500,5" with
                // no thousands gap.
                var culture = new CultureInfo("ru-RU");
                culture.NumberFormat.NumberGroupSeparator = "";
                culture.NumberFormat.NumberDecimalSeparator = ",";
                Thread.CurrentThread.CurrentCulture = culture;

                var tempSales = new List<Sale>();

                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    await connection.OpenAsync(cancellationToken);

                    string query = @"SELECT SaleID, SalesN, Client, SaleDate, SaleTime, Status, Article, Product, Size, 
                                    Manufacturer, Color, Unit, Quantity, Price, DiscountPercent, Markdown, Markup, 
                                    TotalAmount, PurchasePrice, Margin, Profit, SaleMonth, SaleYear, User, 
                                    DeliveryAddress, ClientName, ClientPhoneNumber 
                                    FROM Sales";
                    var conditions = new List<string>();
                    var parameters = new List<(string, object)>();

                    if (!string.IsNullOrWhiteSpace(SearchText))
                    {
                        // The search text is wrapped in % wildcards, so it matches anywhere in the
                        // phone; % or _ typed by the user also act as LIKE wildcards.
                        conditions.Add("ClientPhoneNumber LIKE $SearchText");
                        parameters.Add(("$SearchText", $"%{SearchText}%"));
                    }
                    if (!ignoreSelectedDate)
                    {
                        if (SelectedDate.HasValue)
                        {
                            // SQLite's DATE() drops the time part of SaleDate, and the parameter
                            // uses the same yyyy-MM-dd form, so any sale made on the chosen day
                            // matches.
                            conditions.Add("DATE(SaleDate) = $SelectedDate");
                            parameters.Add(("$SelectedDate", SelectedDate.Value.ToString("yyyy-MM-dd")));
                        }
                    }

                    string finalQuery = query;
                    if (conditions.Count > 0)
                        finalQuery += " WHERE " + string.Join(" AND ", conditions);
                    // Newest first: by day, then by time within the day.
                    finalQuery += " ORDER BY SaleDate DESC, SaleTime DESC";

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = finalQuery;
                        // Each collected pair is bound by its $ name, matching the placeholders in
                        // the conditions.
                        foreach (var (name, value) in parameters)
                            command.Parameters.AddWithValue(name, value);

                        using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                        {
                            while (await reader.ReadAsync(cancellationToken))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                // NULL columns become "", 0, DateTime.MinValue or TimeSpan.Zero.
                                // SaleTime is stored as text and parsed; text that does not parse
                                // also gives zero.
                                var sale = new Sale
                                {
                                    SaleID = reader.GetInt32("SaleID"),
                                    SalesN = reader.GetInt32("SalesN"),
                                    Client = reader.IsDBNull(reader.GetOrdinal("Client")) ? "" : reader.GetString("Client"),
                                    SaleDate = reader.IsDBNull(reader.GetOrdinal("SaleDate")) ? DateTime.MinValue : reader.GetDateTime("SaleDate"),
                                    SaleTime = reader.IsDBNull(reader.GetOrdinal("SaleTime")) ? TimeSpan.Zero :
                                        (TimeSpan.TryParse(reader.GetString(reader.GetOrdinal("SaleTime")), out var time) ? time : TimeSpan.Zero),
                                    Status = reader.IsDBNull(reader.GetOrdinal("Status")) ? "" : reader.GetString("Status"),
                                    Article = reader.IsDBNull(reader.GetOrdinal("Article")) ? "" : reader.GetString("Article"),
                                    Product = reader.IsDBNull(reader.GetOrdinal("Product")) ? "" : reader.GetString("Product"),
                                    Size = reader.IsDBNull(reader.GetOrdinal("Size")) ? "" : reader.GetString("Size"),
                                    Manufacturer = reader.IsDBNull(reader.GetOrdinal("Manufacturer")) ? "" : reader.GetString("Manufacturer"),
                                    Color = reader.IsDBNull(reader.GetOrdinal("Color")) ? "" : reader.GetString("Color"),
                                    Unit = reader.IsDBNull(reader.GetOrdinal("Unit")) ? "" : reader.GetString("Unit"),
                                    Quantity = reader.IsDBNull(reader.GetOrdinal("Quantity")) ? 0 : reader.GetInt32("Quantity"),
                                    Price = reader.IsDBNull(reader.GetOrdinal("Price")) ? 0m : reader.GetDecimal("Price"),
                                    DiscountPercent = reader.IsDBNull(reader.GetOrdinal("DiscountPercent")) ? 0m : reader.GetDecimal("DiscountPercent"),
                                    Markdown = reader.IsDBNull(reader.GetOrdinal("Markdown")) ? 0m : reader.GetDecimal("Markdown"),
                                    Markup = reader.IsDBNull(reader.GetOrdinal("Markup")) ? 0m : reader.GetDecimal("Markup"),
                                    TotalAmount = reader.IsDBNull(reader.GetOrdinal("TotalAmount")) ? 0m : reader.GetDecimal("TotalAmount"),
                                    PurchasePrice = reader.IsDBNull(reader.GetOrdinal("PurchasePrice")) ? 0m : reader.GetDecimal("PurchasePrice"),
                                    Margin = reader.IsDBNull(reader.GetOrdinal("Margin")) ? 0m : reader.GetDecimal("Margin"),
                                    Profit = reader.IsDBNull(reader.GetOrdinal("Profit")) ? 0m : reader.GetDecimal("Profit"),
                                    SaleMonth = reader.IsDBNull(reader.GetOrdinal("SaleMonth")) ? 0 : reader.GetInt32("SaleMonth"),
                                    SaleYear = reader.IsDBNull(reader.GetOrdinal("SaleYear")) ? 0 : reader.GetInt32("SaleYear"),
                                    User = reader.IsDBNull(reader.GetOrdinal("User")) ? "" : reader.GetString("User"),
                                    DeliveryAddress = reader.IsDBNull(reader.GetOrdinal("DeliveryAddress")) ? "" : reader.GetString("DeliveryAddress"),
                                    ClientName = reader.IsDBNull(reader.GetOrdinal("ClientName")) ? "" : reader.GetString("ClientName"),
                                    ClientPhoneNumber = reader.IsDBNull(reader.GetOrdinal("ClientPhoneNumber")) ? "" : reader.GetString("ClientPhoneNumber")
                                };
                                // TimeSpan.TryParse accepts negative text such as "-01:00"; such
                                // times are clamped to zero.
                                if (sale.SaleTime < TimeSpan.Zero) sale.SaleTime = TimeSpan.Zero;
                                tempSales.Add(sale);
                            }
                        }
                    }
                }

                // A cancel that arrives after the last row still stops the grid update.
                cancellationToken.ThrowIfCancellationRequested();

                // The token is passed along, so the update is skipped if the page is unloaded
                // before the dispatcher runs it.
                await Dispatcher.InvokeAsync(() =>
                {
                    sales.Clear();
                    sales.AddRange(tempSales);
                    // A load with no rows gives a total of 0.
                    TotalSalesAmount = sales.Sum(s => s.TotalAmount);

                    // The list reference never changes, and assigning the same object to
                    // ItemsSource would not refresh the grid, so it is cleared first and then set
                    // again to make the grid rebuild its rows.
                    DataGrid.ItemsSource = null;
                    DataGrid.ItemsSource = sales;
                    // Makes every Button below the page redraw after the new rows arrive.
                    foreach (var button in FindVisualChildren<Button>(this))
                        button.InvalidateVisual();
                    // The setter above raises only when the total changed; this raise also covers
                    // a new load with an equal total.
                    OnPropertyChanged("TotalSalesAmount");
                    DataGrid.Focus();
                }, DispatcherPriority.Background, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The page was unloaded during the load; that is no error.
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => MessageBox.Show($"Ошибка загрузки данных продаж: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so one failed load never blocks
                // later ones.
                IsLoading = false;
            }
            // Requests made during this load collapse into the last one. For example, if three
            // characters are typed while loading, only the final SearchText state is loaded, once,
            // after this call's finally. An unloaded page skips the rerun.
            if (_pendingIgnoreSelectedDate is bool pending && !cancellationToken.IsCancellationRequested)
                await LoadSalesAsync(pending);
        }
        /// <summary>
        /// Takes the first ScrollViewer found in the grid's visual tree. With delta +120, item
        /// scrolling on and three wheel lines set by the system, the step is 3, so the offset drops
        /// by three rows and the view moves up; delta −120 moves it three rows down. With pixel
        /// scrolling the same notch moves 120 pixels.
        /// </summary>
        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                var scrollViewer = FindVisualChildren<ScrollViewer>(dataGrid).FirstOrDefault();
                if (scrollViewer != null)
                {
                    // Scrolls by the wheel delta and marks the event handled so the grid's own
                    // scrolling does not also apply. With item-based scrolling the offset counts
                    // rows, so one notch (120) moves the system's wheel lines, not 120 rows.
                    double step = scrollViewer.CanContentScroll ? e.Delta / 120.0 * SystemParameters.WheelScrollLines : e.Delta;
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - step);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Any row whose index is at or past the number of loaded sales is hidden, such as a blank
        /// row the grid adds after the data. A hidden row still takes up its layout space.
        /// </summary>
        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.GetIndex() >= sales.Count)
            {
                e.Row.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Walks the visual tree depth-first. Each match is yielded before its own children are
        /// searched, so nested matches are yielded too, and a null root gives an empty sequence.
        /// The walk is lazy, so FirstOrDefault stops at the first match.
        /// </summary>
        private IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T t)
                        yield return t;
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                        yield return childOfChild;
                }
            }
        }
        /// <summary>
        /// The client cache is not cleared here, so clients are read from the database only if
        /// ClearClientsCache ran before this call.
        /// </summary>
        public async Task RefreshDataAsync()
        {
            // Both loads run at once; if a sales load is already in progress this sales call
            // returns at once and that load runs again when it ends.
            var clientsTask = LoadClientsAsync();
            var salesTask = LoadSalesAsync(ignoreSelectedDate: false);
            await Task.WhenAll(clientsTask, salesTask);
        }
        /// <summary>
        /// Affects every page instance, since the cache is static; the next LoadClientsAsync from
        /// any page reads the tables again.
        /// </summary>
        public void ClearClientsCache()
        {
            _clientsCache = null;
        }
        /// <summary>
        /// Fires each time the page enters the visual tree. A load starts only while the list is
        /// empty, so rows already shown are kept when the page is shown again.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (sales.Count == 0)
            {
                await LoadSalesAsync(ignoreSelectedDate: false);
            }
        }

        /// <summary>
        /// Cancels a running sales load; a running clients load is not affected. The field becomes
        /// null, and the next LoadSalesAsync creates a fresh source.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _loadSalesCts?.Cancel();
            _loadSalesCts?.Dispose();
            _loadSalesCts = null;
        }
        /// <summary>
        /// Gathers every loaded row sharing the selected row's SalesN into invoice lines. For
        /// example, selecting a row of sale 17 when the grid holds three rows of sale 17 gives
        /// three products. Only rows in the current grid are searched, so the search and day
        /// filters limit what is found.
        /// </summary>
        private void OnInvoiceBill(object parameter)
        {
            if (parameter is Sale selectedSale)
            {
                var currentSales = sales;
                if (currentSales == null) return;

                var targetSalesN = selectedSale.SalesN;
                var relatedSales = currentSales.Where(s => s.SalesN == targetSalesN).ToList();

                if (relatedSales.Count == 0) return;

                // Each row maps to one line: article, product name, price, quantity, discount
                // percent and the row's stored total, with no recalculation.
                var products = relatedSales.Select(s => new ProductNew
                {
                    Article = s.Article,
                    Name = s.Product,
                    Price = s.Price,
                    Quantity = s.Quantity,
                    Discount = s.DiscountPercent,
                    Total = s.TotalAmount
                }).ToList();

                var connectionString = App.ConnectionString;
                // The customer name comes from the first matching row; the loader stores a missing
                // name as "", so the fallback applies to an empty name.
                var customerName = relatedSales.FirstOrDefault()?.ClientName;
                if (string.IsNullOrEmpty(customerName)) customerName = "Не указано";

                // Opened modally; the dialog receives the sale number, the gathered lines and the
                // connection string.
                var invoiceWindow = new InvoiceBillWindow(customerName, products, null, connectionString, targetSalesN);
                invoiceWindow.ShowDialog();
            }
        }
    }
}
