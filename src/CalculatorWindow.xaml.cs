/*
 * Runs a four-operation calculator in which the display text box also holds the number being
 * typed. Digit buttons build that number as text. Operator buttons parse it with the ru-RU
 * culture, combine it with a running decimal accumulator using the pending operator, and show the
 * result. The fields _accumulator, _pendingOperator, _newEntry and _error carry state between
 * clicks, and Clear resets all of them together.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace RenviRio
{
    public partial class CalculatorWindow : Window
    {
        /// <summary>
        /// A fixed ru-RU culture makes the comma typed by the comma button the decimal separator,
        /// both when parsing and when formatting results.
        /// </summary>
        private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("ru-RU");
        private decimal _accumulator;
        private string _pendingOperator;
        // True when the next digit starts a new number instead of extending the display.
        private bool _newEntry = true;
        /// <summary>
        /// ShowError sets this while the display holds a message instead of a number. Digit clicks
        /// clear it and operator clicks are ignored, so decimal.Parse never sees the message text.
        /// </summary>
        private bool _error;

        public CalculatorWindow()
        {
            InitializeComponent();
        }

        private void Digit_Click(object sender, RoutedEventArgs e)
        {
            string digit = (string)((Button)sender).Content;
            if (_error)
                Clear();

            if (_newEntry)
            {
                // A comma that starts a number becomes "0,", so the text always parses.
                DisplayTextBox.Text = digit == "," ? "0," : digit;
                _newEntry = false;
            }
            else if (digit == ",")
            {
                if (!DisplayTextBox.Text.Contains(","))
                    DisplayTextBox.Text += digit;
            }
            else
            {
                // A lone leading zero is replaced, so typing 0 then 7 shows 7, not 07.
                DisplayTextBox.Text = DisplayTextBox.Text == "0" ? digit : DisplayTextBox.Text + digit;
            }
        }

        /// <summary>
        /// Applies the pending operator to the stored value and the displayed number, then keeps
        /// the new operator ("=" keeps none). Pressing operators one after another only replaces
        /// the pending one.
        /// </summary>
        private void Operator_Click(object sender, RoutedEventArgs e)
        {
            if (_error)
                return;

            string op = (string)((Button)sender).Content;
            decimal value = decimal.Parse(DisplayTextBox.Text, NumberStyles.Number, Culture);

            // The calculation runs only if a number was typed after the last operator. Example for
            // 1 + 2 =: "+" stores 1 and makes "+" pending, "2" is typed, and "=" computes 1 + 2 =
            // 3 and shows it.
            if (_pendingOperator != null && !_newEntry)
            {
                try
                {
                    switch (_pendingOperator)
                    {
                        case "+":
                            value = _accumulator + value;
                            break;
                        case "−":
                            value = _accumulator - value;
                            break;
                        case "×":
                            value = _accumulator * value;
                            break;
                        // Any operator other than the three above divides. A zero divisor throws
                        // DivideByZeroException, which is caught below.
                        default:
                            value = _accumulator / value;
                            break;
                    }
                }
                catch (DivideByZeroException)
                {
                    ShowError("Ошибка: деление на ноль");
                    return;
                }
                catch (OverflowException)
                {
                    ShowError("Ошибка: переполнение");
                    return;
                }
                // The format prints up to 28 fractional digits and drops trailing zeros, so 3.50
                // shows as 3,5.
                DisplayTextBox.Text = value.ToString("0.############################", Culture);
            }

            _accumulator = value;
            _pendingOperator = op == "=" ? null : op;
            _newEntry = true;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            Clear();
        }

        private void Clear()
        {
            _accumulator = 0;
            _pendingOperator = null;
            _newEntry = true;
            _error = false;
            DisplayTextBox.Text = "0";
        }

        private void ShowError(string message)
        {
            Clear();
            _error = true;
            DisplayTextBox.Text = message;
        }
    }
}
