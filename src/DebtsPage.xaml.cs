/*
 * Shows a paged, filterable list of debts read from a SQLite database and moves a debt, in whole
 * or in part, into the Sales and Transactions tables. A change to the search text, the selected
 * client or the page calls LoadDebtsAsync. That method fetches rows through LoadDebtsDataAsync and
 * replaces the bound collection on the UI thread. Only one load runs at a time, and any requests
 * made during it collapse into one follow-up load. An unfiltered query fills a static cache of
 * every debt, and later loads filter that cache in memory until ClearDebtsCache runs, which
 * happens on Loaded and after a payment commits. Clients and organisations are merged into one
 * static list that supplies the client filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace RenviRio
{
    public partial class DebtsPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Bound rows for the current page only, at most _pageSize of them. LoadDebtsAsync clears
        /// and refills this same instance rather than replacing it.
        /// </summary>
        private ObservableCollection<Debt> debts = new ObservableCollection<Debt>();
        private List<ClientInfo> clients = new List<ClientInfo>();
        /// <summary>
        /// Static, so every DebtsPage instance shares it. It is read and written only under
        /// _cacheLock. Null means the Clients and Organizations tables must be queried again.
        /// </summary>
        private static List<ClientInfo> _clientsCache = null;
        private static readonly object _cacheLock = new object();
        private string _searchText;
        private int _totalRecords;
        private int _totalPages;
        private bool _isLoading;
        // Set when a load is asked for while one runs, so the running one loads again at its end.
        private bool _reloadPending;
        private int _currentPage = 1;
        /// <summary>
        /// Rows per page. Paging arithmetic in LoadDebtsDataAsync and LoadDebtsAsync uses it, for
        /// example page 3 skips 60 rows and takes the next 30.
        /// </summary>
        private int _pageSize = 30;
        private decimal _totalDebtAmount;
        private ClientInfo _selectedClient;
        /// <summary>
        /// Holds every row of the last unfiltered query, not one page. It is static and guarded by
        /// _debtsCacheLock. While it is non-null, loads filter and page it in memory instead of
        /// querying the database.
        /// </summary>
        private static List<Debt> _debtsCache = null;
        private static decimal _debtsCacheTotalAmount = 0;
        private static readonly object _debtsCacheLock = new object();
        /// <summary>
        /// Replaced at the start of each load and cancelled on Unloaded. The running load's
        /// database calls and retry delays observe its token.
        /// </summary>
        private System.Threading.CancellationTokenSource _loadDebtsCts = new System.Threading.CancellationTokenSource();

        public ObservableCollection<Debt> Debts
        {
            get => debts;
            set { debts = value; OnPropertyChanged(nameof(Debts)); }
        }

        public List<ClientInfo> Clients
        {
            get => clients;
            set { clients = value; OnPropertyChanged(nameof(Clients)); }
        }

        /// <summary>
        /// Setting a new value resets to page 1 and reloads. A value equal to the current one does
        /// nothing.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                    // When the page was not already 1, this setter starts a load and sets
                    // IsLoading. The call just below then only marks a reload, so the new filter
                    // is still fetched afterwards.
                    CurrentPage = 1;
                    // Not awaited. LoadDebtsAsync catches its own exceptions and reports them in a
                    // message box, so nothing escapes to the caller.
                    LoadDebtsAsync();
                }
            }
        }

        /// <summary>
        /// Filters debts by exact phone match against ClientPhoneNumber. Null removes the client
        /// filter. Changing it resets paging the same way SearchText does.
        /// </summary>
        public ClientInfo SelectedClient
        {
            get => _selectedClient;
            set
            {
                if (_selectedClient != value)
                {
                    _selectedClient = value;
                    OnPropertyChanged(nameof(SelectedClient));
                    CurrentPage = 1;
                    LoadDebtsAsync();
                }
            }
        }

        /// <summary>
        /// Also read by the command CanExecute methods, so paging and delete commands are disabled
        /// while it is true.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        public decimal TotalDebtAmount
        {
            get => _totalDebtAmount;
            set
            {
                if (_totalDebtAmount != value)
                {
                    _totalDebtAmount = value;
                    OnPropertyChanged(nameof(TotalDebtAmount));
                }
            }
        }

        /// <summary>
        /// A value below 1 is stored as 1. The equality test runs before that clamp, so setting 0
        /// while on page 1 still notifies and reloads.
        /// </summary>
        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                if (_currentPage != value)
                {
                    _currentPage = value < 1 ? 1 : value;
                    OnPropertyChanged(nameof(CurrentPage));
                    OnPropertyChanged(nameof(CurrentPageText));
                    // Any page change reloads, including the clamp LoadDebtsAsync makes when the
                    // page exceeds TotalPages. During a running load that call only marks a
                    // pending reload.
                    LoadDebtsAsync();
                }
            }
        }

        /// <summary>
        /// Rendered, for example, as "Страница 2 из 3" from the current page and the page count.
        /// </summary>
        public string CurrentPageText => $"Страница {CurrentPage} из {TotalPages}";

        /// <summary>
        /// Hidden when there are zero pages or one page.
        /// </summary>
        public Visibility PaginationVisibility => TotalPages <= 1 ? Visibility.Collapsed : Visibility.Visible;

        public ICommand PreviousPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand DeleteDebtCommand { get; }

        /// <summary>
        /// Negative values are stored as 0. The setter always notifies, and it also raises the two
        /// properties derived from the page count.
        /// </summary>
        public int TotalPages
        {
            get => _totalPages;
            set
            {
                _totalPages = value < 0 ? 0 : value;
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(CurrentPageText));
                OnPropertyChanged(nameof(PaginationVisibility));
            }
        }

        public DebtsPage()
        {
            InitializeComponent();
            // The page is its own binding source, so XAML binds directly to Debts, Clients, the
            // filters and the commands.
            DataContext = this;

            PreviousPageCommand = new RelayCommand(PreviousPage, CanPreviousPage);
            NextPageCommand = new RelayCommand(NextPage, CanNextPage);
            // Receives the clicked row as its parameter. CanExecuteAction enables it only for a
            // Debt and only while no load runs.
            DeleteDebtCommand = new RelayCommand(OnDeleteDebt, CanExecuteAction);

            // Both caches are dropped on every Loaded, so showing the page again always reads
            // fresh data. Clients are awaited before debts, so the client list is filled before
            // the first debt load starts.
            Loaded += async (s, e) =>
            {
                ClearDebtsCache();
                ClearClientsCache();
                await LoadClientsAsync();
                await RefreshDataAsync();
            };

            // Cancels a load that is still running when the page leaves the visual tree. The
            // source is set to null, and the next load creates a new one.
            Unloaded += (s, e) =>
            {
                _loadDebtsCts?.Cancel();
                _loadDebtsCts?.Dispose();
                _loadDebtsCts = null;
            };
        }

        /// <summary>
        /// Fills Clients from the static cache if it exists. Otherwise it reads both tables and
        /// fills the cache. Failures are shown in a message box and leave the cache null, so the
        /// next call tries again.
        /// </summary>
        private async Task LoadClientsAsync(CancellationToken cancellationToken = default)
        {
            lock (_cacheLock)
            {
                if (_clientsCache != null)
                {
                    // Sorting yields a new list, so the cached list itself is never exposed
                    // through Clients.
                    Clients = _clientsCache.OrderBy(c => c.Phone).ToList();
                    return;
                }
            }

            try
            {
                // Each task opens its own connection, so the two tables are read concurrently.
                // WhenAll waits for both, and it rethrows the first failure into the catch below.
                var clientTask = LoadClientsFromTableAsync(cancellationToken);
                var orgTask = LoadOrganizationsFromTableAsync(cancellationToken);

                await Task.WhenAll(clientTask, orgTask);

                lock (_cacheLock)
                {
                    // Organisations are merged into the same list, with their phone stored in
                    // Phone so that one filter works for both kinds.
                    _clientsCache = clientTask.Result.Concat(orgTask.Result).ToList();
                    Clients = _clientsCache.OrderBy(c => c.Phone).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки клиентов: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns one ClientInfo per row of Clients that has a phone. The name is first and last
        /// name joined and trimmed, so an empty first name with the last name "Ivanov" gives
        /// "Ivanov".
        /// </summary>
        private async Task<List<ClientInfo>> LoadClientsFromTableAsync(CancellationToken cancellationToken)
        {
            var clients = new List<ClientInfo>();
            using (var connection = new SqliteConnection(App.ConnectionString))
            {
                await connection.OpenAsync(cancellationToken);
                string query = "SELECT Phone, FirstName, LastName FROM Clients";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                    {
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            // Lets cancellation stop the loop between rows, in addition to the
                            // token passed to ReadAsync.
                            cancellationToken.ThrowIfCancellationRequested();
                            string phone = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            string firstName = reader.IsDBNull(1) ? "" : reader.GetString(1);
                            string lastName = reader.IsDBNull(2) ? "" : reader.GetString(2);
                            // The phone is the value SelectedClient is matched against. A client
                            // with an empty phone would match every debt whose phone was NULL or
                            // empty, since those are read as "".
                            if (!string.IsNullOrEmpty(phone))
                            {
                                clients.Add(new ClientInfo { Phone = phone, Name = $"{firstName} {lastName}".Trim(), IsOrganization = false });
                            }
                        }
                    }
                }
            }
            return clients;
        }

        /// <summary>
        /// Mirrors LoadClientsFromTableAsync for the Organizations table. It takes the name column
        /// as is and sets IsOrganization to true.
        /// </summary>
        private async Task<List<ClientInfo>> LoadOrganizationsFromTableAsync(CancellationToken cancellationToken)
        {
            var orgs = new List<ClientInfo>();
            using (var connection = new SqliteConnection(App.ConnectionString))
            {
                await connection.OpenAsync(cancellationToken);
                string query = "SELECT Phone, Name FROM Organizations";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                    {
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            string phone = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            string name = reader.IsDBNull(1) ? "" : reader.GetString(1);
                            // Rows with no phone are skipped, for the same reason.
                            if (!string.IsNullOrEmpty(phone))
                            {
                                orgs.Add(new ClientInfo { Phone = phone, Name = name, IsOrganization = true });
                            }
                        }
                    }
                }
            }
            return orgs;
        }

        /// <summary>
        /// Returns the filtered record count, the filtered amount sum and one page of rows. It
        /// tries up to three times with a one-second pause between attempts, and the last failure
        /// is rethrown to LoadDebtsAsync.
        /// </summary>
        private async Task<(int totalRecords, decimal totalAmount, List<Debt> debts)> LoadDebtsDataAsync(CancellationToken cancellationToken)
        {
            const int maxRetries = 3;
            const int delay = 1000;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // The cache check is repeated on each attempt, so a cache filled by another
                    // load between attempts is used instead of the database.
                    lock (_debtsCacheLock)
                    {
                        if (_debtsCache != null)
                        {
                            // In-memory equivalent of the SQL WHERE clause below. It uses a
                            // case-insensitive substring test on ClientName and an exact phone
                            // match. ClientName is never null here because NULL is read as "".
                            var cachedDebts = _debtsCache
                                .Where(d => (string.IsNullOrWhiteSpace(SearchText) || d.ClientName.Contains(SearchText, StringComparison.OrdinalIgnoreCase)) &&
                                            (_selectedClient == null || d.ClientPhoneNumber == _selectedClient.Phone))
                                .ToList();
                            // The record count, the amount and the page all come from the
                            // filtered list.
                            return (cachedDebts.Count, cachedDebts.Sum(d => d.TotalAmount), cachedDebts.Skip((CurrentPage - 1) * _pageSize).Take(_pageSize).ToList());
                        }
                    }

                    // Parameter names pair with the condition strings. The same list is attached
                    // to all three commands because each command needs its own parameter
                    // collection.
                    var conditions = new List<string>();
                    var parameters = new List<(string name, object value)>();

                    if (!string.IsNullOrWhiteSpace(SearchText))
                    {
                        conditions.Add("ClientName LIKE $SearchText");
                        // The search text is wrapped in % on both sides, so "ova" matches any name
                        // containing it, in the same way as the cached filter.
                        parameters.Add(("$SearchText", $"%{SearchText}%"));
                    }
                    if (_selectedClient != null)
                    {
                        conditions.Add("ClientPhoneNumber = $ClientPhoneNumber");
                        parameters.Add(("$ClientPhoneNumber", _selectedClient.Phone));
                    }

                    // The count, the sum and the rows come from three separate statements that
                    // share one WHERE clause, so the totals cover all matching rows rather than
                    // only the page shown.
                    string countCommandText = "SELECT COUNT(*) FROM Debts";
                    string sumCommandText = "SELECT SUM(TotalAmount) FROM Debts";
                    string dataCommandText = @"SELECT SalesN, Client, ClientName, ClientPhoneNumber, SaleDate, SaleTime, Article, Size, Quantity, TotalAmount, 
                                        Product, Manufacturer, Color, Unit, DiscountPercent, Markdown, Markup, PurchasePrice, Margin, Profit, User, DeliveryAddress 
                                        FROM Debts";

                    if (conditions.Any())
                    {
                        string whereClause = " WHERE " + string.Join(" AND ", conditions);
                        countCommandText += whereClause;
                        sumCommandText += whereClause;
                        dataCommandText += whereClause;
                    }

                    // Newest sales come first. This order also fixes the order of the cache and
                    // therefore of every later in-memory page.
                    dataCommandText += " ORDER BY SaleDate DESC, SaleTime DESC";

                    // The data query has no LIMIT, so every matching row is read and paging
                    // happens in memory. This is what lets an unfiltered result serve as the
                    // complete cache.
                    using (var connection = new SqliteConnection(App.ConnectionString))
                    {
                        await connection.OpenAsync(cancellationToken);

                        int totalRecords = 0;
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = countCommandText;
                            foreach (var (name, value) in parameters)
                                command.Parameters.AddWithValue(name, value);
                            totalRecords = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
                        }

                        decimal totalAmount = 0;
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = sumCommandText;
                            foreach (var (name, value) in parameters)
                                command.Parameters.AddWithValue(name, value);
                            var result = await command.ExecuteScalarAsync(cancellationToken);
                            // SUM over zero rows yields NULL, which is returned as DBNull, so an
                            // empty result gives a total of 0.
                            totalAmount = result != null && result != DBNull.Value ? Convert.ToDecimal(result) : 0;
                        }

                        var debts = new List<Debt>();
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = dataCommandText;
                            foreach (var (name, value) in parameters)
                                command.Parameters.AddWithValue(name, value);
                            using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                            {
                                while (await reader.ReadAsync(cancellationToken))
                                {
                                    // Each NULL column becomes "", 0, DateTime.MinValue or
                                    // TimeSpan.Zero. Later code, such as the cache filter and the
                                    // delete matching, relies on these strings never being null.
                                    var debt = new Debt
                                    {
                                        SalesN = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                                        Client = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                        ClientName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                        ClientPhoneNumber = reader.IsDBNull(3) ? "" : reader.GetString(3),
                                        SaleDate = reader.IsDBNull(4) ? DateTime.MinValue : reader.GetDateTime(4),
                                        SaleTime = reader.IsDBNull(5) ? TimeSpan.Zero : TimeSpan.TryParse(reader.GetValue(5).ToString(), out var time) ? time : TimeSpan.Zero,
                                        Article = reader.IsDBNull(6) ? "" : reader.GetString(6),
                                        Size = reader.IsDBNull(7) ? "" : reader.GetString(7),
                                        Quantity = reader.IsDBNull(8) ? 0 : reader.GetInt32(8),
                                        TotalAmount = reader.IsDBNull(9) ? 0 : reader.GetDecimal(9),
                                        Product = reader.IsDBNull(10) ? "" : reader.GetString(10),
                                        Manufacturer = reader.IsDBNull(11) ? "" : reader.GetString(11),
                                        Color = reader.IsDBNull(12) ? "" : reader.GetString(12),
                                        Unit = reader.IsDBNull(13) ? "" : reader.GetString(13),
                                        DiscountPercent = reader.IsDBNull(14) ? 0 : reader.GetDecimal(14),
                                        Markdown = reader.IsDBNull(15) ? 0 : reader.GetDecimal(15),
                                        Markup = reader.IsDBNull(16) ? 0 : reader.GetDecimal(16),
                                        PurchasePrice = reader.IsDBNull(17) ? 0 : reader.GetDecimal(17),
                                        Margin = reader.IsDBNull(18) ? 0 : reader.GetDecimal(18),
                                        Profit = reader.IsDBNull(19) ? 0 : reader.GetDecimal(19),
                                        User = reader.IsDBNull(20) ? "" : reader.GetString(20),
                                        DeliveryAddress = reader.IsDBNull(21) ? "" : reader.GetString(21)
                                    };
                                    // Price is derived rather than read. For example, TotalAmount
                                    // 1000 and Quantity 4 give 250, while Quantity 0 gives 0 to
                                    // avoid division by zero. DeleteDebtAsync later uses this
                                    // Price for partial payments.
                                    debt.Price = debt.Quantity > 0 ? debt.TotalAmount / debt.Quantity : 0;
                                    debts.Add(debt);
                                }
                            }
                        }

                        // The cache keeps every row of an unfiltered query, not just the current
                        // page, so later filters are applied to all debts.
                        if (!conditions.Any()) lock (_debtsCacheLock)
                        {
                            _debtsCache = debts;
                            _debtsCacheTotalAmount = totalAmount;
                        }

                        // The page is cut after caching. For example, 65 rows on page 3 skip 60
                        // and return rows 61 to 65.
                        var limitedDebts = debts
                            .Skip((CurrentPage - 1) * _pageSize)
                            .Take(_pageSize)
                            .ToList();

                        return (totalRecords, totalAmount, limitedDebts);
                    }
                }
                catch (Exception)
                {
                    // Cancellation during an attempt also lands here. The Task.Delay below then
                    // throws at once on the cancelled token, so a cancelled load stops retrying.
                    if (attempt == maxRetries)
                        throw;
                    await Task.Delay(delay, cancellationToken);
                }
            }

            // Reached only if the loop ends without a return or a throw, which the rethrow on the
            // last attempt prevents. The method still needs a final statement after the loop.
            throw new Exception("LoadDebtsDataAsync: All retry attempts failed.");
        }

        /// <summary>
        /// Reloads the current page. A call made while another load is running returns at once,
        /// and the running load loads again when it ends, so the newest filter is shown.
        /// </summary>
        private async Task LoadDebtsAsync(CancellationToken cancellationToken = default)
        {
            // This guard and the pending flag keep loads strictly one at a time. IsLoading is set
            // before the first await, so a second call made synchronously, as the property setters
            // do, sees it.
            if (_isLoading) { _reloadPending = true; return; }

            IsLoading = true;
            _reloadPending = false;

            try
            {
                // By this point no other load is running, so cancelling here only affects an
                // already finished source. The fresh token replaces any token the caller passed.
                _loadDebtsCts?.Cancel();
                _loadDebtsCts?.Dispose();
                _loadDebtsCts = new System.Threading.CancellationTokenSource();
                cancellationToken = _loadDebtsCts.Token;

                // Sets the calling thread's culture to ru-RU with no digit grouping and a comma
                // decimal mark. For example, 1234.5m then formats as "1234,5" wherever the current
                // culture is used.
                var culture = new CultureInfo("ru-RU");
                culture.NumberFormat.NumberGroupSeparator = "";
                culture.NumberFormat.NumberDecimalSeparator = ",";
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;

                var (totalRecords, totalAmount, debts) = await LoadDebtsDataAsync(cancellationToken);

                _totalRecords = totalRecords;
                // The page count is rounded up and is at least 1. For example, 65 records give
                // ceil(65 / 30) = 3 pages, and 0 records give 1 page.
                TotalPages = _totalRecords > 0 ? (int)Math.Ceiling((double)_totalRecords / _pageSize) : 1;
                // Setting CurrentPage here calls LoadDebtsAsync again, but that call returns at
                // once because IsLoading is still true (it only asks for one more load at the
                // end), so the clamped page is loaded here.
                if (CurrentPage > TotalPages)
                {
                    // This happens when the filter shrinks the result set below the current page,
                    // for example on page 4 when only 2 pages remain. The page is pulled back to
                    // the last page and that page's rows are fetched again.
                    CurrentPage = TotalPages;
                    (_, totalAmount, debts) = await LoadDebtsDataAsync(cancellationToken);
                }

                // The collection is bound to the grid, so it is changed through the Dispatcher on
                // the UI thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    Debts.Clear();
                    foreach (var debt in debts)
                        Debts.Add(debt);
                    TotalDebtAmount = totalAmount;
                    if (DataGrid != null)
                    {
                        // Resetting ItemsSource to null and then back forces the grid to rebuild
                        // its rows from the refilled collection.
                        DataGrid.ItemsSource = null;
                        DataGrid.ItemsSource = Debts;
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки данных задолженностей: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared before the pending check below, so the follow-up call passes the guard
                // at the top.
                IsLoading = false;
            }
            // Runs one more load for requests made during this one, such as a new search typed
            // mid-load. It is skipped once the token is cancelled, for example after Unloaded.
            if (_reloadPending && !cancellationToken.IsCancellationRequested)
                await LoadDebtsAsync();
        }

        /// <summary>
        /// Entry point for DeleteDebtCommand. A row with SalesN 0 is paid in full after a yes/no
        /// prompt. Any other row opens DeleteDebtWindow as a modal dialog, with this page passed to
        /// it.
        /// </summary>
        private async void OnDeleteDebt(object parameter)
        {
            if (parameter is Debt debt)
            {
                if (debt.SalesN == 0)
                {
                    var result = MessageBox.Show($"Удалить долг для клиента {debt.ClientName} с SalesN=0?",
                        "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        // The quantity 0 passed here is ignored because isFullDeletion is true.
                        await DeleteDebtAsync(debt, 0, isFullDeletion: true);
                    }
                }
                else
                {
                    var deleteWindow = new DeleteDebtWindow(debt, this);
                    deleteWindow.ShowDialog();
                }
            }
        }

        private void PreviousPage(object parameter)
        {
            if (CurrentPage > 1)
                CurrentPage--;
        }

        /// <summary>
        /// Paging commands are disabled during a load. RelayCommand re-queries them through
        /// CommandManager, so the buttons update when WPF requeries rather than on each IsLoading
        /// change.
        /// </summary>
        private bool CanPreviousPage(object parameter) => CurrentPage > 1 && !IsLoading;

        private void NextPage(object parameter)
        {
            if (CurrentPage < TotalPages)
                CurrentPage++;
        }

        private bool CanNextPage(object parameter) => CurrentPage < TotalPages && !IsLoading;

        private bool CanExecuteAction(object parameter) => parameter is Debt && !IsLoading;

        /// <summary>
        /// Pays a debt inside one SQLite transaction. It deletes the row or lowers its quantity,
        /// inserts a matching Sales row and inserts a Transactions row, then commits and clears the
        /// debt cache. The whole attempt is retried up to three times, one second apart, and the
        /// last failure is shown in a message box rather than thrown.
        /// </summary>
        public async Task DeleteDebtAsync(Debt debt, int quantityToDelete, bool isFullDeletion = false, CancellationToken cancellationToken = default)
        {
            const int maxRetries = 3;
            const int retryDelay = 1000;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    using (var connection = new SqliteConnection(App.ConnectionString))
                    {
                        await connection.OpenAsync(cancellationToken);

                        // Every statement below is bound to this transaction, so a failure in any
                        // step undoes the change to Debts as well as the inserts.
                        using (var transaction = connection.BeginTransaction())
                        {
                            try
                            {
                                // A SalesN of 0 always takes the full-payment path, whatever
                                // quantity was passed, because OnDeleteDebt sends 0 as the
                                // quantity for such rows.
                                if (isFullDeletion || debt.SalesN == 0)
                                {
                                    // Only the clicked row is removed, matched by its client,
                                    // article and size as well, because other clients' debts can
                                    // share its SalesN and only this one is recorded as a sale. A
                                    // missing value was read as "", so NULL matches it here.
                                    string deleteFullSql = @"DELETE FROM Debts WHERE SalesN = $SalesN AND IFNULL(Article, '') = $Article
                                                         AND IFNULL(Size, '') = $Size AND IFNULL(ClientPhoneNumber, '') = $ClientPhoneNumber";
                                    using (var deleteFullCmd = connection.CreateCommand())
                                    {
                                        deleteFullCmd.Transaction = transaction;
                                        deleteFullCmd.CommandText = deleteFullSql;
                                        deleteFullCmd.Parameters.AddWithValue("$SalesN", debt.SalesN);
                                        deleteFullCmd.Parameters.AddWithValue("$Article", debt.Article ?? "");
                                        deleteFullCmd.Parameters.AddWithValue("$Size", debt.Size ?? "");
                                        deleteFullCmd.Parameters.AddWithValue("$ClientPhoneNumber", debt.ClientPhoneNumber ?? "");
                                        int rowsAffected = await deleteFullCmd.ExecuteNonQueryAsync(cancellationToken);
                                        if (rowsAffected == 0)
                                        {
                                            throw new Exception($"Не найдена запись в Debts для SalesN={debt.SalesN}");
                                        }
                                    }
                                }
                                else
                                {
                                    // A quantity of 0, a negative quantity or one larger than the
                                    // row holds is rejected. Returning here disposes the
                                    // transaction without committing it, so nothing is written.
                                    if (quantityToDelete <= 0 || quantityToDelete > debt.Quantity)
                                    {
                                        MessageBox.Show("Указано некорректное количество для удаления.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                        return;
                                    }

                                    if (debt.Quantity == 0)
                                    {
                                        MessageBox.Show("Количество в записи долга равно нулю, расчет невозможен.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                        return;
                                    }

                                    // Example: Quantity 4, TotalAmount 1000 and quantityToDelete 1
                                    // give a unit price of 250, a new total of 750 and a new
                                    // quantity of 3.
                                    decimal unitPrice = debt.TotalAmount / debt.Quantity;
                                    decimal newTotalAmount = (debt.Quantity - quantityToDelete) * unitPrice;
                                    int newQuantity = debt.Quantity - quantityToDelete;

                                    if (newQuantity > 0)
                                    {
                                        // In an SQLite UPDATE every right-hand expression sees the
                                        // row's old values, so Quantity here is the quantity
                                        // before the change. A profit of 100 on 4 units with 3
                                        // left becomes 100 * 3 / 4 = 75.
                                        string updateDebtsSql = @"UPDATE Debts SET Quantity = $NewQuantity, TotalAmount = $NewTotalAmount, Profit = Profit * $NewQuantity / Quantity 
                                                         WHERE SalesN = $SalesN AND Article = $Article AND Size = $Size";
                                        using (var updateCmd = connection.CreateCommand())
                                        {
                                            updateCmd.Transaction = transaction;
                                            updateCmd.CommandText = updateDebtsSql;
                                            updateCmd.Parameters.AddWithValue("$NewQuantity", newQuantity);
                                            updateCmd.Parameters.AddWithValue("$NewTotalAmount", newTotalAmount);
                                            updateCmd.Parameters.AddWithValue("$SalesN", debt.SalesN);
                                            updateCmd.Parameters.AddWithValue("$Article", debt.Article ?? "");
                                            updateCmd.Parameters.AddWithValue("$Size", debt.Size ?? "");
                                            int rowsAffected = await updateCmd.ExecuteNonQueryAsync(cancellationToken);
                                            if (rowsAffected == 0)
                                            {
                                                throw new Exception($"Не найдена запись в Debts для SalesN={debt.SalesN}, Article={debt.Article}, Size={debt.Size}");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Paying every remaining unit removes the row instead of
                                        // leaving a row with quantity 0.
                                        string deleteDebtsSql = "DELETE FROM Debts WHERE SalesN = $SalesN AND Article = $Article AND Size = $Size";
                                        using (var deleteCmd = connection.CreateCommand())
                                        {
                                            deleteCmd.Transaction = transaction;
                                            deleteCmd.CommandText = deleteDebtsSql;
                                            deleteCmd.Parameters.AddWithValue("$SalesN", debt.SalesN);
                                            deleteCmd.Parameters.AddWithValue("$Article", debt.Article ?? "");
                                            deleteCmd.Parameters.AddWithValue("$Size", debt.Size ?? "");
                                            int rowsAffected = await deleteCmd.ExecuteNonQueryAsync(cancellationToken);
                                            if (rowsAffected == 0)
                                            {
                                                throw new Exception($"Не найдена запись в Debts для SalesN={debt.SalesN}, Article={debt.Article}, Size={debt.Size}");
                                            }
                                        }
                                    }
                                }

                                // The Sales row is dated with today's date and the current time,
                                // not the debt's original sale date. SaleMonth and SaleYear also
                                // come from today.
                                string insertSalesSql = @"INSERT INTO Sales (
    SalesN, Client, SaleDate, SaleTime, Status, Article, Product, Size,
    Manufacturer, Color, Unit, Quantity, Price, DiscountPercent, Markdown, Markup,
    TotalAmount, PurchasePrice, Margin, Profit, SaleMonth, SaleYear, User,
    DeliveryAddress, ClientName, ClientPhoneNumber
) VALUES (
    $SalesN, $Client, $SaleDate, $SaleTime, $Status, $Article, $Product, $Size,
    $Manufacturer, $Color, $Unit, $Quantity, $Price, $DiscountPercent, $Markdown,
    $Markup, $TotalAmount, $PurchasePrice, $Margin, $Profit, $SaleMonth, $SaleYear,
    $User, $DeliveryAddress, $ClientName, $ClientPhoneNumber
)";
                                using (var insertSalesCmd = connection.CreateCommand())
                                {
                                    insertSalesCmd.Transaction = transaction;
                                    insertSalesCmd.CommandText = insertSalesSql;
                                    insertSalesCmd.Parameters.AddWithValue("$SalesN", debt.SalesN);
                                    insertSalesCmd.Parameters.AddWithValue("$Client", debt.Client ?? "");
                                    insertSalesCmd.Parameters.AddWithValue("$SaleDate", DateTime.Today);
                                    insertSalesCmd.Parameters.AddWithValue("$SaleTime", DateTime.Now.ToString("HH:mm:ss"));
                                    insertSalesCmd.Parameters.AddWithValue("$Status", "Оплачено");
                                    insertSalesCmd.Parameters.AddWithValue("$Article", debt.Article ?? "");
                                    insertSalesCmd.Parameters.AddWithValue("$Product", debt.Product ?? "");
                                    insertSalesCmd.Parameters.AddWithValue("$Size", debt.Size ?? "");
                                    insertSalesCmd.Parameters.AddWithValue("$Manufacturer", debt.Manufacturer ?? "");
                                    insertSalesCmd.Parameters.AddWithValue("$Color", debt.Color ?? "");
                                    insertSalesCmd.Parameters.AddWithValue("$Unit", debt.Unit ?? "");
                                    // A full payment records the row's whole quantity. A partial
                                    // payment records only the paid units.
                                    insertSalesCmd.Parameters.AddWithValue("$Quantity", isFullDeletion ? debt.Quantity : quantityToDelete);
                                    insertSalesCmd.Parameters.AddWithValue("$Price", debt.Quantity > 0 ? debt.Price : 0);
                                    insertSalesCmd.Parameters.AddWithValue("$DiscountPercent", debt.DiscountPercent);
                                    insertSalesCmd.Parameters.AddWithValue("$Markdown", debt.Markdown);
                                    insertSalesCmd.Parameters.AddWithValue("$Markup", debt.Markup);
                                    // For a partial payment the amount is the load-time Price
                                    // times the paid units. With the example above that is 250 * 1
                                    // = 250.
                                    insertSalesCmd.Parameters.AddWithValue("$TotalAmount", isFullDeletion ? debt.TotalAmount : debt.Price * quantityToDelete);
                                    insertSalesCmd.Parameters.AddWithValue("$PurchasePrice", debt.PurchasePrice);
                                    insertSalesCmd.Parameters.AddWithValue("$Margin", debt.Margin);
                                    // The profit is split per unit. For example, a profit of 100
                                    // on 4 units records 25 for one paid unit.
                                    insertSalesCmd.Parameters.AddWithValue("$Profit", isFullDeletion ? debt.Profit : (debt.Profit / debt.Quantity) * quantityToDelete);
                                    insertSalesCmd.Parameters.AddWithValue("$SaleMonth", DateTime.Today.Month);
                                    insertSalesCmd.Parameters.AddWithValue("$SaleYear", DateTime.Today.Year);
                                    insertSalesCmd.Parameters.AddWithValue("$User", debt.User ?? "");
                                    insertSalesCmd.Parameters.AddWithValue("$DeliveryAddress", debt.DeliveryAddress ?? "");
                                    insertSalesCmd.Parameters.AddWithValue("$ClientName", debt.ClientName ?? "");
                                    insertSalesCmd.Parameters.AddWithValue("$ClientPhoneNumber", debt.ClientPhoneNumber ?? "");
                                    await insertSalesCmd.ExecuteNonQueryAsync(cancellationToken);
                                }

                                string insertTransactionSql = @"INSERT INTO Transactions (
    Date, Time, Article, Description, Quantity, Discount, Price, Total, Type
) VALUES (
    $Date, $Time, $Article, $Description, $Quantity, $Discount, $Price, $Total, $Type
)";
                                using (var insertTransactionCmd = connection.CreateCommand())
                                {
                                    insertTransactionCmd.Transaction = transaction;
                                    insertTransactionCmd.CommandText = insertTransactionSql;
                                    insertTransactionCmd.Parameters.AddWithValue("$Date", DateTime.Today);
                                    insertTransactionCmd.Parameters.AddWithValue("$Time", DateTime.Now.ToString("HH:mm:ss"));
                                    insertTransactionCmd.Parameters.AddWithValue("$Article", debt.Article ?? "");
                                    // The description carries the debt number, article, size and
                                    // client phone, so the ledger row can be traced back to the
                                    // paid debt.
                                    insertTransactionCmd.Parameters.AddWithValue("$Description", $"Оплата задолженности №{debt.SalesN}, Артикул: {debt.Article}, Размер: {debt.Size}, Клиент: {debt.ClientPhoneNumber}");
                                    insertTransactionCmd.Parameters.AddWithValue("$Quantity", isFullDeletion ? debt.Quantity : quantityToDelete);
                                    insertTransactionCmd.Parameters.AddWithValue("$Discount", debt.Markdown);
                                    insertTransactionCmd.Parameters.AddWithValue("$Price", debt.Price);
                                    insertTransactionCmd.Parameters.AddWithValue("$Total", isFullDeletion ? debt.TotalAmount : debt.Price * quantityToDelete);
                                    insertTransactionCmd.Parameters.AddWithValue("$Type", "Доходы");
                                    await insertTransactionCmd.ExecuteNonQueryAsync(cancellationToken);
                                }

                                transaction.Commit();
                                // Clearing the cache after commit makes the next load read Debts
                                // again instead of showing the removed or shortened row from
                                // memory.
                                ClearDebtsCache();
                                return;
                            }
                            catch (Exception)
                            {
                                // Rolls back and rethrows to the outer catch, which waits and
                                // starts a new attempt on a fresh connection.
                                transaction.Rollback();
                                throw;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A cancelled token makes this delay throw, which ends the retries and lets
                    // the exception leave the method.
                    if (attempt < maxRetries)
                    {
                        await Task.Delay(retryDelay, cancellationToken);
                    }
                    else
                    {
                        MessageBox.Show($"Ошибка при удалении задолженности: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                finally
                {
                    // Runs after every attempt, whether it committed, returned early or failed
                    // before a retry, so the grid is reloaded each time.
                    IsLoading = false;
                    await RefreshDataAsync();
                }
            }
        }

        /// <summary>
        /// Public reload hook. If a load is already running it returns at once, and that load
        /// repeats when it finishes.
        /// </summary>
        public async Task RefreshDataAsync()
        {
            await LoadDebtsAsync();
        }

        /// <summary>
        /// Clears the static list shared by all instances, so the next LoadClientsAsync reads both
        /// tables again.
        /// </summary>
        public void ClearClientsCache()
        {
            lock (_cacheLock)
            {
                _clientsCache = null;
            }
        }

        /// <summary>
        /// Static, so it can be called without a page instance. Any later load then goes to the
        /// database, and an unfiltered load fills the cache again.
        /// </summary>
        public static void ClearDebtsCache()
        {
            lock (_debtsCacheLock)
            {
                _debtsCache = null;
                _debtsCacheTotalAmount = 0;
            }
        }

        /// <summary>
        /// Takes over wheel scrolling from the grid and marks the event handled so it does not
        /// bubble further. With pixel scrolling the raw delta is used, so one notch moves 120
        /// pixels.
        /// </summary>
        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                var scrollViewer = FindVisualChildren<ScrollViewer>(dataGrid).FirstOrDefault();
                if (scrollViewer != null)
                {
                    // With item-based scrolling the offset counts rows, so one notch (120) moves
                    // the system's wheel lines, not 120 rows.
                    double step = scrollViewer.CanContentScroll ? e.Delta / 120.0 * SystemParameters.WheelScrollLines : e.Delta;
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - step);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Depth-first, pre-order walk of the visual tree that yields matches at every depth. It is
        /// lazy, so FirstOrDefault stops at the first ScrollViewer found.
        /// </summary>
        private IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    // Recurses into every child, matching or not, so a match nested inside another
                    // match is also yielded.
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Collapses any row whose index lies past the end of Debts. For example, with 30 debts
        /// shown, a row at index 30 is hidden.
        /// </summary>
        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.GetIndex() >= Debts.Count)
            {
                e.Row.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// One row of the Debts table, in the column set read by LoadDebtsDataAsync. The load fills
        /// neither Status, SaleMonth nor SaleYear, so they keep their defaults.
        /// </summary>
        public class Debt
        {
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
            /// <summary>
            /// Not read from the table. The load sets it to TotalAmount divided by Quantity.
            /// </summary>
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
        /// An entry in the client filter list. It holds either a client, with first and last name
        /// joined, or an organisation.
        /// </summary>
        public class ClientInfo
        {
            /// <summary>
            /// Compared with Debt.ClientPhoneNumber when this entry is the selected filter. Entries
            /// without a phone are never created.
            /// </summary>
            public string Phone { get; set; }
            public string Name { get; set; }
            public bool IsOrganization { get; set; }
        }

        /// <summary>
        /// Minimal ICommand that wraps two delegates. With no canExecute delegate the command is
        /// always enabled.
        /// </summary>
        public class RelayCommand : ICommand
        {
            private readonly Action<object> _execute;
            private readonly Func<object, bool> _canExecute;

            public event EventHandler CanExecuteChanged
            {
                // Subscribes to WPF's global requery event, so CanExecute is re-evaluated whenever
                // CommandManager suggests it.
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

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on whichever thread sets the property. Bindings to the derived CurrentPageText
        /// and PaginationVisibility depend on the explicit extra calls made in the setters.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
