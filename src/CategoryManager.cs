/*
 * Keeps one shared observable collection of product categories read from Database, and reloads it
 * after each add or delete so bound views update. CategoriesChanged fires after each successful
 * load. Load errors are only written to the console, while add and delete errors are written and
 * rethrown to the caller.
 */
using System.Windows;
using System.Windows.Controls;
using RenviRio.Models;
using System;

namespace RenviRio
{
    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public static class CategoryManager
    {
        /// <summary>
        /// Null until Categories is first read or LoadCategoriesAsync first runs.
        /// </summary>
        private static System.Collections.ObjectModel.ObservableCollection<ProductCategory> _categories;
        public static System.Collections.ObjectModel.ObservableCollection<ProductCategory> Categories
        {
            get
            {
                if (_categories == null)
                {
                    _categories = new System.Collections.ObjectModel.ObservableCollection<ProductCategory>();
                    // The first read returns an empty collection and fills it later. The load
                    // starts on the reading thread and resumes there, so Clear and Add run on
                    // the UI thread that bound the collection.
                    _ = LoadCategoriesAsync();
                }
                return _categories;
            }
        }
        public static event Action CategoriesChanged;

        public static async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            // Lets the load run before Categories has ever been read.
            if (_categories == null)
                _categories = new System.Collections.ObjectModel.ObservableCollection<ProductCategory>();
            try
            {
                var list = await Database.GetCategoriesAsync();
                // If the database call throws, execution never gets here and the current items
                // stay. Otherwise bound views get a reset followed by one add per category.
                _categories.Clear();
                foreach (var cat in list)
                    _categories.Add(cat);
                CategoriesChanged?.Invoke();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Ошибка при загрузке категорий: " + ex.Message);
            }
        }

        public static async System.Threading.Tasks.Task AddCategoryAsync(string name)
        {
            try
            {
                await Database.AddCategoryAsync(name);
                // LoadCategoriesAsync catches its own errors, so a rethrow here can only come from
                // Database.AddCategoryAsync.
                await LoadCategoriesAsync();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Ошибка при добавлении категории: " + ex.Message);
                throw;
            }
        }

        public static async System.Threading.Tasks.Task DeleteCategoryAsync(string name)
        {
            try
            {
                await Database.DeleteCategoryAsync(name);
                // As with adding, only a failure of Database.DeleteCategoryAsync reaches the
                // caller.
                await LoadCategoriesAsync();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Ошибка при удалении категории: " + ex.Message);
                throw;
            }
        }
    }
}
