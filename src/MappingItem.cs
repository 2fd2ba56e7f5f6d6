/*
 * Pairs a header text with a column number, both plain settable properties.
 */
namespace RenviRio
{
    public class MappingItem
    {
        public string Header { get; set; }
        public int ColumnNumber { get; set; }
    }
}
