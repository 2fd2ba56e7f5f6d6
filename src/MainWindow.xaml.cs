/*
 * Hosts the application shell after login: a side menu whose buttons swap new page objects into
 * MainContent, a custom title bar, and buttons that open calculator, notes, tips, reconciliation
 * and subscription windows. It reads notes and the machine id from the local SQLite database at
 * App.ConnectionString. The window is its own DataContext and exposes NotepadBadgeCount, the
 * number of notes dated today, through INotifyPropertyChanged. The Settings button is shown only
 * for the user named admin, and closing the window offers to copy the database file to a chosen
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using System.Data.Common;

namespace RenviRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The currently highlighted menu button; SelectMenuButton resets its colors before
        /// highlighting the next one.
        /// </summary>
        private Button _selectedButton;
        private readonly string _currentUser;

        /// <summary>
        /// Refilled by LoadNotes; the badge count is computed from this list.
        /// </summary>
        public List<Note> Notes { get; set; } = new List<Note>();
        private int _notepadBadgeCount;
        public int NotepadBadgeCount
        {
            get => _notepadBadgeCount;
            // The setter raises PropertyChanged even when the value is unchanged, so a bound badge
            // refreshes on every UpdateNotepadBadge call.
            set
            {
                _notepadBadgeCount = value;
                OnPropertyChanged(nameof(NotepadBadgeCount));
            }
        }
        private string _machineId;
        /// <summary>
        /// Set asynchronously by LoadMachineId; it is null until that call completes.
        /// </summary>
        public string MachineId => _machineId;

        private void SubscriptionLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Owner keeps the dialog above this window, which is also passed in as a constructor
            // argument.
            var win = new SubscriptionWindow(this) { Owner = this };
            win.ShowDialog();
        }

        public MainWindow(string userName)
        {
            InitializeComponent();
            LoadMachineId();
            // DataContext is set after InitializeComponent, so XAML bindings such as
            // NotepadBadgeCount resolve against this window.
            DataContext = this;
            _currentUser = userName;
            SetUserName(userName);
            LoadNotes();
            UpdateMenuVisibility();
            UpdateNotepadBadge();
            // The window opens on Home, with HomeButton highlighted and HomePage shown, the same
            // as clicking that button.
            SelectMenuButton(HomeButton);
            MainContent.Content = new HomePage(_currentUser);
        }

        /// <summary>
        /// async void: it runs until the first await and then returns, so the constructor
        /// continues. Exceptions are caught here because none could reach a caller. With no row
        /// where id is 1, the scalar is null and the text 'неизвестен' is used; a NULL column comes
        /// back as DBNull, whose ToString is empty; any failure gives 'ошибка'.
        /// </summary>
        private async void LoadMachineId()
        {
            try
            {
                using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(App.ConnectionString))
                {
                    await connection.OpenAsync();
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT machine_id FROM license_block WHERE id = 1";
                        object result = await cmd.ExecuteScalarAsync();
                        _machineId = result?.ToString() ?? "неизвестен";
                    }
                }
            }
            catch
            {
                _machineId = "ошибка";
            }
        }

        /// <summary>
        /// Builds the path LocalApplicationData\RenviRio\renvirio.db. The backup reads this path
        /// directly rather than deriving it from App.ConnectionString.
        /// </summary>
        private string GetDatabasePath()
        {
            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenviRio");
            return Path.Combine(appFolder, "renvirio.db");
        }

        /// <summary>
        /// Runs on every close, including CloseButton. e.Cancel is never set, so the backup prompt
        /// never stops the window from closing, and every branch reaches base.OnClosing.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            var result = MessageBox.Show(
                "Хотите создать резервную копию базы данных перед выходом?",
                "Резервное копирование",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                string dbPath = GetDatabasePath();
                if (!File.Exists(dbPath))
                {
                    MessageBox.Show("База данных не найдена.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                    {
                        dialog.Description = "Выберите папку для сохранения резервной копии";
                        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            try
                            {
                                // The yyyyMMdd_HHmm format gives one name per minute; with
                                // overwrite set to true, a second backup in the same minute and
                                // folder replaces the first.
                                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
                                string newDbPath = Path.Combine(dialog.SelectedPath, $"RenviRio_Backup_{timestamp}.db");
                                File.Copy(dbPath, newDbPath, true);
                                MessageBox.Show($"Резервная копия сохранена:\n{newDbPath}", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show($"Ошибка при создании резервной копии:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Clears and refills Notes from the Notes table. GetDateTime throws on a Date value it
        /// cannot parse, which stops loading the remaining rows. On any error a message is shown
        /// and Notes may be left partly filled, but the badge is still recomputed.
        /// </summary>
        private void LoadNotes()
        {
            Notes.Clear();
            try
            {
                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    connection.Open();
                    string sql = "SELECT Id, Text, Date FROM Notes";
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var note = new Note
                                {
                                    Id = reader.GetInt32("Id"),
                                    Text = reader.GetString("Text"),
                                    Date = reader.GetDateTime("Date")
                                };
                                Notes.Add(note);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке заметок: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            UpdateNotepadBadge();
        }


        private void ReconciliationButton_Click(object sender, RoutedEventArgs e)
        {
            // Shown modeless with an Owner, so it stays above the main window without blocking it.
            var win = new ReconciliationReportWindow();
            win.Owner = this;
            win.Show();
        }
        private void UpdateMenuVisibility()
        {
            // This is an exact, case-sensitive comparison with 'admin'.
            if (_currentUser != "admin")
                SettingsButton.Visibility = Visibility.Collapsed;
            else
                SettingsButton.Visibility = Visibility.Visible;
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button clickedButton)
            {
                SelectMenuButton(clickedButton);
                // Dispatches on the clicked button's Name. Every click creates a fresh page
                // instance, so a page keeps no state between visits. A name that is not listed
                // only changes the highlight.
                switch (clickedButton.Name)
                {
                    case "HomeButton": MainContent.Content = new HomePage(_currentUser); break;
                    case "WarehouseButton": MainContent.Content = new StockPage(); break;
                    case "SuppliersButton": MainContent.Content = new SupplierPage(); break;
                    case "SalesButton": MainContent.Content = new SalesPage(); break;
                    case "DebtsButton": MainContent.Content = new DebtsPage(); break;
                    case "ClientsButton": MainContent.Content = new ClientsPage(); break;
                    case "CashButton": MainContent.Content = new CashPage(); break;
                    case "SupplierOrdersButton": MainContent.Content = new SupplierOrdersPage(); break;
                    case "AnalyticsButton": MainContent.Content = new AnalyticsPage(); break;
                    case "SettingsButton": MainContent.Content = new SettingsMainPage(); break;
                }
            }
        }

        private void SelectMenuButton(Button buttonToSelect)
        {
            if (_selectedButton != null)
            {
                _selectedButton.Background = Brushes.Transparent;
                // BrushConverter parses the hex color strings, and a new brush is created on each
                // selection.
                _selectedButton.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#333333");
            }
            buttonToSelect.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#E3F2FD");
            buttonToSelect.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#1976D2");
            _selectedButton = buttonToSelect;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaxRestoreButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, so the call is guarded by this
            // check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        public void SetUserName(string userName)
        {
            TitleText.Text = $"Вы вошли под именем: {userName}";
        }

        private void CalculatorButton_Click(object sender, RoutedEventArgs e)
        {
            var win = new CalculatorWindow();
            win.Owner = this; // чтобы калькулятор открывался поверх главного окна
            win.ShowDialog();
        }

        private void NotepadButton_Click(object sender, RoutedEventArgs e)
        {
            // Открываем окно с заметками, передавая строку подключения
            var notepad = new NotepadPage(App.ConnectionString);
            notepad.Owner = this;  // чтобы блокировать текущее окно
            notepad.ShowDialog();   // модальное окно

            // ShowDialog blocks until the notes window closes, so the reload picks up notes added
            // or removed there.
            LoadNotes();            // перезагружаем заметки после закрытия
            UpdateNotepadBadge();   // обновляем бейдж
        }


        private void TipsButton_Click(object sender, RoutedEventArgs e)
        {
            
                var win = new TipsWindow();
                win.Owner = this;           // чтобы окно открывалось поверх главного
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner; // центрируем по центру родителя
                win.ShowDialog();
            
        }

        public void UpdateNotepadBadge()
        {
            var today = DateTime.Today;
            // Counts notes whose Date falls on today's local calendar date, ignoring the time of
            // day; e.g. notes dated today at 09:00 and 18:30 plus one from yesterday give 2.
            NotepadBadgeCount = Notes.Count(n => n.Date.Date == today);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
