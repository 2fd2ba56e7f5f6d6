/*
 * Settings page that manages three things through static helpers: categories via CategoryManager,
 * the markdown, discount and surcharge values via DatabasePrices, and cost items via
 * DatabaseCostItems. InitializeAsync creates the cost item table, fills the controls, and only
 * then subscribes to change events. Each edit in a price box saves all three values at once.
 * Category changes reach the list through the CategoriesChanged event, while each cost item change
 * is followed by an explicit reload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Threading.Tasks;
using RenviRio.Models;

namespace RenviRio
{
    public partial class GeneralSettingsPage : UserControl
    {
        /// <summary>
        /// InitializeAsync is started but not awaited, so the constructor returns at its first
        /// await and the controls are filled in later.
        /// </summary>
        public GeneralSettingsPage()
        {
            InitializeComponent();
            InitializeAsync();
        }

        /// <summary>
        /// An exception from table creation or LoadCategories shows one message and skips every
        /// later step, including the event subscriptions; LoadPriceSettings and LoadCostItemsAsync
        /// catch their own errors.
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                // Создаем таблицу CostItems, если она не существует
                await DatabaseCostItems.CreateCostItemsTableAsync();
                LoadCategories();
                // Awaited before the TextChanged handlers are attached below, so filling the boxes
                // does not trigger PriceSettingTextBox_TextChanged and write the just-read values
                // back.
                await LoadPriceSettings();
                await LoadCostItemsAsync();
                // From here on LoadCategories reruns on each category change, which is how the add
                // and delete handlers below get the list refreshed.
                CategoryManager.CategoriesChanged += LoadCategories;
                // Подписываемся на изменения в полях ввода
                MarkdownTextBox.TextChanged += PriceSettingTextBox_TextChanged;
                DiscountTextBox.TextChanged += PriceSettingTextBox_TextChanged;
                SurchargeTextBox.TextChanged += PriceSettingTextBox_TextChanged;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка инициализации: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadCategories()
        {
            // Binds a new list of names on each call, so the items are strings, which the
            // as-string cast in DeleteCategoryButton_Click relies on.
            CategoriesListBox.ItemsSource = CategoryManager.Categories.Select(c => c.Name).ToList();
        }

        private async Task LoadPriceSettings()
        {
            try
            {
                // The three values come back as one tuple and are shown with the current culture's
                // ToString formatting.
                var (markdown, discount, surcharge) = await DatabasePrices.GetPriceSettingsAsync();
                MarkdownTextBox.Text = markdown.ToString();
                DiscountTextBox.Text = discount.ToString();
                SurchargeTextBox.Text = surcharge.ToString();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка загрузки настроек цен: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void PriceSettingTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Every keystroke in any of the three boxes saves all three values; a box that is
                // empty or holds text like abc is saved as 0 alongside the other two.
                double markdown = double.TryParse(MarkdownTextBox.Text, out double md) ? md : 0;
                double discount = double.TryParse(DiscountTextBox.Text, out double d) ? d : 0;
                double surcharge = double.TryParse(SurchargeTextBox.Text, out double sc) ? sc : 0;
                await DatabasePrices.SavePriceSettingsAsync(markdown, discount, surcharge);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка сохранения настроек цен: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void AddCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed first, so input of only spaces is ignored with no message.
            string newCategoryName = NewCategoryTextBox.Text.Trim();
            if (!string.IsNullOrEmpty(newCategoryName))
            {
                // Case is ignored: with a category Tiles present, tiles is rejected.
                if (CategoryManager.Categories.Any(c => c.Name.Equals(newCategoryName, StringComparison.OrdinalIgnoreCase)))
                {
                    System.Windows.MessageBox.Show("Категория с таким именем уже существует.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                try
                {
                    // The list is not refreshed here but through the CategoriesChanged
                    // subscription; the text box is cleared only when the add succeeds.
                    await CategoryManager.AddCategoryAsync(newCategoryName);
                    NewCategoryTextBox.Clear();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Ошибка добавления категории: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void DeleteCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Items are the strings bound by LoadCategories; no selection gives null and the
            // notice in the else branch.
            string selectedCategory = CategoriesListBox.SelectedItem as string;
            if (selectedCategory != null)
            {
                MessageBoxResult result = System.Windows.MessageBox.Show($"Вы действительно хотите удалить категорию '{selectedCategory}' и все связанные с ней данные?", "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // As with adding, the list updates through CategoriesChanged, not here.
                        await CategoryManager.DeleteCategoryAsync(selectedCategory);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show($"Ошибка удаления категории: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Пожалуйста, выберите категорию для удаления.", "Уведомление", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        private async void ClearMarkdown_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Emptying the box fires TextChanged when it held text, which starts a save of all
                // three values with this one as 0 before ClearPriceSettingAsync runs for the
                // Markdown key.
                MarkdownTextBox.Text = "";
                await DatabasePrices.ClearPriceSettingAsync("Markdown");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка очистки уценки: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ClearDiscount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same order as ClearMarkdown_Click, with the Discount key.
                DiscountTextBox.Text = "";
                await DatabasePrices.ClearPriceSettingAsync("Discount");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка очистки скидки: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ClearSurcharge_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same order as ClearMarkdown_Click, with the Surcharge key.
                SurchargeTextBox.Text = "";
                await DatabasePrices.ClearPriceSettingAsync("Surcharge");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка очистки наценки: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Replaces ItemsSource with a freshly read list; called at startup and after each add or
        /// delete.
        /// </summary>
        private async Task LoadCostItemsAsync()
        {
            try
            {
                var costItems = await DatabaseCostItems.GetCostItemsAsync();
                CostItemsListBox.ItemsSource = costItems;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка загрузки статей затрат: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void AddCostItemButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The ?. and IsNullOrWhiteSpace check let an empty or blank box through the
                // handler without any message.
                string newCostItem = NewCostItemTextBox.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(newCostItem))
                {
                    // The duplicate check reads the database again rather than the list box, and
                    // ignores case.
                    var existingItems = await DatabaseCostItems.GetCostItemsAsync();
                    if (existingItems.Any(c => c.Equals(newCostItem, StringComparison.OrdinalIgnoreCase)))
                    {
                        System.Windows.MessageBox.Show("Статья затрат с таким именем уже существует.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // After a successful add the box is cleared and the list reloaded from the
                    // database.
                    await DatabaseCostItems.AddCostItemAsync(newCostItem);
                    NewCostItemTextBox.Clear();
                    await LoadCostItemsAsync(); // Обновляем список
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка добавления статьи затрат: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DeleteCostItemButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The items are strings, as the Equals(string, StringComparison) call in
                // AddCostItemButton_Click also requires; no selection gives null and the notice
                // below.
                string selectedCostItem = CostItemsListBox.SelectedItem as string;
                if (selectedCostItem != null)
                {
                    MessageBoxResult result = System.Windows.MessageBox.Show($"Вы действительно хотите удалить статью затрат '{selectedCostItem}'?", "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        // The list is reloaded only after the delete completes; a failure skips
                        // the reload and shows the error instead.
                        await DatabaseCostItems.DeleteCostItemAsync(selectedCostItem);
                        await LoadCostItemsAsync(); // Обновляем список
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("Пожалуйста, выберите статью затрат для удаления.", "Уведомление", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка удаления статьи затрат: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
