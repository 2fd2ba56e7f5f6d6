/// <summary>
/// A plain data row pairing a month name with its sales total.
/// </summary>
public class MonthlySales
{
    public string MonthName { get; set; }
    public decimal TotalAmount { get; set; }
}
