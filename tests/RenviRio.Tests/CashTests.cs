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
            await DatabaseZ.CreateCostItemsTableAsync();
            await DatabaseZ.AddCostItemAsync("Аренда");
            await DatabaseZ.AddCostItemAsync("Зарплата");

            Assert.Equal(new[] { "Аренда", "Зарплата" }, await DatabaseZ.GetCostItemsAsync());

            await DatabaseZ.DeleteCostItemAsync("Аренда");
            Assert.Equal(new[] { "Зарплата" }, await DatabaseZ.GetCostItemsAsync());
        }
    }
}
