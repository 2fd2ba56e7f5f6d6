/*
 * Provides static SQLite data access for the program: each method opens its own connection from
 * App.ConnectionString, runs parameterized commands, and disposes everything before returning.
 * InitializeDatabaseAsync must run first, because it creates every table and seeds the admin user
 * and the license row, and every other method assumes that schema. Stock rows hold sixteen generic
 * text columns; here Property2 is read as name, Property6 as article, Property14 as a ru-RU price
 * kept with two decimals, Property1 as quantity, and Property10 and Property11 as date and
 * supplier. Most failures are wrapped in ApplicationException.
 */
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Globalization;

namespace RenviRio.Models
{
    public static class Database
    {
        /// <summary>
        /// The value is read from App on every access, so each method uses the current value; no
        /// connection is kept between calls.
        /// </summary>
        private static string ConnectionString => App.ConnectionString;

        /// <summary>
        /// Runs every schema statement in order on one connection. Each statement uses IF NOT
        /// EXISTS or INSERT OR IGNORE, so calling this on every startup leaves existing tables and
        /// data as they are. The seed inserts must come after their CREATE statements. No
        /// transaction is used, so statements that already ran stay applied if a later one fails.
        /// Any failure is rethrown as ApplicationException with the original as inner exception.
        /// </summary>
        public static async Task InitializeDatabaseAsync()
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                // The UNIQUE constraint on Name is what AddCategoryAsync turns into an
                // InvalidOperationException for duplicates.
                var createCategoriesTableCommand = @"
                    CREATE TABLE IF NOT EXISTS Categories (
                        Id INTEGER PRIMARY KEY,
                        Name TEXT NOT NULL UNIQUE
                    );";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = createCategoriesTableCommand;
                    await command.ExecuteNonQueryAsync();
                }

                // Category holds the category name as text, not the Categories Id, which is why
                // DeleteCategoryAsync and the stock queries match on the name. All sixteen
                // property columns are TEXT, so quantities and prices are stored as
                // culture-formatted strings. Only PriceAdjustment is numeric.
                var createStockTableCommand = @"
                    CREATE TABLE IF NOT EXISTS Stock (
                        Id INTEGER PRIMARY KEY,
                        Category TEXT,
                        Property1 TEXT, Property2 TEXT, Property3 TEXT, Property4 TEXT,
                        Property5 TEXT, Property6 TEXT, Property7 TEXT, Property8 TEXT,
                        Property9 TEXT, Property10 TEXT, Property11 TEXT, Property12 TEXT,
                        Property13 TEXT, Property14 TEXT, Property15 TEXT, Property16 TEXT,
                        BackgroundColor TEXT,
                        PriceAdjustment REAL
                    );";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = createStockTableCommand;
                    await command.ExecuteNonQueryAsync();
                }

                // The index covers exactly the three columns GetStockRowByNameAndArticleAsync
                // filters on. Its leading Category column also serves the per-category queries.
                var createIndexCommand = @"
                    CREATE INDEX IF NOT EXISTS idx_stock_category_name_article ON Stock (Category, Property2, Property6);";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = createIndexCommand;
                    await command.ExecuteNonQueryAsync();
                }

                // Name is UNIQUE, and SaveSupplierAsync lets a duplicate name fail with the
                // unwrapped SQLite exception.
                var createSuppliersTableCommand = @"
                    CREATE TABLE IF NOT EXISTS Suppliers (
                        Id INTEGER PRIMARY KEY,
                        Name TEXT NOT NULL UNIQUE,
                        Bin TEXT,
                        Address TEXT,
                        QualityCertificate TEXT,
                        ComplianceCertificate TEXT,
                        ContractNumber TEXT,
                        Invoice TEXT,
                        TaxInvoice TEXT,
                        SpecialConditions TEXT,
                        ImportSettings TEXT
                    );";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = createSuppliersTableCommand;
                    await command.ExecuteNonQueryAsync();
                }

                // Таблица Users
                var createUsersTableCommand = @"
                    CREATE TABLE IF NOT EXISTS Users (
                        Id INTEGER PRIMARY KEY,
                        Username TEXT NOT NULL UNIQUE,
                        PasswordHash TEXT NOT NULL,
                        Role TEXT NOT NULL DEFAULT 'User'
                    );";
                // Username UNIQUE is what makes the admin seed below idempotent. It is also what
                // SaveUserAsync reports as an existing user.
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = createUsersTableCommand;
                    await command.ExecuteNonQueryAsync();
                }

                // Начальный пользователь admin (пароль хранится как хеш BCrypt, его проверяет UserRepository)
                var insertInitialUserCommand = @"
                    INSERT OR IGNORE INTO Users (Username, PasswordHash, Role) VALUES ($Username, $PasswordHash, $Role);";
                // INSERT OR IGNORE skips the row whenever a user named admin already exists, so a
                // password or role changed later is kept across restarts. The hash is still
                // computed on every startup, before the insert is tried.
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = insertInitialUserCommand;
                    command.Parameters.AddWithValue("$Username", "admin");
                    command.Parameters.AddWithValue("$PasswordHash", BCrypt.Net.BCrypt.HashPassword("1234"));
                    command.Parameters.AddWithValue("$Role", "Admin");
                    await command.ExecuteNonQueryAsync();
                }

                // Продажи, долги, касса, клиенты, предзаказы, реквизиты, заявки поставщикам, лицензия
                var createOtherTablesCommand = @"
                    CREATE TABLE IF NOT EXISTS Sales (
                        SaleID INTEGER PRIMARY KEY,
                        SalesN INTEGER, Client TEXT, SaleDate TEXT, SaleTime TEXT, Status TEXT,
                        Article TEXT, Product TEXT, Size TEXT, Manufacturer TEXT, Color TEXT, Unit TEXT,
                        Quantity INTEGER, Price REAL, DiscountPercent REAL, Markdown REAL, Markup REAL,
                        TotalAmount REAL, PurchasePrice REAL, Margin REAL, Profit REAL,
                        SaleMonth INTEGER, SaleYear INTEGER, User TEXT, DeliveryAddress TEXT,
                        ClientName TEXT, ClientPhoneNumber TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Debts (
                        Id INTEGER PRIMARY KEY,
                        SalesN INTEGER, Client TEXT, SaleDate TEXT, SaleTime TEXT, Status TEXT,
                        Article TEXT, Product TEXT, Size TEXT, Manufacturer TEXT, Color TEXT, Unit TEXT,
                        Quantity INTEGER, Price REAL, DiscountPercent REAL, Markdown REAL, Markup REAL,
                        TotalAmount REAL, PurchasePrice REAL, Margin REAL, Profit REAL,
                        SaleMonth INTEGER, SaleYear INTEGER, User TEXT, DeliveryAddress TEXT,
                        ClientName TEXT, ClientPhoneNumber TEXT
                    );
                    CREATE TABLE IF NOT EXISTS CostItems (
                        Id INTEGER PRIMARY KEY,
                        Name TEXT NOT NULL UNIQUE
                    );
                    CREATE TABLE IF NOT EXISTS Transactions (
                        Id INTEGER PRIMARY KEY,
                        Date TEXT, Time TEXT, Article TEXT, Description TEXT,
                        Quantity INTEGER, Discount REAL, Price REAL, Total REAL, Type TEXT,
                        CostItemId INTEGER
                    );
                    CREATE TABLE IF NOT EXISTS Notes (
                        Id INTEGER PRIMARY KEY,
                        Text TEXT NOT NULL,
                        Date TEXT NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS Clients (
                        Id INTEGER PRIMARY KEY,
                        FirstName TEXT, LastName TEXT, Phone TEXT, Email TEXT, Address TEXT, DeliveryAddress TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Organizations (
                        Id INTEGER PRIMARY KEY,
                        Name TEXT, Address TEXT, INN TEXT, AccountNumber TEXT, Bank TEXT,
                        Phone TEXT, Email TEXT, ContactPerson TEXT, DeliveryAddress TEXT
                    );
                    CREATE TABLE IF NOT EXISTS PreordersGeneral (
                        SalesN INTEGER, OrderDate TEXT, ClientName TEXT, ClientPhone TEXT, Status TEXT, TotalAmount REAL
                    );
                    CREATE TABLE IF NOT EXISTS PreorderDetails (
                        SalesN INTEGER, Article TEXT, Product TEXT, Quantity INTEGER, Price REAL, TotalAmount REAL
                    );
                    CREATE TABLE IF NOT EXISTS ShopRequisites (
                        id INTEGER PRIMARY KEY,
                        store_name TEXT, beneficiary TEXT, beneficiary_bank TEXT, iik TEXT, kbe TEXT, bik TEXT,
                        payment_purpose_code TEXT, iin_bin TEXT, nds REAL, director TEXT, accountant TEXT,
                        created_at TEXT, updated_at TEXT
                    );
                    CREATE TABLE IF NOT EXISTS PriceSettings (
                        SettingType TEXT NOT NULL UNIQUE,
                        Value REAL NOT NULL DEFAULT 0
                    );
                    CREATE TABLE IF NOT EXISTS SupplierOrders (
                        Id INTEGER PRIMARY KEY,
                        OrderDate TEXT, SupplierId INTEGER, Status TEXT, TotalAmount REAL
                    );
                    CREATE TABLE IF NOT EXISTS OrderItems (
                        OrderId INTEGER, Article TEXT, ProductName TEXT, Quantity INTEGER, UnitPrice REAL
                    );
                    CREATE TABLE IF NOT EXISTS ExchangeTransactions (
                        OriginalSaleID INTEGER, NewSaleID INTEGER, Amount REAL, TransactionType TEXT, TransactionDate TEXT
                    );
                    CREATE TABLE IF NOT EXISTS license_block (
                        id INTEGER PRIMARY KEY,
                        machine_id TEXT,
                        blocked_until TEXT,
                        block_message TEXT,
                        updated_at TEXT
                    );";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = createOtherTablesCommand;
                    await command.ExecuteNonQueryAsync();
                }

                // Строка лицензии: новый идентификатор машины, срок не задан (программа заблокирована до активации)
                var insertLicenseRowCommand = @"
                    INSERT OR IGNORE INTO license_block (id, machine_id) VALUES (1, $MachineId);";
                // Because the id is fixed at 1, only the first startup stores its GUID. Each later
                // startup generates a new GUID that INSERT OR IGNORE discards, so machine_id stays
                // stable. Format N gives 32 hex digits without hyphens, upper-cased here.
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = insertLicenseRowCommand;
                    command.Parameters.AddWithValue("$MachineId", Guid.NewGuid().ToString("N").ToUpperInvariant());
                    await command.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("An error occurred during database initialization.", ex);
            }
        }

        /// <summary>
        /// Loads one stock row by primary key, or returns null when no row has that Id. NULL text
        /// columns come back as null through GetStringOrNull, and PriceAdjustment comes back as a
        /// nullable double. Any error is wrapped in ApplicationException naming the Id.
        /// </summary>
        public static async Task<StockRow> GetStockRowByIdAsync(int id)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                var selectQuery = @"
                        SELECT Id, Category, Property1, Property2, Property3, Property4, Property5,
                               Property6, Property7, Property8, Property9, Property10, Property11,
                               Property12, Property13, Property14, Property15, Property16,
                               BackgroundColor, PriceAdjustment
                        FROM Stock WHERE Id = $id";
                using var command = connection.CreateCommand();
                command.CommandText = selectQuery;
                command.Parameters.AddWithValue("$id", id);

                using var reader = await command.ExecuteReaderAsync();
                // A single read is enough because Id is the primary key.
                if (await reader.ReadAsync())
                {
                    return new StockRow
                    {
                        Id = reader.GetInt32("Id"),
                        Category = GetStringOrNull(reader, "Category"),
                        Property1 = GetStringOrNull(reader, "Property1"),
                        Property2 = GetStringOrNull(reader, "Property2"),
                        Property3 = GetStringOrNull(reader, "Property3"),
                        Property4 = GetStringOrNull(reader, "Property4"),
                        Property5 = GetStringOrNull(reader, "Property5"),
                        Property6 = GetStringOrNull(reader, "Property6"),
                        Property7 = GetStringOrNull(reader, "Property7"),
                        Property8 = GetStringOrNull(reader, "Property8"),
                        Property9 = GetStringOrNull(reader, "Property9"),
                        Property10 = GetStringOrNull(reader, "Property10"),
                        Property11 = GetStringOrNull(reader, "Property11"),
                        Property12 = GetStringOrNull(reader, "Property12"),
                        Property13 = GetStringOrNull(reader, "Property13"),
                        Property14 = GetStringOrNull(reader, "Property14"),
                        Property15 = GetStringOrNull(reader, "Property15"),
                        Property16 = GetStringOrNull(reader, "Property16"),
                        BackgroundColor = GetStringOrNull(reader, "BackgroundColor"),
                        PriceAdjustment = reader.IsDBNull(reader.GetOrdinal("PriceAdjustment")) ? (double?)null : reader.GetDouble("PriceAdjustment")
                    };
                }
                // This is reached when the query returned no row, so callers must handle null.
                return null;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"An error occurred while retrieving stock row with Id={id}.", ex);
            }
        }

        /// <summary>
        /// Returns true only when the username exists and its stored hash verifies against the
        /// password. Errors are rethrown unchanged.
        /// </summary>
        public static async Task<bool> AuthenticateUserAsync(string username, string password)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                // The stored value is a BCrypt hash, so the password is checked against it, as
                // UserRepository does, and never compared as plain text.
                var query = "SELECT PasswordHash FROM Users WHERE Username = $Username";
                using var command = connection.CreateCommand();
                command.CommandText = query;
                command.Parameters.AddWithValue("$Username", username);

                // For an unknown username ExecuteScalarAsync returns null, and the as string cast
                // keeps it null. Verify is then skipped and the result is false.
                var hash = await command.ExecuteScalarAsync() as string;
                return hash != null && BCrypt.Net.BCrypt.Verify(password, hash);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns every user sorted by Username, including the stored hash, or an empty list when
        /// the table is empty. GetString is called without NULL checks, which holds because all
        /// three text columns are NOT NULL. On error the exception propagates unchanged.
        /// </summary>
        public static async Task<List<User>> GetUsersAsync()
        {
            var users = new List<User>();
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                var query = "SELECT Id, Username, PasswordHash, Role FROM Users ORDER BY Username";
                using var command = connection.CreateCommand();
                command.CommandText = query;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    users.Add(new User
                    {
                        Id = reader.GetInt32("Id"),
                        Username = reader.GetString("Username"),
                        PasswordHash = reader.GetString("PasswordHash"),
                        Role = reader.GetString("Role")
                    });
                }
            }
            catch (Exception)
            {
                throw;
            }

            return users;
        }

        /// <summary>
        /// Updates the user when Id is positive and inserts otherwise. After an insert it writes
        /// the new rowid into user.Id, so a second call updates instead of inserting again.
        /// PasswordHash is stored exactly as given, so callers must pass a BCrypt hash for
        /// AuthenticateUserAsync to verify later. A null Role is stored as User. An update whose Id
        /// matches no row changes nothing and reports nothing.
        /// </summary>
        public static async Task SaveUserAsync(User user)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                // An Id of 0 or less marks a user that is not yet stored.
                if (user.Id > 0)
                {
                    // Обновление существующего пользователя
                    var updateQuery = @"
                            UPDATE Users SET
                            Username = $Username, PasswordHash = $PasswordHash, Role = $Role
                            WHERE Id = $Id;";
                    using var command = connection.CreateCommand();
                    command.CommandText = updateQuery;
                    command.Parameters.AddWithValue("$Username", user.Username);
                    command.Parameters.AddWithValue("$PasswordHash", user.PasswordHash);
                    command.Parameters.AddWithValue("$Role", user.Role ?? "User");
                    command.Parameters.AddWithValue("$Id", user.Id);
                    await command.ExecuteNonQueryAsync();
                }
                else
                {
                    // Вставка нового пользователя
                    var insertQuery = @"
                            INSERT INTO Users (Username, PasswordHash, Role)
                            VALUES ($Username, $PasswordHash, $Role);";
                    using var command = connection.CreateCommand();
                    command.CommandText = insertQuery;
                    command.Parameters.AddWithValue("$Username", user.Username);
                    command.Parameters.AddWithValue("$PasswordHash", user.PasswordHash);
                    command.Parameters.AddWithValue("$Role", user.Role ?? "User");
                    await command.ExecuteNonQueryAsync();

                    // The same command and connection are reused, which matters because
                    // last_insert_rowid reports the last insert made on this connection.
                    command.CommandText = "SELECT last_insert_rowid();";
                    var newId = await command.ExecuteScalarAsync();
                    if (newId != null)
                    {
                        user.Id = Convert.ToInt32(newId);
                    }
                }
            }
            catch (Exception ex) when (ex.Message.Contains("UNIQUE constraint failed"))
            {
                throw new InvalidOperationException($"User with username '{user.Username}' already exists.", ex);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Deletes by Id. An Id with no row changes nothing and raises no error.
        /// </summary>
        public static async Task DeleteUserAsync(int userId)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                var deleteQuery = "DELETE FROM Users WHERE Id = $Id;";
                using var command = connection.CreateCommand();
                command.CommandText = deleteQuery;
                command.Parameters.AddWithValue("$Id", userId);
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns categories sorted by Name, or an empty list. Errors are printed to the console
        /// and rethrown as ApplicationException.
        /// </summary>
        public static async Task<List<ProductCategory>> GetCategoriesAsync()
        {
            var categories = new List<ProductCategory>();
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                var selectQuery = "SELECT Id, Name FROM Categories ORDER BY Name";
                using var command = connection.CreateCommand();
                command.CommandText = selectQuery;
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    categories.Add(new ProductCategory
                    {
                        Id = reader.GetInt32("Id"),
                        Name = reader.GetString("Name")
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading categories: {ex.Message}");
                throw new ApplicationException("An error occurred while retrieving categories.", ex);
            }
            return categories;
        }

        /// <summary>
        /// Inserts one category name. A name already present hits the UNIQUE constraint and comes
        /// back as InvalidOperationException. Any other failure becomes ApplicationException. Both
        /// paths also print to the console.
        /// </summary>
        public static async Task AddCategoryAsync(string name)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                var insertQuery = "INSERT INTO Categories (Name) VALUES ($name)";
                using var command = connection.CreateCommand();
                command.CommandText = insertQuery;
                command.Parameters.AddWithValue("$name", name);
                await command.ExecuteNonQueryAsync();
                Console.WriteLine($"Category '{name}' added successfully.");
            }
            catch (Exception ex) when (ex.Message.Contains("UNIQUE constraint failed"))
            {
                Console.WriteLine($"Category '{name}' already exists.");
                throw new InvalidOperationException($"Category '{name}' already exists.", ex);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error adding category: {ex.Message}");
                throw new ApplicationException("An error occurred while adding the category.", ex);
            }
        }

        /// <summary>
        /// Removes a category and every stock row whose Category text equals the name, in one
        /// transaction: stock rows first, then the category. If either delete throws, the
        /// transaction is rolled back so neither table changes, and the error is rethrown as
        /// ApplicationException. A name that matches nothing commits with zero rows deleted and no
        /// error.
        /// </summary>
        public static async Task DeleteCategoryAsync(string name)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                using var transaction = connection.BeginTransaction();
                try
                {
                    var deleteStockQuery = "DELETE FROM Stock WHERE Category = $categoryName";
                    using (var stockCommand = connection.CreateCommand())
                    {
                        // A command on a connection with a pending transaction must be given that
                        // transaction explicitly, or Microsoft.Data.Sqlite refuses to execute it.
                        stockCommand.Transaction = transaction;
                        stockCommand.CommandText = deleteStockQuery;
                        stockCommand.Parameters.AddWithValue("$categoryName", name);
                        // The row count is only printed; a category with no stock rows still goes
                        // on to the category delete.
                        var stockDeleted = await stockCommand.ExecuteNonQueryAsync();
                        Console.WriteLine($"Deleted {stockDeleted} rows from Stock for category '{name}'.");
                    }

                    var deleteCategoryQuery = "DELETE FROM Categories WHERE Name = $name";
                    using (var categoryCommand = connection.CreateCommand())
                    {
                        categoryCommand.Transaction = transaction;
                        categoryCommand.CommandText = deleteCategoryQuery;
                        categoryCommand.Parameters.AddWithValue("$name", name);
                        var catDeleted = await categoryCommand.ExecuteNonQueryAsync();
                        Console.WriteLine($"Deleted {catDeleted} categories '{name}'.");
                    }

                    transaction.Commit();
                    Console.WriteLine($"Category '{name}' and associated data deleted successfully.");
                }
                catch
                {
                    // Rolling back before the rethrow leaves both tables as they were. The outer
                    // catch then logs and wraps the error.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting category: {ex.Message}");
                throw new ApplicationException("An error occurred while deleting the category.", ex);
            }
        }

        /// <summary>
        /// Finds one stock row by exact category, name (Property2) and article (Property6), or
        /// returns null. LIMIT 1 has no ORDER BY, so when several rows match, which one is returned
        /// is not fixed. SELECT * is read by column name, so the column order in the table does not
        /// matter.
        /// </summary>
        public static async Task<StockRow> GetStockRowByNameAndArticleAsync(string category, string name, string article)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                var selectQuery = "SELECT * FROM Stock WHERE Category = $category AND Property2 = $name AND Property6 = $article LIMIT 1";
                using var command = connection.CreateCommand();
                command.CommandText = selectQuery;
                command.Parameters.AddWithValue("$category", category);
                command.Parameters.AddWithValue("$name", name);
                command.Parameters.AddWithValue("$article", article);

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return new StockRow
                    {
                        Id = reader.GetInt32("Id"),
                        Category = GetStringOrNull(reader, "Category"),
                        Property1 = GetStringOrNull(reader, "Property1"),
                        Property2 = GetStringOrNull(reader, "Property2"),
                        Property3 = GetStringOrNull(reader, "Property3"),
                        Property4 = GetStringOrNull(reader, "Property4"),
                        Property5 = GetStringOrNull(reader, "Property5"),
                        Property6 = GetStringOrNull(reader, "Property6"),
                        Property7 = GetStringOrNull(reader, "Property7"),
                        Property8 = GetStringOrNull(reader, "Property8"),
                        Property9 = GetStringOrNull(reader, "Property9"),
                        Property10 = GetStringOrNull(reader, "Property10"),
                        Property11 = GetStringOrNull(reader, "Property11"),
                        Property12 = GetStringOrNull(reader, "Property12"),
                        Property13 = GetStringOrNull(reader, "Property13"),
                        Property14 = GetStringOrNull(reader, "Property14"),
                        Property15 = GetStringOrNull(reader, "Property15"),
                        Property16 = GetStringOrNull(reader, "Property16"),
                        BackgroundColor = GetStringOrNull(reader, "BackgroundColor"),
                        PriceAdjustment = reader.IsDBNull(reader.GetOrdinal("PriceAdjustment")) ? (double?)null : reader.GetDouble("PriceAdjustment")
                    };
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving stock row: {ex.Message}");
                throw new ApplicationException("An error occurred while retrieving the stock row.", ex);
            }
        }

        /// <summary>
        /// Returns one page of a category's rows in Id order, so pages do not overlap while the
        /// table is unchanged. Example: limit 50 and offset 100 return the category's 101st to
        /// 150th rows. If GetRowCountAsync reports 230 rows there are five pages, and the last
        /// holds 30. An offset past the end returns an empty list.
        /// </summary>
        public static async Task<List<StockRow>> GetStockRowsAsync(string category, int limit, int offset)
        {
            var rows = new List<StockRow>();
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                var selectQuery = "SELECT * FROM Stock WHERE Category = $category ORDER BY Id LIMIT $limit OFFSET $offset";
                using var command = connection.CreateCommand();
                command.CommandText = selectQuery;
                command.Parameters.AddWithValue("$category", category);
                command.Parameters.AddWithValue("$limit", limit);
                command.Parameters.AddWithValue("$offset", offset);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var row = new StockRow
                    {
                        Id = reader.GetInt32("Id"),
                        Category = GetStringOrNull(reader, "Category"),
                        Property1 = GetStringOrNull(reader, "Property1"),
                        Property2 = GetStringOrNull(reader, "Property2"),
                        Property3 = GetStringOrNull(reader, "Property3"),
                        Property4 = GetStringOrNull(reader, "Property4"),
                        Property5 = GetStringOrNull(reader, "Property5"),
                        Property6 = GetStringOrNull(reader, "Property6"),
                        Property7 = GetStringOrNull(reader, "Property7"),
                        Property8 = GetStringOrNull(reader, "Property8"),
                        Property9 = GetStringOrNull(reader, "Property9"),
                        Property10 = GetStringOrNull(reader, "Property10"),
                        Property11 = GetStringOrNull(reader, "Property11"),
                        Property12 = GetStringOrNull(reader, "Property12"),
                        Property13 = GetStringOrNull(reader, "Property13"),
                        Property14 = GetStringOrNull(reader, "Property14"),
                        Property15 = GetStringOrNull(reader, "Property15"),
                        Property16 = GetStringOrNull(reader, "Property16"),
                        BackgroundColor = GetStringOrNull(reader, "BackgroundColor"),
                        PriceAdjustment = reader.IsDBNull(reader.GetOrdinal("PriceAdjustment")) ? (double?)null : reader.GetDouble("PriceAdjustment")
                    };
                    rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("An error occurred while retrieving stock rows.", ex);
            }
            return rows;
        }

        /// <summary>
        /// Returns every stock row, or only one category's rows when category is non-empty; null
        /// and an empty string both mean all rows. There is no ORDER BY, so rows come back in
        /// whatever order SQLite returns them.
        /// </summary>
        public static async Task<List<StockRow>> GetAllStockRowsAsync(string category = null)
        {
            var rows = new List<StockRow>();
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                using var command = connection.CreateCommand();
                var selectQuery = string.IsNullOrEmpty(category) ? "SELECT * FROM Stock" : "SELECT * FROM Stock WHERE Category = $category";
                command.CommandText = selectQuery;
                if (!string.IsNullOrEmpty(category))
                    command.Parameters.AddWithValue("$category", category);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var row = new StockRow
                    {
                        Id = reader.GetInt32("Id"),
                        Category = GetStringOrNull(reader, "Category"),
                        Property1 = GetStringOrNull(reader, "Property1"),
                        Property2 = GetStringOrNull(reader, "Property2"),
                        Property3 = GetStringOrNull(reader, "Property3"),
                        Property4 = GetStringOrNull(reader, "Property4"),
                        Property5 = GetStringOrNull(reader, "Property5"),
                        Property6 = GetStringOrNull(reader, "Property6"),
                        Property7 = GetStringOrNull(reader, "Property7"),
                        Property8 = GetStringOrNull(reader, "Property8"),
                        Property9 = GetStringOrNull(reader, "Property9"),
                        Property10 = GetStringOrNull(reader, "Property10"),
                        Property11 = GetStringOrNull(reader, "Property11"),
                        Property12 = GetStringOrNull(reader, "Property12"),
                        Property13 = GetStringOrNull(reader, "Property13"),
                        Property14 = GetStringOrNull(reader, "Property14"),
                        Property15 = GetStringOrNull(reader, "Property15"),
                        Property16 = GetStringOrNull(reader, "Property16"),
                        BackgroundColor = GetStringOrNull(reader, "BackgroundColor"),
                        PriceAdjustment = reader.IsDBNull(reader.GetOrdinal("PriceAdjustment")) ? (double?)null : reader.GetDouble("PriceAdjustment")
                    };
                    rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("An error occurred while retrieving all stock rows.", ex);
            }
            return rows;
        }

        /// <summary>
        /// Counts a category's stock rows, for paging with GetStockRowsAsync. SQLite returns
        /// COUNT(*) as a 64-bit integer, which Convert.ToInt32 narrows.
        /// </summary>
        public static async Task<int> GetRowCountAsync(string category)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                var countQuery = "SELECT COUNT(*) FROM Stock WHERE Category = $category";
                using var command = connection.CreateCommand();
                command.CommandText = countQuery;
                command.Parameters.AddWithValue("$category", category);
                return Convert.ToInt32(await command.ExecuteScalarAsync());
            }
            catch (Exception ex)
            {
                throw new ApplicationException("An error occurred while retrieving row count.", ex);
            }
        }

        /// <summary>
        /// Writes a stock row, updating when Id is positive and inserting otherwise; an insert
        /// stores the new rowid in row.Id. The saved category comes from categoryName, except for
        /// the literal Результаты поиска, where the row's own Category is used instead. Empty or
        /// null property values are stored as NULL, and Property14 is normalized to two decimals.
        /// Every failure, including the category checks, is logged and rethrown as
        /// ApplicationException with the original inside.
        /// </summary>
        public static async Task SaveStockRowAsync(StockRow row, string categoryName)
        {
            try
            {
                // A row saved under this name is redirected to row.Category, so a row without a
                // Category is rejected before any connection is opened.
                if (categoryName == "Результаты поиска")
                {
                    if (string.IsNullOrEmpty(row.Category))
                    {
                        string errorMessage = $"Cannot save row Id={row.Id}: Category is not defined in StockRow.";
                        Console.WriteLine(errorMessage);
                        throw new ArgumentException(errorMessage);
                    }
                    categoryName = row.Category;
                    Console.WriteLine($"SaveStockRowAsync: Using row.Category='{categoryName}' instead of 'Результаты поиска' for row Id={row.Id}");
                }

                // This check runs after the substitution above, so it also catches a categoryName
                // that was null or empty from the start.
                if (string.IsNullOrEmpty(categoryName))
                {
                    string errorMessage = $"Cannot save row Id={row.Id}: CategoryName is empty or null.";
                    Console.WriteLine(errorMessage);
                    throw new ArgumentException(errorMessage);
                }

                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                // An Id of 0 or less marks a row not yet in the table; the insert assigns its Id.
                if (row.Id > 0)
                {
                    var updateQuery = @"
                            UPDATE Stock SET
                            Property1 = $Property1, Property2 = $Property2, Property3 = $Property3, Property4 = $Property4,
                            Property5 = $Property5, Property6 = $Property6, Property7 = $Property7, Property8 = $Property8,
                            Property9 = $Property9, Property10 = $Property10, Property11 = $Property11, Property12 = $Property12,
                            Property13 = $Property13, Property14 = $Property14, Property15 = $Property15, Property16 = $Property16,
                            Category = $Category, BackgroundColor = $BackgroundColor, PriceAdjustment = $PriceAdjustment
                            WHERE Id = $Id;";

                    using var command = connection.CreateCommand();
                    command.CommandText = updateQuery;
                    command.Parameters.AddWithValue("$Category", categoryName);
                    for (int i = 1; i <= 16; i++)
                    {
                        // Property1 to Property16 are read by name through reflection. A null
                        // property becomes an empty string here and then NULL in the database.
                        var propValue = row.GetType().GetProperty($"Property{i}")?.GetValue(row)?.ToString() ?? string.Empty;
                        if (i == 14 && !string.IsNullOrEmpty(propValue))
                        {
                            // A Property14 value that parses as a ru-RU number is rewritten with
                            // two decimals: 12,5 becomes 12,50 and 7 becomes 7,00. Text that does
                            // not parse is stored unchanged.
                            if (decimal.TryParse(propValue, NumberStyles.Any, CultureInfo.GetCultureInfo("ru-RU"), out decimal numericValue))
                            {
                                propValue = numericValue.ToString("F2", CultureInfo.GetCultureInfo("ru-RU"));
                            }
                        }
                        command.Parameters.AddWithValue($"$Property{i}", !string.IsNullOrEmpty(propValue) ? propValue : DBNull.Value);
                    }
                    command.Parameters.AddWithValue("$BackgroundColor", row.BackgroundColor ?? (object)DBNull.Value);
                    // A missing PriceAdjustment is stored as NULL, and the readers turn NULL back
                    // into null.
                    command.Parameters.AddWithValue("$PriceAdjustment", row.PriceAdjustment.HasValue ? row.PriceAdjustment.Value : (object)DBNull.Value);
                    command.Parameters.AddWithValue("$Id", row.Id);

                    var rowsAffected = await command.ExecuteNonQueryAsync();
                    // Zero rows affected means no row has this Id. The row is not inserted instead
                    // and no exception is raised; only a console warning is printed.
                    if (rowsAffected == 0)
                    {
                        Console.WriteLine($"Warning: The update for row with Id {row.Id} did not affect any records. Category: {categoryName}");
                    }
                    else
                    {
                        string priceAdjustmentValue = row.PriceAdjustment.HasValue ? row.PriceAdjustment.Value.ToString("F2", CultureInfo.GetCultureInfo("ru-RU")) : "null";
                        Console.WriteLine($"Updated row with Id: {row.Id}, Category: {categoryName}, Property13: {row.Property13}, Property14: {row.Property14}, BackgroundColor: {row.BackgroundColor ?? "null"}, PriceAdjustment: {priceAdjustmentValue}");
                    }
                }
                else
                {
                    var insertQuery = @"
                            INSERT INTO Stock (
                                Category, Property1, Property2, Property3, Property4, Property5, Property6,
                                Property7, Property8, Property9, Property10, Property11, Property12,
                                Property13, Property14, Property15, Property16, BackgroundColor, PriceAdjustment
                            ) VALUES (
                                $Category, $Property1, $Property2, $Property3, $Property4, $Property5, $Property6,
                                $Property7, $Property8, $Property9, $Property10, $Property11, $Property12,
                                $Property13, $Property14, $Property15, $Property16, $BackgroundColor, $PriceAdjustment
                            );";

                    using var command = connection.CreateCommand();
                    command.CommandText = insertQuery;
                    command.Parameters.AddWithValue("$Category", categoryName);
                    for (int i = 1; i <= 16; i++)
                    {
                        var propValue = row.GetType().GetProperty($"Property{i}")?.GetValue(row)?.ToString() ?? string.Empty;
                        if (i == 14 && !string.IsNullOrEmpty(propValue))
                        {
                            if (decimal.TryParse(propValue, NumberStyles.Any, CultureInfo.GetCultureInfo("ru-RU"), out decimal numericValue))
                            {
                                propValue = numericValue.ToString("F2", CultureInfo.GetCultureInfo("ru-RU"));
                            }
                        }
                        command.Parameters.AddWithValue($"$Property{i}", !string.IsNullOrEmpty(propValue) ? propValue : DBNull.Value);
                    }
                    command.Parameters.AddWithValue("$BackgroundColor", row.BackgroundColor ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$PriceAdjustment", row.PriceAdjustment.HasValue ? row.PriceAdjustment.Value : (object)DBNull.Value);

                    await command.ExecuteNonQueryAsync();
                    // This runs on the same connection as the insert, so last_insert_rowid returns
                    // the Id just created.
                    command.CommandText = "SELECT last_insert_rowid();";
                    var newId = await command.ExecuteScalarAsync();
                    if (newId != null)
                    {
                        row.Id = Convert.ToInt32(newId);
                        string priceAdjustmentValue = row.PriceAdjustment.HasValue ? row.PriceAdjustment.Value.ToString("F2", CultureInfo.GetCultureInfo("ru-RU")) : "null";
                        Console.WriteLine($"New row successfully added with Id: {row.Id}, Category: {categoryName}, Property13: {row.Property13}, Property14: {row.Property14}, BackgroundColor: {row.BackgroundColor ?? "null"}, PriceAdjustment: {priceAdjustmentValue}");
                    }
                }
            }
            catch (Exception ex)
            {
                // ArgumentExceptions from the category checks also land here, so callers always
                // see ApplicationException with the original as inner exception.
                string priceAdjustmentValue = row.PriceAdjustment.HasValue ? row.PriceAdjustment.Value.ToString("F2", CultureInfo.GetCultureInfo("ru-RU")) : "null";
                Console.WriteLine($"Error saving row to DB (Id: {row.Id}, Category: {categoryName}, Property13: {row.Property13}, Property14: {row.Property14}, BackgroundColor: {row.BackgroundColor ?? "null"}, PriceAdjustment: {priceAdjustmentValue}): {ex.Message}");
                throw new ApplicationException($"An error occurred while saving the row (Id: {row.Id}, Category: {categoryName}).", ex);
            }
        }

        /// <summary>
        /// Deletes one stock row by Id. A missing Id only prints a warning.
        /// </summary>
        public static async Task DeleteStockRowAsync(int rowId)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                var deleteQuery = "DELETE FROM Stock WHERE Id = $Id;";
                using var command = connection.CreateCommand();
                command.CommandText = deleteQuery;
                command.Parameters.AddWithValue("$Id", rowId);

                var rowsDeleted = await command.ExecuteNonQueryAsync();
                if (rowsDeleted > 0)
                {
                    Console.WriteLine($"Deleted rows from database: {rowsDeleted} for Id: {rowId}");
                }
                else
                {
                    Console.WriteLine($"Warning: Could not find and delete row with Id: {rowId}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting row with Id: {rowId}: {ex.Message}");
                throw new ApplicationException($"An error occurred while deleting the row with Id: {rowId}.", ex);
            }
        }

        /// <summary>
        /// Returns all suppliers sorted by Name. Unlike the stock readers, it turns NULL columns
        /// into empty strings, so no Supplier text property is null after loading. Errors propagate
        /// unchanged.
        /// </summary>
        public static async Task<List<Supplier>> GetSuppliersAsync()
        {
            var suppliers = new List<Supplier>();
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                var selectQuery = "SELECT * FROM Suppliers ORDER BY Name";
                using var command = connection.CreateCommand();
                command.CommandText = selectQuery;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns are read by name, so SELECT * works whatever the column order.
                    suppliers.Add(new Supplier
                    {
                        Id = reader.GetInt32("Id"),
                        Name = reader.IsDBNull(reader.GetOrdinal("Name")) ? string.Empty : reader.GetString("Name"),
                        Bin = reader.IsDBNull(reader.GetOrdinal("Bin")) ? string.Empty : reader.GetString("Bin"),
                        Address = reader.IsDBNull(reader.GetOrdinal("Address")) ? string.Empty : reader.GetString("Address"),
                        QualityCertificate = reader.IsDBNull(reader.GetOrdinal("QualityCertificate")) ? string.Empty : reader.GetString("QualityCertificate"),
                        ComplianceCertificate = reader.IsDBNull(reader.GetOrdinal("ComplianceCertificate")) ? string.Empty : reader.GetString("ComplianceCertificate"),
                        ContractNumber = reader.IsDBNull(reader.GetOrdinal("ContractNumber")) ? string.Empty : reader.GetString("ContractNumber"),
                        Invoice = reader.IsDBNull(reader.GetOrdinal("Invoice")) ? string.Empty : reader.GetString("Invoice"),
                        TaxInvoice = reader.IsDBNull(reader.GetOrdinal("TaxInvoice")) ? string.Empty : reader.GetString("TaxInvoice"),
                        SpecialConditions = reader.IsDBNull(reader.GetOrdinal("SpecialConditions")) ? string.Empty : reader.GetString("SpecialConditions"),
                        ImportSettings = reader.IsDBNull(reader.GetOrdinal("ImportSettings")) ? string.Empty : reader.GetString("ImportSettings")
                    });
                }
            }
            catch (Exception)
            {
                throw;
            }
            return suppliers;
        }

        /// <summary>
        /// Updates when Id is positive; otherwise inserts and writes the new rowid into
        /// supplier.Id. Every optional field is stored as an empty string when null, matching what
        /// GetSuppliersAsync returns for NULL. Name is passed as is and must be unique; a duplicate
        /// fails with the unwrapped SQLite exception.
        /// </summary>
        public static async Task SaveSupplierAsync(Supplier supplier)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                if (supplier.Id > 0)
                {
                    var updateQuery = @"
                            UPDATE Suppliers SET
                            Name = $Name, Bin = $Bin, Address = $Address, QualityCertificate = $QualityCertificate,
                            ComplianceCertificate = $ComplianceCertificate, ContractNumber = $ContractNumber,
                            Invoice = $Invoice, TaxInvoice = $TaxInvoice, SpecialConditions = $SpecialConditions,
                            ImportSettings = $ImportSettings
                            WHERE Id = $Id;";
                    using var command = connection.CreateCommand();
                    command.CommandText = updateQuery;
                    command.Parameters.AddWithValue("$Name", supplier.Name);
                    command.Parameters.AddWithValue("$Bin", supplier.Bin ?? string.Empty);
                    command.Parameters.AddWithValue("$Address", supplier.Address ?? string.Empty);
                    command.Parameters.AddWithValue("$QualityCertificate", supplier.QualityCertificate ?? string.Empty);
                    command.Parameters.AddWithValue("$ComplianceCertificate", supplier.ComplianceCertificate ?? string.Empty);
                    command.Parameters.AddWithValue("$ContractNumber", supplier.ContractNumber ?? string.Empty);
                    command.Parameters.AddWithValue("$Invoice", supplier.Invoice ?? string.Empty);
                    command.Parameters.AddWithValue("$TaxInvoice", supplier.TaxInvoice ?? string.Empty);
                    command.Parameters.AddWithValue("$SpecialConditions", supplier.SpecialConditions ?? string.Empty);
                    command.Parameters.AddWithValue("$ImportSettings", supplier.ImportSettings ?? string.Empty);
                    command.Parameters.AddWithValue("$Id", supplier.Id);
                    await command.ExecuteNonQueryAsync();
                }
                else
                {
                    var insertQuery = @"
                            INSERT INTO Suppliers (
                                Name, Bin, Address, QualityCertificate, ComplianceCertificate,
                                ContractNumber, Invoice, TaxInvoice, SpecialConditions, ImportSettings
                            ) VALUES (
                                $Name, $Bin, $Address, $QualityCertificate, $ComplianceCertificate,
                                $ContractNumber, $Invoice, $TaxInvoice, $SpecialConditions, $ImportSettings
                            );";
                    using var command = connection.CreateCommand();
                    command.CommandText = insertQuery;
                    command.Parameters.AddWithValue("$Name", supplier.Name);
                    command.Parameters.AddWithValue("$Bin", supplier.Bin ?? string.Empty);
                    command.Parameters.AddWithValue("$Address", supplier.Address ?? string.Empty);
                    command.Parameters.AddWithValue("$QualityCertificate", supplier.QualityCertificate ?? string.Empty);
                    command.Parameters.AddWithValue("$ComplianceCertificate", supplier.ComplianceCertificate ?? string.Empty);
                    command.Parameters.AddWithValue("$ContractNumber", supplier.ContractNumber ?? string.Empty);
                    command.Parameters.AddWithValue("$Invoice", supplier.Invoice ?? string.Empty);
                    command.Parameters.AddWithValue("$TaxInvoice", supplier.TaxInvoice ?? string.Empty);
                    command.Parameters.AddWithValue("$SpecialConditions", supplier.SpecialConditions ?? string.Empty);
                    command.Parameters.AddWithValue("$ImportSettings", supplier.ImportSettings ?? string.Empty);
                    await command.ExecuteNonQueryAsync();

                    // This runs on the same connection as the insert, which last_insert_rowid
                    // depends on.
                    command.CommandText = "SELECT last_insert_rowid();";
                    var newId = await command.ExecuteScalarAsync();
                    if (newId != null)
                    {
                        supplier.Id = Convert.ToInt32(newId);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Deletes by Id; an Id with no row changes nothing. Rows in SupplierOrders that point at
        /// the supplier are not touched.
        /// </summary>
        public static async Task DeleteSupplierAsync(int supplierId)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                var deleteQuery = "DELETE FROM Suppliers WHERE Id = $Id;";
                using var command = connection.CreateCommand();
                command.CommandText = deleteQuery;
                command.Parameters.AddWithValue("$Id", supplierId);
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Inserts many stock rows under one category in a single transaction, building one
        /// multi-row INSERT per chunk of batchSize rows. Every row gets 19 parameters, so a chunk
        /// of 500 binds 9,500 values, and a larger batchSize must stay within SQLite's
        /// host-parameter limit. If any chunk fails, the rollback also undoes all earlier chunks,
        /// so the import is all or nothing. The error is logged and wrapped in
        /// ApplicationException.
        /// </summary>
        public static async Task InsertRowsBatchAsync(string category, List<StockRow> rows, int batchSize = 500)
        {
            // Null or empty input returns before any connection is opened.
            if (rows == null || rows.Count == 0)
                return;

            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                using var transaction = connection.BeginTransaction();
                try
                {
                    int total = rows.Count;
                    int processed = 0;
                    // This color is used when a row's BackgroundColor is null, empty or
                    // whitespace, so batch-inserted rows never store NULL there.
                    string defaultColor = "#FFFFFF";

                    while (processed < total)
                    {
                        // Example: 1,200 rows with batchSize 500 give chunks of 500, 500 and 200,
                        // while processed goes 0, 500, 1000, 1200. A batchSize of zero or less
                        // yields an empty chunk and an empty VALUES list, so the statement fails
                        // and everything is rolled back.
                        var batch = rows.Skip(processed).Take(batchSize).ToList();

                        var sb = new System.Text.StringBuilder();
                        sb.Append("INSERT INTO Stock (");
                        sb.Append("Category, Property1, Property2, Property3, Property4, Property5, Property6, Property7, Property8, Property9, Property10, Property11, Property12, Property13, Property14, Property15, Property16, BackgroundColor, PriceAdjustment");
                        sb.Append(") VALUES ");

                        // Builds one parenthesized group per row, joined by commas, each listing
                        // 19 placeholders in the column order above.
                        for (int j = 0; j < batch.Count; j++)
                        {
                            if (j > 0)
                                sb.Append(", ");

                            sb.Append("(");
                            // Parameter names use the row's index within the chunk: $p3_14 is
                            // Property14 of the chunk's fourth row. Names restart in every chunk,
                            // which works because each chunk has its own command.
                            sb.Append($"$c{j}");
                            for (int k = 1; k <= 16; k++)
                            {
                                sb.Append($", $p{j}_{k}");
                            }
                            sb.Append($", $bg{j}");
                            sb.Append($", $pa{j}");
                            sb.Append(")");
                        }

                        using var cmd = connection.CreateCommand();
                        cmd.Transaction = transaction;
                        cmd.CommandText = sb.ToString();
                        // Each chunk gets up to 600 seconds before the command times out.
                        cmd.CommandTimeout = 600;

                        for (int j = 0; j < batch.Count; j++)
                        {
                            var row = batch[j];
                            // The category argument is used for every row; each row's own Category
                            // is ignored.
                            cmd.Parameters.AddWithValue($"$c{j}", category);
                            for (int k = 1; k <= 16; k++)
                            {
                                var propValue = typeof(StockRow).GetProperty($"Property{k}")?.GetValue(row)?.ToString() ?? string.Empty;
                                // Unlike SaveStockRowAsync, empty values stay empty strings
                                // instead of NULL. Property14 is still reformatted to two decimals
                                // when it parses; an empty string does not parse, so it stays
                                // empty.
                                if (k == 14 && decimal.TryParse(propValue, NumberStyles.Any, CultureInfo.GetCultureInfo("ru-RU"), out decimal numericValue))
                                {
                                    propValue = numericValue.ToString("F2", CultureInfo.GetCultureInfo("ru-RU"));
                                }
                                cmd.Parameters.AddWithValue($"$p{j}_{k}", propValue);
                            }

                            var bgColor = string.IsNullOrWhiteSpace(row.BackgroundColor) ? defaultColor : row.BackgroundColor;
                            cmd.Parameters.AddWithValue($"$bg{j}", bgColor);
                            // Boxing a null double? yields null, so ?? stores NULL; a present
                            // value is stored as REAL.
                            cmd.Parameters.AddWithValue($"$pa{j}", (object)row.PriceAdjustment ?? DBNull.Value);
                        }

                        await cmd.ExecuteNonQueryAsync();
                        // Advancing by the rows actually taken makes the last, shorter chunk end
                        // the loop exactly at total.
                        processed += batch.Count;
                    }

                    // Committing once after all chunks means a failure in the last chunk still
                    // undoes the first.
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting batch rows: {ex.Message}");
                throw new ApplicationException("An error occurred while inserting batch rows.", ex);
            }
        }

        /// <summary>
        /// Overwrites Property1 with the quantity as ru-RU text: 2.5 becomes 2,5, and because the
        /// decimal keeps its scale, 2.50 becomes 2,50. The value replaces the old one rather than
        /// adding to it. An Id with no row changes nothing.
        /// </summary>
        public static async Task UpdateStockQuantityAsync(int id, decimal quantity)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                var updateQuery = "UPDATE Stock SET Property1 = $Quantity WHERE Id = $Id;";
                using var command = connection.CreateCommand();
                command.CommandText = updateQuery;
                command.Parameters.AddWithValue("$Id", id);
                command.Parameters.AddWithValue("$Quantity", quantity.ToString(CultureInfo.GetCultureInfo("ru-RU")));
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating stock quantity for Id {id}: {ex.Message}");
                throw new ApplicationException($"An error occurred while updating stock quantity for Id {id}.", ex);
            }
        }

        /// <summary>
        /// Sets quantity (Property1), date (Property10) and supplier (Property11) for many rows
        /// inside one transaction, with one UPDATE per item. The values replace what is stored, and
        /// Date and Supplier are written exactly as given. If any update throws, the transaction is
        /// disposed without Commit, which rolls back the earlier updates, and the error is wrapped
        /// in ApplicationException.
        /// </summary>
        public static async Task UpdateStockRowsBatchAsync(List<(int Id, decimal Quantity, string Date, string Supplier)> rowsToUpdate)
        {
            if (rowsToUpdate == null || rowsToUpdate.Count == 0)
                return;

            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    await conn.OpenAsync();
                    using (var transaction = conn.BeginTransaction())
                    {
                        // The same command text serves every item; only the parameter values
                        // change.
                        var query = "UPDATE Stock SET Property1 = $Quantity, Property10 = $Date, Property11 = $Supplier WHERE Id = $Id";
                        foreach (var item in rowsToUpdate)
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                cmd.CommandText = query;
                                cmd.Parameters.AddWithValue("$Id", item.Id);
                                // Quantity is stored as ru-RU text, as in
                                // UpdateStockQuantityAsync: 10.5 becomes 10,5.
                                cmd.Parameters.AddWithValue("$Quantity", item.Quantity.ToString(CultureInfo.GetCultureInfo("ru-RU")));
                                cmd.Parameters.AddWithValue("$Date", item.Date);
                                cmd.Parameters.AddWithValue("$Supplier", item.Supplier);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                        // Commit is reached only after every item was updated, so the batch is
                        // applied whole or not at all.
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("An error occurred while updating stock rows in batch.", ex);
            }
        }

        /// <summary>
        /// Finds stock rows in any category where at least one of the sixteen property columns
        /// contains searchText; Category, BackgroundColor and PriceAdjustment are not searched.
        /// Each returned row keeps its own Category, which SaveStockRowAsync relies on for rows
        /// saved under Результаты поиска. There is no ORDER BY and no limit.
        /// </summary>
        public static async Task<List<StockRow>> SearchStockRowsAsync(string searchText)
        {
            var rows = new List<StockRow>();
            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                await conn.OpenAsync();

                var query = @"
                        SELECT Id, Category, Property1, Property2, Property3, Property4, Property5, Property6, 
                               Property7, Property8, Property9, Property10, Property11, Property12, Property13, 
                               Property14, Property15, Property16, BackgroundColor, PriceAdjustment 
                        FROM Stock 
                        WHERE Property1 LIKE $searchText
                           OR Property2 LIKE $searchText
                           OR Property3 LIKE $searchText
                           OR Property4 LIKE $searchText
                           OR Property5 LIKE $searchText
                           OR Property6 LIKE $searchText
                           OR Property7 LIKE $searchText
                           OR Property8 LIKE $searchText
                           OR Property9 LIKE $searchText
                           OR Property10 LIKE $searchText
                           OR Property11 LIKE $searchText
                           OR Property12 LIKE $searchText
                           OR Property13 LIKE $searchText
                           OR Property14 LIKE $searchText
                           OR Property15 LIKE $searchText
                           OR Property16 LIKE $searchText";

                using var cmd = conn.CreateCommand();
                cmd.CommandText = query;
                // The text is wrapped in % for a substring match, and any % or _ in searchText
                // acts as a LIKE wildcard. SQLite's built-in LIKE ignores case only for ASCII
                // letters, so Cyrillic matches are case-sensitive. An empty searchText becomes %%,
                // which matches every row with at least one non-NULL property.
                cmd.Parameters.AddWithValue("$searchText", $"%{searchText}%");

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The mapping uses inline NULL checks instead of GetStringOrNull, with the
                    // same result: NULL text stays null.
                    var row = new StockRow
                    {
                        Id = reader.GetInt32("Id"),
                        Category = GetStringOrNull(reader, "Category"),
                        Property1 = reader.IsDBNull(reader.GetOrdinal("Property1")) ? null : reader.GetString("Property1"),
                        Property2 = reader.IsDBNull(reader.GetOrdinal("Property2")) ? null : reader.GetString("Property2"),
                        Property3 = reader.IsDBNull(reader.GetOrdinal("Property3")) ? null : reader.GetString("Property3"),
                        Property4 = reader.IsDBNull(reader.GetOrdinal("Property4")) ? null : reader.GetString("Property4"),
                        Property5 = reader.IsDBNull(reader.GetOrdinal("Property5")) ? null : reader.GetString("Property5"),
                        Property6 = reader.IsDBNull(reader.GetOrdinal("Property6")) ? null : reader.GetString("Property6"),
                        Property7 = reader.IsDBNull(reader.GetOrdinal("Property7")) ? null : reader.GetString("Property7"),
                        Property8 = reader.IsDBNull(reader.GetOrdinal("Property8")) ? null : reader.GetString("Property8"),
                        Property9 = reader.IsDBNull(reader.GetOrdinal("Property9")) ? null : reader.GetString("Property9"),
                        Property10 = reader.IsDBNull(reader.GetOrdinal("Property10")) ? null : reader.GetString("Property10"),
                        Property11 = reader.IsDBNull(reader.GetOrdinal("Property11")) ? null : reader.GetString("Property11"),
                        Property12 = reader.IsDBNull(reader.GetOrdinal("Property12")) ? null : reader.GetString("Property12"),
                        Property13 = reader.IsDBNull(reader.GetOrdinal("Property13")) ? null : reader.GetString("Property13"),
                        Property14 = reader.IsDBNull(reader.GetOrdinal("Property14")) ? null : reader.GetString("Property14"),
                        Property15 = reader.IsDBNull(reader.GetOrdinal("Property15")) ? null : reader.GetString("Property15"),
                        Property16 = reader.IsDBNull(reader.GetOrdinal("Property16")) ? null : reader.GetString("Property16"),
                        BackgroundColor = reader.IsDBNull(reader.GetOrdinal("BackgroundColor")) ? null : reader.GetString("BackgroundColor"),
                        PriceAdjustment = reader.IsDBNull(reader.GetOrdinal("PriceAdjustment")) ? (double?)null : reader.GetDouble("PriceAdjustment")
                    };
                    rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("An error occurred while searching stock rows.", ex);
            }
            return rows;
        }

        /// <summary>
        /// Inserts one stock row under the given category from a dictionary keyed Property1 to
        /// Property16, BackgroundColor and PriceAdjustment; the new Id is not returned. Missing
        /// property keys are stored as empty strings, not NULL. Property14 is reformatted to two
        /// decimals when it parses as a ru-RU number. Any failure is logged and wrapped in
        /// ApplicationException.
        /// </summary>
        public static async Task InsertStockItemAsync(Dictionary<string, string> rowData, string category)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();

                string query = @"
                        INSERT INTO Stock (
                            Category, Property1, Property2, Property3, Property4, Property5, Property6,
                            Property7, Property8, Property9, Property10, Property11, Property12,
                            Property13, Property14, Property15, Property16, BackgroundColor, PriceAdjustment
                        ) VALUES (
                            $Category, $Property1, $Property2, $Property3, $Property4, $Property5, $Property6,
                            $Property7, $Property8, $Property9, $Property10, $Property11, $Property12,
                            $Property13, $Property14, $Property15, $Property16, $BackgroundColor, $PriceAdjustment
                        );";

                using var command = connection.CreateCommand();
                command.CommandText = query;
                command.Parameters.AddWithValue("$Category", category);
                for (int i = 1; i <= 16; i++)
                {
                    var propName = $"Property{i}";
                    var propValue = rowData.ContainsKey(propName) ? rowData[propName] : string.Empty;
                    if (i == 14 && !string.IsNullOrEmpty(propValue))
                    {
                        if (decimal.TryParse(propValue, NumberStyles.Any, CultureInfo.GetCultureInfo("ru-RU"), out decimal numericValue))
                        {
                            propValue = numericValue.ToString("F2", CultureInfo.GetCultureInfo("ru-RU"));
                        }
                    }
                    command.Parameters.AddWithValue($"$Property{i}", propValue);
                }
                // A missing BackgroundColor key stores NULL. No default color is applied here,
                // unlike InsertRowsBatchAsync.
                command.Parameters.AddWithValue("$BackgroundColor", rowData.ContainsKey("BackgroundColor") ? rowData["BackgroundColor"] : (object)DBNull.Value);
                // PriceAdjustment is parsed with the invariant culture, so 1.5 gives 1.5. Text
                // that is not a number throws FormatException, which is caught and wrapped below.
                command.Parameters.AddWithValue("$PriceAdjustment", rowData.ContainsKey("PriceAdjustment") ? Convert.ToDouble(rowData["PriceAdjustment"], CultureInfo.InvariantCulture) : (object)DBNull.Value);

                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting stock item: {ex.Message}");
                throw new ApplicationException("An error occurred while inserting the stock item.", ex);
            }
        }

        /// <summary>
        /// Looks up the column by name once and returns null for NULL, otherwise the value read as
        /// a string.
        /// </summary>
        private static string GetStringOrNull(System.Data.Common.DbDataReader reader, string columnName)
        {
            int ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        /// <summary>
        /// Returns product lines for items whose name (Property2) or article (Property6) contains
        /// searchText, with the price parsed from Property14. Every result starts with Quantity 1
        /// and Discount 0. Matching follows the same rules as SearchStockRowsAsync: the text is
        /// wrapped in %, LIKE wildcards apply, and there is no ORDER BY.
        /// </summary>
        public static async Task<List<Product>> SearchProductsAsync(string searchText)
        {
            var products = new List<Product>();
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                var selectQuery = @"
                        SELECT
                            Property6 AS Article,
                            Property2 AS Name,
                            Property14 AS Price
                        FROM Stock
                        WHERE Property2 LIKE $searchText OR Property6 LIKE $searchText";
                using var command = connection.CreateCommand();
                command.CommandText = selectQuery;
                command.Parameters.AddWithValue("$searchText", $"%{searchText}%");

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // NULL becomes 0 here. The TryParse below also gives 0 for any text that is
                    // not a ru-RU number, including the empty strings that batch inserts store.
                    // Example: 1234,50 gives 1234.50, and an empty string gives 0.
                    var priceStr = reader.IsDBNull(reader.GetOrdinal("Price")) ? "0" : reader.GetString("Price");
                    var product = new Product
                    {
                        Article = GetStringOrNull(reader, "Article"),
                        Name = GetStringOrNull(reader, "Name"),
                        Price = decimal.TryParse(priceStr, NumberStyles.Any, CultureInfo.GetCultureInfo("ru-RU"), out decimal p) ? p : 0,
                        Quantity = 1,
                        Discount = 0
                    };
                    products.Add(product);
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("An error occurred while searching products.", ex);
            }
            return products;
        }
    }
}
