/*
 * Loads and saves the shop's requisites, a single row with id 1 in ShopRequisites, through a
 * settings page of text boxes. The constructor fills the boxes once through LoadRequisites. The
 * save handler checks the VAT rate, then updates that row or inserts it if it is absent. Each
 * operation opens its own connection from App.ConnectionString and reports errors in a message box
 * instead of throwing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace RenviRio
{
    public partial class RequisitesSettingsPage : UserControl
    {
        public RequisitesSettingsPage()
        {
            InitializeComponent();
            // Loading runs in the constructor, so the boxes show stored values as soon as the page
            // is created. A load error only shows a message and leaves the page usable.
            LoadRequisites();
        }

        private void LoadRequisites()
        {
            try
            {
                using var conn = new SqliteConnection(App.ConnectionString);
                conn.Open();
                string sql = "SELECT * FROM ShopRequisites WHERE id = 1";
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                using var reader = cmd.ExecuteReader();
                // If no row with id 1 exists yet, every box keeps its initial text, and the first
                // save inserts the row.
                if (reader.Read())
                {
                    StoreNameTextBox.Text = reader["store_name"].ToString();
                    BeneficiaryTextBox.Text = reader["beneficiary"].ToString();
                    BeneficiaryBankTextBox.Text = reader["beneficiary_bank"].ToString();
                    IIKTextBox.Text = reader["iik"].ToString();
                    KbeTextBox.Text = reader["kbe"].ToString();
                    BIKTextBox.Text = reader["bik"].ToString();
                    PaymentPurposeCodeTextBox.Text = reader["payment_purpose_code"].ToString();
                    IINBINTextBox.Text = reader["iin_bin"].ToString();

                    // Загружаем размер НДС из БД (если есть)
                    var ndsValue = reader["nds"];
                    // A NULL or unparseable nds value leaves the VAT box untouched. The stored
                    // value is parsed with the current culture and then shown with invariant
                    // "0.##", so 12 shows as "12" and 12.5 as "12.5", the dot form the save
                    // handler accepts.
                    if (ndsValue != DBNull.Value && ndsValue != null)
                    {
                        // Пробуем распарсить как число
                        if (decimal.TryParse(ndsValue.ToString(), out decimal ndsDecimal))
                        {
                            VatRateTextBox.Text = ndsDecimal.ToString("0.##", CultureInfo.InvariantCulture);
                        }
                    }

                    DirectorTextBox.Text = reader["director"].ToString();
                    AccountantTextBox.Text = reader["accountant"].ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке данных: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Проверка: НДС должен быть числом (запятая считается десятичным разделителем)
            string vatText = VatRateTextBox.Text?.Trim().Replace(',', '.');
            // vatText is trimmed and its commas become dots, so "12,5" turns into "12.5". An empty
            // field skips this check and is later stored as NULL.
            if (!string.IsNullOrEmpty(vatText))
            {
                // Проверяем, что строка является целым или дробным числом
                if (!decimal.TryParse(vatText, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                {
                    MessageBox.Show("Поле 'Размер НДС' должно содержать только число (например: 10, 12, 20 или 12.5).", "Некорректный ввод", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            try
            {
                using var conn = new SqliteConnection(App.ConnectionString);
                conn.Open();

                bool recordExists;
                string checkSql = "SELECT COUNT(*) FROM ShopRequisites WHERE id = 1";
                using (var checkCmd = conn.CreateCommand())
                {
                    checkCmd.CommandText = checkSql;
                    // COUNT(*) chooses between UPDATE and INSERT, so this page only ever writes
                    // the row with id 1.
                    recordExists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                }

                string sql;
                if (recordExists)
                {
                    // Both statements use the same parameter names, so the single parameter set
                    // below serves either branch. created_at is set only on insert, and updated_at
                    // on both.
                    sql = @"
                                UPDATE ShopRequisites 
                                SET store_name = $StoreName,
                                    beneficiary = $Beneficiary,
                                    beneficiary_bank = $BeneficiaryBank,
                                    iik = $IIK,
                                    kbe = $Kbe,
                                    bik = $BIK,
                                    payment_purpose_code = $PaymentPurposeCode,
                                    iin_bin = $IINBIN,
                                    nds = $NDS,
                                    director = $Director,
                                    accountant = $Accountant,
                                    updated_at = datetime('now')
                                WHERE id = 1";
                }
                else
                {
                    sql = @"
                                INSERT INTO ShopRequisites (
                                    id, store_name, beneficiary, beneficiary_bank, iik, kbe, bik, 
                                    payment_purpose_code, iin_bin, nds, director, accountant, created_at, updated_at
                                ) VALUES (
                                    1, $StoreName, $Beneficiary, $BeneficiaryBank, $IIK, $Kbe, $BIK, 
                                    $PaymentPurposeCode, $IINBIN, $NDS, $Director, $Accountant, datetime('now'), datetime('now')
                                )";
                }

                // Text boxes are stored as entered, with empty strings rather than NULL. Only the
                // VAT rate becomes NULL when it is left blank.
                using var command = conn.CreateCommand();
                command.CommandText = sql;

                // Параметры
                command.Parameters.AddWithValue("$StoreName", StoreNameTextBox.Text ?? string.Empty);
                command.Parameters.AddWithValue("$Beneficiary", BeneficiaryTextBox.Text ?? string.Empty);
                command.Parameters.AddWithValue("$BeneficiaryBank", BeneficiaryBankTextBox.Text ?? string.Empty);
                command.Parameters.AddWithValue("$IIK", IIKTextBox.Text ?? string.Empty);
                command.Parameters.AddWithValue("$Kbe", KbeTextBox.Text ?? string.Empty);
                command.Parameters.AddWithValue("$BIK", BIKTextBox.Text ?? string.Empty);
                command.Parameters.AddWithValue("$PaymentPurposeCode", PaymentPurposeCodeTextBox.Text ?? string.Empty);
                command.Parameters.AddWithValue("$IINBIN", IINBINTextBox.Text ?? string.Empty);
                if (string.IsNullOrEmpty(vatText))
                {
                    // Если поле пустое — передаём NULL
                    command.Parameters.AddWithValue("$NDS", DBNull.Value);
                }
                else
                {
                    // Парсим число с инвариантной культурой
                    var vatValue = decimal.Parse(vatText, CultureInfo.InvariantCulture);

                    // decimal.Parse with only a format provider uses NumberStyles.Number, the same
                    // style the validation accepted, so any text that passed it parses here:
                    // "12.5" binds as 12.5.
                    command.Parameters.AddWithValue("$NDS", vatValue); // ← Передаём ЧИСЛО, а не строку!
                }
                command.Parameters.AddWithValue("$Director", DirectorTextBox.Text ?? string.Empty);
                command.Parameters.AddWithValue("$Accountant", AccountantTextBox.Text ?? string.Empty);

                // The whole record is written by one statement, so a failure leaves the stored row
                // as it was and shows the error instead of the success message.
                command.ExecuteNonQuery();

                MessageBox.Show("Данные успешно сохранены!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при сохранении: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
