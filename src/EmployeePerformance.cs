/// <summary>
/// A plain data row pairing an employee name with total profit.
/// </summary>
public class EmployeePerformance
{
    public string EmployeeName { get; set; }
    public decimal TotalProfit { get; set; }
}
