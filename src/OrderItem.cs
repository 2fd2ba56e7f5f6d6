/*
 * One order line holding article, name, quantity and unit price, which notifies bindings on every
 * change; TotalPrice is computed from the fields and never stored.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenviRio
{
    // Модель для строки заказа (простая, без сложного дизайна)
    public class OrderItem : INotifyPropertyChanged
    {
        private string _article;
        private string _productName;
        private int _quantity;
        private decimal _unitPrice;

        public string Article
        {
            get => _article;
            set { _article = value; OnPropertyChanged(); }
        }
        public string ProductName
        {
            get => _productName;
            set { _productName = value; OnPropertyChanged(); }
        }
        public int Quantity
        {
            get => _quantity;
            // Quantity and UnitPrice also raise TotalPrice, since it has no setter of its own to
            // notify; e.g. 3 × 12.50 shows 37.50 right after either value changes.
            set { _quantity = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalPrice)); }
        }
        public decimal UnitPrice
        {
            get => _unitPrice;
            set { _unitPrice = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalPrice)); }
        }
        /// <summary>
        /// An int multiplied by a decimal gives a decimal, so the total keeps exact cents.
        /// </summary>
        public decimal TotalPrice => _quantity * _unitPrice;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
