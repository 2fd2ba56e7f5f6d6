// Stand-in for Xceed DocX (namespace Xceed.Document.NET; not served here): only the members RenviRio
// calls. Each part turns itself into DocumentFormat.OpenXml elements when the document is saved.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Xceed.Document.NET
{
    public enum Alignment
    {
        left,
        center,
        right
    }

    public enum VerticalAlignment
    {
        Top,
        Center
    }

    public enum TableDesign
    {
        /// <summary>Single lines around and between all cells.</summary>
        TableGrid,
        /// <summary>No lines.</summary>
        None
    }

    public enum TableCellBorderType
    {
        Top,
        Bottom
    }

    /// <summary>A cell border. A new Border draws no line, so setting it clears that edge.</summary>
    public class Border
    {
        internal T ToOpenXml<T>() where T : W.BorderType, new()
        {
            return new T { Val = W.BorderValues.Nil };
        }
    }

    /// <summary>A paragraph of one run of text; "\n" in the text becomes a line break.</summary>
    public class Paragraph
    {
        private readonly string _text;
        private string _fontName;
        private double _fontSize;
        private bool _bold;
        private float? _spacingBefore;
        private float? _spacingAfter;

        internal Paragraph(string text)
        {
            _text = text ?? string.Empty;
            Alignment = Alignment.left;
        }

        public Alignment Alignment { get; set; }

        /// <summary>Left indentation in points.</summary>
        public float IndentationBefore { get; set; }

        public Paragraph Font(string fontName)
        {
            _fontName = fontName;
            return this;
        }

        /// <summary>Font size in points.</summary>
        public Paragraph FontSize(double fontSize)
        {
            // This stub accepts any size, ignores zero or less, and rounds to the nearest half
            // point when writing. Xceed throws an ArgumentException unless the size is a whole or
            // half number above 0 and below 1639.
            _fontSize = fontSize;
            return this;
        }

        public Paragraph Bold()
        {
            _bold = true;
            return this;
        }

        /// <summary>Space above the paragraph in points.</summary>
        public Paragraph SpacingBefore(float spacing)
        {
            _spacingBefore = spacing;
            return this;
        }

        /// <summary>Space below the paragraph in points.</summary>
        public Paragraph SpacingAfter(float spacing)
        {
            _spacingAfter = spacing;
            return this;
        }

        internal W.Paragraph ToOpenXml()
        {
            W.ParagraphProperties properties = new W.ParagraphProperties();
            if (_spacingBefore.HasValue || _spacingAfter.HasValue)
            {
                W.SpacingBetweenLines spacing = new W.SpacingBetweenLines();
                if (_spacingBefore.HasValue)
                    spacing.Before = Units.ToTwips(_spacingBefore.Value).ToString();
                if (_spacingAfter.HasValue)
                    spacing.After = Units.ToTwips(_spacingAfter.Value).ToString();
                properties.Append(spacing);
            }
            if (IndentationBefore != 0)
                properties.Append(new W.Indentation { Left = Units.ToTwips(IndentationBefore).ToString() });
            properties.Append(new W.Justification { Val = ToJustification(Alignment) });
            // The paragraph mark gets the run's format too, so an empty paragraph has its height.
            List<OpenXmlElement> markFormat = RunFormat();
            if (markFormat.Count > 0)
                properties.Append(new W.ParagraphMarkRunProperties(markFormat));

            W.Paragraph paragraph = new W.Paragraph(properties);
            if (_text.Length > 0)
            {
                W.Run run = new W.Run();
                List<OpenXmlElement> runFormat = RunFormat();
                if (runFormat.Count > 0)
                    run.Append(new W.RunProperties(runFormat));
                string[] lines = _text.Replace("\r", string.Empty).Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0)
                        run.Append(new W.Break());
                    run.Append(new W.Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
                }
                paragraph.Append(run);
            }
            return paragraph;
        }

        private List<OpenXmlElement> RunFormat()
        {
            // Kept in the order the schema asks for: rFonts, b, bCs, sz, szCs.
            List<OpenXmlElement> format = new List<OpenXmlElement>();
            if (!string.IsNullOrEmpty(_fontName))
                format.Add(new W.RunFonts { Ascii = _fontName, HighAnsi = _fontName, ComplexScript = _fontName, EastAsia = _fontName });
            if (_bold)
            {
                format.Add(new W.Bold());
                format.Add(new W.BoldComplexScript());
            }
            if (_fontSize > 0)
            {
                string halfPoints = ((int)Math.Round(_fontSize * 2)).ToString();
                format.Add(new W.FontSize { Val = halfPoints });
                format.Add(new W.FontSizeComplexScript { Val = halfPoints });
            }
            return format;
        }

        private static W.JustificationValues ToJustification(Alignment alignment)
        {
            switch (alignment)
            {
                case Alignment.center:
                    return W.JustificationValues.Center;
                case Alignment.right:
                    return W.JustificationValues.Right;
                default:
                    return W.JustificationValues.Left;
            }
        }
    }

    /// <summary>A table. Column widths are in points.</summary>
    public class Table
    {
        private float[] _widths;
        private bool _tableWidthSet;

        internal Table(int rowCount, int columnCount, float textWidth)
        {
            Rows = new List<Row>();
            for (int i = 0; i < rowCount; i++)
                Rows.Add(new Row(columnCount));
            _widths = Enumerable.Repeat(textWidth / columnCount, columnCount).ToArray();
            Design = TableDesign.TableGrid;
        }

        public TableDesign Design { get; set; }

        public List<Row> Rows { get; private set; }

        /// <summary>
        /// Sets the column widths in points; with setTableWidth the table is as wide as their sum,
        /// otherwise its width is left to Word.
        /// </summary>
        public void SetWidths(float[] widths, bool setTableWidth)
        {
            if (widths == null || widths.Length == 0)
                throw new ArgumentException("At least one column width is needed.", nameof(widths));
            _widths = (float[])widths.Clone();
            _tableWidthSet = setTableWidth;
        }

        internal W.Table ToOpenXml()
        {
            int columnCount = Math.Max(_widths.Length, Rows.Count == 0 ? 0 : Rows.Max(r => r.Cells.Count));
            int[] widths = new int[columnCount];
            for (int i = 0; i < columnCount; i++)
                widths[i] = Units.ToTwips(_widths[Math.Min(i, _widths.Length - 1)]);

            W.TableWidth tableWidth = _tableWidthSet
                ? new W.TableWidth { Width = widths.Sum().ToString(), Type = W.TableWidthUnitValues.Dxa }
                : new W.TableWidth { Width = "0", Type = W.TableWidthUnitValues.Auto };
            W.TableProperties properties = new W.TableProperties(
                tableWidth,
                TableBorders(),
                new W.TableLayout { Type = W.TableLayoutValues.Fixed },
                new W.TableCellMarginDefault(
                    new W.TableCellLeftMargin { Width = 108, Type = W.TableWidthValues.Dxa },
                    new W.TableCellRightMargin { Width = 108, Type = W.TableWidthValues.Dxa }));

            W.TableGrid grid = new W.TableGrid();
            foreach (int width in widths)
                grid.Append(new W.GridColumn { Width = width.ToString() });

            W.Table table = new W.Table(properties, grid);
            foreach (Row row in Rows)
                table.Append(row.ToOpenXml(widths));
            return table;
        }

        private W.TableBorders TableBorders()
        {
            W.BorderValues line = Design == TableDesign.TableGrid ? W.BorderValues.Single : W.BorderValues.Nil;
            return new W.TableBorders(
                Edge<W.TopBorder>(line),
                Edge<W.LeftBorder>(line),
                Edge<W.BottomBorder>(line),
                Edge<W.RightBorder>(line),
                Edge<W.InsideHorizontalBorder>(line),
                Edge<W.InsideVerticalBorder>(line));
        }

        private static T Edge<T>(W.BorderValues line) where T : W.BorderType, new()
        {
            T edge = new T { Val = line };
            if (line == W.BorderValues.Single)
            {
                edge.Size = 4;
                edge.Space = 0;
                edge.Color = "000000";
            }
            return edge;
        }
    }

    public class Row
    {
        internal Row(int columnCount)
        {
            Cells = new List<Cell>();
            for (int i = 0; i < columnCount; i++)
                Cells.Add(new Cell());
        }

        /// <summary>Least height in points; 0 leaves it to the content.</summary>
        public double Height { get; set; }

        public List<Cell> Cells { get; private set; }

        internal W.TableRow ToOpenXml(int[] widths)
        {
            W.TableRow row = new W.TableRow();
            if (Height > 0)
            {
                row.Append(new W.TableRowProperties(
                    new W.TableRowHeight { Val = (UInt32Value)(uint)Units.ToTwips(Height), HeightType = W.HeightRuleValues.AtLeast }));
            }
            for (int i = 0; i < Cells.Count; i++)
                row.Append(Cells[i].ToOpenXml(widths[Math.Min(i, widths.Length - 1)]));
            return row;
        }
    }

    /// <summary>A table cell. A new cell holds one empty paragraph.</summary>
    public class Cell
    {
        private readonly List<Paragraph> _paragraphs = new List<Paragraph>();
        private Border _topBorder;
        private Border _bottomBorder;
        private double? _marginTop;
        private double? _marginBottom;

        internal Cell()
        {
            _paragraphs.Add(new Paragraph(string.Empty));
            VerticalAlignment = VerticalAlignment.Top;
        }

        public VerticalAlignment VerticalAlignment { get; set; }

        /// <summary>Top margin in points.</summary>
        public double MarginTop
        {
            get { return _marginTop ?? 0; }
            set { _marginTop = value; }
        }

        /// <summary>Bottom margin in points.</summary>
        public double MarginBottom
        {
            get { return _marginBottom ?? 0; }
            set { _marginBottom = value; }
        }

        public ReadOnlyCollection<Paragraph> Paragraphs
        {
            get { return _paragraphs.AsReadOnly(); }
        }

        public void RemoveParagraphAt(int index)
        {
            _paragraphs.RemoveAt(index);
        }

        public Paragraph InsertParagraph(string text)
        {
            Paragraph paragraph = new Paragraph(text);
            _paragraphs.Add(paragraph);
            return paragraph;
        }

        public void SetBorder(TableCellBorderType borderType, Border border)
        {
            if (borderType == TableCellBorderType.Top)
                _topBorder = border;
            else
                _bottomBorder = border;
        }

        internal W.TableCell ToOpenXml(int widthTwips)
        {
            // Children are added in the order the schema asks for: tcW, tcBorders, tcMar, vAlign.
            W.TableCellProperties properties = new W.TableCellProperties(
                new W.TableCellWidth { Width = widthTwips.ToString(), Type = W.TableWidthUnitValues.Dxa });
            if (_topBorder != null || _bottomBorder != null)
            {
                W.TableCellBorders borders = new W.TableCellBorders();
                if (_topBorder != null)
                    borders.Append(_topBorder.ToOpenXml<W.TopBorder>());
                if (_bottomBorder != null)
                    borders.Append(_bottomBorder.ToOpenXml<W.BottomBorder>());
                properties.Append(borders);
            }
            if (_marginTop.HasValue || _marginBottom.HasValue)
            {
                W.TableCellMargin margin = new W.TableCellMargin();
                if (_marginTop.HasValue)
                    margin.Append(new W.TopMargin { Width = Units.ToTwips(_marginTop.Value).ToString(), Type = W.TableWidthUnitValues.Dxa });
                if (_marginBottom.HasValue)
                    margin.Append(new W.BottomMargin { Width = Units.ToTwips(_marginBottom.Value).ToString(), Type = W.TableWidthUnitValues.Dxa });
                properties.Append(margin);
            }
            properties.Append(new W.TableCellVerticalAlignment
            {
                Val = VerticalAlignment == VerticalAlignment.Center
                    ? W.TableVerticalAlignmentValues.Center
                    : W.TableVerticalAlignmentValues.Top
            });

            W.TableCell cell = new W.TableCell(properties);
            foreach (Paragraph paragraph in _paragraphs)
                cell.Append(paragraph.ToOpenXml());
            // A cell must end in a paragraph, so a cell whose paragraphs were all removed gets an empty one.
            if (_paragraphs.Count == 0)
                cell.Append(new W.Paragraph());
            return cell;
        }
    }

    /// <summary>Conversion of points to the twentieths of a point that Word stores.</summary>
    internal static class Units
    {
        internal static int ToTwips(double points)
        {
            return (int)Math.Round(points * 20);
        }
    }
}
