/*
 * Lets a user pick a name from a list loaded through UserRepository and checks the entered
 * password. On success it opens MainWindow for that user, makes it the application's main window
 * and closes itself.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace RenviRio
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            // The task is not awaited: the constructor returns at the first await and the combo
            // box fills later. Its own try/catch reports failures, because nothing else observes
            // the task.
            LoadUsernamesAsync();
        }

        private async Task LoadUsernamesAsync()
        {
            try
            {
                var repo = new UserRepository(null);
                var usernames = await repo.GetAllUsernamesAsync();
                UserNameComboBox.ItemsSource = usernames;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки пользователей: " + ex.Message);
            }

        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Проверка: выбран ли пользователь и введен ли пароль
            if (UserNameComboBox.SelectedItem == null || string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                MessageBox.Show("Пожалуйста, выберите пользователя и введите пароль.");
                return;
            }

            // ItemsSource holds the username list, so ToString of the selected item gives the
            // name.
            string username = UserNameComboBox.SelectedItem.ToString();
            // Disabling the button blocks a second click while validation awaits; finally
            // re-enables it on every path, including a failed login or an exception.
            LoginButton.IsEnabled = false;
            try
            {
                var repo = new UserRepository(null);
                bool isValid = await repo.ValidateUserAsync(username, PasswordBox.Password);

                if (isValid)
                {
                    MainWindow mainWindow = new MainWindow(username);
                    mainWindow.Show();
                    Application.Current.MainWindow = mainWindow;
                    this.Close();
                }
                else
                {
                    MessageBox.Show("Неверное имя пользователя или пароль.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при авторизации: " + ex.Message);
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }

        }
    }
}
