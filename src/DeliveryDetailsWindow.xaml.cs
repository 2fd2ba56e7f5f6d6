/*
 * Shows the client details and product lines of one sale that is still out for delivery, and lets
 * the user mark that delivery as finished. The constructor fills the header text from its
 * arguments and then loads the products from the Sales table into the grid. Both database methods
 * open their own SQLite connection from App.ConnectionString and match rows by the sale number and
 * the 'Доставка' status. Errors are shown in a message box instead of being thrown.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenviRio
{
    public partial class DeliveryDetailsWindow : Window
    {
        /// <summary>
        /// Keeps the sale number for CompleteDelivery_Click, which runs after the constructor has
        /// returned.
        /// </summary>
        private readonly int _salesN;

        /// <summary>
        /// One grid row built from a single Sales record; Product and Article are nullable because
        /// the reader maps database NULLs to null.
        /// </summary>
        public class DeliveryProduct
        {
            public string? Product { get; set; }
            public string? Article { get; set; }
            public int Quantity { get; set; }
            public decimal TotalAmount { get; set; }
        }

        public DeliveryDetailsWindow(int salesN, string? clientName, string? clientPhone, string? deliveryAddress, DateTime saleDate, TimeSpan saleTime)
        {
            InitializeComponent();
            _salesN = salesN;

            SalesNTextBlock.Text = salesN.ToString();
            ClientNameTextBlock.Text = clientName ?? "Не указано";
            ClientPhoneTextBlock.Text = clientPhone ?? "Не указано";
            DeliveryAddressTextBlock.Text = deliveryAddress ?? "Не указано";
            // The colons are escaped because TimeSpan custom formats treat them as literal text
            // only when escaped.
            SaleDateTimeTextBlock.Text = $"{saleDate:dd.MM.yyyy} {saleTime:hh\\:mm\\:ss}";

            LoadProducts(salesN);
        }

        private void LoadProducts(int salesN)
        {
            try
            {
                var products = new System.Collections.Generic.List<DeliveryProduct>();
                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    connection.Open();
                    var query = @"
                        SELECT Product, Article, Quantity, TotalAmount
                        FROM Sales
                        WHERE SalesN = $SalesN AND Status = 'Доставка'";
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = query;
                        // The sale number is passed as a parameter and is not written into the SQL
                        // text.
                        command.Parameters.AddWithValue("$SalesN", salesN);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                products.Add(new DeliveryProduct
                                {
                                    Product = reader.IsDBNull(0) ? null : reader.GetString(0),
                                    Article = reader.IsDBNull(1) ? null : reader.GetString(1),
                                    Quantity = reader.GetInt32(2),
                                    TotalAmount = reader.GetDecimal(3)
                                });
                            }
                        }
                    }
                }
                // The grid is only filled when the whole read succeeds; after an error it keeps
                // whatever it showed before.
                ProductsDataGrid.ItemsSource = products;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки товаров доставки: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CompleteDelivery_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var connection = new SqliteConnection(App.ConnectionString))
                {
                    connection.Open();
                    // Marks every line of this sale that is still in delivery as 'Завершено' in a
                    // single statement.
                    var query = @"UPDATE Sales SET Status = 'Завершено' WHERE SalesN = $SalesN AND Status = 'Доставка'";
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = query;
                        command.Parameters.AddWithValue("$SalesN", _salesN);
                        int rowsAffected = command.ExecuteNonQuery();

                        // No rows are changed if the sale has no lines left in delivery, for
                        // example when it was already completed, and in that case the window stays
                        // open.
                        if (rowsAffected > 0)
                        {
                            MessageBox.Show($"Доставка №{_salesN} завершена.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                            Close();
                        }
                        else
                        {
                            MessageBox.Show($"Не удалось завершить доставку №{_salesN}.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при завершении доставки: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
