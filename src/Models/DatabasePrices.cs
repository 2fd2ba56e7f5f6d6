/*
 * Reads goods from the Stock table and keeps the three price percentages stored in PriceSettings,
 * then uses them to reprice a stock row by its color mark. Every method opens its own SQLite
 * connection from App.ConnectionString. Searching maps the numbered Property columns of Stock onto
 * Product members and reads number columns through two tolerant helpers, which turn NULL,
 * unexpected types or bad text into 0. Saving or clearing settings raises PriceSettingsChanged
 * after the write. UpdateStockPriceAsync reads the settings on each call that applies one, so a
 * new price uses the values stored at that moment.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;

namespace RenviRio.Models
{
    public static class DatabasePrices
    {
        private static string ConnectionString => App.ConnectionString;
        /// <summary>
        /// Used both to parse number text and to write prices, so stored prices use a comma as the
        /// decimal separator, as in 170,00.
        /// </summary>
        private static readonly CultureInfo ruCulture = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// Raised after a successful save or clear, on whatever thread the method continues on
        /// after its await. A failed write throws before it is reached.
        /// </summary>
        public static event Action PriceSettingsChanged;

        /// <summary>
        /// Returns an empty list without querying when searchText is null or empty. Otherwise it
        /// returns rows whose Property6 equals the text exactly or whose Property2 contains it.
        /// </summary>
        public static async Task<List<Product>> SearchProductsAsync(string searchText)
        {
            var products = new List<Product>();
            if (string.IsNullOrEmpty(searchText)) return products;

            try
            {
                await using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                await using (var command = connection.CreateCommand())
                {
                    string searchCommand = @"
                SELECT * FROM Stock 
                WHERE Property6 = $exactMatch 
                   OR Property2 LIKE $likeMatch";

                    command.CommandText = searchCommand;
                    command.Parameters.AddWithValue("$exactMatch", searchText);
                    // The text goes into the LIKE pattern as it is, so a % or _ in it acts as a
                    // wildcard. SQLite's LIKE ignores case only for ASCII letters.
                    command.Parameters.AddWithValue("$likeMatch", $"%{searchText}%");

                    await using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        var product = new Product
                        {
                            Article = reader.IsDBNull(reader.GetOrdinal("Property6")) ? null : reader.GetString("Property6"),
                            Name = reader.IsDBNull(reader.GetOrdinal("Property2")) ? null : reader.GetString("Property2"),
                            Price = GetDecimalValue(reader, "Property14"),
                            Quantity = 1,
                            Discount = 0,
                            Stock = reader.IsDBNull(reader.GetOrdinal("Property1")) ? null : reader.GetString("Property1"),
                            Unit = reader.IsDBNull(reader.GetOrdinal("Property7")) ? null : reader.GetString("Property7"),
                            Manufacturer = reader.IsDBNull(reader.GetOrdinal("Property4")) ? null : reader.GetString("Property4"),
                            Application = reader.IsDBNull(reader.GetOrdinal("Property5")) ? null : reader.GetString("Property5"),
                            Color = reader.IsDBNull(reader.GetOrdinal("Property8")) ? null : reader.GetString("Property8"),
                            Invoice = reader.IsDBNull(reader.GetOrdinal("Property9")) ? null : reader.GetString("Property9"),
                            Date = reader.IsDBNull(reader.GetOrdinal("Property10")) ? null : reader.GetString("Property10"),
                            Supplier = reader.IsDBNull(reader.GetOrdinal("Property11")) ? null : reader.GetString("Property11"),
                            PurchasePrice = GetDecimalValue(reader, "Property12"),
                            PriceWithMarkup = GetDecimalValue(reader, "Property14"),
                            Code = reader.IsDBNull(reader.GetOrdinal("Property15")) ? null : reader.GetString("Property15"),
                            StockLimit = GetIntValue(reader, "Property16"),
                            Size = reader.IsDBNull(reader.GetOrdinal("Property3")) ? null : reader.GetString("Property3")
                        };
                        products.Add(product);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return products;
        }

        /// <summary>
        /// Returns 0 for NULL, for any type not listed below and for text that does not parse, so
        /// callers cannot tell a zero price from a missing one.
        /// </summary>
        private static decimal GetDecimalValue(System.Data.IDataReader reader, string columnName)
        {
            int ordinal = reader.GetOrdinal(columnName);
            if (reader.IsDBNull(ordinal)) return 0;

            try
            {
                var value = reader.GetValue(ordinal);
                if (value is decimal val) return val;
                // A double beyond the decimal range, such as 1e30, makes the cast throw
                // OverflowException, and the catch below turns that into 0.
                if (value is double dVal) return (decimal)dVal;
                if (value is float fVal) return (decimal)fVal;
                if (value is int iVal) return iVal;
                if (value is long lVal) return lVal;
                // Text is parsed in ru-RU after a dot is turned into a comma, so "12,5" and
                // "12.5" both give 12.5.
                if (value is string str && decimal.TryParse(str.Replace(".", ","), NumberStyles.Any, ruCulture, out decimal result)) return result;
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static int GetIntValue(System.Data.IDataReader reader, string columnName)
        {
            int ordinal = reader.GetOrdinal(columnName);
            if (reader.IsDBNull(ordinal)) return 0;

            try
            {
                var value = reader.GetValue(ordinal);
                // SQLite returns integers as long, so both integer types are read.
                if (value is int intVal) return intVal;
                if (value is long longVal) return (int)longVal;
                // Text is parsed with ru-RU rules. Text that fails to parse gives 0, as NULL does.
                if (value is string str && int.TryParse(str, NumberStyles.Any, ruCulture, out int result)) return result;
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Starts all three values at 0, so a setting with no row reads as 0. Rows with any other
        /// SettingType are ignored, and if a type appears twice, the last row read wins.
        /// </summary>
        public static async Task<(double Markdown, double Discount, double Surcharge)> GetPriceSettingsAsync()
        {
            try
            {
                await using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                await using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT SettingType, Value FROM PriceSettings";

                    await using var reader = await command.ExecuteReaderAsync();
                    double markdown = 0, discount = 0, surcharge = 0;

                    while (await reader.ReadAsync())
                    {
                        string settingType = reader.GetString("SettingType");
                        double value = reader.GetDouble("Value");

                        switch (settingType)
                        {
                            case "Markdown": markdown = value; break;
                            case "Discount": discount = value; break;
                            case "Surcharge": surcharge = value; break;
                        }
                    }

                    return (markdown, discount, surcharge);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static async Task SavePriceSettingsAsync(double markdown, double discount, double surcharge)
        {
            try
            {
                await using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                await using (var command = connection.CreateCommand())
                {
                    // One upsert writes all three rows: missing ones are inserted and existing
                    // ones get the new Value. The ON CONFLICT(SettingType) target needs a unique
                    // index or key on SettingType, or SQLite rejects the statement.
                    string updateCommand = @"
                        INSERT INTO PriceSettings (SettingType, Value)
                        VALUES ('Markdown', $markdown), ('Discount', $discount), ('Surcharge', $surcharge)
                        ON CONFLICT(SettingType) DO UPDATE SET Value = excluded.Value";

                    command.CommandText = updateCommand;
                    command.Parameters.AddWithValue("$markdown", markdown);
                    command.Parameters.AddWithValue("$discount", discount);
                    command.Parameters.AddWithValue("$surcharge", surcharge);

                    await command.ExecuteNonQueryAsync();
                }

                PriceSettingsChanged?.Invoke();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sets one setting back to 0.0. A settingType with no row changes nothing, yet
        /// PriceSettingsChanged is still raised.
        /// </summary>
        public static async Task ClearPriceSettingAsync(string settingType)
        {
            try
            {
                await using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                await using (var command = connection.CreateCommand())
                {
                    string updateCommand = "UPDATE PriceSettings SET Value = 0.0 WHERE SettingType = $settingType";
                    command.CommandText = updateCommand;
                    command.Parameters.AddWithValue("$settingType", settingType);

                    await command.ExecuteNonQueryAsync();
                }

                PriceSettingsChanged?.Invoke();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Marks a Stock row with a color and rewrites its Property14 price from the base price in
        /// Property13, so repeated calls do not compound. With a base of 100, Red at a markdown of
        /// 10 gives 90, and a later Green at a surcharge of 5 gives 105, not 94.5.
        /// </summary>
        public static async Task UpdateStockPriceAsync(int productId, string color)
        {
            try
            {
                await using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                string selectCommand = "SELECT Property13, PriceAdjustment FROM Stock WHERE Id = $productId";
                decimal basePrice = 0;
                await using (var command = connection.CreateCommand())
                {
                    command.CommandText = selectCommand;
                    command.Parameters.AddWithValue("$productId", productId);

                    await using var reader = await command.ExecuteReaderAsync();
                    // A missing product leaves basePrice at 0, and the UPDATE below then matches
                    // no row.
                    if (await reader.ReadAsync())
                    {
                        basePrice = GetDecimalValue(reader, "Property13");
                    }
                }

                decimal newAdjustment = 0;
                decimal finalPrice = basePrice;

                // #FFFFFF skips the settings query and writes the base price with adjustment 0.
                // Any color not matched below, null included, also writes the base price with
                // adjustment 0, but the settings are still read.
                if (color != "#FFFFFF")
                {
                    // GetPriceSettingsAsync opens its own second connection while this one stays
                    // open.
                    var (markdown, discount, surcharge) = await GetPriceSettingsAsync();
                    switch (color)
                    {
                        case "Red":
                            newAdjustment = (decimal)markdown;
                            // Red and Yellow lower the price by a percentage and Green raises it.
                            // A base of 200 with Yellow at 15 gives 200 * (1 - 0.15) = 170.
                            finalPrice = basePrice * (1 - newAdjustment / 100);
                            break;
                        case "Yellow":
                            newAdjustment = (decimal)discount;
                            finalPrice = basePrice * (1 - newAdjustment / 100);
                            break;
                        case "Green":
                            newAdjustment = (decimal)surcharge;
                            finalPrice = basePrice * (1 + newAdjustment / 100);
                            break;
                    }
                }

                // F2 rounds to two places without group separators, so 1234.5 is stored as the
                // text 1234,50. GetDecimalValue reads it back through its dot-to-comma parse.
                string finalPriceStr = finalPrice.ToString("F2", ruCulture);
                string updateCommand = @"
                        UPDATE Stock
                        SET BackgroundColor = $color,
                            PriceAdjustment = $newAdjustment,
                            Property14 = $finalPrice
                        WHERE Id = $productId";

                await using (var command = connection.CreateCommand())
                {
                    command.CommandText = updateCommand;
                    command.Parameters.AddWithValue("$color", (object)color ?? DBNull.Value);
                    command.Parameters.AddWithValue("$newAdjustment", newAdjustment);
                    command.Parameters.AddWithValue("$finalPrice", finalPriceStr);
                    command.Parameters.AddWithValue("$productId", productId);

                    await command.ExecuteNonQueryAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
