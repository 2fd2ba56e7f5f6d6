/*
 * Shows one preorder's header and the line items passed in by the caller, and lets the user
 * complete it, which deletes it from the database. Completing asks for confirmation with No as the
 * default. It then deletes the PreorderDetails rows and the PreordersGeneral row for that SalesN
 * in one transaction, commits and closes the window. A failed statement rolls the transaction
 * back, and a failure opening the connection is reported by the outer handler.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace RenviRio
{
    /// <summary>
    /// One row of the details grid; TotalAmount is stored as given and not computed from Quantity
    /// and Price here.
    /// </summary>
    public class PreorderDetailItem
    {
        public string Article { get; set; }
        public string Product { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal TotalAmount { get; set; }
    }

    /// <summary>
    /// Header data that is only displayed; SalesN also serves as the key for the deletion.
    /// </summary>
    public class PreorderSummary
    {
        public int SalesN { get; set; }
        public DateTime OrderDate { get; set; }
        public string ClientName { get; set; }
        public string ClientPhone { get; set; }
        public decimal TotalAmount { get; set; }
    }

    public partial class PreorderDetailsWindow : Window
    {
        private PreorderSummary _summary;

        public PreorderDetailsWindow(PreorderSummary summary, ObservableCollection<PreorderDetailItem> details)
        {
            InitializeComponent();

            _summary = summary;

            // The date is always shown day.month.year, whatever the current culture.
            OrderDateTextBlock.Text = $"Дата: {summary.OrderDate:dd.MM.yyyy}";
            SalesNTextBlock.Text = $"Номер предзаказа: {summary.SalesN}";
            // A null or empty name or phone is shown as "-".
            ClientNameTextBlock.Text = string.IsNullOrEmpty(summary.ClientName) ? "Клиент: -" : "Клиент: " + summary.ClientName;
            ClientPhoneTextBlock.Text = string.IsNullOrEmpty(summary.ClientPhone) ? "Телефон: -" : "Телефон: " + summary.ClientPhone;
            // N2 gives two decimals with group separators from the current culture, e.g. 1234.5
            // shows as "1,234.50" under en-US.
            TotalAmountTextBlock.Text = $"Общая сумма: {summary.TotalAmount:N2}";

            DetailsDataGrid.ItemsSource = details;
        }

        /// <summary>
        /// An async void event handler, so every exception must be caught inside it; the awaits
        /// keep the UI responsive while the deletes run.
        /// </summary>
        private async void CompleteButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                $"Вы уверены, что хотите завершить предзаказ № {_summary.SalesN}?\n\n" +
                "Это действие удалит все данные о предзаказе из базы данных.",
                "Подтверждение завершения",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    using var conn = new SqliteConnection(RenviRio.App.ConnectionString);
                    await conn.OpenAsync();

                    // Details are deleted before the header inside one transaction, so either both
                    // deletes take effect or neither does.
                    using var transaction = conn.BeginTransaction();
                    try
                    {
                        // Удаляем детали
                        string queryDetails = "DELETE FROM PreorderDetails WHERE SalesN = $SalesN";
                        using var cmd = conn.CreateCommand();
                        // Microsoft.Data.Sqlite requires a command run on a connection with an
                        // active transaction to have that transaction set.
                        cmd.Transaction = transaction;
                        cmd.CommandText = queryDetails;
                        cmd.Parameters.AddWithValue("$SalesN", _summary.SalesN);
                        await cmd.ExecuteNonQueryAsync();

                        // Удаляем основную запись предзаказа
                        string queryGeneral = "DELETE FROM PreordersGeneral WHERE SalesN = $SalesN";
                        // The same command is reused: $SalesN stays bound, so only the SQL text
                        // changes.
                        cmd.CommandText = queryGeneral;
                        await cmd.ExecuteNonQueryAsync();

                        transaction.Commit();

                        MessageBox.Show($"Предзаказ № {_summary.SalesN} успешно завершен и удален из базы данных.", "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
                        this.Close();
                    }
                    catch (Exception ex)
                    {
                        // Undoes the details delete if the header delete or the commit fails.
                        transaction.Rollback();
                        MessageBox.Show("Ошибка при завершении предзаказа: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures before the transaction exists, such as opening the
                    // connection.
                    MessageBox.Show("Ошибка при завершении предзаказа: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
