/*
 * Shows the Clients and Organizations tables in two read-only grids. Each grid is filled when the
 * page loads, through a generic query helper that turns any result set into an all-text DataTable.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace RenviRio
{
    /// <summary>
    /// Read-only lists of clients and organizations; they are added on the home page.
    /// </summary>
    public partial class ClientsPage : UserControl
    {
        public ClientsPage()
        {
            InitializeComponent();
        }

        private async void ClientsPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The two loads run one after the other, each on its own connection. If the first
                // throws, the second grid stays empty and a single error box is shown.
                ClientsDataGrid.ItemsSource = (await LoadTableAsync(
                    "SELECT FirstName, LastName, Phone, Email, Address, DeliveryAddress FROM Clients")).DefaultView;
                OrganizationsDataGrid.ItemsSource = (await LoadTableAsync(
                    "SELECT Name, Address, INN, AccountNumber, Bank, Phone, Email, ContactPerson, DeliveryAddress FROM Organizations")).DefaultView;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки клиентов и организаций: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Every value is read as text, with NULL shown as an empty cell.
        /// </summary>
        private static async Task<DataTable> LoadTableAsync(string query)
        {
            var table = new DataTable();
            using var conn = new SqliteConnection(App.ConnectionString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = query;
            using var reader = await cmd.ExecuteReaderAsync();

            // Columns are created from the reader's own names and typed as string, so the grid
            // shows whatever columns the query selects, in the same order.
            for (int i = 0; i < reader.FieldCount; i++)
                table.Columns.Add(reader.GetName(i), typeof(string));

            while (await reader.ReadAsync())
            {
                var row = table.NewRow();
                // Rows are filled by ordinal, at the same positions the columns were added in.
                for (int i = 0; i < reader.FieldCount; i++)
                    row[i] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i));
                table.Rows.Add(row);
            }
            return table;
        }
    }
}
