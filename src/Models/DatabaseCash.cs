/*
 * Stores, lists and deletes rows of the SQLite Transactions table, opening a new connection from
 * App.ConnectionString in every call and closing it when the call ends. Adding, deleting and
 * clearing share one error path: the message is shown in a modal box on the UI thread through the
 * WPF dispatcher, and then the exception is rethrown so callers still see the failure. Listing
 * joins CostItems to turn the stored CostItemId back into a name, which mirrors how adding looks
 * up that id from the name. Listing also retries reads that fail or come back empty.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenviRio.Models
{
    public static class DatabaseCash
    {
        /// <summary>
        /// Read on each use, so every call uses App.ConnectionString as it is at that moment.
        /// </summary>
        private static string ConnectionString => App.ConnectionString;

        /// <summary>
        /// Inserts one row. It returns without touching the database when the transaction is null
        /// or its Type is empty or only whitespace, so such input is dropped with no error.
        /// </summary>
        public static async Task AddTransactionAsync(Transaction transaction)
        {
            if (transaction == null || string.IsNullOrWhiteSpace(transaction.Type)) return;
            try
            {
                await using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                await using (var command = connection.CreateCommand())
                {
                    // The scalar subquery turns CostItemName into a CostItems id. A null name, or
                    // a name with no match, stores NULL in CostItemId. If several rows share the
                    // name, SQLite takes the first one it finds.
                    string insertCommand = @"
                        INSERT INTO Transactions (Date, Time, Article, Description, Quantity, Discount, Price, Total, Type, CostItemId)
                        VALUES ($date, $time, $article, $description, $quantity, $discount, $price, $total, $type,
                                (SELECT Id FROM CostItems WHERE Name = $costItemName))";

                    command.CommandText = insertCommand;
                    command.Parameters.AddWithValue("$date", transaction.Date);
                    // Stored as text with the hh format, which keeps only the hours part of the
                    // TimeSpan, so 1 day 2:30:00 is written as 02:30:00. GetTransactionsAsync
                    // parses this text back.
                    command.Parameters.AddWithValue("$time", transaction.Time.ToString(@"hh\:mm\:ss"));
                    // Nullable members are sent as DBNull so the column gets SQL NULL instead of a
                    // value.
                    command.Parameters.AddWithValue("$article", (object)transaction.Article ?? DBNull.Value);
                    command.Parameters.AddWithValue("$description", (object)transaction.Description ?? DBNull.Value);
                    command.Parameters.AddWithValue("$quantity", (object)transaction.Quantity ?? DBNull.Value);
                    command.Parameters.AddWithValue("$discount", (object)transaction.Discount ?? DBNull.Value);
                    command.Parameters.AddWithValue("$price", (object)transaction.Price ?? DBNull.Value);
                    command.Parameters.AddWithValue("$total", transaction.Total);
                    command.Parameters.AddWithValue("$type", transaction.Type);
                    command.Parameters.AddWithValue("$costItemName", (object)transaction.CostItemName ?? DBNull.Value);

                    await command.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                // Invoke blocks until the box is closed. Running on the dispatcher lets the box be
                // shown even when this code resumed on a pool thread after an await.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    return System.Windows.MessageBox.Show($"Ошибка добавления транзакции: {ex.Message}", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                });
                // Rethrowing keeps the original stack, so callers can still react after the user
                // has seen the box.
                throw;
            }
        }

        /// <summary>
        /// Reads every row in up to five attempts. After an exception it waits two seconds before
        /// the next attempt, and the fifth failure shows a box and rethrows. Rows come back in
        /// whatever order SQLite returns them, since the query has no ORDER BY.
        /// </summary>
        public static async Task<List<Transaction>> GetTransactionsAsync()
        {
            var transactions = new List<Transaction>();
            int retries = 5;
            int attempt = 0;

            while (attempt < retries)
            {
                try
                {
                    // Rows read by a failed attempt are dropped, so a retry never returns them
                    // twice.
                    transactions.Clear();
                    await using var connection = new SqliteConnection(ConnectionString);
                    await connection.OpenAsync();
                    await using (var command = connection.CreateCommand())
                    {
                        // LEFT JOIN keeps transactions whose CostItemId is NULL or points to no
                        // CostItems row. Their CostItemName reads as null.
                        command.CommandText = @"
                            SELECT t.Id, t.Date, t.Time, t.Article, t.Description, t.Quantity, t.Discount, t.Price, t.Total, t.Type, c.Name AS CostItemName
                            FROM Transactions t
                            LEFT JOIN CostItems c ON t.CostItemId = c.Id";

                        await using var reader = await command.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            try
                            {
                                // Time is read loosely: a TimeSpan is kept and text such as
                                // 02:30:00 is parsed. NULL, text that does not parse, and any
                                // other stored type all leave TimeSpan.Zero.
                                var timeValue = reader["Time"];
                                TimeSpan time = TimeSpan.Zero;
                                if (timeValue != DBNull.Value)
                                {
                                    if (timeValue is TimeSpan ts)
                                    {
                                        time = ts;
                                    }
                                    else if (timeValue is string str && !TimeSpan.TryParse(str, out time))
                                    {
                                        time = TimeSpan.Zero;
                                    }
                                }

                                int idOrdinal = reader.GetOrdinal("Id");
                                int dateOrdinal = reader.GetOrdinal("Date");
                                int articleOrdinal = reader.GetOrdinal("Article");
                                int descriptionOrdinal = reader.GetOrdinal("Description");
                                int quantityOrdinal = reader.GetOrdinal("Quantity");
                                int discountOrdinal = reader.GetOrdinal("Discount");
                                int priceOrdinal = reader.GetOrdinal("Price");
                                int totalOrdinal = reader.GetOrdinal("Total");
                                int typeOrdinal = reader.GetOrdinal("Type");
                                int costItemNameOrdinal = reader.GetOrdinal("CostItemName");

                                // A NULL Id or Total becomes 0, a NULL Date becomes
                                // DateTime.MinValue, and the nullable members stay null, so a NULL
                                // column never aborts the read.
                                transactions.Add(new Transaction
                                {
                                    Id = reader.IsDBNull(idOrdinal) ? 0 : reader.GetInt32(idOrdinal),
                                    Date = reader.IsDBNull(dateOrdinal) ? DateTime.MinValue : reader.GetDateTime(dateOrdinal),
                                    Time = time,
                                    Article = reader.IsDBNull(articleOrdinal) ? null : reader.GetString(articleOrdinal),
                                    Description = reader.IsDBNull(descriptionOrdinal) ? null : reader.GetString(descriptionOrdinal),
                                    Quantity = reader.IsDBNull(quantityOrdinal) ? null : (int?)reader.GetInt32(quantityOrdinal),
                                    Discount = reader.IsDBNull(discountOrdinal) ? null : (decimal?)reader.GetDecimal(discountOrdinal),
                                    Price = reader.IsDBNull(priceOrdinal) ? null : (decimal?)reader.GetDecimal(priceOrdinal),
                                    Total = reader.IsDBNull(totalOrdinal) ? 0m : reader.GetDecimal(totalOrdinal),
                                    Type = reader.IsDBNull(typeOrdinal) ? null : reader.GetString(typeOrdinal),
                                    CostItemName = reader.IsDBNull(costItemNameOrdinal) ? null : reader.GetString(costItemNameOrdinal)
                                });
                            }
                            catch (Exception)
                            {
                                // A conversion error on any row passes through this catch to the
                                // outer one, so a single bad row makes the whole attempt fail and
                                // be retried.
                                throw;
                            }
                        }
                        // An empty result is read again, with no wait, up to five reads in all
                        // before an empty list is returned.
                        if (transactions.Count > 0)
                        {
                            return transactions; 
                        }
                    }
                }
                catch (Exception ex)
                {
                    // attempt counts from 0, so this branch runs on the fifth failure.
                    if (attempt == retries - 1)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            return System.Windows.MessageBox.Show($"Ошибка получения списка транзакций после {retries} попыток: {ex.Message}", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        });
                        throw;
                    }
                    // Two seconds between failed attempts, so four failures before the last one
                    // add eight seconds of waiting.
                    await Task.Delay(2000);
                }
                attempt++;
            }
            // Reached only when all five reads came back empty, so the list is empty here.
            return transactions;
        }

        /// <summary>
        /// Deletes the row with this Id. An id that matches no row changes nothing and raises no
        /// error.
        /// </summary>
        public static async Task DeleteTransactionAsync(int id)
        {
            try
            {
                await using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                await using (var command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM Transactions WHERE Id = $id";
                    command.Parameters.AddWithValue("$id", id);

                    await command.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    return System.Windows.MessageBox.Show($"Ошибка удаления транзакции: {ex.Message}", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                });
                throw;
            }
        }

        /// <summary>
        /// Removes every row of Transactions in one statement and leaves CostItems rows as they
        /// are.
        /// </summary>
        public static async Task ClearTransactionsAsync()
        {
            try
            {
                await using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                await using (var command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM Transactions";
                    await command.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    return System.Windows.MessageBox.Show($"Ошибка очистки транзакций: {ex.Message}", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                });
                throw;
            }
        }
    }
}
