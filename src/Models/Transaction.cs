/*
 * One row of the Transactions table as DatabaseCash writes and reads it. Nullable members map to
 * NULL columns, and CostItemName holds the CostItems name, not its id.
 */
using System;

namespace RenviRio.Models
{
    public class Transaction
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public TimeSpan Time { get; set; }
        public string Article { get; set; }
        public string Description { get; set; }
        public int? Quantity { get; set; }
        public decimal? Discount { get; set; }
        public decimal? Price { get; set; }
        public decimal Total { get; set; }
        public string Type { get; set; }
        public string CostItemName { get; set; }
    }
}
