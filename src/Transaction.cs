/*
 * Bindable model of one transaction row with nine properties. Every setter stores its value and
 * raises PropertyChanged with its own name through CallerMemberName, even when the value has not
 * changed. Nothing here validates or derives values: Total is not computed from Quantity, Price
 * and Discount, and Type is free text set by the caller.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenviRio
{
    public class Transaction : INotifyPropertyChanged
    {
        private DateTime _date;
        /// <summary>
        /// Time of day is kept separately from Date, and this class never combines the two.
        /// </summary>
        private TimeSpan _time;
        private string? _article;
        private string? _description;
        private int _quantity;
        private decimal _discount;
        private decimal _price;
        private decimal _total;
        private string? _type;

        public DateTime Date
        {
            get => _date;
            set { _date = value; OnPropertyChanged(); }
        }

        public TimeSpan Time
        {
            get => _time;
            set { _time = value; OnPropertyChanged(); }
        }

        public string? Article
        {
            get => _article;
            set { _article = value; OnPropertyChanged(); }
        }

        public string? Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(); }
        }

        public int Quantity
        {
            get => _quantity;
            set { _quantity = value; OnPropertyChanged(); }
        }

        public decimal Discount
        {
            get => _discount;
            set { _discount = value; OnPropertyChanged(); }
        }

        public decimal Price
        {
            get => _price;
            set { _price = value; OnPropertyChanged(); }
        }

        public decimal Total
        {
            get => _total;
            set { _total = value; OnPropertyChanged(); }
        }

        public string? Type
        {
            get => _type;
            set { _type = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
