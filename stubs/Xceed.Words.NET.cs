// Stand-in for Xceed DocX (namespace Xceed.Words.NET; not served here): only the members RenviRio
// calls. It writes a real .docx through DocumentFormat.OpenXml.
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Xceed.Document.NET;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Xceed.Words.NET
{
    /// <summary>
    /// A Word document built in memory and written to its file by Save. Lengths are in points.
    /// The page is A4.
    /// </summary>
    public class DocX : IDisposable
    {
        private const int PageWidthTwips = 11906;
        private const int PageHeightTwips = 16838;

        private readonly string _path;
        private readonly List<object> _blocks = new List<object>();

        private DocX(string path)
        {
            _path = path;
            MarginTop = 72;
            MarginBottom = 72;
            MarginLeft = 72;
            MarginRight = 72;
        }

        /// <summary>Starts a new, empty document that Save writes to the given file.</summary>
        public static DocX Create(string filename)
        {
            return new DocX(filename);
        }

        public float MarginTop { get; set; }
        public float MarginBottom { get; set; }
        public float MarginLeft { get; set; }
        public float MarginRight { get; set; }

        public float PageWidth
        {
            get { return PageWidthTwips / 20f; }
        }

        public Paragraph InsertParagraph()
        {
            return InsertParagraph(string.Empty);
        }

        public Paragraph InsertParagraph(string text)
        {
            Paragraph paragraph = new Paragraph(text);
            _blocks.Add(paragraph);
            return paragraph;
        }

        /// <summary>Makes a table whose columns share the text width; InsertTable places it.</summary>
        public Table AddTable(int rowCount, int columnCount)
        {
            return new Table(rowCount, columnCount, PageWidth - MarginLeft - MarginRight);
        }

        public Table InsertTable(Table table)
        {
            _blocks.Add(table);
            return table;
        }

        public void Save()
        {
            W.Body body = new W.Body();
            foreach (object block in _blocks)
            {
                Paragraph paragraph = block as Paragraph;
                body.Append(paragraph != null ? (OpenXmlElement)paragraph.ToOpenXml() : ((Table)block).ToOpenXml());
            }
            body.Append(new W.SectionProperties(
                new W.PageSize { Width = (UInt32Value)(uint)PageWidthTwips, Height = (UInt32Value)(uint)PageHeightTwips },
                new W.PageMargin
                {
                    Top = Units.ToTwips(MarginTop),
                    Right = (UInt32Value)(uint)Units.ToTwips(MarginRight),
                    Bottom = Units.ToTwips(MarginBottom),
                    Left = (UInt32Value)(uint)Units.ToTwips(MarginLeft),
                    Header = 708,
                    Footer = 708,
                    Gutter = 0
                }));

            using (WordprocessingDocument document = WordprocessingDocument.Create(_path, WordprocessingDocumentType.Document))
            {
                MainDocumentPart mainPart = document.AddMainDocumentPart();
                mainPart.Document = new W.Document(body);
                mainPart.Document.Save();
            }
        }

        public void Dispose()
        {
        }
    }
}
