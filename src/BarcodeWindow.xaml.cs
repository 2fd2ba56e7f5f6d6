using System;
using System.Text;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace RenviRio
{
    public partial class BarcodeWindow : Window
    {
        private static readonly Random _random = new Random();
        private readonly string _productName;
        private readonly string _connectionString;

        public string GeneratedBarcode { get; private set; }

        /// <summary>
        /// The article is the row's current Property6 and is only shown; a new code is always
        /// generated. A database error here reaches the caller, which reports it.
        /// </summary>
        public BarcodeWindow(string article, string productName, string connectionString)
        {
            InitializeComponent();
            _productName = productName ?? "";
            _connectionString = connectionString;

            ProductNameText.Text = _productName;
            ArticleText.Text = string.IsNullOrEmpty(article) ? "Текущий артикул: -" : "Текущий артикул: " + article;

            GeneratedBarcode = GenerateUniqueBarcode();
            BarcodeText.Text = GeneratedBarcode;
        }

        /// <summary>
        /// EAN-13 in the in-store range: "200", nine random digits and the check digit, repeated
        /// until no Stock row has it in Property6.
        /// </summary>
        private string GenerateUniqueBarcode()
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Stock WHERE Property6 = $code";
            var codeParameter = cmd.Parameters.AddWithValue("$code", "");

            while (true)
            {
                var digits = new StringBuilder("200");
                for (int i = 0; i < 9; i++)
                    digits.Append(_random.Next(10));
                string code = digits.ToString() + CheckDigit(digits.ToString());

                codeParameter.Value = code;
                if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                    return code;
            }
        }

        /// <summary>
        /// Digits in odd positions count once, in even positions three times; the check digit
        /// brings the sum up to a multiple of 10.
        /// </summary>
        private static int CheckDigit(string twelveDigits)
        {
            int sum = 0;
            for (int i = 0; i < 12; i++)
            {
                int digit = twelveDigits[i] - '0';
                sum += i % 2 == 0 ? digit : digit * 3;
            }
            return (10 - sum % 10) % 10;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var labelWindow = new LabelPrintWindow(GeneratedBarcode, _productName);
                labelWindow.Owner = this;
                labelWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при печати этикеток: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
