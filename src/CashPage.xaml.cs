/*
 * Shows the cash transactions of one calendar day, lets the user add an income or expense to that
 * day and lets them delete all records. Every transaction is read from DatabaseCash into a static
 * list, and the grid and the total are views of that list filtered by selectedDate. Adding or
 * clearing writes to the database first and then reloads everything through LoadTransactionsAsync,
 * which keeps loads from overlapping. Keys and double-clicks that would edit the grid only show a
 * notice.
 */
using RenviRio.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenviRio
{
    public partial class CashPage : UserControl
    {
        /// <summary>
        /// Reentrancy guard for LoadTransactionsAsync. A reload requested while one is running is
        /// not dropped: reloadPending makes the running one load again when it ends.
        /// </summary>
        private bool isLoading;
        private bool reloadPending;
        /// <summary>
        /// Exposes the same list instance, which LoadTransactionsAsync clears and refills in place,
        /// so a reference taken earlier sees each reload. Being static, it is shared by every
        /// CashPage.
        /// </summary>
        public static List<Models.Transaction> Transactions => transactions;
        private static List<Models.Transaction> transactions = new List<Models.Transaction>();
        /// <summary>
        /// Starts as today. It filters the grid and the total and becomes the Date of each new
        /// transaction.
        /// </summary>
        private DateTime selectedDate = DateTime.Today;

        /// <summary>
        /// Refilters the list already in memory without querying the database, so it only shows
        /// transactions that were already put into the static list. Setting ItemsSource to null
        /// first makes the grid drop its rows and enumerate the new filter.
        /// </summary>
        public void NotifyTransactionAdded()
        {
            // Обновить отображение таблицы для выбранной даты
            TransactionsDataGrid.ItemsSource = null;
            TransactionsDataGrid.ItemsSource = transactions.Where(t => t.Date.Date == selectedDate.Date);
            UpdateTotal();
        }

        public CashPage()
        {
            InitializeComponent();
            // Setting SelectedDate raises SelectedDatesChanged, which starts a load. The load below
            // then finds it running and has it load once more when it ends.
            Calendar.SelectedDate = selectedDate;
            Calendar.DisplayDate = selectedDate;
            // Neither load is awaited, so the constructor returns while both run, and each load
            // reports its own errors.
            LoadCostItemsAsync();
            LoadTransactionsAsync();
        }

        /// <summary>
        /// On failure it shows an error and the combo box keeps whatever items it had.
        /// </summary>
        public async Task LoadCostItemsAsync()
        {
            try
            {
                var items = await DatabaseCostItems.GetCostItemsAsync();
                CostItemComboBox.ItemsSource = items;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки статей затрат: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public async Task LoadTransactionsAsync()
        {
            // A call made during a running load returns a finished task at once, so that caller's
            // await ends before the fresh data arrives.
            if (isLoading) { reloadPending = true; return; }
            isLoading = true;
            // Cleared before loading so that any number of requests made during this pass queue
            // exactly one more pass.
            reloadPending = false;
            try
            {
                // Replaces the whole list with the database contents rather than merging.
                var tx = await DatabaseCash.GetTransactionsAsync();
                transactions.Clear();
                transactions.AddRange(tx);            
                TransactionsDataGrid.ItemsSource = null;
                TransactionsDataGrid.ItemsSource = transactions.Where(t => t.Date.Date == selectedDate.Date);
                UpdateTotal();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки транзакций: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared before the pending check so the repeat call is not deferred again. A
                // pending reload still runs even if this pass failed.
                isLoading = false;
            }
            if (reloadPending) await LoadTransactionsAsync();
        }

        private void UpdateTotal()
        {
            // Expenses are stored negative, so an income of 100 and an expense of 30 on the day
            // give "Итог: 70.00".
            var total = transactions.Where(t => t.Date.Date == selectedDate.Date).Sum(t => t.Total);
            TotalTextBlock.Text = $"Итог: {total:F2}";
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Parsed with the current culture. An empty entry, "0" or "-5" is rejected.
                if (!decimal.TryParse(AmountTextBox.Text, out decimal amount) || amount <= 0)
                {
                    MessageBox.Show("Введите корректную сумму.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var selectedItem = TypeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
                // Only the exact text "Расходы" is treated as an expense below; any other selected
                // text counts as income.
                string type = selectedItem?.Content?.ToString();
                if (string.IsNullOrEmpty(type))
                {
                    MessageBox.Show("Выберите вид транзакции (Доходы/Расходы).", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Total carries the sign, so 50 entered as "Расходы" is stored as -50 and as any
                // other type it is stored as +50. The time is the current clock time, and
                // CostItemName is null when no cost item is chosen.
                var transaction = new Models.Transaction
                {
                    Date = selectedDate,
                    Time = DateTime.Now.TimeOfDay,
                    Article = null,
                    Description = DescriptionTextBox.Text?.Trim(),
                    Quantity = null,
                    Discount = null,
                    Price = null,
                    Total = type == "Расходы" ? -Math.Abs(amount) : Math.Abs(amount),
                    Type = type,
                    CostItemName = CostItemComboBox.SelectedItem?.ToString()
                };

                await DatabaseCash.AddTransactionAsync(transaction);
                // Reloads from the database instead of appending locally, so the view reflects
                // what was actually stored. If a load is already running, that load runs again
                // when it ends.
                await LoadTransactionsAsync();
                // Reached only if AddTransactionAsync did not throw. Otherwise the catch runs and
                // the inputs stay for another try.
                AmountTextBox.Text = string.Empty;
                TypeComboBox.SelectedIndex = -1;
                CostItemComboBox.SelectedIndex = -1;
                DescriptionTextBox.Text = string.Empty;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка добавления транзакции: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is deleted unless the user answers Yes.
                if (MessageBox.Show("Вы уверены, что хотите удалить все записи?", "Подтверждение",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    await DatabaseCash.ClearTransactionsAsync();
                    await LoadTransactionsAsync();
                    AmountTextBox.Text = string.Empty;
                    TypeComboBox.SelectedIndex = -1;
                        CostItemComboBox.SelectedIndex = -1;
                    DescriptionTextBox.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка очистки транзакций: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedDate is null when the selection is cleared. In that case the previous day
            // and grid stay as they are.
            if (Calendar.SelectedDate.HasValue)
            {
                selectedDate = Calendar.SelectedDate.Value;
                await LoadTransactionsAsync();
            }
        }

        private async void TransactionsDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Блокируем любое нажатие Delete, Enter, F2
            if (e.Key == Key.Delete || e.Key == Key.Enter || e.Key == Key.F2)
            {
                MessageBox.Show("Редактирование и удаление строк в таблице запрещено.", "Уведомление", MessageBoxButton.OK, MessageBoxImage.Information);
                // Marking the tunneling preview event handled keeps the DataGrid from starting an
                // edit, committing or deleting a row with these keys.
                e.Handled = true;
            }
        }

        private void TransactionsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Shows the notice only when the clicked element has a DataContext. Handled stops the
            // event from routing further.
            if (e.OriginalSource is FrameworkElement element && element.DataContext != null)
            {
                MessageBox.Show("Редактирование и удаление строк в таблице запрещено.", "Уведомление", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Handled = true;
            }
        }

        private void CostItemComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a cost item overwrites the description with its text. Resetting the index
            // to -1 leaves SelectedItem null, so the description is not touched then.
            if (CostItemComboBox.SelectedItem != null)
                DescriptionTextBox.Text = CostItemComboBox.SelectedItem.ToString();
        }
    }
}
