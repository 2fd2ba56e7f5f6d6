/*
 * Holds one receipt line: descriptive text fields that are set once, and Price, Quantity and
 * Discount, whose setters notify bindings. Total is worked out again on every read and is never
 * stored.
 */
using System.ComponentModel;

namespace RenviRio.Models
{
    /// <summary>
    /// A receipt line on the home page. Total = Price × Quantity × (1 − Discount/100), and
    /// PropertyChanged("Total") is raised whenever Price, Quantity or Discount changes.
    /// </summary>
    public class Product : INotifyPropertyChanged
    {
        private decimal _price;
        /// <summary>
        /// Null means no quantity has been entered, and Total then counts it as 0.
        /// </summary>
        private int? _quantity;
        private decimal _discount;

        public string Article { get; set; }
        public string Name { get; set; }
        public string Stock { get; set; }
        public string Unit { get; set; }
        public string Manufacturer { get; set; }
        public string Application { get; set; }
        public string Color { get; set; }
        public string Invoice { get; set; }
        public string Date { get; set; }
        public string Supplier { get; set; }
        public string Code { get; set; }
        public string Size { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal PriceWithMarkup { get; set; }
        public int StockLimit { get; set; }

        public decimal Price
        {
            get => _price;
            set { _price = value; OnPropertyChanged(nameof(Price)); }
        }

        public int? Quantity
        {
            get => _quantity;
            set { _quantity = value; OnPropertyChanged(nameof(Quantity)); }
        }

        // Скидка в процентах
        public decimal Discount
        {
            get => _discount;
            set { _discount = value; OnPropertyChanged(nameof(Discount)); }
        }

        /// <summary>
        /// For example, Price 200, Quantity 3 and Discount 10 give 200 × 3 × 0.9 = 540. The
        /// discount is not clamped, so 100 gives 0 and anything above 100 gives a negative total.
        /// </summary>
        public decimal Total => Price * (Quantity ?? 0) * (1 - Discount / 100);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every setter raises an event even when the value is unchanged, and each one also raises
        /// Total, so a bound total refreshes after any of the three edits.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Total)));
        }
    }
}
