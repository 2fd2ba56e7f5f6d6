/*
 * Bindable order model for data binding. Each property setter stores its value and raises
 * PropertyChanged with its own name, which CallerMemberName supplies. No setter compares old and
 * new values, so every assignment raises the event even when nothing changes. SelectedSupplier
 * keeps SupplierName in step: setting it copies the supplier's Name, or null for no supplier, and
 * so raises SupplierName before SelectedSupplier.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace RenviRio
{
    public class Order : System.ComponentModel.INotifyPropertyChanged
    {
        private int _id;
        private DateTime _orderDate;
        private string? _supplierName;
        private string _status;
        /// <summary>
        /// A stored value only; nothing in this class computes it from OrderItems.
        /// </summary>
        private decimal _totalAmount;
        private RenviRioSupplier? _selectedSupplier;
        /// <summary>
        /// Reassigning OrderItems raises a notification, while adding or removing items is reported
        /// by the ObservableCollection itself.
        /// </summary>
        private ObservableCollection<OrderItem> _orderItems;

        public int Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged();
            }
        }

        // Дата заказа
        public DateTime OrderDate
        {
            get => _orderDate;
            set
            {
                _orderDate = value;
                OnPropertyChanged();
            }
        }

        // Имя поставщика
        public string? SupplierName
        {
            get => _supplierName;
            set
            {
                _supplierName = value;
                OnPropertyChanged();
            }
        }

        // Статус заказа
        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
            }
        }

        // Общая сумма заказа
        public decimal TotalAmount
        {
            get => _totalAmount;
            set
            {
                _totalAmount = value;
                OnPropertyChanged();
            }
        }

        // Выбранный поставщик
        public RenviRioSupplier? SelectedSupplier
        {
            get => _selectedSupplier;
            set
            {
                _selectedSupplier = value;
                SupplierName = value?.Name; // Обновляем SupplierName при изменении SelectedSupplier
                OnPropertyChanged();
            }
        }

        // Элементы заказа (таблица)
        public ObservableCollection<OrderItem> OrderItems
        {
            get => _orderItems;
            set
            {
                _orderItems = value;
                OnPropertyChanged();
            }
        }

        // Метод для уведомления об изменении свойства
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
        {
            // The null check skips raising the event while no handler is attached.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The event is declared non-nullable, but it stays null until a handler subscribes, which
        /// OnPropertyChanged handles.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
