/*
 * Lets the user return some or all units of one sale line and records that return in the SQLite
 * database. The window is its own data context: the plus and minus commands move ReturnQuantity
 * between 0 and the sold quantity, and ReturnAmount follows from it. Completing the return runs
 * three steps in one transaction: add the units back to Stock, write a negative expense entry to
 * Transactions, then shrink or delete the Sales row. A failed check returns before Commit, so none
 * of the writes are kept. After a commit it reloads SalesPage, and CashPage if it is shown, then
 * closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using RenviRio.Models;

namespace RenviRio
{
    public partial class ReturnWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Page that opened this window; it is reloaded after a committed return.
        /// </summary>
        private readonly SalesPage _salesPage;
        /// <summary>
        /// The sale line being returned; its Quantity caps ReturnQuantity and its TotalAmount sets
        /// the refund.
        /// </summary>
        private readonly SalesPage.Sale _sale;
        /// <summary>
        /// Units chosen for return, kept within 0..Sale.Quantity by the property setter; the
        /// constructor starts it at 0.
        /// </summary>
        private int _returnQuantity;
        // Set while a return is being written, so a second click cannot run it twice.
        private bool _isCompleting;

        public SalesPage.Sale Sale => _sale;
        /// <summary>
        /// Bindable count of units to return; each change also notifies ReturnAmount because that
        /// value is computed from this one.
        /// </summary>
        public int ReturnQuantity
        {
            get => _returnQuantity;
            set
            {
                if (_returnQuantity != value)
                {
                    // Clamps to 0..Sale.Quantity: with Quantity 3, setting 5 stores 3 and setting
                    // -1 stores 0. The comparison above uses the unclamped value, so notifications
                    // can fire even when the stored number stays the same.
                    _returnQuantity = value < 0 ? 0 : value > _sale.Quantity ? _sale.Quantity : value;
                    OnPropertyChanged(nameof(ReturnQuantity));
                    OnPropertyChanged(nameof(ReturnAmount));
                }
            }
        }
        /// <summary>
        /// The unit price paid, TotalAmount / Quantity, times the units returned: a line of 2
        /// totalling 1800 after its discount gives 900.00 for 1. The cash entry and the sale line
        /// use the same amount.
        /// </summary>
        public decimal ReturnAmount => _sale.Quantity > 0 ? _sale.TotalAmount * _returnQuantity / _sale.Quantity : 0;

        /// <summary>
        /// Bound from the window's XAML; whether each is enabled comes from its Can... method
        /// through RelayCommand.
        /// </summary>
        public ICommand IncreaseQuantityCommand { get; }
        public ICommand DecreaseQuantityCommand { get; }
        public ICommand CompleteReturnCommand { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Both arguments are required and throw ArgumentNullException when null. The window sets
        /// itself as DataContext so bindings reach Sale, ReturnQuantity, ReturnAmount and the
        /// commands.
        /// </summary>
        public ReturnWindow(SalesPage.Sale sale, SalesPage salesPage)
        {
            InitializeComponent();
            _sale = sale ?? throw new ArgumentNullException(nameof(sale));
            _salesPage = salesPage ?? throw new ArgumentNullException(nameof(salesPage));
            _returnQuantity = 0;
            DataContext = this;

            // Each command pairs an action with a guard; the guards match the clamp in
            // ReturnQuantity, so the plus and minus buttons disable at the bounds.
            IncreaseQuantityCommand = new RelayCommand(IncreaseQuantity, CanIncreaseQuantity);
            DecreaseQuantityCommand = new RelayCommand(DecreaseQuantity, CanDecreaseQuantity);
            CompleteReturnCommand = new RelayCommand(CompleteReturn, CanCompleteReturn);
        }

        private void IncreaseQuantity(object parameter)
        {
            // Goes through the property so the clamp and change notifications apply.
            ReturnQuantity += 1;
        }

        private bool CanIncreaseQuantity(object parameter)
        {
            return _returnQuantity < _sale.Quantity;
        }

        private void DecreaseQuantity(object parameter)
        {
            ReturnQuantity -= 1;
        }

        private bool CanDecreaseQuantity(object parameter)
        {
            return _returnQuantity > 0;
        }

        /// <summary>
        /// Runs as a command handler and so returns void; every exception is caught below so none
        /// escapes to the dispatcher, and the finally block clears _isCompleting on every path.
        /// </summary>
        private async void CompleteReturn(object parameter)
        {
            // Blocks re-entry while an earlier call is still awaiting database work;
            // CanCompleteReturn also reads this flag to disable the button.
            if (_isCompleting) return;
            _isCompleting = true;
            try
            {
                // Execute does not consult CanExecute itself, so a zero quantity is checked again
                // here.
                if (_returnQuantity <= 0)
                {
                    MessageBox.Show("Укажите количество для возврата.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                using (var connection = DatabaseSales.GetConnection())
                {
                    await connection.OpenAsync();
                    // All three table changes share this transaction. A return from inside the try
                    // skips Commit, and the using then disposes the transaction uncommitted,
                    // discarding the writes already made.
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Обновление или создание записи в Stock
                            string checkStockQuery = "SELECT COUNT(*) FROM Stock WHERE Property6 = $Article";
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText = checkStockQuery;
                                command.Parameters.AddWithValue("$Article", _sale.Article);
                                // SQLite hands COUNT(*) back as a 64-bit integer, hence the long
                                // cast.
                                var count = (long)await command.ExecuteScalarAsync();

                                // No Stock row matches this article in Property6 yet, so one is
                                // created holding just the returned units; returning 2 creates a
                                // row with Property1 = 2.
                                if (count == 0)
                                {
                                    string insertQuery = "INSERT INTO Stock (Property6, Property1) VALUES ($Article, $ReturnQuantity)";
                                    using (var insertCommand = connection.CreateCommand())
                                    {
                                        insertCommand.Transaction = transaction;
                                        insertCommand.CommandText = insertQuery;
                                        insertCommand.Parameters.AddWithValue("$Article", _sale.Article);
                                        insertCommand.Parameters.AddWithValue("$ReturnQuantity", _returnQuantity);
                                        await insertCommand.ExecuteNonQueryAsync();
                                    }
                                }
                                else
                                {
                                    // Adds to the existing count inside the statement instead of
                                    // reading the value and writing it back.
                                    string updateQuery = "UPDATE Stock SET Property1 = Property1 + $ReturnQuantity WHERE Property6 = $Article";
                                    using (var updateCommand = connection.CreateCommand())
                                    {
                                        updateCommand.Transaction = transaction;
                                        updateCommand.CommandText = updateQuery;
                                        updateCommand.Parameters.AddWithValue("$ReturnQuantity", _returnQuantity);
                                        updateCommand.Parameters.AddWithValue("$Article", _sale.Article);
                                        int stockRowsAffected = await updateCommand.ExecuteNonQueryAsync();
                                        // Zero rows after a non-zero count aborts the return
                                        // before Commit.
                                        if (stockRowsAffected == 0)
                                        {
                                            MessageBox.Show($"Товар с артикулом {_sale.Article} не найден на складе.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                            return;
                                        }
                                    }
                                }
                            }

                            // Добавление записи в Transactions с типом "Расходы"
                            decimal returnAmount = ReturnAmount;
                            // The return is stored as an expense entry, and returnAmount is read
                            // once above so this entry and the Sales update use the same value.
                            string insertTransactionQuery = @"
                                INSERT INTO Transactions (Date, Time, Article, Description, Quantity, Discount, Price, Total, Type, CostItemId)
                                VALUES ($Date, $Time, $Article, $Description, $Quantity, $Discount, $Price, $Total, $Type, $CostItemId)";
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText = insertTransactionQuery;
                                // Date and time are written as separate text columns in sortable
                                // ISO-like formats, both from one reading of the clock.
                                var now = DateTime.Now;
                                command.Parameters.AddWithValue("$Date", now.ToString("yyyy-MM-dd"));
                                command.Parameters.AddWithValue("$Time", now.ToString("HH:mm:ss"));
                                command.Parameters.AddWithValue("$Article", _sale.Article);
                                command.Parameters.AddWithValue("$Description", $"(Возврат: {_sale.Product})"); // Добавляем пометку о возврате
                                // Quantity and Total are negated so the entry offsets the sale:
                                // returning 1 of a 2-unit line totalling 1800 writes Quantity -1
                                // and Total -900.00.
                                command.Parameters.AddWithValue("$Quantity", -_returnQuantity);
                                // Discount is 0 because Total already comes from the line's
                                // discounted TotalAmount through ReturnAmount.
                                command.Parameters.AddWithValue("$Discount", 0);
                                // Price is copied from the sale line as it stands.
                                command.Parameters.AddWithValue("$Price", _sale.Price);
                                command.Parameters.AddWithValue("$Total", -returnAmount);
                                command.Parameters.AddWithValue("$Type", "Расходы");
                                // DBNull.Value is how an ADO.NET parameter carries SQL NULL.
                                command.Parameters.AddWithValue("$CostItemId", DBNull.Value);

                                int rowsAffected = await command.ExecuteNonQueryAsync();
                                if (rowsAffected == 0)
                                {
                                    MessageBox.Show("Не удалось добавить запись в кассу.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }
                            }

                            // Обновление или удаление записи в Sales
                            string checkSalesQuery = "SELECT COUNT(*) FROM Sales WHERE SalesN = $SalesN AND Article = $Article";
                            // The Sales row is found by sale number plus article; exactly one
                            // match is required so the delete or update below touches a single
                            // line.
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText = checkSalesQuery;
                                command.Parameters.AddWithValue("$SalesN", _sale.SalesN);
                                command.Parameters.AddWithValue("$Article", _sale.Article);
                                var count = (long)await command.ExecuteScalarAsync();

                                if (count == 0)
                                {
                                    MessageBox.Show($"Запись с номером продажи {_sale.SalesN} и артикулом {_sale.Article} не найдена.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }
                                else if (count > 1)
                                {
                                    MessageBox.Show($"Найдено несколько записей с номером продажи {_sale.SalesN} и артикулом {_sale.Article}. Обратитесь к разработчику.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }
                            }

                            // Returning every unit removes the line; returning fewer reduces it.
                            if (_returnQuantity == _sale.Quantity)
                            {
                                string deleteQuery = "DELETE FROM Sales WHERE SalesN = $SalesN AND Article = $Article";
                                using (var command = connection.CreateCommand())
                                {
                                    command.Transaction = transaction;
                                    command.CommandText = deleteQuery;
                                    command.Parameters.AddWithValue("$SalesN", _sale.SalesN);
                                    command.Parameters.AddWithValue("$Article", _sale.Article);
                                    command.Parameters.AddWithValue("$SaleDate", _sale.SaleDate.ToString("yyyy-MM-dd"));
                                    command.Parameters.AddWithValue("$SaleTime", _sale.SaleTime.ToString(@"hh\:mm\:ss"));
                                    int rowsAffected = await command.ExecuteNonQueryAsync();
                                    if (rowsAffected == 0)
                                    {
                                        MessageBox.Show($"Не удалось удалить запись для товара с артикулом {_sale.Article}.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                // Subtracts in SQL: a line of 2 totalling 1800 with 1 returned
                                // becomes Quantity 1 and TotalAmount 900.00, keeping the same unit
                                // price.
                                string updateSalesQuery = "UPDATE Sales SET Quantity = Quantity - $ReturnQuantity, TotalAmount = TotalAmount - $ReturnAmount WHERE SalesN = $SalesN AND Article = $Article";
                                using (var command = connection.CreateCommand())
                                {
                                    command.Transaction = transaction;
                                    command.CommandText = updateSalesQuery;
                                    command.Parameters.AddWithValue("$ReturnQuantity", _returnQuantity);
                                    command.Parameters.AddWithValue("$ReturnAmount", returnAmount);
                                    command.Parameters.AddWithValue("$SalesN", _sale.SalesN);
                                    command.Parameters.AddWithValue("$Article", _sale.Article);
                                    command.Parameters.AddWithValue("$SaleDate", _sale.SaleDate.ToString("yyyy-MM-dd"));
                                    command.Parameters.AddWithValue("$SaleTime", _sale.SaleTime.ToString(@"hh\:mm\:ss"));
                                    int rowsAffected = await command.ExecuteNonQueryAsync();
                                    if (rowsAffected == 0)
                                    {
                                        MessageBox.Show($"Не удалось обновить запись для товара с артикулом {_sale.Article}.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                        return;
                                    }
                                }
                            }

                            // Reached only after all three steps passed their checks.
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // A database exception in any step undoes all of them; the message
                            // shows and the window stays open.
                            transaction.Rollback();
                            MessageBox.Show($"Ошибка при выполнении возврата: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                }

                // Обновление данных на SalesPage и CashPage
                await _salesPage.RefreshDataAsync();
                // CashPage is reloaded only when it is the page currently shown in the main
                // window's MainContent.
                if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow && mainWindow.MainContent.Content is CashPage cashPage)
                {
                    await cashPage.LoadTransactionsAsync();
                }

                // The window closes only after a committed return; every error path above leaves
                // it open with the chosen quantity.
                MessageBox.Show($"Возврат успешно выполнен для {_returnQuantity} ед. товара '{_sale.Product}'.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner try, such as opening the connection or
                // refreshing the pages; a refresh failure comes after Commit, so the return is
                // already stored.
                MessageBox.Show($"Ошибка при выполнении возврата: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared on every path, early returns included, so the command becomes available
                // again.
                _isCompleting = false;
            }
        }

        private bool CanCompleteReturn(object parameter)
        {
            // Enabled only with a positive quantity and no return in progress.
            return _returnQuantity > 0 && !_isCompleting;
        }

        /// <summary>
        /// Minimal ICommand that forwards to delegates; a null canExecute means the command is
        /// always enabled.
        /// </summary>
        public class RelayCommand : ICommand
        {
            private readonly Action<object> _execute;
            private readonly Func<object, bool> _canExecute;

            public event EventHandler CanExecuteChanged
            {
                // Hooks into CommandManager.RequerySuggested, so WPF re-evaluates CanExecute on
                // its own input and focus events; the commands here never raise the event
                // themselves.
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object parameter)
            {
                return _canExecute == null || _canExecute(parameter);
            }

            public void Execute(object parameter)
            {
                // Does not check CanExecute; callers that bypass the binding must check it
                // themselves.
                _execute(parameter);
            }
        }
    }
}
