/*
 * Lists a workbook's worksheet names with the Open XML SDK, opening the file read-only and closing
 * it before returning.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.Generic;
using System.Linq;

namespace RenviRio
{
    public static class ExcelHelper
    {
        public static List<string> GetSheetNames(string filePath)
        {
            using (var doc = SpreadsheetDocument.Open(filePath, false))
            {
                // Names come in the order the workbook lists them.
                return doc.WorkbookPart.Workbook.Sheets.OfType<Sheet>().Select(s => s.Name.Value).ToList();
            }
        }
    }
}
