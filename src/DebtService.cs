/*
 * Writes one debt record into the Debts table of the sales SQLite database. Debt carries the row's
 * values, and AddDebtAsync opens a fresh connection from Models.DatabaseSales, binds each property
 * to a named parameter and runs a single INSERT. The command and the connection are disposed when
 * done, and errors from opening or inserting reach the caller unchanged.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Threading.Tasks;

namespace RenviRio
{
    public class DebtService
    {
        /// <summary>
        /// Each call uses its own connection, so calls share no state, and the single statement
        /// runs without an explicit transaction. No fields are validated, so whatever the Debt
        /// holds is stored as given.
        /// </summary>
        public async Task AddDebtAsync(Debt debt)
        {
            try
            {
                using (SqliteConnection connection = Models.DatabaseSales.GetConnection())
                {
                    await connection.OpenAsync();
                    // Every $-name in VALUES must match one AddWithValue call below, and the
                    // column list and value list must stay in the same order. Adding a column
                    // means changing all three places.
                    string query = @"INSERT INTO Debts (
                        SalesN, Client, SaleDate, SaleTime, Status, Article, Product, Size, Manufacturer, 
                        Color, Unit, Quantity, Price, DiscountPercent, Markdown, Markup, TotalAmount, 
                        PurchasePrice, Margin, Profit, SaleMonth, SaleYear, User, DeliveryAddress, 
                        ClientName, ClientPhoneNumber
                    ) VALUES (
                        $SalesN, $Client, $SaleDate, $SaleTime, $Status, $Article, $Product, $Size, $Manufacturer, 
                        $Color, $Unit, $Quantity, $Price, $DiscountPercent, $Markdown, $Markup, $TotalAmount, 
                        $PurchasePrice, $Margin, $Profit, $SaleMonth, $SaleYear, $User, $DeliveryAddress, 
                        $ClientName, $ClientPhoneNumber
                    )";

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query;
                        command.Parameters.AddWithValue("$SalesN", debt.SalesN);
                        // A null reference-type property is passed as DBNull.Value because the
                        // provider does not accept a plain null as a parameter value. Value-type
                        // fields such as Quantity never need this.
                        command.Parameters.AddWithValue("$Client", (object)debt.Client ?? DBNull.Value);
                        command.Parameters.AddWithValue("$SaleDate", debt.SaleDate);
                        // The TimeSpan is stored as text, and hh is the hours component only, so
                        // days are dropped: 1 day 2:05:09 becomes 02:05:09.
                        command.Parameters.AddWithValue("$SaleTime", debt.SaleTime.ToString(@"hh\:mm\:ss"));
                        command.Parameters.AddWithValue("$Status", (object)debt.Status ?? DBNull.Value);
                        command.Parameters.AddWithValue("$Article", (object)debt.Article ?? DBNull.Value);
                        command.Parameters.AddWithValue("$Product", (object)debt.Product ?? DBNull.Value);
                        command.Parameters.AddWithValue("$Size", (object)debt.Size ?? DBNull.Value);
                        command.Parameters.AddWithValue("$Manufacturer", (object)debt.Manufacturer ?? DBNull.Value);
                        command.Parameters.AddWithValue("$Color", (object)debt.Color ?? DBNull.Value);
                        command.Parameters.AddWithValue("$Unit", (object)debt.Unit ?? DBNull.Value);
                        command.Parameters.AddWithValue("$Quantity", debt.Quantity);
                        command.Parameters.AddWithValue("$Price", debt.Price);
                        command.Parameters.AddWithValue("$DiscountPercent", debt.DiscountPercent);
                        command.Parameters.AddWithValue("$Markdown", debt.Markdown);
                        command.Parameters.AddWithValue("$Markup", debt.Markup);
                        command.Parameters.AddWithValue("$TotalAmount", debt.TotalAmount);
                        command.Parameters.AddWithValue("$PurchasePrice", debt.PurchasePrice);
                        command.Parameters.AddWithValue("$Margin", debt.Margin);
                        command.Parameters.AddWithValue("$Profit", debt.Profit);
                        // Month and year are taken from the Debt as given and are not derived from
                        // SaleDate here, so callers must keep them consistent.
                        command.Parameters.AddWithValue("$SaleMonth", debt.SaleMonth);
                        command.Parameters.AddWithValue("$SaleYear", debt.SaleYear);
                        command.Parameters.AddWithValue("$User", (object)debt.User ?? DBNull.Value);
                        command.Parameters.AddWithValue("$DeliveryAddress", (object)debt.DeliveryAddress ?? DBNull.Value);
                        command.Parameters.AddWithValue("$ClientName", (object)debt.ClientName ?? DBNull.Value);
                        command.Parameters.AddWithValue("$ClientPhoneNumber", (object)debt.ClientPhoneNumber ?? DBNull.Value);

                        await command.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Holds one debt line. Each property maps to the Debts column of the same name through the
    /// explicit parameter list in AddDebtAsync.
    /// </summary>
    public class Debt
    {
        public int SalesN { get; set; }
        public string Client { get; set; }
        public DateTime SaleDate { get; set; }
        /// <summary>
        /// Only the time of day, from 0 to 23 hours, survives storage, because the days part is
        /// dropped when the value is written.
        /// </summary>
        public TimeSpan SaleTime { get; set; }
        public string Status { get; set; }
        public string Article { get; set; }
        public string Product { get; set; }
        public string Size { get; set; }
        public string Manufacturer { get; set; }
        public string Color { get; set; }
        public string Unit { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal Markdown { get; set; }
        public decimal Markup { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal Margin { get; set; }
        public decimal Profit { get; set; }
        public int SaleMonth { get; set; }
        public int SaleYear { get; set; }
        public string User { get; set; }
        public string DeliveryAddress { get; set; }
        public string ClientName { get; set; }
        public string ClientPhoneNumber { get; set; }
    }
}
