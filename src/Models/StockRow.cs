/*
 * A mutable stock-table row for data binding. It holds sixteen generic text columns whose meaning
 * depends on Category, plus a row background and a price adjustment. Each setter goes through
 * SetField, which stores the value and raises PropertyChanged with that property's name, so a
 * bound grid redraws each edited cell.
 */
using System.ComponentModel;

namespace RenviRio.Models
{
    /// <summary>
    /// A row of the Stock table: Property1 … Property16 are the columns of a category, read and set
    /// by name.
    /// </summary>
    public class StockRow : INotifyPropertyChanged
    {
        /// <summary>
        /// These backing fields are plain strings and stay null until a value is set.
        /// </summary>
        private string _property1;
        private string _property2;
        private string _property3;
        private string _property4;
        private string _property5;
        private string _property6;
        private string _property7;
        private string _property8;
        private string _property9;
        private string _property10;
        private string _property11;
        private string _property12;
        private string _property13;
        private string _property14;
        private string _property15;
        private string _property16;
        private string _backgroundColor;
        /// <summary>
        /// Nullable, so "no adjustment" (null) stays distinct from an adjustment of 0.
        /// </summary>
        private double? _priceAdjustment;

        /// <summary>
        /// Id and Category are auto-properties that raise no event, so changing them after binding
        /// does not update the view.
        /// </summary>
        public int Id { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// nameof keeps the event's property name in step with the property if the property is
        /// renamed.
        /// </summary>
        public string Property1 { get => _property1; set => SetField(ref _property1, value, nameof(Property1)); }
        public string Property2 { get => _property2; set => SetField(ref _property2, value, nameof(Property2)); }
        public string Property3 { get => _property3; set => SetField(ref _property3, value, nameof(Property3)); }
        public string Property4 { get => _property4; set => SetField(ref _property4, value, nameof(Property4)); }
        public string Property5 { get => _property5; set => SetField(ref _property5, value, nameof(Property5)); }
        public string Property6 { get => _property6; set => SetField(ref _property6, value, nameof(Property6)); }
        public string Property7 { get => _property7; set => SetField(ref _property7, value, nameof(Property7)); }
        public string Property8 { get => _property8; set => SetField(ref _property8, value, nameof(Property8)); }
        public string Property9 { get => _property9; set => SetField(ref _property9, value, nameof(Property9)); }
        public string Property10 { get => _property10; set => SetField(ref _property10, value, nameof(Property10)); }
        public string Property11 { get => _property11; set => SetField(ref _property11, value, nameof(Property11)); }
        public string Property12 { get => _property12; set => SetField(ref _property12, value, nameof(Property12)); }
        public string Property13 { get => _property13; set => SetField(ref _property13, value, nameof(Property13)); }
        public string Property14 { get => _property14; set => SetField(ref _property14, value, nameof(Property14)); }
        public string Property15 { get => _property15; set => SetField(ref _property15, value, nameof(Property15)); }
        public string Property16 { get => _property16; set => SetField(ref _property16, value, nameof(Property16)); }
        /// <summary>
        /// The colour is kept as text, and nothing here checks its format.
        /// </summary>
        public string BackgroundColor { get => _backgroundColor; set => SetField(ref _backgroundColor, value, nameof(BackgroundColor)); }
        public double? PriceAdjustment { get => _priceAdjustment; set => SetField(ref _priceAdjustment, value, nameof(PriceAdjustment)); }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// One generic helper serves both the string fields and the double? field. There is no
        /// equality check, so assigning the same value again still raises PropertyChanged.
        /// </summary>
        private void SetField<T>(ref T field, T value, string propertyName)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
