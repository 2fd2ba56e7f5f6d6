/*
 * Lets the user list, add, edit, save and delete suppliers in a data grid backed by an in-memory
 * collection that is persisted through the Database helper. Loading replaces the collection with
 * the stored list. Add only appends a blank row locally, and that row reaches storage when its row
 * edit commits or when Save writes every row. Delete removes a supplier from storage first and
 * takes it off the grid only if that succeeds.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using RenviRio.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenviRio
{
    public partial class SupplierPage : UserControl
    {
        // Empty and bound until the first load, so Add and Save work while it runs or after it fails.
        private ObservableCollection<Supplier> suppliers = new ObservableCollection<Supplier>();

        public SupplierPage()
        {
            InitializeComponent();
            SupplierDataGrid.ItemsSource = suppliers;
            LoadSuppliers();
        }

        /// <summary>
        /// This is async void so the constructor and Refresh can start it without awaiting, and
        /// failures are caught here because no caller can observe them.
        /// </summary>
        private async void LoadSuppliers()
        {
            try
            {
                // GetSuppliersAsync возвращает List<Supplier>
                var loaded = await Database.GetSuppliersAsync();
                // A new collection replaces the old one, so rows added but not saved before a
                // reload are dropped, and the grid must be rebound to the new instance.
                suppliers = new ObservableCollection<Supplier>(loaded);
                SupplierDataGrid.ItemsSource = suppliers;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки данных поставщиков: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Создаем нового поставщика
            suppliers.Add(new Supplier { Name = "", Bin = "", Address = "" });
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Committing the cell and then the row pushes any edit still open in the grid into the
            // supplier object before it is written.
            SupplierDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            SupplierDataGrid.CommitEdit(DataGridEditingUnit.Row, true);

            bool anyError = false;

            // Iterating a copy lets the collection change during the awaits without breaking the
            // loop. A supplier that fails is reported and the rest are still saved.
            foreach (var supplier in suppliers.ToList())
            {
                try
                {
                    await Database.SaveSupplierAsync(supplier);
                }
                catch (Exception ex)
                {
                    anyError = true;
                    MessageBox.Show($"Ошибка при сохранении поставщика '{supplier.Name}': {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // The success message appears only when no supplier failed.
            if (!anyError)
                MessageBox.Show("Все данные успешно сохранены.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (SupplierDataGrid.SelectedItem is Supplier selectedSupplier)
            {
                var result = MessageBox.Show("Вы уверены, что хотите удалить этого поставщика?", "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The supplier leaves the collection only after the storage delete
                        // succeeds, so a failure leaves the grid unchanged.
                        await Database.DeleteSupplierAsync(selectedSupplier.Id);
                        suppliers.Remove(selectedSupplier);
                        MessageBox.Show("Поставщик удален.", "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка при удалении поставщика: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                MessageBox.Show("Пожалуйста, выберите поставщика для удаления.", "Уведомление", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Starts a new load without waiting for it; LoadSuppliers shows its own errors.
            LoadSuppliers();
        }

        private async void SupplierDataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Only committed row edits are saved; cancelled ones are ignored.
            if (e.EditAction == DataGridEditAction.Commit)
            {
                if (e.Row.Item is Supplier editedSupplier)
                {
                    try
                    {
                        await Database.SaveSupplierAsync(editedSupplier);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка при сохранении данных: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
