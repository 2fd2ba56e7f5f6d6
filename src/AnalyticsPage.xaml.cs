/*
 * Loads sales, expense, product, employee-profit and overall figures from a SQLite database and
 * exposes them as chart series, axis labels and totals for data binding. When the control loads,
 * five loaders run concurrently. Each opens its own connection from DatabaseSales, aggregates with
 * SQL, and then replaces one series-and-labels pair, or the three totals, through setters that
 * raise PropertyChanged. The control is its own DataContext. SafeGetDecimal is the shared helper
 * that turns stored or summed values into decimals, and IsLoading brackets the whole load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Data.Sqlite;
using RenviRio.Models;

namespace RenviRio
{
    public partial class AnalyticsPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set for the duration of LoadAnalyticsDataAsync; the setter raises PropertyChanged on
        /// every assignment, even when the value does not change.
        /// </summary>
        private bool _isLoading = false;
        public bool IsLoading
        {
            get => _isLoading;
            set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName only when no argument is passed; the setters here
        /// pass nameof explicitly, which yields the same string.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each chart has a series/labels pair. The loaders never mutate these collections; they
        /// build new ones and assign them through the setter, because that setter's PropertyChanged
        /// is what makes bindings re-read them, and a plain List&lt;string&gt; raises no change
        /// events of its own.
        /// </summary>
        private SeriesCollection _monthlySalesSeries = new SeriesCollection();
        public SeriesCollection MonthlySalesSeries
        {
            get => _monthlySalesSeries;
            set { _monthlySalesSeries = value; OnPropertyChanged(nameof(MonthlySalesSeries)); }
        }

        private List<string> _monthlySalesLabels = new List<string>();
        public List<string> MonthlySalesLabels
        {
            get => _monthlySalesLabels;
            set { _monthlySalesLabels = value; OnPropertyChanged(nameof(MonthlySalesLabels)); }
        }

        private SeriesCollection _monthlyExpensesSeries = new SeriesCollection();
        public SeriesCollection MonthlyExpensesSeries
        {
            get => _monthlyExpensesSeries;
            set { _monthlyExpensesSeries = value; OnPropertyChanged(nameof(MonthlyExpensesSeries)); }
        }

        private List<string> _monthlyExpensesLabels = new List<string>();
        public List<string> MonthlyExpensesLabels
        {
            get => _monthlyExpensesLabels;
            set { _monthlyExpensesLabels = value; OnPropertyChanged(nameof(MonthlyExpensesLabels)); }
        }

        private SeriesCollection _topProductsSeries = new SeriesCollection();
        public SeriesCollection TopProductsSeries
        {
            get => _topProductsSeries;
            set { _topProductsSeries = value; OnPropertyChanged(nameof(TopProductsSeries)); }
        }

        private List<string> _topProductsLabels = new List<string>();
        public List<string> TopProductsLabels
        {
            get => _topProductsLabels;
            set { _topProductsLabels = value; OnPropertyChanged(nameof(TopProductsLabels)); }
        }

        private SeriesCollection _employeePerformanceSeries = new SeriesCollection();
        public SeriesCollection EmployeePerformanceSeries
        {
            get => _employeePerformanceSeries;
            set { _employeePerformanceSeries = value; OnPropertyChanged(nameof(EmployeePerformanceSeries)); }
        }

        private List<string> _employeePerformanceLabels = new List<string>();
        public List<string> EmployeePerformanceLabels
        {
            get => _employeePerformanceLabels;
            set { _employeePerformanceLabels = value; OnPropertyChanged(nameof(EmployeePerformanceLabels)); }
        }

        public Func<double, string> NumericFormatter { get; set; }
        public Func<double, string> IntegerFormatter { get; set; }

        // Properties for overall analytics
        private decimal _totalSalesAmount;
        private decimal _totalPurchaseAmount;
        private decimal _totalProfit;

        public decimal TotalSalesAmount
        {
            get => _totalSalesAmount;
            set { _totalSalesAmount = value; OnPropertyChanged(nameof(TotalSalesAmount)); }
        }

        public decimal TotalPurchaseAmount
        {
            get => _totalPurchaseAmount;
            set { _totalPurchaseAmount = value; OnPropertyChanged(nameof(TotalPurchaseAmount)); }
        }

        public decimal TotalProfit
        {
            get => _totalProfit;
            set { _totalProfit = value; OnPropertyChanged(nameof(TotalProfit)); }
        }

        public AnalyticsPage()
        {
            InitializeComponent();
            // Child elements inherit DataContext, so their bindings resolve against the properties
            // of this control.
            DataContext = this;

            // N0 with the ru-RU culture rounds to whole numbers and groups thousands with that
            // culture's space separator, e.g. 1234567.8 becomes "1 234 568".
            NumericFormatter = value => value.ToString("N0", CultureInfo.GetCultureInfo("ru-RU"));
            // The cast truncates toward zero, so 3.9 is shown as "3".
            IntegerFormatter = value => ((int)value).ToString();

            // Loaded can fire more than once, for example when the control is removed from a
            // visual tree and added back, and each firing reloads every chart. The async lambda
            // behaves as async void, so LoadAnalyticsDataAsync has to catch its own exceptions.
            Loaded += async (s, e) => await LoadAnalyticsDataAsync();
        }

        private async Task LoadAnalyticsDataAsync()
        {
            IsLoading = true;
            try
            {
                // Each loader uses its own connection. The load starts from the Loaded handler on
                // the UI thread, so the awaits resume there, and the property setters and
                // MessageBox calls run on the UI thread. If loaders throw, the first exception
                // surfaces here; loaders that succeeded keep the values they already assigned.
                // LoadMonthlyExpensesAsync handles its own errors and never faults this wait.
                await Task.WhenAll(
                    LoadMonthlySalesAsync(),
                    LoadMonthlyExpensesAsync(),
                    LoadTopProductsChartAsync(),
                    LoadEmployeePerformanceChartAsync(),
                    LoadOverallProfitAsync()
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки данных: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success or failure, so the flag is cleared either way.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Reads the column as text, strips the tenge sign and ordinary spaces, turns commas into
        /// dots, and parses with the invariant culture. NULL gives 0, and so does text that still
        /// fails to parse, so a bad value shows as zero instead of throwing. Example: "1 500,75 ₸"
        /// becomes "1500.75" and parses to 1500.75.
        /// </summary>
        private static decimal SafeGetDecimal(SqliteDataReader reader, string columnName)
        {
            var ordinal = reader.GetOrdinal(columnName);
            if (reader.IsDBNull(ordinal)) return 0m;

            var value = reader.GetString(ordinal);
            var cleanValue = value.Trim().Replace("₸", "").Replace(" ", "").Replace(",", ".");

            if (decimal.TryParse(cleanValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal result))
                return result;

            return 0m;
        }

        private async Task LoadMonthlySalesAsync()
        {
            var monthlySales = new List<MonthlySales>();
            using (var conn = DatabaseSales.GetConnection())
            {
                await conn.OpenAsync();
                var cmd = conn.CreateCommand();
                // The window starts on the first day of the month eleven months back in local
                // time, so it covers the current month plus the eleven before it. Months with no
                // sales produce no row, so this chart shows only months that have data; the
                // expense chart, by contrast, pads to twelve months.
                cmd.CommandText = @"
                    SELECT 
                        strftime('%Y-%m', SaleDate) AS YearMonth,
                        CAST(strftime('%m', SaleDate) AS INTEGER) AS MonthNum,
                        SUM(TotalAmount) AS TotalAmount
                    FROM Sales 
                    WHERE SaleDate >= date('now', 'localtime', 'start of month', '-11 months')
                    GROUP BY YearMonth
                    ORDER BY YearMonth";
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        int monthNum = reader.GetInt32("MonthNum");
                        // MonthNum is 1–12 for a parsed date, and GetMonthName returns the full
                        // Russian name. The window spans twelve consecutive months, so no name
                        // repeats.
                        string monthName = CultureInfo.GetCultureInfo("ru-RU").DateTimeFormat.GetMonthName(monthNum);
                        monthlySales.Add(new MonthlySales
                        {
                            MonthName = monthName,
                            TotalAmount = SafeGetDecimal(reader, "TotalAmount")
                        });
                    }
                }
            }
            // Values and labels are projected from the same ordered list, so column i lines up
            // with label i.
            var chartValues = new ChartValues<decimal>(monthlySales.Select(m => m.TotalAmount));
            var series = new SeriesCollection();
            series.Add(new ColumnSeries
            {
                Title = "Продажи",
                Values = chartValues,
                DataLabels = true,
                LabelPoint = point => $"{point.Y:N0} ₸"
            });
            MonthlySalesSeries = series;
            MonthlySalesLabels = monthlySales.Select(m => m.MonthName).ToList();
        }

        private async Task LoadMonthlyExpensesAsync()
        {
            var monthlyExpenses = new List<MonthlyExpenseItem>();
            try
            {
                using (var conn = DatabaseSales.GetConnection())
                {
                    await conn.OpenAsync();
                    var cmd = conn.CreateCommand();
                    // The year-month comes from the first seven characters of Date, which gives
                    // the correct grouping only when Date is text starting with YYYY-MM. ABS makes
                    // each amount positive before summing, so amounts stored as negatives and as
                    // positives add up alike; e.g. -300 and 200 give 500.
                    cmd.CommandText = @"
                SELECT 
                    substr(Date, 1, 7) AS YearMonth,
                    CAST(substr(Date, 6, 2) AS INTEGER) AS MonthNum,
                    SUM(ABS(CAST(Total AS REAL))) AS TotalExpenses
                FROM Transactions
                WHERE Type = 'Расходы'
                  AND Date >= date('now', 'localtime', 'start of month', '-11 months')
                  AND Total IS NOT NULL
                GROUP BY YearMonth
                ORDER BY YearMonth";
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            int monthNum = reader.GetInt32("MonthNum");
                            string monthName = CultureInfo.GetCultureInfo("ru-RU").DateTimeFormat.GetMonthName(monthNum);
                            decimal total = reader.IsDBNull("TotalExpenses") ? 0m : reader.GetDecimal("TotalExpenses");
                            monthlyExpenses.Add(new MonthlyExpenseItem
                            {
                                MonthName = monthName,
                                TotalExpenses = total
                            });
                        }
                    }
                }

                // Ensure all 12 months are present

                // Create complete list ordered by month number
                var completeMonthlyExpenses = new List<MonthlyExpenseItem>();
                // Rebuilds twelve entries, from eleven months ago up to the current month, and
                // fills each from the query results by matching the month name. The months are
                // consecutive, so each name occurs once and the match is unambiguous; a month with
                // no expense row gets a zero entry. Example: in March the labels run from April
                // through March, in that order.
                var currentDate = DateTime.Now.AddMonths(-11);
                for (int i = 0; i < 12; i++)
                {
                    var targetDate = currentDate.AddMonths(i);
                    // Русское полное название месяца
                    string monthName = CultureInfo.GetCultureInfo("ru-RU").DateTimeFormat.GetMonthName(targetDate.Month);
                    var existingMonth = monthlyExpenses.FirstOrDefault(m => m.MonthName.Equals(monthName, StringComparison.OrdinalIgnoreCase));
                    completeMonthlyExpenses.Add(existingMonth ?? new MonthlyExpenseItem { MonthName = monthName, TotalExpenses = 0m });
                }

                var chartValues = new ChartValues<decimal>(completeMonthlyExpenses.Select(x => x.TotalExpenses));

                // Create a new SeriesCollection instead of modifying existing
                var newSeries = new SeriesCollection();
                newSeries.Add(new ColumnSeries
                {
                    Title = "Затраты",
                    Values = chartValues,
                    DataLabels = true,
                    LabelPoint = point => point.Y > 0 ? $"{point.Y:N0} ₸" : "",
                    Fill = Brushes.Red,
                    Stroke = Brushes.DarkRed,
                    StrokeThickness = 2,
                    MaxColumnWidth = 100
                });

                MonthlyExpensesSeries = newSeries;
                MonthlyExpensesLabels = completeMonthlyExpenses.Select(x => x.MonthName).ToList();

                // Force UI update
                Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                // The error is shown in its own message and not rethrown, so the other charts
                // still load and the combined wait treats this loader as successful.
                MessageBox.Show($"Ошибка загрузки затрат: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadTopProductsChartAsync()
        {
            var topProducts = new List<TopProduct>();
            using (var conn = DatabaseSales.GetConnection())
            {
                await conn.OpenAsync();
                var cmd = conn.CreateCommand();
                // datetime('now', '-6 months') is evaluated in UTC, unlike the local-time month
                // windows above, and it reaches back six months from the current moment rather
                // than from a month boundary. Only the five products with the largest total
                // quantity are returned, and the query does not fix which tied products make the
                // cutoff.
                cmd.CommandText = @"
                    SELECT Product, SUM(Quantity) AS TotalQuantity
                    FROM Sales
                    WHERE SaleDate >= datetime('now', '-6 months')
                    GROUP BY Product
                    ORDER BY TotalQuantity DESC
                    LIMIT 5";
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        topProducts.Add(new TopProduct
                        {
                            ProductName = reader["Product"].ToString(),
                            QuantitySold = reader.IsDBNull("TotalQuantity") ? 0 : Convert.ToInt32(reader["TotalQuantity"])
                        });
                    }
                }
            }
            var chartValues = new ChartValues<int>(topProducts.Select(tp => tp.QuantitySold));
            var labels = topProducts.Select(tp => tp.ProductName).ToList();
            var series = new SeriesCollection();
            series.Add(new ColumnSeries
            {
                Title = "Кол-во продаж",
                Values = chartValues,
                DataLabels = true,
                LabelPoint = point => $"{point.Y:N0}"
            });
            TopProductsSeries = series;
            TopProductsLabels = labels;
        }

        private async Task LoadEmployeePerformanceChartAsync()
        {
            var performance = new List<EmployeePerformance>();
            using (var conn = DatabaseSales.GetConnection())
            {
                await conn.OpenAsync();
                var cmd = conn.CreateCommand();
                // Profit per user is the sum, row by row, of the sale amount minus the purchase
                // cost, over the same UTC six-month window; every user with sales is returned,
                // highest profit first. Example: rows 1000 − 600×1 and 500 − 100×2 give 700 for
                // that user.
                cmd.CommandText = @"
                    SELECT 
                        User, 
                        SUM(TotalAmount - (PurchasePrice * Quantity)) AS TotalProfit
                    FROM Sales
                    WHERE SaleDate >= datetime('now', '-6 months')
                    GROUP BY User
                    ORDER BY TotalProfit DESC";
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        performance.Add(new EmployeePerformance
                        {
                            EmployeeName = reader["User"].ToString(),
                            TotalProfit = SafeGetDecimal(reader, "TotalProfit")
                        });
                    }
                }
            }
            var chartValues = new ChartValues<decimal>(performance.Select(ep => ep.TotalProfit));
            var labels = performance.Select(ep => ep.EmployeeName).ToList();
            var series = new SeriesCollection();
            series.Add(new ColumnSeries
            {
                Title = "Прибыль",
                Values = chartValues,
                DataLabels = true,
                LabelPoint = point => $"{point.Y:N2} ₸"
            });
            EmployeePerformanceSeries = series;
            EmployeePerformanceLabels = labels;
        }

        private async Task LoadOverallProfitAsync()
        {
            using (var conn = DatabaseSales.GetConnection())
            {
                await conn.OpenAsync();
                var cmd = conn.CreateCommand();
                // Without GROUP BY, this aggregate returns one row even when no sales fall in the
                // window. Its sums are then NULL, and SafeGetDecimal turns them into 0. It uses
                // the same window and profit expression as the employee chart.
                cmd.CommandText = @"
                    SELECT 
                        SUM(TotalAmount) as TotalSales,
                        SUM(PurchasePrice * Quantity) as TotalPurchase,
                        SUM(TotalAmount - (PurchasePrice * Quantity)) as TotalProfit
                    FROM Sales 
                    WHERE SaleDate >= datetime('now', '-6 months')";
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        TotalSalesAmount = SafeGetDecimal(reader, "TotalSales");
                        TotalPurchaseAmount = SafeGetDecimal(reader, "TotalPurchase");
                        TotalProfit = SafeGetDecimal(reader, "TotalProfit");
                    }
                    else
                    {
                        // Reached only if the query yields no row; resetting all three totals
                        // keeps stale figures from an earlier load from remaining.
                        TotalSalesAmount = 0;
                        TotalPurchaseAmount = 0;
                        TotalProfit = 0;
                    }
                }
            }
        }
    }

    /// <summary>
    /// One month of the expense chart. The full Russian month name serves both as the axis label
    /// and as the key used for padding, and TotalExpenses holds that month's summed expenses.
    /// </summary>
    public class MonthlyExpenseItem
    {
        public string MonthName { get; set; }
        public decimal TotalExpenses { get; set; }
    }
}
