/*
 * Runs the sales home screen over a SQLite database reached through App.ConnectionString: a
 * product grid filled by search, client and organization pickers, a log box, a low-stock summary,
 * and lists of open deliveries and preorders. Search merges Models.Product rows into the shared
 * products collection, and its change events keep TotalSumText current. Sell_Click, SellDebt_Click
 * and Preorder_Click then check those rows, look each article up in Stock inside one transaction,
 * write Sales, Debts, Transactions or the preorder tables, and reset the form. Each new document
 * takes lastSaleNumber + 1, which LoadLastSaleNumberAsync re-reads after every commit from the
 * highest SalesN in Sales and Debts. The placeholder entry with Id 0 at the top of both pickers
 * stands for "nothing selected" throughout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace RenviRio
{
    public partial class HomePage : UserControl
    {
        // Модель доставки
        public class DeliveryInfo
        {
            /// <summary>
            /// Several Sales rows share one SalesN, one row per product line; LoadDeliveriesAsync
            /// keeps only the first delivery row of each number, so one DeliveryInfo stands for a
            /// whole sale.
            /// </summary>
            public int SalesN { get; set; }
            public DateTime SaleDate { get; set; }
            public TimeSpan SaleTime { get; set; }
            public string Product { get; set; }
            public int Quantity { get; set; }
            public string ClientName { get; set; }
            public string DeliveryAddress { get; set; }
            public string ClientPhoneNumber { get; set; }
            /// <summary>
            /// Joins date, time and address into one comma-separated line; the colons in hh\:mm\:ss
            /// are escaped because a TimeSpan custom format accepts literal characters only when
            /// escaped, and hh here is the hours part of the span, not a 12-hour clock.
            /// </summary>
            public string DisplayText => $"{SaleDate:dd.MM.yyyy}, {SaleTime:hh\\:mm\\:ss}, {DeliveryAddress}";
        }

        // Товар с низким остатком на складе
        public class LowStockItem
        {
            /// <summary>
            /// Instances are created in CheckStockOnLoadAsync from rows whose current stock is at
            /// or below the minimum; NULL name or article arrive here as fixed Russian fallback
            /// texts rather than null.
            /// </summary>
            public string ProductName { get; set; }
            public string Article { get; set; }
            public int CurrentStock { get; set; }
            public int MinStock { get; set; }
            /// <summary>
            /// ShowLowStockDetails_Click binds its item template to this property by the string
            /// "DisplayText", so renaming it would leave that list blank without a compile error.
            /// </summary>
            public string DisplayText => $"Товар: {ProductName}, Артикул: {Article}, Остаток: {CurrentStock}, Минимум: {MinStock}";
        }

        // Таймер для времени
        private System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Upper bound on the lines AppendSystemMessage keeps in SystemMessagesBox; older lines are
        /// dropped first once the count goes past it.
        /// </summary>
        private const int MaxMessageLines = 50;

        // Поля для хранения данных о клиенте и организации
        public class Client
        {
            /// <summary>
            /// Id 0 is reserved for the blank placeholder that LoadClientsForComboAsync puts first;
            /// the selection handler and all three save paths treat Id 0 as "no client".
            /// </summary>
            public int Id { get; set; }
            public string FirstName { get; set; }
            /// <summary>
            /// A NULL LastName in the Clients table stays null here, and AddClientButton_Click
            /// stores a blank last name as NULL, so code reading this must allow null.
            /// </summary>
            public string? LastName { get; set; }
            public string Phone { get; set; }
            public string Email { get; set; }
            public string Address { get; set; }
            public string DeliveryAddress { get; set; }
            /// <summary>
            /// Built as first name, a space and the last name, then trimmed, so a client with no
            /// last name gets just the first name. This exact text is written as ClientName on
            /// sales and debts and is what ClientComboBox_SelectionChanged matches in Debts, so the
            /// debt lookup only finds rows saved under the same spelling.
            /// </summary>
            public string FullName { get; set; }
        }

        // Класс организации (аналогично Client)
        public class Organization
        {
            /// <summary>
            /// Id 0 marks the placeholder organization, as with Client; Name is the text stored as
            /// ClientName for an organization's debts and sales and used again to sum its debt.
            /// </summary>
            public int Id { get; set; }
            public string Name { get; set; }
            public string Address { get; set; }
            public string INN { get; set; }
            public string AccountNumber { get; set; }
            public string Bank { get; set; }
            public string Phone { get; set; }
            public string Email { get; set; }
            public string ContactPerson { get; set; }
            /// <summary>
            /// DeliveryAddress is the one column read with a NULL check: NULL becomes "", and
            /// AddOrgButton_Click writes a blank box as NULL.
            /// </summary>
            public string DeliveryAddress { get; set; }
        }

        // Запись задолженности
        public class Debt
        {
            /// <summary>
            /// Debt mirrors the Debts table column by column; SellDebt_Click fills one per grid row
            /// and binds every property to a parameter of the same name, so a new property needs a
            /// matching column and parameter there as well.
            /// </summary>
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
            /// <summary>
            /// Markdown is the money discount of the whole line and Markup the per-unit difference
            /// between sale and purchase price; both are worked out in SellDebt_Click from Stock
            /// prices, not from the grid price.
            /// </summary>
            public decimal Markdown { get; set; }
            public decimal Markup { get; set; }
            public decimal TotalAmount { get; set; }
            public decimal PurchasePrice { get; set; }
            public decimal Margin { get; set; }
            public decimal Profit { get; set; }
            /// <summary>
            /// SaleMonth and SaleYear repeat parts of SaleDate, each read from DateTime.Now when
            /// the record is built, so reports can group without parsing dates.
            /// </summary>
            public int SaleMonth { get; set; }
            public int SaleYear { get; set; }
            public string User { get; set; }
            public string DeliveryAddress { get; set; }
            public string ClientName { get; set; }
            public string ClientPhoneNumber { get; set; }
        }

        // Поля для предзаказа
        private ObservableCollection<PreorderSummary> _preorderSummaries = new ObservableCollection<PreorderSummary>();


        // Поле для хранения номера последней продажи
        private int lastSaleNumber;
        // Коллекция для хранения товаров
        private ObservableCollection<Models.Product> products = new ObservableCollection<Models.Product>();

        /// <summary>
        /// Always starts with the Id 0 placeholder; LoadClientsForComboAsync clears and refills it,
        /// and because ClientComboBox is bound to this instance the picker follows every change.
        /// </summary>
        private ObservableCollection<Client> clientList = new ObservableCollection<Client>();
        /// <summary>
        /// Same layout as clientList: placeholder at index 0, then one entry per Organizations row,
        /// rebuilt by LoadOrganizationsForComboAsync.
        /// </summary>
        private ObservableCollection<Organization> orgList = new ObservableCollection<Organization>();
        /// <summary>
        /// Bound to ClientDeliveriesListBox; LoadDeliveriesAsync empties and refills it on every
        /// call, so entries never accumulate across reloads.
        /// </summary>
        private ObservableCollection<DeliveryInfo> deliveries = new ObservableCollection<DeliveryInfo>();
        /// <summary>
        /// Shared by CheckStockOnLoadAsync, which rebuilds it, and ShowLowStockDetails_Click, which
        /// binds its list to this very instance rather than a copy.
        /// </summary>
        private ObservableCollection<LowStockItem> lowStockItems = new ObservableCollection<LowStockItem>();
        /// <summary>
        /// Written into the User column of every Sales and Debts row this page inserts; fixed for
        /// the life of the page.
        /// </summary>
        private readonly string _currentUser;
        /// <summary>
        /// Set while SearchTextBox_TextChanged runs its refresh so that waits ending during that
        /// refresh return instead of starting a second one.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Raised after a cash sale commits in Sell_Click; being static, subscribers need no
        /// reference to this page, and the event holds each handler until that handler is removed.
        /// </summary>
        public static event Action OnSaleCompleted;
        /// <summary>
        /// Lets the control be created without arguments, in which case every record it writes
        /// carries the user "admin".
        /// </summary>
        public HomePage() : this("admin")
        {

        }

        /// <summary>
        /// Wires controls, collections and the clock only; all database reads wait for the Loaded
        /// event so the constructor does no I/O.
        /// </summary>
        public HomePage(string userName)
        {
            // InitializeComponent creates the named controls from XAML; every statement below that
            // touches DateText, the grid or the combo boxes would meet null fields without it.
            InitializeComponent();

            // A null user name falls back to "admin", matching the parameterless constructor.
            _currentUser = userName ?? "admin"; // Сохраняем имя пользователя

            // Инициализация даты и времени
            DateText.Text = DateTime.Now.ToString("dd.MM.yyyy");
            // TimeText is refreshed every second by Timer_Tick afterwards, while DateText is set
            // in this constructor.
            TimeText.Text = DateTime.Now.ToString("HH:mm:ss");

            // Запуск таймера для обновления времени
            _timer = new System.Windows.Threading.DispatcherTimer();
            // A DispatcherTimer raises Tick on the UI thread, which is why Timer_Tick can write to
            // TimeText directly.
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;
            _timer.Start();

            // Привязка таблицы продаж
            ProductsDataGrid.ItemsSource = products;

            // Отслеживание изменений коллекции товаров
            products.CollectionChanged += Products_CollectionChanged;


            // The combo boxes and delivery list are bound before anything is loaded; later Clear
            // and Add calls reach the screen through ObservableCollection change notifications.
            ClientComboBox.ItemsSource = clientList;
            OrgComboBox.ItemsSource = orgList;
            ClientDeliveriesListBox.ItemsSource = deliveries;
            // Загружаем данные при открытии страницы
            Loaded += async (s, e) =>
            {
                // Loads run one after another on the UI thread, each opening its own connection.
                // WPF raises Loaded every time the control enters a visual tree, so this sequence
                // can run more than once; each loader clears its collection or overwrites its
                // value first, so a repeat replaces data instead of duplicating it.
                // LoadDeliveriesAsync also loads the preorder list.
                await LoadClientsForComboAsync();
                await LoadOrganizationsForComboAsync();
                await CheckStockOnLoadAsync();
                await LoadLastSaleNumberAsync(); // Загружаем номер чека из SQLite
                await LoadDeliveriesAsync();
                // Shows lastSaleNumber + 1 once all loads have finished.
                UpdateSaleNumber();
            };
        }

        /// <summary>
        /// Finds the highest sale number used so far and stores it in lastSaleNumber, which every
        /// save path increments by one for its new document.
        /// </summary>
        private async Task LoadLastSaleNumberAsync()
        {
            try
            {
                using var connection = new SqliteConnection(App.ConnectionString);
                await connection.OpenAsync();
                // Each inner SELECT returns one row even for an empty table, holding NULL, and the
                // outer MAX skips NULLs. Example: Sales max 41, Debts max 45 gives 45 and the box
                // shows 46; both tables empty gives NULL, so numbering starts at 1. Preorders are
                // counted too, because Preorder_Click writes their lines into Sales under the same
                // number.
                string query = @"
                        SELECT MAX(SalesN) FROM (
                            SELECT MAX(SalesN) AS SalesN FROM Sales
                            UNION ALL
                            SELECT MAX(SalesN) AS SalesN FROM Debts
                        )";
                using var command = connection.CreateCommand();
                command.CommandText = query;
                var result = await command.ExecuteScalarAsync();
                // SQLite hands integers back as Int64, hence Convert.ToInt32 rather than a cast;
                // NULL comes back as DBNull.Value and is treated as 0.
                lastSaleNumber = (result != null && result != DBNull.Value) ? Convert.ToInt32(result) : 0;
                UpdateSaleNumber();
            }
            catch (Exception ex)
            {
                // After a failed read the counter drops to 0, so the box shows 1 until a later
                // call succeeds.
                MessageBox.Show("Ошибка загрузки номера продажи: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                lastSaleNumber = 0;
                UpdateSaleNumber();
            }
        }

        /// <summary>
        /// Rebuilds the list of sales still waiting for delivery, one entry per sale number, newest
        /// first, then reloads the preorder list.
        /// </summary>
        private async Task LoadDeliveriesAsync()
        {
            // Cleared before the try block, so a failed query leaves an empty list instead of
            // stale entries.
            deliveries.Clear();
            try
            {
                using var connection = new SqliteConnection(App.ConnectionString);
                await connection.OpenAsync();
                // A sale with several products has several Sales rows; the correlated subquery
                // keeps, for each SalesN, only the delivery row with the smallest rowid. Example:
                // sale 46 stored as rows with rowid 100, 101 and 102 appears once, through row
                // 100. Rows with any other status, such as Завершено after CompleteDelivery_Click,
                // are left out.
                string query = @"
                SELECT SalesN, 
                       SaleDate, 
                       SaleTime, 
                       ClientName, 
                       ClientPhoneNumber, 
                       DeliveryAddress
                FROM Sales s1
                WHERE Status = 'Доставка'
                  AND s1.rowid = (
                      SELECT MIN(rowid) 
                      FROM Sales s2 
                      WHERE s2.SalesN = s1.SalesN 
                        AND s2.Status = 'Доставка'
                  )
                ORDER BY SaleDate DESC, SaleTime DESC";
                using var command = connection.CreateCommand();
                command.CommandText = query;
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The name-based getters are System.Data's DataReaderExtensions over
                    // GetOrdinal; the three text columns are checked for NULL and become "", while
                    // SalesN, SaleDate and SaleTime are read without such a check.
                    var delivery = new DeliveryInfo
                    {
                        SalesN = reader.GetInt32("SalesN"),
                        SaleDate = reader.GetDateTime("SaleDate"),
                        SaleTime = reader.GetTimeSpan(reader.GetOrdinal("SaleTime")),
                        ClientName = reader.IsDBNull(reader.GetOrdinal("ClientName")) ? "" : reader.GetString("ClientName"),
                        ClientPhoneNumber = reader.IsDBNull(reader.GetOrdinal("ClientPhoneNumber")) ? "" : reader.GetString("ClientPhoneNumber"),
                        DeliveryAddress = reader.IsDBNull(reader.GetOrdinal("DeliveryAddress")) ? "" : reader.GetString("DeliveryAddress")
                    };
                    deliveries.Add(delivery);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке списка доставок: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs after both success and failure, so every caller of LoadDeliveriesAsync also
            // refreshes PreordersListBox.
            await LoadPreordersAsync();
        }

        /// <summary>
        /// Takes the sale number and the details window as extra arguments beyond the usual handler
        /// pair. It sets every Sales row of that number to Завершено, which removes the sale from
        /// the delivery query, reloads the list, closes the window and reports success; any failure
        /// only shows a message and leaves the window open.
        /// </summary>
        private async void CompleteDelivery_Click(object sender, RoutedEventArgs e, int SalesN, Window detailsWindow)
        {
            try
            {
                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    await connection.OpenAsync();
                    // The update matches on SalesN alone, so all product lines of the sale change
                    // status together, whatever status each one had.
                    string updateQuery = @"UPDATE Sales SET Status = 'Завершено' WHERE SalesN = $SalesN";
                    using var command = connection.CreateCommand();
                    command.CommandText = updateQuery;
                    command.Parameters.AddWithValue("$SalesN", SalesN);
                    await command.ExecuteNonQueryAsync();
                }

                // Сначала перезагружаем список, затем закрываем окно
                await LoadDeliveriesAsync();
                detailsWindow.Close();

                // Shown after the window has closed, so the confirmation appears over the main
                // screen.
                MessageBox.Show($"Доставка №{SalesN} завершена.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при завершении доставки: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the details of the clicked delivery as a modal dialog; ShowDialog blocks here
        /// until that window closes.
        /// </summary>
        private async void DeliveriesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox listBox && listBox.SelectedItem is DeliveryInfo selectedDelivery)
            {
                var detailsWindow = new DeliveryDetailsWindow(
                    selectedDelivery.SalesN,
                    selectedDelivery.ClientName,
                    selectedDelivery.ClientPhoneNumber,
                    selectedDelivery.DeliveryAddress,
                    selectedDelivery.SaleDate,
                    selectedDelivery.SaleTime
                );
                // The list is reloaded once the window closes, so a delivery finished inside it
                // disappears; the reload clears deliveries and with it the current selection.
                detailsWindow.Closed += async (s, args) => await LoadDeliveriesAsync();
                detailsWindow.ShowDialog();
                // Clearing the selection raises SelectionChanged again, but SelectedItem is then
                // null, the pattern test fails and nothing reopens; it also lets the same row be
                // clicked a second time.
                listBox.SelectedItem = null;
            }
        }

        private async void RefreshDeliveries_Click(object sender, RoutedEventArgs e)
        {
            // Manual refresh; also reloads preorders through LoadDeliveriesAsync.
            await LoadDeliveriesAsync();
        }


        /// <summary>
        /// Stock prices are ru-RU text: a dot is turned into a comma before parsing, and a NULL or
        /// a value that cannot be parsed stays 0 with no warning.
        /// </summary>
        private static decimal ReadStockPrice(System.Data.Common.DbDataReader reader, int ordinal)
        {
            // Example: "1234.50" becomes "1234,50" and parses as 1234.50. NumberStyles.Float has
            // no thousands flag, so text with a group separator such as "1 234,50" fails and
            // yields 0.
            decimal price = 0m;
            if (!reader.IsDBNull(ordinal))
                decimal.TryParse(reader.GetString(ordinal).Replace(".", ","), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), out price);
            return price;
        }

        // Метод для обновления номера чека
        private void UpdateSaleNumber()
        {
            // Only displays the next number; Sell_Click, SellDebt_Click, Preorder_Click and
            // PrintInvoice_Click each compute lastSaleNumber + 1 on their own.
            SaleNumberTextBox.Text = (lastSaleNumber + 1).ToString();
        }

        // Загрузка данных для ComboBox клиентов
        private async Task LoadClientsForComboAsync()
        {
            // The placeholder goes in before the query so index 0 always exists, even when the
            // query fails; ClearClientFields and AddClientButton_Click select it to reset the
            // form.
            clientList.Clear();
            // Добавляем пустой элемент
            clientList.Add(new Client { Id = 0, FullName = "", FirstName = "", LastName = null, Phone = "", Email = null, Address = "", DeliveryAddress = "" });

            try
            {
                using var connection = new SqliteConnection(App.ConnectionString);
                await connection.OpenAsync();
                // No ORDER BY, so clients appear in whatever order SQLite returns them.
                string query = "SELECT Id, FirstName, LastName, Phone, Email, Address, DeliveryAddress FROM Clients";
                using var command = connection.CreateCommand();
                command.CommandText = query;
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // FirstName, Phone and Address are read with GetString and no NULL check; a
                    // NULL in one of them throws, the catch shows the error, and clients added
                    // before that row stay in the list.
                    var firstName = reader.GetString("FirstName");
                    string? lastName = reader.IsDBNull(reader.GetOrdinal("LastName")) ? null : reader.GetString("LastName");
                    var client = new Client
                    {
                        Id = reader.GetInt32("Id"),
                        FirstName = firstName,
                        LastName = lastName,
                        Phone = reader.GetString("Phone"),
                        Email = reader.IsDBNull(reader.GetOrdinal("Email")) ? null : reader.GetString("Email"),
                        Address = reader.GetString("Address"),
                        DeliveryAddress = reader.IsDBNull(reader.GetOrdinal("DeliveryAddress")) ? "" : reader.GetString("DeliveryAddress"),
                        FullName = $"{firstName} {(reader.IsDBNull(reader.GetOrdinal("LastName")) ? "" : reader.GetString("LastName"))}".Trim()
                    };
                    clientList.Add(client);
                }
            }
            catch (Exception ex)
            {
                // On failure the list still holds the placeholder plus any rows read so far.
                MessageBox.Show("Ошибка при загрузке клиентов: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Загрузка данных для ComboBox организаций (аналогично)
        private async Task LoadOrganizationsForComboAsync()
        {
            // Same pattern as the client list: clear, add the Id 0 placeholder, then append each
            // Organizations row.
            orgList.Clear();
            orgList.Add(new Organization { Id = 0, Name = "", Address = "", INN = "", AccountNumber = "", Bank = "", Phone = "", Email = "", ContactPerson = "", DeliveryAddress = "" });

            try
            {
                using var connection = new SqliteConnection(App.ConnectionString);
                await connection.OpenAsync();
                string query = "SELECT Id, Name, Address, INN, AccountNumber, Bank, Phone, Email, ContactPerson, DeliveryAddress FROM Organizations";
                using var command = connection.CreateCommand();
                command.CommandText = query;
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Every text column except DeliveryAddress goes through GetString directly, so
                    // a NULL there throws into the catch and the organizations read before it
                    // remain.
                    var org = new Organization
                    {
                        Id = reader.GetInt32("Id"),
                        Name = reader.GetString("Name"),
                        Address = reader.GetString("Address"),
                        INN = reader.GetString("INN"),
                        AccountNumber = reader.GetString("AccountNumber"),
                        Bank = reader.GetString("Bank"),
                        Phone = reader.GetString("Phone"),
                        Email = reader.GetString("Email"),
                        ContactPerson = reader.GetString("ContactPerson"),
                        DeliveryAddress = reader.IsDBNull(reader.GetOrdinal("DeliveryAddress")) ? "" : reader.GetString("DeliveryAddress")
                    };
                    orgList.Add(org);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке организаций: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the client text boxes from the chosen entry and then logs the client's open debt
        /// total, or clears the boxes for the placeholder.
        /// </summary>
        private async void ClientComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Client selectedClient = ClientComboBox.SelectedItem as Client;
            if (selectedClient != null)
            {
                // The placeholder (Id 0) clears every client box and logs that no client is
                // chosen; the debt query is skipped.
                if (selectedClient.Id == 0)
                {
                    // Очищаем поля
                    ClientFirstNameTextBox.Text = "";
                    ClientLastNameTextBox.Text = "";
                    ClientPhoneTextBox.Text = "";
                    ClientEmailTextBox.Text = "";
                    ClientAddressTextBox.Text = "";
                    ClientDeliveryAddressTextBox.Text = "";
                    AppendSystemMessage("Клиент не выбран.");
                }
                else
                {
                    // Заполняем поля данными выбранного клиента
                    ClientFirstNameTextBox.Text = selectedClient.FirstName ?? "";
                    ClientLastNameTextBox.Text = selectedClient.LastName ?? "";
                    ClientPhoneTextBox.Text = selectedClient.Phone ?? "";
                    ClientEmailTextBox.Text = selectedClient.Email ?? "";
                    ClientAddressTextBox.Text = selectedClient.Address ?? "";
                    ClientDeliveryAddressTextBox.Text = selectedClient.DeliveryAddress ?? "";

                    // Проверка задолженности
                    try
                    {
                        using var conn = new SqliteConnection(App.ConnectionString);
                        await conn.OpenAsync();
                        // Matches ClientName exactly against FullName. SUM over no rows gives
                        // NULL, which becomes 0 and the "no debts" message. Example: two debt rows
                        // of 1500 and 250 log a debt of 1750.00 in the current culture's N2
                        // format.
                        string query = "SELECT SUM(TotalAmount) FROM Debts WHERE ClientName = $ClientName";
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = query;
                        cmd.Parameters.AddWithValue("$ClientName", selectedClient.FullName);
                        var result = await cmd.ExecuteScalarAsync();
                        // Convert.ToDecimal copes with SQLite returning the sum as Int64 or
                        // Double, depending on the stored values.
                        decimal debt = (result != null && result != DBNull.Value) ? Convert.ToDecimal(result) : 0m;
                        string timestamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                        if (debt > 0)
                            AppendSystemMessage($"[{timestamp}] Сумма задолженности клиента {selectedClient.FullName}: {debt:N2}");
                        else
                            AppendSystemMessage($"[{timestamp}] У клиента {selectedClient.FullName} нет задолженностей.");
                    }
                    catch (Exception ex)
                    {
                        // Errors here go to the log box, not a message box, and the fields already
                        // filled stay filled.
                        AppendSystemMessage("Ошибка при проверке задолженности: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors ClientComboBox_SelectionChanged for organizations; the debt sum uses the
        /// organization's Name against the same ClientName column that SellDebt_Click fills for an
        /// organization.
        /// </summary>
        private async void OrgComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Organization selectedOrg = OrgComboBox.SelectedItem as Organization;
            if (selectedOrg != null)
            {
                // Id 0 is the placeholder: all nine organization boxes are emptied and no debt
                // query runs.
                if (selectedOrg.Id == 0)
                {
                    // Очищаем поля
                    OrgNameTextBox.Text = "";
                    OrgAddressTextBox.Text = "";
                    OrgINNTextBox.Text = "";
                    OrgAccountNumberTextBox.Text = "";
                    OrgBankTextBox.Text = "";
                    OrgPhoneTextBox.Text = "";
                    OrgEmailTextBox.Text = "";
                    OrgContactPersonTextBox.Text = "";
                    OrgDeliveryAddressTextBox.Text = "";
                    AppendSystemMessage("Организация не выбрана.");
                }
                else
                {
                    // Заполняем поля данными выбранной организации
                    OrgNameTextBox.Text = selectedOrg.Name ?? "";
                    OrgAddressTextBox.Text = selectedOrg.Address ?? "";
                    OrgINNTextBox.Text = selectedOrg.INN ?? "";
                    OrgAccountNumberTextBox.Text = selectedOrg.AccountNumber ?? "";
                    OrgBankTextBox.Text = selectedOrg.Bank ?? "";
                    OrgPhoneTextBox.Text = selectedOrg.Phone ?? "";
                    OrgEmailTextBox.Text = selectedOrg.Email ?? "";
                    OrgContactPersonTextBox.Text = selectedOrg.ContactPerson ?? "";
                    OrgDeliveryAddressTextBox.Text = selectedOrg.DeliveryAddress ?? "";

                    // Проверка задолженности
                    try
                    {
                        using var conn = new SqliteConnection(App.ConnectionString);
                        await conn.OpenAsync();
                        string query = "SELECT SUM(TotalAmount) FROM Debts WHERE ClientName = $ClientName";
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = query;
                        cmd.Parameters.AddWithValue("$ClientName", selectedOrg.Name);
                        var result = await cmd.ExecuteScalarAsync();
                        decimal debt = (result != null && result != DBNull.Value) ? Convert.ToDecimal(result) : 0m;
                        string timestamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                        if (debt > 0)
                            AppendSystemMessage($"[{timestamp}] Сумма задолженности организации {selectedOrg.Name}: {debt:N2}");
                        else
                            AppendSystemMessage($"[{timestamp}] У организации {selectedOrg.Name} нет задолженностей.");
                    }
                    catch (Exception ex)
                    {
                        AppendSystemMessage("Ошибка при проверке задолженности: " + ex.Message);
                    }
                }
            }
        }


        /// <summary>
        /// Inserts a new client from the text boxes, then reloads the picker and resets it to the
        /// placeholder.
        /// </summary>
        private async void AddClientButton_Click(object sender, RoutedEventArgs e)
        {
            // Валидация обязательных полей
            if (string.IsNullOrWhiteSpace(ClientFirstNameTextBox.Text))
            {
                // Required fields are checked in order (first name, phone, address); the first
                // blank one stops the method with a warning and nothing is written.
                MessageBox.Show("Поле 'Имя' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(ClientPhoneTextBox.Text))
            {
                MessageBox.Show("Поле 'Телефон' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(ClientAddressTextBox.Text))
            {
                MessageBox.Show("Поле 'Адрес' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    await connection.OpenAsync();
                    // Last name, email and delivery address are optional and stored as NULL when
                    // blank, which the loader turns back into null, null and "".
                    string query = @"INSERT INTO Clients (FirstName, LastName, Phone, Email, Address, DeliveryAddress) VALUES ($FirstName, $LastName, $Phone, $Email, $Address, $DeliveryAddress)";
                    using var command = connection.CreateCommand();
                    command.CommandText = query;
                    command.Parameters.AddWithValue("$FirstName", ClientFirstNameTextBox.Text);
                    command.Parameters.AddWithValue("$LastName", string.IsNullOrWhiteSpace(ClientLastNameTextBox.Text) ? (object)DBNull.Value : ClientLastNameTextBox.Text);
                    command.Parameters.AddWithValue("$Phone", ClientPhoneTextBox.Text);
                    command.Parameters.AddWithValue("$Email", string.IsNullOrWhiteSpace(ClientEmailTextBox.Text) ? (object)DBNull.Value : ClientEmailTextBox.Text);
                    command.Parameters.AddWithValue("$Address", ClientAddressTextBox.Text);
                    command.Parameters.AddWithValue("$DeliveryAddress", string.IsNullOrWhiteSpace(ClientDeliveryAddressTextBox.Text) ? (object)DBNull.Value : ClientDeliveryAddressTextBox.Text);
                    await command.ExecuteNonQueryAsync();
                }

                // Сообщение в лог
                string fullName = (ClientFirstNameTextBox.Text + " " + (string.IsNullOrWhiteSpace(ClientLastNameTextBox.Text) ? "" : ClientLastNameTextBox.Text)).Trim();
                string timestamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                AppendSystemMessage($"[{timestamp}] Клиент {fullName} добавлен в базу данных магазина.");
                // Reloading clears clientList and the picker's selection; setting index 0 then
                // raises ClientComboBox_SelectionChanged, which empties the text boxes and logs
                // "Клиент не выбран." after the line above.
                await LoadClientsForComboAsync();
                ClientComboBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при добавлении клиента: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Inserts an organization; eight fields are required and checked in order, and only the
        /// delivery address may be left blank.
        /// </summary>
        private async void AddOrgButton_Click(object sender, RoutedEventArgs e)
        {
            // Валидация всех обязательных полей
            if (string.IsNullOrWhiteSpace(OrgNameTextBox.Text))
            {
                MessageBox.Show("Поле 'Название' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(OrgAddressTextBox.Text))
            {
                MessageBox.Show("Поле 'Адрес' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(OrgINNTextBox.Text))
            {
                MessageBox.Show("Поле 'ИНН/БИН' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(OrgAccountNumberTextBox.Text))
            {
                MessageBox.Show("Поле 'Р/С' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(OrgBankTextBox.Text))
            {
                MessageBox.Show("Поле 'Банк' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(OrgPhoneTextBox.Text))
            {
                MessageBox.Show("Поле 'Телефон' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(OrgEmailTextBox.Text))
            {
                MessageBox.Show("Поле 'Email' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(OrgContactPersonTextBox.Text))
            {
                MessageBox.Show("Поле 'Контактное лицо' обязательно для заполнения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    await connection.OpenAsync();
                    string query = @"INSERT INTO Organizations (Name, Address, INN, AccountNumber, Bank, Phone, Email, ContactPerson, DeliveryAddress) VALUES ($Name, $Address, $INN, $AccountNumber, $Bank, $Phone, $Email, $ContactPerson, $DeliveryAddress)";
                    using var command = connection.CreateCommand();
                    command.CommandText = query;
                    command.Parameters.AddWithValue("$Name", OrgNameTextBox.Text);
                    command.Parameters.AddWithValue("$Address", OrgAddressTextBox.Text);
                    command.Parameters.AddWithValue("$INN", OrgINNTextBox.Text);
                    command.Parameters.AddWithValue("$AccountNumber", OrgAccountNumberTextBox.Text);
                    command.Parameters.AddWithValue("$Bank", OrgBankTextBox.Text);
                    command.Parameters.AddWithValue("$Phone", OrgPhoneTextBox.Text);
                    command.Parameters.AddWithValue("$Email", OrgEmailTextBox.Text);
                    command.Parameters.AddWithValue("$ContactPerson", OrgContactPersonTextBox.Text);
                    command.Parameters.AddWithValue("$DeliveryAddress", string.IsNullOrWhiteSpace(OrgDeliveryAddressTextBox.Text) ? (object)DBNull.Value : OrgDeliveryAddressTextBox.Text);
                    await command.ExecuteNonQueryAsync();
                }

                // The trimmed name is used only for the log; the stored Name keeps any spaces the
                // user typed.
                string orgName = OrgNameTextBox.Text.Trim();
                string timestamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                AppendSystemMessage($"[{timestamp}] Компания {orgName} добавлена в базу данных магазина.");
                // As with clients, the reload plus index 0 resets the form through
                // OrgComboBox_SelectionChanged and adds "Организация не выбрана." to the log.
                await LoadOrganizationsForComboAsync();
                OrgComboBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при добавлении организации: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the whole log from the text box on each call. RemoveEmptyEntries drops blank
        /// lines, so a message holding "\n" counts as several lines. Example: with 50 lines stored,
        /// adding one gives 51 and Skip(1) keeps the newest 50.
        /// </summary>
        private void AppendSystemMessage(string message)
        {
            var lines = SystemMessagesBox.Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            lines.Add(message);
            if (lines.Count > MaxMessageLines)
            {
                lines = lines.Skip(lines.Count - MaxMessageLines).ToList();
            }
            SystemMessagesBox.Text = string.Join("\n", lines);
            // Keeps the newest message in view after the text is replaced.
            SystemMessagesBox.ScrollToEnd();
        }

        // Обработчик кнопки "Фильтр"
        private void FilterProducts_Click(object sender, RoutedEventArgs e)
        {
            // Removes grid rows whose quantity is empty and reports how many went.
            int initialCount = products.Count;
            // The ToList snapshot is needed: removing from products while enumerating the Where
            // over it would throw, because the collection changed during enumeration. Each Remove
            // raises CollectionChanged, which already recalculates the total.
            foreach (var product in products.Where(p => p.Quantity == null).ToList())
            {
                products.Remove(product);
            }
            // Example: 5 rows before and 3 after means 2 removed; 0 selects the "no empty rows"
            // message.
            int removedCount = initialCount - products.Count;
            UpdateGrandTotal();
            if (products.Count == 0)
            {
                ProductsDataGrid.SelectedItem = null;
                ClearProductInfo();
            }
            string timestamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
            AppendSystemMessage(removedCount > 0 ? $"[{timestamp}] Удалено {removedCount} строк с пустым количеством." : $"[{timestamp}] Нет строк с пустым количеством.");
        }

        // Склад
        private async Task CheckStockOnLoadAsync()
        {
            // Recounts products at or below their minimum stock, rebuilds lowStockItems and
            // updates the Sklad summary, showing the progress bar while it runs.
            try
            {
                StockProgressBar.Visibility = Visibility.Visible;
                lowStockItems.Clear();

                using (var conn = new SqliteConnection(App.ConnectionString))
                {
                    await conn.OpenAsync();

                    // Получаем все товары из таблицы Stock
                    string query = "SELECT Property2, Property6, Property1, Property16 FROM Stock";
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                string productName = reader.IsDBNull(0) ? "Неизвестный товар" : reader.GetString(0);
                                string article = reader.IsDBNull(1) ? "Без артикула" : reader.GetString(1);
                                // NULL stock or minimum is read as 0, so a row with both NULL
                                // counts as low (0 <= 0).
                                int currentStock = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                                int minStock = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);

                                // Проверяем, не опустился ли текущий остаток до минимального запаса
                                if (currentStock <= minStock)
                                {
                                    // Equality counts as low: stock 5 with minimum 5 is listed,
                                    // stock 6 with minimum 5 is not.
                                    lowStockItems.Add(new LowStockItem
                                    {
                                        ProductName = productName,
                                        Article = article,
                                        CurrentStock = currentStock,
                                        MinStock = minStock
                                    });
                                }
                            }
                        }
                    }
                }

                // Обновляем TextBlock
                Dispatcher.Invoke(() =>
                {
                    // Called from the UI thread, Dispatcher.Invoke runs the delegate at once. The
                    // summary states the count of low items, e.g. 3 items give "На складе 3 товара
                    // заканчивается."
                    Sklad.Text = lowStockItems.Any() ? $"На складе {lowStockItems.Count} товара заканчивается." : "На складе нет товаров с низким запасом.";
                    StockProgressBar.Visibility = Visibility.Collapsed;
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    // The bar is hidden on failure too; lowStockItems may still hold the items
                    // read before the error.
                    StockProgressBar.Visibility = Visibility.Collapsed;
                    MessageBox.Show($"Ошибка при проверке состояния склада: {ex.Message}", "Ошибка");
                });
            }
        }
        /// <summary>
        /// Shows lowStockItems in a code-built modal window with one wrapped text line per item.
        /// </summary>
        private void ShowLowStockDetails_Click(object sender, RoutedEventArgs e)
        {
            var detailsWindow = new Window
            {
                Title = "Товары с низким запасом",
                Width = 600,
                Height = 400,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(10)
            };

            // The list is bound to the page's own collection, so it shows whatever
            // CheckStockOnLoadAsync last put there.
            var listBox = new ListBox
            {
                ItemsSource = lowStockItems,
                SelectionMode = SelectionMode.Single
            };

            // Шаблон для отображения DisplayText
            listBox.ItemTemplate = new DataTemplate
            {
                VisualTree = new FrameworkElementFactory(typeof(TextBlock))
            };
            // The template is built with FrameworkElementFactory: one TextBlock whose Text binds
            // to DisplayText of each LowStockItem.
            listBox.ItemTemplate.VisualTree.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("DisplayText"));
            listBox.ItemTemplate.VisualTree.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            listBox.ItemTemplate.VisualTree.SetValue(TextBlock.MarginProperty, new Thickness(0, 2, 0, 2));

            scrollViewer.Content = listBox;
            detailsWindow.Content = scrollViewer;
            // Modal, so the page stays blocked until this window closes.
            detailsWindow.ShowDialog();
        }

        private async void RefreshStock_Click(object sender, RoutedEventArgs e)
        {
            // Same routine as on load; the summary text and lowStockItems are replaced.
            await CheckStockOnLoadAsync();
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // Only the time is refreshed here, once per timer tick.
            TimeText.Text = DateTime.Now.ToString("HH:mm:ss");
        }

        /// <summary>
        /// The button path rejects empty input itself; after a search the box is cleared, which
        /// raises SearchTextBox_TextChanged.
        /// </summary>
        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            string searchText = SearchTextBox.Text.Trim();
            if (string.IsNullOrEmpty(searchText))
            {
                MessageBox.Show("Пожалуйста, введите артикул или наименование товара.", "Ошибка поиска");
                return;
            }
            await PerformSearchAsync(searchText);
            SearchTextBox.Clear();
        }

        private async void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The Enter path leaves the empty check to PerformSearchAsync, which shows the
                // same message.
                await PerformSearchAsync(SearchTextBox.Text.Trim());
                SearchTextBox.Clear();
            }
        }

        /// <summary>
        /// Looks products up through Models.DatabasePrices and merges each result into the grid by
        /// Article, then shows the last result in the info panel.
        /// </summary>
        private async Task PerformSearchAsync(string searchText)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                MessageBox.Show("Пожалуйста, введите артикул или наименование товара.", "Ошибка поиска");
                return;
            }

            try
            {
                var productSales = await Models.DatabasePrices.SearchProductsAsync(searchText);
                if (productSales.Any())
                {
                    // Обработка всех найденных товаров
                    foreach (var product in productSales)
                    {
                        // Matching is by Article only. Example: a row already holding 2 goes to 3;
                        // a row whose quantity was cleared (null) becomes 1.
                        var existingProduct = products.FirstOrDefault(p => p.Article == product.Article);
                        if (existingProduct != null)
                        {
                            existingProduct.Quantity = (existingProduct.Quantity ?? 0) + 1; // Увеличиваем количество
                        }
                        else
                        {
                            // A new row starts at 1. Adding raises CollectionChanged and
                            // recalculates the total; subscribing afterwards lets later Total
                            // changes of this row recalculate it as well.
                            product.Quantity = 1; // Начальное количество
                            products.Add(product); // Добавляем новый товар
                            product.PropertyChanged += Product_PropertyChanged; // Подписываемся на изменения
                        }
                    }

                    // Обновляем информацию о последнем найденном товаре
                    UpdateProductInfo(productSales.Last());
                }
                else
                {
                    // An empty result leaves the grid as it is; the info panel is cleared only
                    // when the grid has no rows.
                    MessageBox.Show("Товары с таким артикулом или наименованием не найдены.", "Результат поиска");
                    if (products.Count == 0) // Очищаем информацию, если продуктов нет
                    {
                        ProductsDataGrid.SelectedItem = null;
                        ClearProductInfo();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure of the lookup only shows a message; the grid keeps its rows.
                MessageBox.Show("Произошла ошибка: " + ex.Message, "Ошибка");
            }
        }

        // Обработчик изменения коллекции товаров
        private void Products_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Fires on Add, Remove and Clear alike, so searching, filtering and resetting after a
            // sale all keep TotalSumText in step.
            UpdateGrandTotal();
            if (products.Count == 0)
            {
                ProductsDataGrid.SelectedItem = null;
                ClearProductInfo();
            }
        }

        // Обработчик изменения свойств товаров
        private void Product_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Пересчитываем итоговую сумму только если изменилось свойство Total
            if (e.PropertyName == nameof(Models.Product.Total))
            {
                // Other property changes, such as Quantity on its own, are ignored here; the total
                // follows once the product reports a change of Total.
                UpdateGrandTotal();
            }
        }

        // Метод для обновления итоговой суммы (только для действительных товаров)
        private void UpdateGrandTotal()
        {
            // Rows with a null quantity are skipped. Example: totals 380 and 120.5 sum to 500.5,
            // shown as "500,50". Sell_Click and Preorder_Click read this text back with the same
            // culture to get the sum they charge, so this formatting is part of that path.
            decimal grandTotal = products.Where(p => p.Quantity != null).Sum(p => p.Total);
            TotalSumText.Text = grandTotal.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
        }

        // Обработчик выбора товара в таблице
        private void ProductsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselecting, or selecting something that is not a product, leaves the info panel
            // unchanged.
            if (ProductsDataGrid.SelectedItem is Models.Product selectedProduct)
            {
                UpdateProductInfo(selectedProduct);
            }
        }

        // Обработчик редактирования DataGrid
        private void ProductsDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Columns are told apart by header text, so renaming "Кол-во" or "Скидка %" in XAML
            // turns these checks off.
            if (e.EditAction == DataGridEditAction.Commit && e.Column.Header.ToString() == "Кол-во")
            {
                // Проверяем, является ли редактируемое значение корректным
                if (e.EditingElement is TextBox textBox && !string.IsNullOrWhiteSpace(textBox.Text) && int.TryParse(textBox.Text, out int quantity) && quantity < 0)
                {
                    MessageBox.Show("Количество не может быть отрицательным.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Cancelling keeps the cell in edit mode with the rejected text, so the user
                    // must correct it.
                    e.Cancel = true; // Отменяем редактирование
                    return;
                }
                UpdateGrandTotal(); // Пересчитываем общую сумму при изменении количества
            }
            else if (e.EditAction == DataGridEditAction.Commit && e.Column.Header.ToString() == "Скидка %")
            {
                // Parsed with ru-RU, so "5,5" reads as 5.5; as with quantity, only negative values
                // are refused.
                if (e.EditingElement is TextBox textBox && !string.IsNullOrWhiteSpace(textBox.Text) && decimal.TryParse(textBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), out decimal discount) && discount < 0)
                {
                    MessageBox.Show("Скидка не может быть отрицательной.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    e.Cancel = true; // Отменяем редактирование
                    return;
                }
                UpdateGrandTotal(); // Пересчитываем общую сумму при изменении скидки
            }
        }

        // Метод для обновления информации о товаре
        private void UpdateProductInfo(Models.Product product)
        {
            // Price is shown in ru-RU N2 format; the other fields are copied as they are, with
            // null shown as empty.
            ProductNameBox.Text = product.Name ?? string.Empty;
            ProductPriceBox.Text = product.Price.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
            ProductUnitBox.Text = product.Unit ?? string.Empty;
            ProductMakerBox.Text = product.Manufacturer ?? string.Empty;
            ProductDescBox.Text = product.Application ?? string.Empty;
            ProductArtBox.Text = product.Article ?? string.Empty;
            ProductColorBox.Text = product.Color ?? string.Empty;
            ProductStockBox.Text = product.Stock ?? string.Empty;
            ProductSizeBox.Text = product.Size ?? string.Empty;
        }

        private void ClearProductInfo()
        {
            // Empties every info box; called when the grid becomes empty or a sale is finished.
            ProductNameBox.Text = string.Empty;
            ProductPriceBox.Text = string.Empty;
            ProductUnitBox.Text = string.Empty;
            ProductMakerBox.Text = string.Empty;
            ProductDescBox.Text = string.Empty;
            ProductArtBox.Text = string.Empty;
            ProductColorBox.Text = string.Empty;
            ProductStockBox.Text = string.Empty;
            ProductSizeBox.Text = string.Empty;
        }

        // Метод для очистки полей клиента
        private void ClearClientFields()
        {
            // Selecting the placeholder raises ClientComboBox_SelectionChanged when the index
            // actually changes, which clears the same boxes and logs "Клиент не выбран."
            ClientComboBox.SelectedIndex = 0; // Возвращаем к пустому элементу
            ClientFirstNameTextBox.Text = "";
            ClientLastNameTextBox.Text = "";
            ClientPhoneTextBox.Text = "";
            ClientEmailTextBox.Text = "";
            ClientAddressTextBox.Text = "";
            ClientDeliveryAddressTextBox.Text = "";
        }

        // Метод для очистки полей организации
        private void ClearOrganizationFields()
        {
            // Same as ClearClientFields: the placeholder selection triggers
            // OrgComboBox_SelectionChanged and its log line.
            OrgComboBox.SelectedIndex = 0;  // Возвращаем к пустому элементу
            OrgNameTextBox.Text = "";
            OrgAddressTextBox.Text = "";
            OrgINNTextBox.Text = "";
            OrgAccountNumberTextBox.Text = "";
            OrgBankTextBox.Text = "";
            OrgPhoneTextBox.Text = "";
            OrgEmailTextBox.Text = "";
            OrgContactPersonTextBox.Text = "";
            OrgDeliveryAddressTextBox.Text = "";
        }




        // Обработчик кнопки "В долг"
        private async void SellDebt_Click(object sender, RoutedEventArgs e)
        {
            // Records the grid as a debt (or a delivery on credit) in Debts and lowers Stock, all
            // in one transaction. The grid must be non-empty and every row needs a quantity.
            if (!(ProductsDataGrid.ItemsSource is ObservableCollection<Models.Product> productsList) || !productsList.Any())
            {
                MessageBox.Show("Нет товаров для добавления в долг.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The first row without a quantity stops the whole operation; the filter button
            // removes such rows.
            var productWithoutQuantity = productsList.FirstOrDefault(p => p.Quantity == null);
            if (productWithoutQuantity != null)
            {
                string productName = string.IsNullOrEmpty(productWithoutQuantity.Name) ? "Неизвестный товар" : productWithoutQuantity.Name;
                MessageBox.Show($"Укажите количество для товара {productName} или отфильтруйте список.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Client selectedClient = null;
            Organization selectedOrg = null;
            // Id != 0 excludes the placeholder entries.
            bool isClientSelected = ClientComboBox.SelectedItem is Client clientItem && clientItem.Id != 0;
            bool isOrgSelected = OrgComboBox.SelectedItem is Organization orgItem && orgItem.Id != 0;
            if (isClientSelected)
                selectedClient = ClientComboBox.SelectedItem as Client;
            if (isOrgSelected)
                selectedOrg = OrgComboBox.SelectedItem as Organization;

            if (!isClientSelected && !isOrgSelected)
            {
                // Unlike a cash sale, a debt always needs a named buyer, pickup or delivery.
                MessageBox.Show("Выберите клиента или организацию для оформления задолженности.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When both a client and an organization are chosen, the client's FullName and Phone
            // are used and the organization is ignored.
            string clientName = !isClientSelected ? selectedOrg?.Name : selectedClient?.FullName;
            string clientPhone = !isClientSelected ? selectedOrg?.Phone : selectedClient?.Phone;
            // The delivery address comes from the text box, not the stored record, so edits typed
            // there are saved; with pickup it is "" and is later stored as NULL.
            string deliveryAddress = DeliveryRadioButton.IsChecked == true
                ? (isClientSelected ? ClientDeliveryAddressTextBox.Text : OrgDeliveryAddressTextBox.Text)
                : "";

            if (string.IsNullOrWhiteSpace(clientName))
            {
                // Catches a chosen record whose stored name or phone is blank; the values come
                // from the record, not the text boxes.
                MessageBox.Show("Поле 'Имя' или 'Название' обязательно для заполнения.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(clientPhone))
            {
                MessageBox.Show("Поле 'Телефон' обязательно для заполнения.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (DeliveryRadioButton.IsChecked == true)
            {
                if (string.IsNullOrWhiteSpace(isClientSelected ? ClientDeliveryAddressTextBox.Text : OrgDeliveryAddressTextBox.Text))
                {
                    MessageBox.Show("Поле 'Адрес доставки' обязательно для заполнения при выборе доставки.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            try
            {
                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    await connection.OpenAsync();
                    // Stock read, stock update and Debts insert share this transaction, so either
                    // all of them take effect or none does.
                    using var transaction = connection.BeginTransaction();
                    try
                    {
                        int totalQuantity = 0;
                        decimal totalAmount = 0;
                        // Taken from the cached counter before any write; every row of this debt
                        // gets the same number.
                        int currentSalesN = lastSaleNumber + 1;
                        var updates = new List<(string Article, int NewStock)>();
                        var soldProducts = new List<Debt>();

                        // Предварительные запросы к Stock
                        var articles = productsList.Select(p => p.Article).Distinct().ToList();
                        // One placeholder per distinct article, e.g. three articles give
                        // "$Article0,$Article1,$Article2".
                        string articlesIn = string.Join(",", articles.Select((_, i) => $"$Article{i}"));
                        // Positional columns as the tuple below reads them: 0 stock quantity, 1
                        // product name, 2 size, 3 manufacturer, 4 article (the key), 5 unit, 6
                        // color, 7 purchase price, 8 sale price.
                        string stockQuery = $"SELECT Property1, Property2, Property3, Property4, Property6, Property7, Property8, Property12, Property14 FROM Stock WHERE Property6 IN ({articlesIn})";
                        var stockData = new Dictionary<string, (int Quantity, string Product, string Size, string Manufacturer, string Unit, string Color, decimal PurchasePrice, decimal SalePrice)>();
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = stockQuery;
                            for (int i = 0; i < articles.Count; i++)
                                cmd.Parameters.AddWithValue($"$Article{i}", articles[i]);
                            using var reader = await cmd.ExecuteReaderAsync();
                            while (await reader.ReadAsync())
                            {
                                // Keyed by the exact article text; if Stock held two rows with the
                                // same article, the later row would overwrite the earlier one.
                                string article = reader.GetString(4);
                                stockData[article] = (
                                    reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                                    reader.IsDBNull(2) ? "" : reader.GetString(2),
                                    reader.IsDBNull(3) ? "" : reader.GetString(3),
                                    reader.IsDBNull(5) ? "" : reader.GetString(5),
                                    reader.IsDBNull(6) ? "" : reader.GetString(6),
                                    ReadStockPrice(reader, 7),
                                    ReadStockPrice(reader, 8)
                                );
                            }
                        }

                        // Формируем soldProducts по артикулу
                        foreach (var product in productsList)
                        {
                            // A grid article absent from Stock rolls everything back and returns
                            // before anything is written.
                            if (!stockData.TryGetValue(product.Article, out var stockInfo))
                            {
                                MessageBox.Show($"Товар с артикулом {product.Article} не найден в базе данных.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                                transaction.Rollback();
                                return;
                            }
                            // Example: 3 in stock against 5 requested stops the sale and reports 3
                            // available.
                            if (stockInfo.Quantity < product.Quantity)
                            {
                                MessageBox.Show($"Недостаточно товара {stockInfo.Product} на складе. Доступно: {stockInfo.Quantity}.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                                transaction.Rollback();
                                return;
                            }
                            // Example: 10 in stock, 4 sold, so the new stock is 6.
                            int newStock = stockInfo.Quantity - (product.Quantity ?? 0);
                            updates.Add((product.Article, newStock));
                            // Margin is a percent of the sale price, rounded to 2 places. Example:
                            // sale 200, purchase 150 gives 50 / 200 * 100 = 25.00; a sale price of
                            // 0 gives 0 instead of dividing by zero.
                            decimal margin = stockInfo.SalePrice > 0 ? Math.Round((stockInfo.SalePrice - stockInfo.PurchasePrice) / stockInfo.SalePrice * 100, 2) : 0;
                            // Example: line total 380, purchase price 150, quantity 2 gives 380 -
                            // 300 = 80.
                            decimal profit = product.Total - (stockInfo.PurchasePrice * (product.Quantity ?? 0));

                            // Расчёт суммы скидки по позиции
                            decimal lineDiscount = product.Discount > 0 ? (stockInfo.SalePrice * product.Discount / 100) * (product.Quantity ?? 1) : 0;

                            // Расчёт наценки (разница между розничной ценой и ценой закупки)
                            decimal markupPerUnit = stockInfo.SalePrice - stockInfo.PurchasePrice; // Наценка

                            // Markdown for this record is the line discount computed above: sale
                            // price 200, discount 5 % and quantity 2 give 200 * 5 / 100 * 2 = 20.
                            // Status is "Доставка" when delivery is chosen, otherwise "В долг".
                            var debtRecord = new Debt
                            {
                                SalesN = currentSalesN,
                                Client = clientName,
                                SaleDate = DateTime.Now.Date,
                                SaleTime = DateTime.Now.TimeOfDay,
                                Status = DeliveryRadioButton.IsChecked == true ? "Доставка" : "В долг",
                                Article = product.Article,
                                Product = stockInfo.Product,
                                Size = stockInfo.Size,
                                Manufacturer = stockInfo.Manufacturer,
                                Color = stockInfo.Color,
                                Unit = stockInfo.Unit,
                                Quantity = product.Quantity ?? 0,
                                Price = stockInfo.SalePrice,
                                DiscountPercent = product.Discount, // Процент скидки из ProductsDataGrid
                                Markdown = lineDiscount, // Скидка
                                Markup = markupPerUnit, // Наценка
                                TotalAmount = product.Total,
                                PurchasePrice = stockInfo.PurchasePrice, // Закупочная цена
                                Margin = margin,
                                Profit = profit,
                                SaleMonth = DateTime.Now.Month,
                                SaleYear = DateTime.Now.Year,
                                User = _currentUser,
                                DeliveryAddress = string.IsNullOrWhiteSpace(deliveryAddress) ? null : deliveryAddress,
                                ClientName = clientName,
                                ClientPhoneNumber = clientPhone
                            };
                            // Running totals feed only the final log message.
                            soldProducts.Add(debtRecord);
                            totalQuantity += product.Quantity ?? 0;
                            totalAmount += product.Total;
                        }

                        // Обновляем склад
                        if (updates.Any())
                        {
                            // One UPDATE covers all articles. For two it reads "CASE Property6
                            // WHEN $Article0 THEN $NewStock0 WHEN $Article1 THEN $NewStock1 END
                            // WHERE Property6 IN ($Article0,$Article1)"; the WHERE keeps other
                            // Stock rows out of the CASE.
                            var sbUpdate = new System.Text.StringBuilder("UPDATE Stock SET Property1 = CASE Property6 ");
                            for (int i = 0; i < updates.Count; i++)
                            {
                                sbUpdate.Append($"WHEN $Article{i} THEN $NewStock{i} ");
                            }
                            sbUpdate.Append($"END WHERE Property6 IN ({articlesIn})");
                            using var cmd = connection.CreateCommand();
                            cmd.Transaction = transaction;
                            cmd.CommandText = sbUpdate.ToString();
                            for (int i = 0; i < updates.Count; i++)
                            {
                                cmd.Parameters.AddWithValue($"$NewStock{i}", updates[i].NewStock);
                                // These $Article{i} values, bound from updates, serve both the
                                // WHEN branches and the IN list built from the distinct articles,
                                // so both lists must line up index by index; they do when each
                                // article occurs once in the grid, which PerformSearchAsync keeps
                                // by merging repeats.
                                cmd.Parameters.AddWithValue($"$Article{i}", updates[i].Article);
                            }
                            await cmd.ExecuteNonQueryAsync();
                        }

                        // Формируем множественную вставку для Debts
                        if (soldProducts.Any())
                        {
                            // One multi-row INSERT with a VALUES tuple per record; every parameter
                            // name carries the row index, e.g. $SalesN0 and $SalesN1 for two rows.
                            var sb = new System.Text.StringBuilder("INSERT INTO Debts (SalesN, Client, SaleDate, SaleTime, Status, Article, Product, Size, Manufacturer, Color, Unit, Quantity, Price, DiscountPercent, Markdown, Markup, TotalAmount, PurchasePrice, Margin, Profit, SaleMonth, SaleYear, User, DeliveryAddress, ClientName, ClientPhoneNumber) VALUES ");
                            var debtValues = new List<string>();
                            using (var cmd = connection.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                for (int i = 0; i < soldProducts.Count; i++)
                                {
                                    debtValues.Add($"($SalesN{i}, $Client{i}, $SaleDate{i}, $SaleTime{i}, $Status{i}, $Article{i}, $Product{i}, $size{i}, $manufacturer{i}, $color{i}, $unit{i}, $Quantity{i}, $Price{i}, $DiscountPercent{i}, $Markdown{i}, $Markup{i}, $TotalAmount{i}, $PurchasePrice{i}, $Margin{i}, $Profit{i}, $SaleMonth{i}, $SaleYear{i}, $User{i}, $DeliveryAddress{i}, $ClientName{i}, $ClientPhoneNumber{i})");
                                    var debtItem = soldProducts[i];
                                    cmd.Parameters.AddWithValue($"$SalesN{i}", debtItem.SalesN);
                                    // Text fields that are null go in as DBNull.Value, since
                                    // AddWithValue needs a non-null object.
                                    cmd.Parameters.AddWithValue($"$Client{i}", debtItem.Client ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$SaleDate{i}", debtItem.SaleDate);
                                    cmd.Parameters.AddWithValue($"$SaleTime{i}", debtItem.SaleTime);
                                    cmd.Parameters.AddWithValue($"$Status{i}", debtItem.Status);
                                    cmd.Parameters.AddWithValue($"$Article{i}", debtItem.Article ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$Product{i}", debtItem.Product ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$size{i}", debtItem.Size ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$manufacturer{i}", debtItem.Manufacturer ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$color{i}", debtItem.Color ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$unit{i}", debtItem.Unit ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$Quantity{i}", debtItem.Quantity);
                                    cmd.Parameters.AddWithValue($"$Price{i}", debtItem.Price);
                                    cmd.Parameters.AddWithValue($"$DiscountPercent{i}", debtItem.DiscountPercent);
                                    cmd.Parameters.AddWithValue($"$Markdown{i}", debtItem.Markdown);
                                    cmd.Parameters.AddWithValue($"$Markup{i}", debtItem.Markup);
                                    cmd.Parameters.AddWithValue($"$TotalAmount{i}", debtItem.TotalAmount);
                                    cmd.Parameters.AddWithValue($"$PurchasePrice{i}", debtItem.PurchasePrice);
                                    cmd.Parameters.AddWithValue($"$Margin{i}", debtItem.Margin);
                                    cmd.Parameters.AddWithValue($"$Profit{i}", debtItem.Profit);
                                    cmd.Parameters.AddWithValue($"$SaleMonth{i}", debtItem.SaleMonth);
                                    cmd.Parameters.AddWithValue($"$SaleYear{i}", debtItem.SaleYear);
                                    cmd.Parameters.AddWithValue($"$User{i}", debtItem.User ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$DeliveryAddress{i}", debtItem.DeliveryAddress ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$ClientName{i}", debtItem.ClientName ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$ClientPhoneNumber{i}", debtItem.ClientPhoneNumber ?? (object)DBNull.Value);
                                }
                                // Concatenating the StringBuilder with a string calls its
                                // ToString, giving the header followed by the comma-joined tuples.
                                cmd.CommandText = sb + string.Join(",", debtValues);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }

                        // Обновляем lastSaleNumber на currentSalesN
                        lastSaleNumber = currentSalesN;
                        // After commit the counter is re-read from the database, the lists are
                        // refreshed and the form is reset.
                        transaction.Commit();

                        // Обновление данных страницы
                        await LoadLastSaleNumberAsync();
                        // Refreshes deliveries and preorders, then the low-stock summary, because
                        // stock just fell.
                        await LoadDeliveriesAsync();
                        await CheckStockOnLoadAsync();
                        products.Clear();
                        ClearProductInfo();
                        // Resetting both pickers adds their "not selected" log lines before the
                        // success message.
                        ClearClientFields();
                        ClearOrganizationFields();
                        UpdateGrandTotal();
                        string timestamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                        AppendSystemMessage($"[{timestamp}] Задолженность №{currentSalesN} на сумму {totalAmount:N2} успешно добавлена. Товаров: {totalQuantity}.");
                    }
                    catch
                    {
                        // Undoes any partial writes; the rethrow reaches the outer catch, which
                        // shows the error.
                        transaction.Rollback();
                        throw;
                    }
                }

                // Обновление страницы задолженностей
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    // If the debts page is currently shown, its filters are cleared and it reloads
                    // so the new record is visible; the static cache is cleared in either case.
                    if (mainWindow.MainContent.Content is DebtsPage debtsPage)
                    {
                        DebtsPage.ClearDebtsCache();
                        // Сброс всех фильтров для гарантированного показа новой записи
                        debtsPage.SearchText = "";
                        debtsPage.SelectedClient = null;
                        await debtsPage.RefreshDataAsync();
                    }
                    else
                    {
                        DebtsPage.ClearDebtsCache();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при добавлении задолженности: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        // Обработчик кнопки "Продать"
        private async void Sell_Click(object sender, RoutedEventArgs e)
        {
            // Takes cash for the grid after a confirmation window, then writes Sales and
            // Transactions rows and lowers Stock in one transaction.
            if (!(ProductsDataGrid.ItemsSource is ObservableCollection<Models.Product> productsList) || !productsList.Any())
            {
                MessageBox.Show("Нет товаров для продажи.", "Ошибка");
                return;
            }

            var productWithoutQuantity = productsList.FirstOrDefault(p => p.Quantity == null);
            if (productWithoutQuantity != null)
            {
                string productName = string.IsNullOrEmpty(productWithoutQuantity.Name) ? "Неизвестный товар" : productWithoutQuantity.Name;
                MessageBox.Show($"Укажите количество для товара {productName} или отфильтруйте список.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Client selectedClient = null;
            Organization selectedOrg = null;
            bool isClientSelected = ClientComboBox.SelectedItem is Client clientItem && clientItem.Id != 0;
            bool isOrgSelected = OrgComboBox.SelectedItem is Organization orgItem && orgItem.Id != 0;
            if (isClientSelected)
                selectedClient = ClientComboBox.SelectedItem as Client;
            if (isOrgSelected)
                selectedOrg = OrgComboBox.SelectedItem as Organization;

            // With pickup and no customer chosen these stay "", and the insert stores "" rather
            // than NULL.
            string clientName = "";
            string clientPhone = "";
            string deliveryAddress = "";

            if (DeliveryRadioButton.IsChecked == true)
            {
                if (!isClientSelected && !isOrgSelected)
                {
                    MessageBox.Show("Выберите клиента или организацию для доставки.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (isClientSelected)
                {
                    // The check reads the phone from the text box, but the stored phone comes from
                    // the selected record.
                    if (string.IsNullOrWhiteSpace(ClientDeliveryAddressTextBox.Text) || string.IsNullOrWhiteSpace(ClientPhoneTextBox.Text))
                    {
                        MessageBox.Show("Поля 'Адрес доставки' и 'Телефон' обязательны для доставки.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    clientName = selectedClient.FullName;
                    clientPhone = selectedClient.Phone;
                    deliveryAddress = ClientDeliveryAddressTextBox.Text;
                }
                else if (isOrgSelected)
                {
                    if (string.IsNullOrWhiteSpace(OrgDeliveryAddressTextBox.Text) || string.IsNullOrWhiteSpace(OrgPhoneTextBox.Text))
                    {
                        MessageBox.Show("Поля 'Адрес доставки' и 'Телефон' обязательны для доставки.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    clientName = selectedOrg.Name;
                    clientPhone = selectedOrg.Phone;
                    deliveryAddress = OrgDeliveryAddressTextBox.Text;
                }
            }
            else
            {
                // Для "Самовывоза" берём данные клиента/организации, но без адреса
                if (isClientSelected)
                {
                    clientName = selectedClient.FullName;
                    clientPhone = selectedClient.Phone;
                }
                else if (isOrgSelected)
                {
                    clientName = selectedOrg.Name;
                    clientPhone = selectedOrg.Phone;
                }
            }
            // The amount charged is parsed back from TotalSumText, so it equals the sum
            // UpdateGrandTotal last displayed.
            if (!decimal.TryParse(TotalSumText.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), out decimal totalSum))
            {
                MessageBox.Show("Не удалось определить итоговую сумму.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The confirmation window is built in code: three label/value rows (total, paid,
            // change) and a button row.
            var confirmationWindow = new Window
            {
                Title = "Подтверждение продажи",
                Width = 600,
                Height = 400,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize
            };

            var grid = new Grid { Margin = new Thickness(20) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Для кнопки
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int row = 0;
            grid.Children.Add(new TextBlock { Text = "ИТОГО:", FontWeight = FontWeights.Bold, FontSize = 20, Margin = new Thickness(0, 10, 10, 10) });
            // Children[^1] indexes from the end and so means the element just added.
            Grid.SetRow(grid.Children[^1], row);
            Grid.SetColumn(grid.Children[^1], 0);
            grid.Children.Add(new TextBlock { Text = totalSum.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")), FontSize = 20, Margin = new Thickness(10, 10, 0, 10) });
            // row++ follows the second cell, so both cells of a row share one index before it
            // moves on.
            Grid.SetRow(grid.Children[^1], row++);
            Grid.SetColumn(grid.Children[^1], 1);

            grid.Children.Add(new TextBlock { Text = "Внесено:", FontWeight = FontWeights.Bold, FontSize = 20, Margin = new Thickness(0, 10, 10, 10) });
            Grid.SetRow(grid.Children[^1], row);
            Grid.SetColumn(grid.Children[^1], 0);
            // Paid amount is typed here and parsed with ru-RU, so a comma is the decimal mark.
            var paidTextBox = new TextBox { FontSize = 20, Margin = new Thickness(10, 10, 0, 10), TextAlignment = TextAlignment.Right, Width = 150 };
            Grid.SetRow(paidTextBox, row++);
            Grid.SetColumn(paidTextBox, 1);
            grid.Children.Add(paidTextBox);

            grid.Children.Add(new TextBlock { Text = "Сдача:", FontWeight = FontWeights.Bold, FontSize = 20, Margin = new Thickness(0, 10, 10, 10) });
            Grid.SetRow(grid.Children[^1], row);
            Grid.SetColumn(grid.Children[^1], 0);
            var changeText = new TextBlock { Text = "0,00", FontSize = 20, Margin = new Thickness(10, 10, 0, 10) };
            Grid.SetRow(changeText, row++);
            Grid.SetColumn(changeText, 1);
            grid.Children.Add(changeText);

            // Контейнер для кнопок
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0)
            };
            var confirmButton = new Button
            {
                Content = "Подтвердить",
                Width = 150,
                Height = 60,
                FontSize = 18,
                Margin = new Thickness(0, 0, 10, 0),
                Background = Brushes.LightGreen,
                BorderBrush = Brushes.DarkGreen,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(10)
            };
            var cancelButton = new Button
            {
                Content = "Отмена",
                Width = 150,
                Height = 60,
                FontSize = 18,
                Padding = new Thickness(10)
            };
            buttonPanel.Children.Add(confirmButton);
            buttonPanel.Children.Add(cancelButton);
            Grid.SetRow(buttonPanel, row);
            Grid.SetColumn(buttonPanel, 1);
            grid.Children.Add(buttonPanel);
            confirmationWindow.Content = grid;

            // Recomputes change on every keystroke. Example: total 850, paid 1000 gives "150,00";
            // paid 800 gives "Недостаточно средств"; unparsable text shows "0,00".
            paidTextBox.TextChanged += (s, ev) =>
            {
                if (decimal.TryParse(paidTextBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), out decimal paid))
                    changeText.Text = paid - totalSum >= 0 ? (paid - totalSum).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) : "Недостаточно средств";
                else
                    changeText.Text = "0,00";
            };

            // All database work happens only after the cashier confirms the payment.
            confirmButton.Click += async (s, ev) =>
            {
                if (!decimal.TryParse(paidTextBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), out decimal paidAmount) || paidAmount < totalSum)
                {
                    MessageBox.Show(paidAmount < totalSum ? "Внесенная сумма меньше итоговой суммы." : "Введите корректную сумму в поле 'Внесено'.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                try
                {
                    using var connection = new SqliteConnection(App.ConnectionString);
                    await connection.OpenAsync();
                    // Stock read, stock update, Sales insert and Transactions insert share this
                    // one transaction.
                    using var transaction = connection.BeginTransaction();
                    try
                    {
                        var updates = new List<(string Article, int NewStock)>();
                        var soldProducts = new List<(Models.Product Product, int StockQuantity, string ProductName, string Size, string Manufacturer, string Unit, string Color, decimal PurchasePrice, decimal SalePrice)>();

                        // Предварительные запросы к Stock
                        var articles = productsList.Select(p => p.Article).Distinct().ToList();
                        string articlesIn = string.Join(",", articles.Select((_, i) => $"$Article{i}"));
                        string stockQuery = $"SELECT Property1, Property2, Property3, Property4, Property6, Property7, Property8, Property12, Property14 FROM Stock WHERE Property6 IN ({articlesIn})";
                        var stockData = new Dictionary<string, (int Quantity, string Product, string Size, string Manufacturer, string Unit, string Color, decimal PurchasePrice, decimal SalePrice)>();
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = stockQuery;
                            for (int i = 0; i < articles.Count; i++)
                                cmd.Parameters.AddWithValue($"$Article{i}", articles[i]);
                            using var reader = await cmd.ExecuteReaderAsync();
                            while (await reader.ReadAsync())
                            {
                                // Here a NULL product name becomes "Неизвестный товар", unlike
                                // SellDebt_Click, which uses "".
                                string article = reader.GetString(4);
                                stockData[article] = (
                                    reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                                    reader.IsDBNull(1) ? "Неизвестный товар" : reader.GetString(1),
                                    reader.IsDBNull(2) ? "" : reader.GetString(2),
                                    reader.IsDBNull(3) ? "" : reader.GetString(3),
                                    reader.IsDBNull(5) ? "" : reader.GetString(5),
                                    reader.IsDBNull(6) ? "" : reader.GetString(6),
                                    ReadStockPrice(reader, 7),
                                    ReadStockPrice(reader, 8)
                                );
                            }
                        }

                        // Формируем soldProducts по артикулу
                        foreach (var product in productsList)
                        {
                            if (!stockData.TryGetValue(product.Article, out var stockInfo))
                            {
                                MessageBox.Show($"Товар с артикулом {product.Article} не найден в базе данных.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                                transaction.Rollback();
                                return;
                            }
                            // Same rule as for debts: stock below the requested quantity rolls
                            // back and returns with the confirmation window still open.
                            if (stockInfo.Quantity < product.Quantity)
                            {
                                MessageBox.Show($"Недостаточно товара {stockInfo.Product} на складе. Доступно: {stockInfo.Quantity}.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                                transaction.Rollback();
                                return;
                            }
                            int newStock = stockInfo.Quantity - (product.Quantity ?? 0);
                            updates.Add((product.Article, newStock));
                            // The tuple keeps the grid row with its Stock data so the insert loops
                            // below need no second lookup.
                            soldProducts.Add((product, stockInfo.Quantity, stockInfo.Product, stockInfo.Size, stockInfo.Manufacturer, stockInfo.Unit, stockInfo.Color, stockInfo.PurchasePrice, stockInfo.SalePrice));
                        }

                        // A delivery is stored as "Доставка", which makes it appear in
                        // LoadDeliveriesAsync until CompleteDelivery_Click changes it; otherwise
                        // "Completed".
                        string status = DeliveryRadioButton.IsChecked == true ? "Доставка" : "Completed";
                        // Same numbering rule as the other save paths: cached counter plus one for
                        // every row.
                        int currentSalesN = lastSaleNumber + 1;

                        // Обновляем склад
                        if (updates.Any())
                        {
                            // Same CASE-based stock update as in SellDebt_Click, with the same
                            // index pairing of articles and parameters.
                            var sbUpdateStock = new System.Text.StringBuilder("UPDATE Stock SET Property1 = CASE Property6 ");
                            for (int i = 0; i < updates.Count; i++)
                            {
                                sbUpdateStock.Append($"WHEN $Article{i} THEN $NewStock{i} ");
                            }
                            sbUpdateStock.Append($"END WHERE Property6 IN ({articlesIn})");
                            using var cmd = connection.CreateCommand();
                            cmd.Transaction = transaction;
                            cmd.CommandText = sbUpdateStock.ToString();
                            for (int i = 0; i < updates.Count; i++)
                            {
                                cmd.Parameters.AddWithValue($"$NewStock{i}", updates[i].NewStock);
                                cmd.Parameters.AddWithValue($"$Article{i}", updates[i].Article);
                            }
                            await cmd.ExecuteNonQueryAsync();
                        }

                        // Формируем множественную вставку для Sales
                        if (soldProducts.Any())
                        {
                            // Like the Debts insert but without Markdown and Markup; the price
                            // stored is the Stock sale price, not the grid price.
                            var sbSales = new System.Text.StringBuilder("INSERT INTO Sales (SalesN, Client, SaleDate, SaleTime, Status, Article, Product, Size, Manufacturer, Color, Unit, Quantity, Price, DiscountPercent, TotalAmount, PurchasePrice, Margin, Profit, SaleMonth, SaleYear, User, DeliveryAddress, ClientName, ClientPhoneNumber) VALUES ");
                            var salesValues = new List<string>();
                            using (var cmd = connection.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                for (int i = 0; i < soldProducts.Count; i++)
                                {
                                    salesValues.Add($"($SalesN{i}, $Client{i}, $SaleDate{i}, $SaleTime{i}, $Status{i}, $Article{i}, $Product{i}, $Size{i}, $Manufacturer{i}, $Color{i}, $Unit{i}, $Quantity{i}, $Price{i}, $DiscountPercent{i}, $TotalAmount{i}, $PurchasePrice{i}, $Margin{i}, $Profit{i}, $SaleMonth{i}, $SaleYear{i}, $User{i}, $DeliveryAddress{i}, $ClientName{i}, $ClientPhoneNumber{i})");
                                    var (product, _, productDesc, productSize, productManufacturer, productUnit, productColor, purchasePrice, salePrice) = soldProducts[i];
                                    decimal margin = salePrice > 0 ? Math.Round((salePrice - purchasePrice) / salePrice * 100, 2) : 0;
                                    // Quantity.Value is non-null here because rows without a
                                    // quantity were rejected before the window opened. Example:
                                    // total 380, purchase 150, quantity 2 gives a profit of 80.
                                    decimal profit = product.Total - purchasePrice * product.Quantity.Value;
                                    cmd.Parameters.AddWithValue($"$SalesN{i}", currentSalesN);
                                    cmd.Parameters.AddWithValue($"$Client{i}", clientName);
                                    cmd.Parameters.AddWithValue($"$SaleDate{i}", DateTime.Now.Date);
                                    // DateTime.Now is read per row, so the rows of one sale may
                                    // differ slightly in time.
                                    cmd.Parameters.AddWithValue($"$SaleTime{i}", DateTime.Now.TimeOfDay);
                                    cmd.Parameters.AddWithValue($"$Status{i}", status);
                                    cmd.Parameters.AddWithValue($"$Article{i}", product.Article);
                                    cmd.Parameters.AddWithValue($"$Product{i}", productDesc);
                                    cmd.Parameters.AddWithValue($"$Size{i}", productSize ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$Manufacturer{i}", productManufacturer ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$Color{i}", productColor ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$Unit{i}", productUnit ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$Quantity{i}", product.Quantity.GetValueOrDefault());
                                    cmd.Parameters.AddWithValue($"$Price{i}", salePrice);
                                    cmd.Parameters.AddWithValue($"$DiscountPercent{i}", product.Discount);
                                    cmd.Parameters.AddWithValue($"$TotalAmount{i}", product.Total);
                                    cmd.Parameters.AddWithValue($"$PurchasePrice{i}", purchasePrice);
                                    cmd.Parameters.AddWithValue($"$Margin{i}", margin);
                                    cmd.Parameters.AddWithValue($"$Profit{i}", profit);
                                    cmd.Parameters.AddWithValue($"$SaleMonth{i}", DateTime.Now.Month);
                                    cmd.Parameters.AddWithValue($"$SaleYear{i}", DateTime.Now.Year);
                                    cmd.Parameters.AddWithValue($"$User{i}", _currentUser);
                                    // Empty for pickup; the DeliveryAddress column then holds "".
                                    cmd.Parameters.AddWithValue($"$DeliveryAddress{i}", deliveryAddress);
                                    cmd.Parameters.AddWithValue($"$ClientName{i}", clientName ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue($"$ClientPhoneNumber{i}", clientPhone ?? (object)DBNull.Value);
                                }
                                cmd.CommandText = sbSales + string.Join(",", salesValues);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }

                        // Формируем множественную вставку для Transactions
                        if (soldProducts.Any())
                        {
                            // Each sold line also becomes a Transactions row of type "Доходы",
                            // using the same index suffixes as the Sales insert.
                            var sbTransactions = new System.Text.StringBuilder("INSERT INTO Transactions (Date, Time, Article, Description, Quantity, Discount, Price, Total, Type) VALUES ");
                            var transactionValues = new List<string>();
                            using (var cmd = connection.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                for (int i = 0; i < soldProducts.Count; i++)
                                {
                                    transactionValues.Add($"($Date{i}, $Time{i}, $Article{i}, $Description{i}, $Quantity{i}, $Discount{i}, $Price{i}, $Total{i}, $Type{i})");
                                    var (product, _, productDesc, _, _, _, _, _, salePrice) = soldProducts[i];
                                    cmd.Parameters.AddWithValue($"$Date{i}", DateTime.Now.Date);
                                    cmd.Parameters.AddWithValue($"$Time{i}", DateTime.Now.TimeOfDay);
                                    cmd.Parameters.AddWithValue($"$Article{i}", product.Article);
                                    cmd.Parameters.AddWithValue($"$Description{i}", productDesc);
                                    cmd.Parameters.AddWithValue($"$Quantity{i}", product.Quantity.GetValueOrDefault());
                                    cmd.Parameters.AddWithValue($"$Discount{i}", product.Discount);
                                    cmd.Parameters.AddWithValue($"$Price{i}", salePrice);
                                    cmd.Parameters.AddWithValue($"$Total{i}", product.Total);
                                    cmd.Parameters.AddWithValue($"$Type{i}", "Доходы");
                                }
                                cmd.CommandText = sbTransactions + string.Join(",", transactionValues);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }

                        // Обновляем lastSaleNumber на currentSalesN
                        lastSaleNumber = currentSalesN;
                        // The event is raised only after this commit, so subscribers see the
                        // committed rows.
                        transaction.Commit();

                        // Вызов события об обновлении страницы "Продажи"
                        OnSaleCompleted?.Invoke();

                        // Обновление данных страницы
                        // The outer await takes the refresh task from the dispatcher, the inner one
                        // waits for the refresh itself, so the window closes only after it.
                        await await Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            await LoadLastSaleNumberAsync();
                            await CheckStockOnLoadAsync();
                            await LoadDeliveriesAsync();
                            // The sales page reloads only if it is the current content of the main
                            // window.
                            if (Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()?.MainContent?.Content is SalesPage salesPage)
                            {
                                await salesPage.LoadSalesAsync();
                            }
                            UpdateSaleNumber();
                            products.Clear();
                            ClearProductInfo();
                            ClearClientFields();
                            ClearOrganizationFields();
                            UpdateGrandTotal();
                            string timestamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                            AppendSystemMessage($"[{timestamp}] Продажа №{currentSalesN} на сумму {totalSum:N2} завершена.");
                        });
                        // Runs after the awaited refresh, so the window closes on an updated
                        // screen.
                        confirmationWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        // Rollback leaves the database unchanged and the confirmation window open,
                        // so the cashier can retry or cancel.
                        transaction.Rollback();
                        MessageBox.Show($"Ошибка при обработке продажи: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    // Reached when opening the connection or starting the transaction fails.
                    MessageBox.Show($"Ошибка подключения к базе данных: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            // Cancel only closes the window; nothing has been written at that point.
            cancelButton.Click += (s, ev) => confirmationWindow.Close();
            // Modal: Sell_Click returns after the window closes, whether it was confirmed or
            // cancelled.
            confirmationWindow.ShowDialog();
        }







        // Обработчик кнопки "Предзаказ"
        private async void Preorder_Click(object sender, RoutedEventArgs e)
        {
            // Проверка товаров
            if (!(ProductsDataGrid.ItemsSource is ObservableCollection<Models.Product> productsList) || !productsList.Any())
            {
                // Records a preorder: a header in PreordersGeneral plus lines in Sales,
                // PreorderDetails and Transactions, without touching Stock.
                MessageBox.Show("Нет товаров для предзаказа.", "Ошибка");
                return;
            }

            var productWithoutQuantity = productsList.FirstOrDefault(p => p.Quantity == null);
            if (productWithoutQuantity != null)
            {
                string productName = string.IsNullOrEmpty(productWithoutQuantity.Name) ? "Неизвестный товар" : productWithoutQuantity.Name;
                MessageBox.Show($"Укажите количество для товара {productName} или отфильтруйте список.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Определяем клиента или организацию
            string clientName = null;
            string clientPhone = null;
            string deliveryAddress = null;

            // With pickup chosen a preorder may have no customer; name, phone and address then
            // stay null and go in as NULL.
            bool isPickupSelected = PickupRadioButton.IsChecked == true;

            Client selectedClient = ClientComboBox.SelectedItem as Client;
            bool isClientSelected = selectedClient != null && selectedClient.Id != 0;

            Organization selectedOrg = OrgComboBox.SelectedItem as Organization;
            bool isOrgSelected = selectedOrg != null && selectedOrg.Id != 0;

            // Without pickup, a client or organization is required.
            if (!isPickupSelected && !isClientSelected && !isOrgSelected)
            {
                MessageBox.Show("Выберите клиента или организацию для предзаказа.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (isClientSelected)
            {
                if (DeliveryRadioButton.IsChecked == true)
                {
                    if (string.IsNullOrWhiteSpace(ClientDeliveryAddressTextBox.Text) || string.IsNullOrWhiteSpace(ClientPhoneTextBox.Text))
                    {
                        MessageBox.Show("Поля 'Адрес доставки' и 'Телефон' обязательны для доставки.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                clientName = selectedClient.FullName;
                // Unlike Sell_Click, the phone and address stored come from the text boxes, so
                // edits typed there are saved.
                clientPhone = ClientPhoneTextBox.Text;
                deliveryAddress = ClientDeliveryAddressTextBox.Text;
            }
            else if (isOrgSelected)
            {
                if (DeliveryRadioButton.IsChecked == true)
                {
                    if (string.IsNullOrWhiteSpace(OrgDeliveryAddressTextBox.Text) || string.IsNullOrWhiteSpace(OrgPhoneTextBox.Text))
                    {
                        MessageBox.Show("Поля 'Адрес доставки' и 'Телефон' обязательны для доставки.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                clientName = selectedOrg.Name;
                clientPhone = OrgPhoneTextBox.Text;
                deliveryAddress = OrgDeliveryAddressTextBox.Text;
            }

            // Итоговая сумма
            decimal totalSum = decimal.Parse(TotalSumText.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
            // Any answer other than Yes leaves everything unchanged.
            var confirm = MessageBox.Show($"Вы уверены, что хотите оформить предзаказ на сумму {totalSum:N2}?", "Подтверждение предзаказа", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            string status = "Предзаказ";
            // Shares the numbering of sales and debts; its Sales rows make LoadLastSaleNumberAsync
            // count this number as used.
            int salesN = lastSaleNumber + 1;
            int totalQuantity = 0;

            // Запись предзаказа в одной транзакции
            try
            {
                using var connection = new SqliteConnection(App.ConnectionString);
                await connection.OpenAsync();
                // All four inserts below share this transaction.
                using var transaction = connection.BeginTransaction();
                try
                {
                    // Данные о товарах со склада
                    var articles = productsList.Select(p => p.Article).Distinct().ToList();
                    string articlesIn = string.Join(",", articles.Select((_, i) => $"$Article{i}"));
                    string stockQuery = $"SELECT Property1, Property2, Property3, Property4, Property6, Property7, Property8, Property12, Property14 FROM Stock WHERE Property6 IN ({articlesIn})";
                    var stockData = new Dictionary<string, (int Quantity, string Product, string Size, string Manufacturer, string Unit, string Color, decimal PurchasePrice, decimal SalePrice)>();
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = stockQuery;
                        for (int i = 0; i < articles.Count; i++)
                            cmd.Parameters.AddWithValue($"$Article{i}", articles[i]);
                        using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            string article = reader.GetString(4);
                            stockData[article] = (
                                reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                                reader.IsDBNull(1) ? "Неизвестный товар" : reader.GetString(1),
                                reader.IsDBNull(2) ? "" : reader.GetString(2),
                                reader.IsDBNull(3) ? "" : reader.GetString(3),
                                reader.IsDBNull(5) ? "" : reader.GetString(5),
                                reader.IsDBNull(6) ? "" : reader.GetString(6),
                                ReadStockPrice(reader, 7),
                                ReadStockPrice(reader, 8)
                            );
                        }
                    }

                    // Only the presence of each article in Stock is checked; stock quantity is not
                    // compared and Stock is not changed.
                    var preorderItems = new List<(Models.Product Product, string ProductName, string Size, string Manufacturer, string Unit, string Color, decimal PurchasePrice)>();
                    foreach (var product in productsList)
                    {
                        if (!stockData.TryGetValue(product.Article, out var stockInfo))
                        {
                            MessageBox.Show($"Товар с артикулом {product.Article} не найден в базе данных.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                            transaction.Rollback();
                            return;
                        }
                        preorderItems.Add((product, stockInfo.Product, stockInfo.Size, stockInfo.Manufacturer, stockInfo.Unit, stockInfo.Color, stockInfo.PurchasePrice));
                    }

                    // Insert to PreordersGeneral
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        // One header row per preorder with the total taken from TotalSumText;
                        // LoadPreordersAsync lists rows whose Status is "Предзаказ".
                        cmd.CommandText = "INSERT INTO PreordersGeneral (SalesN, OrderDate, ClientName, ClientPhone, Status, TotalAmount) VALUES ($salesn, $orderdate, $clientname, $clientphone, $status, $totalamount)";
                        cmd.Parameters.AddWithValue("$salesn", salesN);
                        cmd.Parameters.AddWithValue("$orderdate", DateTime.Now.Date);
                        cmd.Parameters.AddWithValue("$clientname", clientName ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("$clientphone", clientPhone ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("$status", status);
                        cmd.Parameters.AddWithValue("$totalamount", totalSum);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Insert to Sales
                    if (preorderItems.Any())
                    {
                        // Lines also go into Sales with status "Предзаказ", priced at the grid
                        // price rather than the Stock sale price.
                        var sbSales = new System.Text.StringBuilder("INSERT INTO Sales (SalesN, Client, SaleDate, SaleTime, Status, Article, Product, Size, Manufacturer, Color, Unit, Quantity, Price, DiscountPercent, TotalAmount, PurchasePrice, Margin, Profit, SaleMonth, SaleYear, User, DeliveryAddress, ClientName, ClientPhoneNumber) VALUES ");
                        for (int idx = 0; idx < preorderItems.Count; idx++)
                        {
                            if (idx > 0) sbSales.Append(", ");
                            sbSales.Append($"($salesn{idx}, $client{idx}, $saledate{idx}, $saletime{idx}, $status{idx}, $article{idx}, $product{idx}, $size{idx}, $manufacturer{idx}, $color{idx}, $unit{idx}, $quantity{idx}, $price{idx}, $discountpercent{idx}, $totalamount{idx}, $purchaseprice{idx}, $margin{idx}, $profit{idx}, $salemonth{idx}, $saleyear{idx}, $user{idx}, $deliveryaddress{idx}, $clientname{idx}, $clientphonenumber{idx})");
                        }
                        using var cmd = connection.CreateCommand();
                        cmd.Transaction = transaction;
                        cmd.CommandText = sbSales.ToString();
                        for (int idx = 0; idx < preorderItems.Count; idx++)
                        {
                            var item = preorderItems[idx];
                            var product = item.Product;
                            // Example: grid price 200, purchase 150 gives a margin of 25.00; a
                            // grid price of 0 gives 0.
                            decimal margin = product.Price > 0 ? Math.Round((product.Price - item.PurchasePrice) / product.Price * 100, 2) : 0;
                            decimal profit = product.Total - item.PurchasePrice * product.Quantity.Value;
                            cmd.Parameters.AddWithValue($"$salesn{idx}", salesN);
                            cmd.Parameters.AddWithValue($"$client{idx}", clientName ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue($"$saledate{idx}", DateTime.Now.Date);
                            cmd.Parameters.AddWithValue($"$saletime{idx}", DateTime.Now.TimeOfDay);
                            cmd.Parameters.AddWithValue($"$status{idx}", status);
                            cmd.Parameters.AddWithValue($"$article{idx}", product.Article);
                            cmd.Parameters.AddWithValue($"$product{idx}", item.ProductName);
                            cmd.Parameters.AddWithValue($"$size{idx}", item.Size ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue($"$manufacturer{idx}", item.Manufacturer ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue($"$color{idx}", item.Color ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue($"$unit{idx}", item.Unit ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue($"$quantity{idx}", product.Quantity.Value);
                            cmd.Parameters.AddWithValue($"$price{idx}", product.Price);
                            cmd.Parameters.AddWithValue($"$discountpercent{idx}", product.Discount);
                            cmd.Parameters.AddWithValue($"$totalamount{idx}", product.Total);
                            cmd.Parameters.AddWithValue($"$purchaseprice{idx}", item.PurchasePrice);
                            cmd.Parameters.AddWithValue($"$margin{idx}", margin);
                            cmd.Parameters.AddWithValue($"$profit{idx}", profit);
                            cmd.Parameters.AddWithValue($"$salemonth{idx}", DateTime.Now.Month);
                            cmd.Parameters.AddWithValue($"$saleyear{idx}", DateTime.Now.Year);
                            cmd.Parameters.AddWithValue($"$user{idx}", _currentUser);
                            cmd.Parameters.AddWithValue($"$deliveryaddress{idx}", deliveryAddress ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue($"$clientname{idx}", clientName ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue($"$clientphonenumber{idx}", clientPhone ?? (object)DBNull.Value);
                            // totalQuantity is summed in this loop and used only for the log
                            // message.
                            totalQuantity += product.Quantity.Value;
                        }
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Insert to PreorderDetails
                    if (preorderItems.Any())
                    {
                        // The detail rows are what LoadPreorderDetailsAsync reads back for
                        // PreorderDetailsWindow, keyed by the same SalesN.
                        var sbDetails = new System.Text.StringBuilder("INSERT INTO PreorderDetails (SalesN, Article, Product, Quantity, Price, TotalAmount) VALUES ");
                        for (int idx = 0; idx < preorderItems.Count; idx++)
                        {
                            if (idx > 0) sbDetails.Append(", ");
                            sbDetails.Append($"($detsalesn{idx}, $detarticle{idx}, $detproduct{idx}, $detquantity{idx}, $detprice{idx}, $dettotalamount{idx})");
                        }
                        using var cmd = connection.CreateCommand();
                        cmd.Transaction = transaction;
                        cmd.CommandText = sbDetails.ToString();
                        for (int idx = 0; idx < preorderItems.Count; idx++)
                        {
                            var item = preorderItems[idx];
                            var product = item.Product;
                            cmd.Parameters.AddWithValue($"$detsalesn{idx}", salesN);
                            cmd.Parameters.AddWithValue($"$detarticle{idx}", product.Article);
                            cmd.Parameters.AddWithValue($"$detproduct{idx}", item.ProductName);
                            cmd.Parameters.AddWithValue($"$detquantity{idx}", product.Quantity.Value);
                            cmd.Parameters.AddWithValue($"$detprice{idx}", product.Price);
                            cmd.Parameters.AddWithValue($"$dettotalamount{idx}", product.Total);
                        }
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Insert to Transactions
                    if (preorderItems.Any())
                    {
                        // Same income rows as a cash sale, with CostItemId set to NULL explicitly.
                        var sbTrans = new System.Text.StringBuilder("INSERT INTO Transactions (Date, Time, Article, Description, Quantity, Discount, Price, Total, Type, CostItemId) VALUES ");
                        for (int idx = 0; idx < preorderItems.Count; idx++)
                        {
                            if (idx > 0) sbTrans.Append(", ");
                            sbTrans.Append($"($date{idx}, $time{idx}, $article{idx}, $description{idx}, $quantity{idx}, $discount{idx}, $price{idx}, $total{idx}, $type{idx}, $costitemid{idx})");
                        }
                        using var cmd = connection.CreateCommand();
                        cmd.Transaction = transaction;
                        cmd.CommandText = sbTrans.ToString();
                        for (int idx = 0; idx < preorderItems.Count; idx++)
                        {
                            var item = preorderItems[idx];
                            var product = item.Product;
                            cmd.Parameters.AddWithValue($"$date{idx}", DateTime.Now.Date);
                            cmd.Parameters.AddWithValue($"$time{idx}", DateTime.Now.TimeOfDay);
                            cmd.Parameters.AddWithValue($"$article{idx}", product.Article);
                            cmd.Parameters.AddWithValue($"$description{idx}", item.ProductName);
                            cmd.Parameters.AddWithValue($"$quantity{idx}", product.Quantity.Value);
                            cmd.Parameters.AddWithValue($"$discount{idx}", product.Discount);
                            cmd.Parameters.AddWithValue($"$price{idx}", product.Price);
                            cmd.Parameters.AddWithValue($"$total{idx}", product.Total);
                            cmd.Parameters.AddWithValue($"$type{idx}", "Доходы");
                            cmd.Parameters.AddWithValue($"$costitemid{idx}", DBNull.Value);
                        }
                        await cmd.ExecuteNonQueryAsync();
                    }

                    lastSaleNumber = salesN;
                    // After commit the counter is re-read and the form reset; LoadDeliveriesAsync
                    // already reloads the preorder list.
                    transaction.Commit();

                    // Обновление данных страницы
                    await LoadLastSaleNumberAsync();
                    await LoadDeliveriesAsync();
                    products.Clear();
                    ClearProductInfo();
                    ClearClientFields();
                    ClearOrganizationFields();
                    UpdateGrandTotal();
                    string timestamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                    AppendSystemMessage($"[{timestamp}] Предзаказ №{salesN} успешно оформлен. Сумма: {totalSum:N2}. Товаров: {totalQuantity}.");
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    string mainMessage = ex.Message;
                    string innerMessage = ex.InnerException?.Message ?? "Нет внутреннего исключения";
                    string fullMessage = $"Сообщение: {mainMessage}\n\nВнутреннее: {innerMessage}";
                    // The message carries both the outer and the inner exception text.
                    MessageBox.Show($"Ошибка при обработке предзаказа:\n\n{fullMessage}\n\nЧтобы увидеть точный SQL, добавьте логирование CommandText перед ExecuteNonQueryAsync в блоках Sales, PreorderDetails и Transactions.", "Ошибка SQL", MessageBoxButton.OK, MessageBoxImage.Error);
                    // This return skips the final LoadPreordersAsync, so the list stays as it was
                    // after a rolled-back preorder.
                    return;
                }
            }
            catch (Exception ex)
            {
                // Reached when the connection cannot be opened; execution then falls through to
                // the reload below.
                MessageBox.Show($"Ошибка при обработке предзаказа: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Обновление списка предзаказов после транзакции
            await LoadPreordersAsync();
        }

        /// <summary>
        /// Loads the open preorders (status "Предзаказ"), newest date first and, within a date,
        /// highest number first.
        /// </summary>
        private async Task LoadPreordersAsync()
        {
            try
            {
                using var conn = new SqliteConnection(App.ConnectionString);
                await conn.OpenAsync();
                string query = "SELECT SalesN, OrderDate, ClientName, ClientPhone, TotalAmount FROM PreordersGeneral WHERE Status = 'Предзаказ' ORDER BY OrderDate DESC, SalesN DESC";
                using var cmd = conn.CreateCommand();
                cmd.CommandText = query;
                using var reader = await cmd.ExecuteReaderAsync();
                // Rows are gathered in a local list first, so a read that fails midway leaves the
                // displayed list untouched.
                var summaries = new List<PreorderSummary>();
                while (await reader.ReadAsync())
                {
                    summaries.Add(new PreorderSummary
                    {
                        SalesN = reader.GetInt32("SalesN"),
                        OrderDate = reader.GetDateTime("OrderDate"),
                        ClientName = reader.IsDBNull(reader.GetOrdinal("ClientName")) ? null : reader.GetString("ClientName"),
                        ClientPhone = reader.IsDBNull(reader.GetOrdinal("ClientPhone")) ? null : reader.GetString("ClientPhone"),
                        TotalAmount = reader.GetDecimal("TotalAmount")
                    });
                }
                // Runs at once on the UI thread; the collection is emptied before refilling, so
                // reloads never duplicate entries.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _preorderSummaries.Clear(); // обязательно очищать
                    foreach (var s in summaries)
                    {
                        _preorderSummaries.Add(s);
                    }
                    // ItemsSource is set to the same instance on every call, so the list stays
                    // bound after the first load.
                    PreordersListBox.ItemsSource = _preorderSummaries;
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке предзаказов: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the lines of one preorder; on error it shows a message and returns the
        /// collection empty or partly filled, never null.
        /// </summary>
        private async Task<ObservableCollection<PreorderDetailItem>> LoadPreorderDetailsAsync(int salesN)
        {
            var details = new ObservableCollection<PreorderDetailItem>();
            try
            {
                using var conn = new SqliteConnection(App.ConnectionString);
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Article, Product, Quantity, Price, TotalAmount FROM PreorderDetails WHERE SalesN = $SalesN";
                    cmd.Parameters.AddWithValue("$SalesN", salesN);
                    // Every column is read without a NULL check; a NULL throws into the catch.
                    using var det_reader = await cmd.ExecuteReaderAsync();
                    while (await det_reader.ReadAsync())
                    {
                        details.Add(new PreorderDetailItem
                        {
                            Article = det_reader.GetString("Article"),
                            Product = det_reader.GetString("Product"),
                            Quantity = det_reader.GetInt32("Quantity"),
                            Price = det_reader.GetDecimal("Price"),
                            TotalAmount = det_reader.GetDecimal("TotalAmount")
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке деталей предзаказа: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return details;
        }


        private async void PreorderItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a TextBlock whose Tag holds a PreorderSummary reacts; any other sender is
            // ignored.
            if (sender is TextBlock textBlock && textBlock.Tag is PreorderSummary summary)
            {
                var details = await LoadPreorderDetailsAsync(summary.SalesN);
                // Modal: the list below is reloaded only after the details window closes.
                new PreorderDetailsWindow(summary, details).ShowDialog();
                // A completed preorder is deleted in the window, so the list is reloaded.
                await LoadPreordersAsync();
            }
        }

        /// <summary>
        /// Reloads the sale number, stock summary, deliveries and preorders 500 ms after the search
        /// text changes; the text itself is not used.
        /// </summary>
        private async void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isRefreshing) return;
            // Changes do not cancel each other's waits. Typing three characters quickly starts
            // three waits: the first to end runs the refresh, waits ending during it return, and
            // any ending afterwards run another refresh.
            await Task.Delay(500);
            if (_isRefreshing) return;
            _isRefreshing = true;
            try
            {
                await LoadLastSaleNumberAsync();
                await CheckStockOnLoadAsync();
                UpdateSaleNumber();
                await LoadDeliveriesAsync();
            }
            finally
            {
                // Reset in finally so a failed refresh does not block later ones.
                _isRefreshing = false;
            }
        }


        // Обработчик клика на блок "Счёт"
        private void PrintInvoice_Click(object sender, RoutedEventArgs e)
        {
            // Проверяем, есть ли товары в таблице
            if (!products.Any())
            {
                // An invoice needs at least one row, each with a quantity.
                MessageBox.Show("Список товаров пуст. Добавьте товары перед печатью счета.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Проверяем, указаны ли количества для всех товаров
            var productWithoutQuantity = products.FirstOrDefault(p => p.Quantity == null);
            if (productWithoutQuantity != null)
            {
                string productName = string.IsNullOrEmpty(productWithoutQuantity.Name) ? "Неизвестный товар" : productWithoutQuantity.Name;
                MessageBox.Show($"Укажите количество для товара {productName} или отфильтруйте список.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Выбранная организация
            var selectedOrganization = OrgComboBox.SelectedItem as Organization;
            // Null when the picker has no selection; the placeholder gives "" because its Name is
            // empty.
            string clientName = selectedOrganization?.Name;

            // Преобразуем products в список Models.ProductNew
            var invoiceProducts = new List<Models.ProductNew>();
            foreach (var product in products)
            {
                // Rows with a null quantity were rejected above, so GetValueOrDefault returns the
                // real quantity here.
                invoiceProducts.Add(new Models.ProductNew 
                    {
                    Article = product.Article, 
                    Name = product.Name, 
                    Price = product.Price, 
                    Quantity = product.Quantity.GetValueOrDefault(),
                    Discount = product.Discount,
                    Total = product.Total
                    });
            }

            // Получаем строку подключения для SalesDatabase
            string connectionString = Models.DatabaseSales.GetConnection().ConnectionString;

            // Создаём и открываем окно Счет (InvoicesBills) с параметрами счёта
            var invoiceWindow = new InvoiceBillWindow(clientName, invoiceProducts, selectedOrganization, connectionString, lastSaleNumber+1);
            // The invoice gets lastSaleNumber + 1, the number the next sale will take; this
            // handler writes nothing to the database itself.
            invoiceWindow.ShowDialog();
        }
    }
}
