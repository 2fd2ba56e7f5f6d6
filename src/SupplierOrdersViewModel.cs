/*
 * Backs a WPF supplier-order screen. It holds the order list, the supplier list and the one order
 * being edited, and exposes commands that act on them. CreateOrder opens a fresh draft in
 * CurrentOrder and sets IsEditingOrder. SaveOrder totals that draft's items, marks it saved, adds
 * it to Orders and clears the edit state, while CancelOrder clears the state without saving. Excel
 * export writes the draft being edited to a workbook whose path comes from a save dialog, and
 * RelayCommand adapts the handler methods to ICommand, with Save enabled only while CanSaveOrder
 * holds.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace RenviRio
{
    /// <summary>
    /// Every property setter raises PropertyChanged even when the new value equals the old one, so
    /// bound views refresh on each assignment.
    /// </summary>
    public class SupplierOrdersViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<Order> _orders;
        private ObservableCollection<RenviRioSupplier> _suppliers;
        /// <summary>
        /// The draft being created or edited, or null when nothing is being edited; while it is
        /// null, Save is disabled and Excel export only shows a warning.
        /// </summary>
        private Order _currentOrder;
        private bool _isEditingOrder;

        public ObservableCollection<Order> Orders
        {
            get => _orders;
            set
            {
                _orders = value;
                OnPropertyChanged(nameof(Orders));
            }
        }

        public ObservableCollection<RenviRioSupplier> Suppliers
        {
            get => _suppliers;
            set
            {
                _suppliers = value;
                OnPropertyChanged(nameof(Suppliers));
            }
        }

        public Order CurrentOrder
        {
            get => _currentOrder;
            set
            {
                _currentOrder = value;
                OnPropertyChanged(nameof(CurrentOrder));
            }
        }

        public bool IsEditingOrder
        {
            get => _isEditingOrder;
            set
            {
                _isEditingOrder = value;
                OnPropertyChanged(nameof(IsEditingOrder));
            }
        }

        public ICommand CreateOrderCommand { get; }
        public ICommand SaveOrderCommand { get; }
        public ICommand ExportOrderToPdfCommand { get; }
        public ICommand ExportOrderToExcelCommand { get; }
        public ICommand CancelOrderCommand { get; }

        public SupplierOrdersViewModel()
        {
            // The collections are created before the commands and the sample data because
            // InitializeSampleData adds into them.
            Orders = new ObservableCollection<Order>();
            Suppliers = new ObservableCollection<RenviRioSupplier>();
            CurrentOrder = null;
            IsEditingOrder = false;

            CreateOrderCommand = new RelayCommand(CreateOrder);
            // Only Save has a guard; the other four commands are always enabled.
            SaveOrderCommand = new RelayCommand(SaveOrder, CanSaveOrder);
            ExportOrderToPdfCommand = new RelayCommand(ExportOrderToPdf);
            ExportOrderToExcelCommand = new RelayCommand(ExportOrderToExcel);
            CancelOrderCommand = new RelayCommand(CancelOrder);

            InitializeSampleData();
        }

        /// <summary>
        /// Sample order total 1000.00 matches its items: 5 × 100.00 + 10 × 50.00 = 500 + 500.
        /// </summary>
        private void InitializeSampleData()
        {
            // Suppliers are added first because the sample order below takes Suppliers[0] as its
            // selected supplier, and indexing an empty collection would throw.
            Suppliers.Add(new RenviRioSupplier { Id = 1, Name = "Поставщик 1" });
            Suppliers.Add(new RenviRioSupplier { Id = 2, Name = "Поставщик 2" });

            var order = new Order
            {
                Id = 1,
                OrderDate = DateTime.Now,
                SupplierName = "Поставщик 1",
                Status = "Черновик",
                TotalAmount = 1000.00m,
                SelectedSupplier = Suppliers[0],
                OrderItems = new ObservableCollection<OrderItem>
                {
                    new OrderItem { Article = "A001", ProductName = "Товар 1", Quantity = 5, UnitPrice = 100.00m },
                    new OrderItem { Article = "A002", ProductName = "Товар 2", Quantity = 10, UnitPrice = 50.00m }
                }
            };
            Orders.Add(order);
        }

        private void CreateOrder(object parameter)
        {
            // Id is one past the current count, so with only the sample order present the new
            // draft gets 2. The draft is not put into Orders here; it lives only in CurrentOrder
            // until SaveOrder adds it.
            CurrentOrder = new Order
            {
                Id = Orders.Count + 1,
                OrderDate = DateTime.Now,
                Status = "Черновик",
                OrderItems = new ObservableCollection<OrderItem>()
            };
            IsEditingOrder = true;
        }

        private bool CanSaveOrder(object parameter)
        {
            // A fresh draft has no supplier and no items, so Save stays disabled until both are
            // supplied. WPF re-evaluates this check through CommandManager.RequerySuggested.
            return CurrentOrder != null && CurrentOrder.SelectedSupplier != null && CurrentOrder.OrderItems != null && CurrentOrder.OrderItems.Count > 0;
        }

        private void SaveOrder(object parameter)
        {
            // Covers calls to Execute that bypass CanSaveOrder.
            if (CurrentOrder == null) return;

            // Рассчитываем итоговую сумму
            CurrentOrder.TotalAmount = CurrentOrder.OrderItems.Sum(item => item.TotalPrice);
            CurrentOrder.Status = "Сохранен";

            // Keeps an order that is already in the list from being added a second time.
            if (!Orders.Contains(CurrentOrder))
            {
                Orders.Add(CurrentOrder);
            }

            // Clearing the draft ends the edit and, through CanSaveOrder, disables Save again.
            CurrentOrder = null;
            IsEditingOrder = false;
        }

        private void ExportOrderToPdf(object parameter)
        {
            System.Windows.MessageBox.Show("Экспорт в PDF еще не реализован.", "Информация", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void ExportOrderToExcel(object parameter)
        {
            // A draft with no items would produce an empty table, so the export stops here with a
            // warning instead.
            if (CurrentOrder == null || CurrentOrder.OrderItems == null || CurrentOrder.OrderItems.Count == 0)
            {
                System.Windows.MessageBox.Show("Нет данных для экспорта!", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The suggested file name joins the order id with the current time to the second, so
            // repeated exports of the same order get distinct names.
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = $"Order_{CurrentOrder.Id}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };

            // ShowDialog returns a nullable bool, and only an explicit true counts as
            // confirmation, so closing the dialog writes nothing.
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    // The workbook is disposed when the try block ends, whether saving succeeds or
                    // throws.
                    using var wb = new ClosedXML.Excel.XLWorkbook();
                    var ws = wb.Worksheets.Add("Order");

                    // Заголовок
                    ws.Cell(1, 1).Value = "Заявка поставщику";
                    // Merging A through E centres the title over the five table columns written
                    // below.
                    ws.Range("A1:E1").Merge();
                    ws.Cell(1, 1).Style.Font.FontSize = 16;
                    ws.Cell(1, 1).Style.Font.Bold = true;
                    ws.Cell(1, 1).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

                    // Информация о заявке
                    ws.Cell(2, 1).Value = "ID заявки:";
                    ws.Cell(2, 2).Value = CurrentOrder.Id;

                    ws.Cell(3, 1).Value = "Дата:";
                    // The date is written as dd.MM.yyyy text, not as an Excel date value.
                    ws.Cell(3, 2).Value = CurrentOrder.OrderDate.ToString("dd.MM.yyyy");

                    ws.Cell(4, 1).Value = "Поставщик:";
                    ws.Cell(4, 2).Value = CurrentOrder.SupplierName;

                    ws.Cell(5, 1).Value = "Статус:";
                    ws.Cell(5, 2).Value = CurrentOrder.Status;

                    ws.Cell(6, 1).Value = "Общая сумма:";
                    // Summed from the items, as SaveOrder does, so a draft not yet saved exports its
                    // real total. Formatted with the current culture's currency symbol, so this
                    // cell holds text, not a number.
                    ws.Cell(6, 2).Value = CurrentOrder.OrderItems.Sum(item => item.TotalPrice).ToString("C");

                    // Заголовки таблицы
                    ws.Cell(8, 1).Value = "Артикул";
                    ws.Cell(8, 2).Value = "Товар";
                    ws.Cell(8, 3).Value = "Количество";
                    ws.Cell(8, 4).Value = "Цена за ед.";
                    ws.Cell(8, 5).Value = "Итого";

                    var headerRange = ws.Range("A8:E8");
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;

                    // Данные таблицы
                    int row = 9;
                    foreach (var item in CurrentOrder.OrderItems)
                    {
                        ws.Cell(row, 1).Value = item.Article;
                        ws.Cell(row, 2).Value = item.ProductName;
                        ws.Cell(row, 3).Value = item.Quantity;
                        ws.Cell(row, 4).Value = item.UnitPrice;
                        // The price and total cells keep numeric values and only display two
                        // decimals, unlike the text total in row 6.
                        ws.Cell(row, 4).Style.NumberFormat.Format = "0.00";
                        ws.Cell(row, 5).Value = item.TotalPrice;
                        ws.Cell(row, 5).Style.NumberFormat.Format = "0.00";
                        row++;
                    }

                    // Widths are fitted after every row is written so they account for the longest
                    // item text.
                    ws.Columns().AdjustToContents();
                    wb.SaveAs(sfd.FileName);
                    System.Windows.MessageBox.Show("Экспорт в Excel успешно завершен!", "Успех", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // Any exception thrown while building or saving the workbook is reported here
                    // and not rethrown, so the command never passes it up to the view.
                    System.Windows.MessageBox.Show("Ошибка при экспорте в Excel: " + ex.Message, "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// A draft from CreateOrder was never added to Orders, so clearing it discards it entirely.
        /// </summary>
        private void CancelOrder(object parameter)
        {
            CurrentOrder = null;
            IsEditingOrder = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setters pass names explicitly; CallerMemberName fills the name only when a caller
        /// omits it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Wraps a delegate pair as an ICommand; a null canExecute makes the command always enabled.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on its
            // own after input and focus changes, so nothing here has to raise this event.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
