namespace RenviRio.Models
{
    /// <summary>
    /// A line of an invoice or a delivery note.
    /// </summary>
    public class ProductNew
    {
        public string Article { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public int Quantity { get; set; }
        public decimal Discount { get; set; }
        public decimal Total { get; set; }
    }
}
