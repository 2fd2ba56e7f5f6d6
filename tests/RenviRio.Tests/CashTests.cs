using System.Threading.Tasks;
using RenviRio.Models;
using Xunit;

namespace RenviRio.Tests
{
    // DatabaseCash itself cannot run here: its error paths name System.Windows.Application and
    // MessageBox, so its methods need the WPF runtime to compile.
    public class CashTests : TestDatabase
    {
        [Fact]
        public async Task CostItemsAreAddedListedAndDeleted()
        {
            await DatabaseCostItems.CreateCostItemsTableAsync();
            await DatabaseCostItems.AddCostItemAsync("Аренда");
            await DatabaseCostItems.AddCostItemAsync("Зарплата");

            Assert.Equal(new[] { "Аренда", "Зарплата" }, await DatabaseCostItems.GetCostItemsAsync());

            await DatabaseCostItems.DeleteCostItemAsync("Аренда");
            Assert.Equal(new[] { "Зарплата" }, await DatabaseCostItems.GetCostItemsAsync());
        }
    }
}
