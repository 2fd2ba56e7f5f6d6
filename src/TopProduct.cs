/// <summary>
/// A plain data row pairing a product name with units sold.
/// </summary>
public class TopProduct
{
    public string ProductName { get; set; }
    public int QuantitySold { get; set; }
}
