/*
 * Tells whether a spreadsheet cell shows a date or time by following its style index into the
 * workbook stylesheet. It checks a matching custom format code first, then the built-in format id.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using System.Linq;
using System;

namespace RenviRio
{
    public static class DateFormatConverter
    {
        public static bool IsDateTimeFormat(Cell cell, WorkbookPart workbookPart)
        {
            if (cell.StyleIndex == null)
            {
                return false;
            }

            CellFormats cellFormats = workbookPart.WorkbookStylesPart.Stylesheet.CellFormats;
            // The style index is a zero-based position in CellFormats, and an index past the end
            // makes ElementAt throw.
            CellFormat cellFormat = cellFormats.Elements<CellFormat>().ElementAt((int)cell.StyleIndex.Value);
            NumberingFormat numberingFormat = workbookPart.WorkbookStylesPart.Stylesheet.NumberingFormats
                ?.Elements<NumberingFormat>().FirstOrDefault(nf => nf.NumberFormatId.Value == cellFormat.NumberFormatId.Value);

            if (numberingFormat != null)
            {
                string dateTimeFormat = numberingFormat.FormatCode.Value;
                // This is a case-sensitive substring test, so yyyy-mm-dd matches but YYYY would
                // not.
                if (dateTimeFormat.Contains("yy") || dateTimeFormat.Contains("mm") || dateTimeFormat.Contains("dd"))
                {
                    return true;
                }
            }

            int builtInFormatId = (int)cellFormat.NumberFormatId.Value;
            // Built-in ids 14 to 22 and 45 to 47 are date and time formats, so id 14 returns true
            // and id 2 returns false.
            if ((builtInFormatId >= 14 && builtInFormatId <= 22) || (builtInFormatId >= 45 && builtInFormatId <= 47))
            {
                return true;
            }

            return false;
        }
    }
}
