/*
 * Exercises stock storage and pricing against a fresh database. Rows are saved per category
 * through Database, then read back by page, id and search, edited and deleted. DatabasePrices is
 * tested on product lookup with Russian-formatted prices and on colour-driven repricing from
 * stored percentages. The last test shows that deleting a category takes its stock with it. Every
 * row comes from one helper, so all share the same quantity and unit and start with equal base and
 * current prices.
 */
using System.Linq;
using System.Threading.Tasks;
using RenviRio.Models;
using Xunit;

namespace RenviRio.Tests
{
    public class StockTests : TestDatabase
    {
        /// <summary>
        /// Property13 and Property14 both get the same price text, so the colour test starts from a
        /// current price equal to the base price.
        /// </summary>
        private static StockRow Row(string name, string article, string price) =>
            new StockRow { Property1 = "5", Property2 = name, Property6 = article, Property7 = "пара", Property13 = price, Property14 = price };

        [Fact]
        public async Task StockRowsAreSavedPagedEditedSearchedAndDeleted()
        {
            var boots = Row("Ботинки", "B-1", "2000,00");
            await Database.SaveStockRowAsync(boots, "Обувь");
            await Database.SaveStockRowAsync(Row("Сапоги", "S-1", "3000,00"), "Обувь");
            await Database.SaveStockRowAsync(Row("Шапка", "H-1", "500,00"), "Головные уборы");

            Assert.Equal(2, await Database.GetRowCountAsync("Обувь"));
            var page = await Database.GetStockRowsAsync("Обувь", 1, 1);
            // Only the two footwear rows count. With the arguments 1 and 1, the returned page
            // holds exactly one row, the second one saved.
            Assert.Equal("Сапоги", Assert.Single(page).Property2);

            boots.Property1 = "7";
            // Saving boots again updates its row, whose Id it now carries. The count of 1 after
            // the delete below shows no extra row was inserted.
            await Database.SaveStockRowAsync(boots, "Обувь");
            Assert.Equal("7", (await Database.GetStockRowByIdAsync(boots.Id)).Property1);

            var found = await Database.SearchStockRowsAsync("Ботин");
            Assert.Equal(boots.Id, Assert.Single(found).Id);
            // Search results carry the row's category name along with the stock columns.
            Assert.Equal("Обувь", found[0].Category);

            await Database.DeleteStockRowAsync(boots.Id);
            Assert.Equal(1, await Database.GetRowCountAsync("Обувь"));
            Assert.Empty(await Database.SearchStockRowsAsync("Ботин"));
        }

        [Fact]
        public async Task SearchFindsRowsThatReturnsAddedWithoutCategory()
        {
            // ReturnWindow and ExchangeWindow insert such rows for an article that has no stock row.
            Scalar("INSERT INTO Stock (Property6, Property1) VALUES ('R-9', '1')");

            var found = await Database.SearchStockRowsAsync("R-9");

            // A row with no category is still found, with Category left null.
            Assert.Null(Assert.Single(found).Category);
        }

        [Fact]
        public async Task ProductSearchMatchesArticleOrPartOfNameAndReadsRussianPrices()
        {
            await Database.SaveStockRowAsync(Row("Кроссовки беговые", "K-42", "1 234,50"), "Обувь");
            await Database.SaveStockRowAsync(Row("Кеды", "K-43", "990,00"), "Обувь");
            await Database.SaveStockRowAsync(Row("Шнурки", "K-44", "7.50"), "Обувь");

            // An article matches only in full: the prefix K-4 fits three articles yet returns
            // nothing. A name matches on any part of it, as "беговые" shows below.
            Assert.Empty(await DatabasePrices.SearchProductsAsync("K-4"));

            var byArticle = Assert.Single(await DatabasePrices.SearchProductsAsync("K-42"));
            Assert.Equal("Кроссовки беговые", byArticle.Name);
            // The space separator and decimal comma in "1 234,50" are read as 1234.50, and a point
            // decimal as in "7.50" is read too.
            Assert.Equal(1234.50m, byArticle.Price);
            Assert.Equal("пара", byArticle.Unit);
            Assert.Equal(7.50m, Assert.Single(await DatabasePrices.SearchProductsAsync("K-44")).Price);

            var byName = Assert.Single(await DatabasePrices.SearchProductsAsync("беговые"));
            Assert.Equal("K-42", byName.Article);

            // The save path stores an empty article as NULL; the older search reads it as null.
            await Database.SaveStockRowAsync(Row("Стельки", "", "150,00"), "Обувь");
            Assert.Null(Assert.Single(await Database.SearchProductsAsync("Стельки")).Article);

            // The receipt line: 2 × 1234,50 less 10 % is 2222,10, and every change announces Total.
            bool totalAnnounced = false;
            byName.PropertyChanged += (s, e) => totalAnnounced |= e.PropertyName == nameof(Product.Total);
            byName.Quantity = 2;
            Assert.True(totalAnnounced);
            byName.Discount = 10;
            Assert.Equal(2222.10m, byName.Total);
        }

        [Fact]
        public async Task ColourRepricesFromBasePriceByTheStoredPercentages()
        {
            var row = Row("Куртка", "J-1", "200,00");
            await Database.SaveStockRowAsync(row, "Одежда");
            await DatabasePrices.SavePriceSettingsAsync(15, 5, 10);

            await DatabasePrices.UpdateStockPriceAsync(row.Id, "Red");
            var marked = await Database.GetStockRowByIdAsync(row.Id);
            // With 15, 5 and 10 saved, Red uses the first: 200,00 less 15 % is 170,00, written
            // back with a decimal comma. The adjustment 15 is kept on the row.
            Assert.Equal("170,00", marked.Property14);
            Assert.Equal(15, marked.PriceAdjustment);

            await DatabasePrices.UpdateStockPriceAsync(row.Id, "Green");
            // Green applies the third percentage to the base price, not to the marked-down 170,00:
            // 200,00 plus 10 % is 220,00.
            Assert.Equal("220,00", (await Database.GetStockRowByIdAsync(row.Id)).Property14);

            await DatabasePrices.UpdateStockPriceAsync(row.Id, "#FFFFFF");
            var reset = await Database.GetStockRowByIdAsync(row.Id);
            // White (#FFFFFF) restores the base price and sets the adjustment back to 0.
            Assert.Equal("200,00", reset.Property14);
            Assert.Equal(0, reset.PriceAdjustment);

            await DatabasePrices.ClearPriceSettingAsync("Markdown");
            // Clearing Markdown zeroes only the first of the three stored percentages, the one Red
            // used.
            Assert.Equal((0d, 5d, 10d), await DatabasePrices.GetPriceSettingsAsync());
        }

        [Fact]
        public async Task CategoriesAreAddedAndDeletedWithTheirStock()
        {
            await CategoryManager.AddCategoryAsync("Обувь");
            await Database.SaveStockRowAsync(Row("Ботинки", "B-1", "2000,00"), "Обувь");
            Assert.Contains(CategoryManager.Categories, c => c.Name == "Обувь");

            await CategoryManager.DeleteCategoryAsync("Обувь");

            Assert.DoesNotContain(CategoryManager.Categories, c => c.Name == "Обувь");
            // Deleting the category also removes its stock rows, so the count drops from 1 to 0.
            // CategoryManager.Categories loses the name without a reload.
            Assert.Equal(0, await Database.GetRowCountAsync("Обувь"));
        }
    }
}
