/*
 * Shows one debt in a dialog and lets the user pick how many of its units to remove, from 1 to the
 * debt's own quantity, with a live amount pro-rated from the debt's total. The window is its own
 * data context, so the Quantity and Amount properties drive the bindings and raise PropertyChanged
 * when they change. Confirming hands the chosen quantity to the owning DebtsPage for a partial
 * deletion and then closes the window.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace RenviRio
{
    public partial class DeleteDebtWindow : Window, INotifyPropertyChanged
    {
        private readonly DebtsPage _debtsPage;
        private readonly DebtsPage.Debt _debt;
        /// <summary>
        /// Starts at 1, the lowest quantity the Quantity setter accepts.
        /// </summary>
        private int _quantity = 1;
        private decimal _amount;

        public string DebtInfo => $"Продажа №{_debt.SalesN}, Клиент: {_debt.ClientName}, Артикул: {_debt.Article}, " +
                                 $"Размер: {_debt.Size}, Количество: {_debt.Quantity}, Сумма: {_debt.TotalAmount:C2}";

        public int Quantity
        {
            get => _quantity;
            set
            {
                // Values outside 1 to the debt's quantity are ignored with no message, so the step
                // buttons stop at either bound.
                if (_quantity != value && value >= 1 && value <= _debt.Quantity)
                {
                    _quantity = value;
                    // Unit price times chosen units; a debt of 300 over 3 units at quantity 2
                    // gives (300 / 3) * 2 = 200.
                    Amount = (_debt.TotalAmount / _debt.Quantity) * _quantity;
                    OnPropertyChanged(nameof(Quantity));
                    OnPropertyChanged(nameof(Amount));
                }
            }
        }

        public decimal Amount
        {
            get => _amount;
            private set
            {
                if (_amount != value)
                {
                    _amount = value;
                    OnPropertyChanged(nameof(Amount));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public DeleteDebtWindow(DebtsPage.Debt debt, DebtsPage debtsPage)
        {
            InitializeComponent();
            _debt = debt ?? throw new ArgumentNullException(nameof(debt));
            _debtsPage = debtsPage ?? throw new ArgumentNullException(nameof(debtsPage));
            // Binding to the window itself lets XAML reach DebtInfo, Quantity and Amount.
            DataContext = this;
            // Computes the first amount for the default quantity of 1.
            Amount = (_debt.TotalAmount / _debt.Quantity) * _quantity;
            QuantityTextBox.Text = _quantity.ToString();
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void QuantityTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that is not all digits.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
        }

        private void IncreaseQuantity_Click(object sender, RoutedEventArgs e)
        {
            Quantity++;
        }

        private void DecreaseQuantity_Click(object sender, RoutedEventArgs e)
        {
            Quantity--;
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks the range again before deleting, even though the setter already limits
            // Quantity.
            if (Quantity <= 0 || Quantity > _debt.Quantity)
            {
                MessageBox.Show("Указано некорректное количество.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The deletion finishes before the window closes.
            await _debtsPage.DeleteDebtAsync(_debt, Quantity, isFullDeletion: false);
            Close();
        }
    }
}
