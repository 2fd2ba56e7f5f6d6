/*
 * Manages application users from a settings page: usernames are read from a UserRepository into
 * the shared Users collection, which feeds both the data grid and the user combo box. Adding a
 * user, changing the selected user's password and deleting the selected user each create a new
 * repository, await one call, and on success reload the whole list through LoadUsers. Validation
 * messages, results and exception messages are all shown in the status text block.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenviRio.Models;

namespace RenviRio;

public partial class SettingsPage : UserControl
{
    public ObservableCollection<User> Users { get; set; }

    public SettingsPage()
    {
        InitializeComponent();
        Users = new ObservableCollection<User>();
        DataContext = this;
        // The list is still empty here, so this only binds the combo box; LoadUsers calls it again
        // once usernames arrive.
        RefreshUserComboBox();
        // The task is not awaited, so the page appears before users are loaded; LoadUsers catches
        // and reports its own errors.
        LoadUsers();
    }

    private async Task LoadUsers()
    {
        try
        {
            var repo = new UserRepository(null);
            var usernames = await repo.GetAllUsernamesAsync();
            // Clearing and refilling the same collection, rather than replacing it, keeps the grid
            // and combo box bound to the instance they already show.
            Users.Clear();
            foreach (var username in usernames)
            {
                // Ids come from list position, not from the store: the third username gets Id 3.
                // The grid shows fixed masked text in place of any stored hash.
                Users.Add(new User { Id = Users.Count + 1, Username = username, PasswordHash = "****" });
            }
            UsersDataGrid.ItemsSource = Users;
            RefreshUserComboBox();
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Ошибка загрузки пользователей: {ex.Message}";
        }
    }

    private void RefreshUserComboBox()
    {
        UserComboBox.ItemsSource = Users;
        UserComboBox.DisplayMemberPath = "Username";
        if (Users.Count > 0)
        {
            // After every reload the selection jumps back to the first user, whatever was selected
            // before.
            UserComboBox.SelectedIndex = 0;
        }
    }

    private async void AddUser_Click(object sender, RoutedEventArgs e)
    {
        string username = UsernameTextBox.Text.Trim();
        string password = PasswordBox.Password;

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            StatusTextBlock.Text = "Имя пользователя и пароль не могут быть пустыми.";
            return;
        }

        // This check uses only the loaded list and is case-sensitive, so "Bob" passes when "bob"
        // exists.
        if (Users.Any(u => u.Username == username))
        {
            StatusTextBlock.Text = "Пользователь с таким именем уже существует.";
            return;
        }

        try
        {
            var repo = new UserRepository(null);
            // Every user added here gets the role "User".
            var result = await repo.AddUserAsync(username, password, "User");
            if (result)
            {
                await LoadUsers();
                StatusTextBlock.Text = $"Пользователь '{username}' добавлен.";
            }
            else
            {
                StatusTextBlock.Text = "Ошибка добавления пользователя.";
            }
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Ошибка: {ex.Message}";
        }

        // Both inputs are cleared even when adding failed or threw.
        UsernameTextBox.Clear();
        PasswordBox.Clear();
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        if (UserComboBox.SelectedItem is User selectedUser)
        {
            // The same password box is used for adding users and for the new password.
            string password = PasswordBox.Password;
            if (string.IsNullOrEmpty(password))
            {
                StatusTextBlock.Text = "Введите новый пароль.";
                return;
            }

            try
            {
                var repo = new UserRepository(null);
                var result = await repo.UpdatePasswordAsync(selectedUser.Username, password);
                if (result)
                {
                    await LoadUsers();
                    // selectedUser was captured before the reload, so its name is still available
                    // after the list is rebuilt.
                    StatusTextBlock.Text = $"Пароль для '{selectedUser.Username}' изменён.";
                }
                else
                {
                    StatusTextBlock.Text = "Ошибка изменения пароля.";
                }
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = $"Ошибка: {ex.Message}";
            }

            PasswordBox.Clear();
        }
        else
        {
            StatusTextBlock.Text = "Выберите пользователя.";
        }
    }

    private async void DeleteUser_Click(object sender, RoutedEventArgs e)
    {
        if (UserComboBox.SelectedItem is User selectedUser)
        {
            // Nothing is deleted unless the user answers Yes; any other answer reports the
            // deletion as cancelled.
            var result = MessageBox.Show($"Вы действительно хотите удалить пользователя '{selectedUser.Username}'?", "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    var repo = new UserRepository(null);
                    var success = await repo.DeleteUserAsync(selectedUser.Username);
                    if (success)
                    {
                        await LoadUsers();
                        StatusTextBlock.Text = $"Пользователь '{selectedUser.Username}' удалён.";
                    }
                    else
                    {
                        StatusTextBlock.Text = "Ошибка удаления пользователя.";
                    }
                }
                catch (Exception ex)
                {
                    StatusTextBlock.Text = $"Ошибка: {ex.Message}";
                }
            }
            else
            {
                StatusTextBlock.Text = "Удаление отменено.";
            }
        }
        else
        {
            StatusTextBlock.Text = "Выберите пользователя для удаления.";
        }
    }
}
