/*
 * Shows a product's EAN-13 barcode and name in a window and, on a button click, fills an Excel
 * template with 27 copies of that label, then saves it to the user's Documents folder. The
 * constructor renders the barcode once into _barcodeBitmap. That one bitmap feeds the on-screen
 * image through a PNG stream and is encoded to PNG bytes again for the worksheet pictures. It
 * lives until the window closes, when OnClosed disposes it. After a successful save the path goes
 * to App.LastBarcodeFilePath and the window closes itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Windows.Compatibility;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;

namespace RenviRio
{
    public partial class LabelPrintWindow : Window
    {
        private readonly string _barcode;
        private readonly string _productName;
        /// <summary>
        /// Owned by this window: created in the constructor, read by the print handler and disposed
        /// in OnClosed.
        /// </summary>
        private Bitmap _barcodeBitmap;

        public LabelPrintWindow(string barcode, string productName)
        {
            InitializeComponent();
            _barcode = barcode;
            _productName = productName;

            ProductNameText.Text = _productName;
            BarcodeText.Text = _barcode;

            // ZXing rejects content that isn't valid EAN-13 by throwing, and nothing here catches
            // it, so the exception leaves the constructor.
            _barcodeBitmap = GenerateBarcodeBitmap(barcode);
            BarcodeImage.Source = BitmapToImageSource(_barcodeBitmap);
        }

        private static string LastGeneratedFilePath { get; set; }

        private Bitmap GenerateBarcodeBitmap(string barcode)
        {
            var writer = new BarcodeWriter<Bitmap>();
            writer.Format = BarcodeFormat.EAN_13;
            // Width and Height are the requested pixel size; PureBarcode = false makes the
            // renderer also draw the digits as text under the bars.
            writer.Options = new EncodingOptions
            {
                Width = 300,
                Height = 120,
                Margin = 10,
                PureBarcode = false
            };
            writer.Renderer = new BitmapRenderer();
            return writer.Write(barcode);
        }

        /// <summary>
        /// Turns the GDI+ bitmap into a WPF image by writing it as PNG to memory. CacheOption
        /// OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed when the
        /// using block ends; Freeze makes the image read-only and usable from other threads.
        /// </summary>
        private BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            using (var memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                memory.Position = 0;
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }

        /// <summary>
        /// Builds a grid of 3 columns with 9 labels each. For each of columns A, B and C, rows 1 to
        /// 18 are merged in pairs (1–2, 3–4 … 17–18), and each pair gets a barcode picture and the
        /// product name, for 27 labels in all.
        /// </summary>
        private void PrintLabelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The template is looked up next to the executable, under Templates; if it is
                // absent, the handler returns before any output file is written.
                string templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "BarcodeTemplate.xlsx");
                if (!File.Exists(templatePath))
                {
                    MessageBox.Show($"Не найден шаблон:\n{templatePath}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // Splitting on invalid file-name characters and joining with underscores replaces
                // each such character with '_', e.g. 'Cup 1/2' becomes 'Cup 1_2'. A null product
                // name throws here and ends in the error box below.
                string safeProductName = string.Join("_", _productName.Split(Path.GetInvalidFileNameChars()));
                string outputFilePath = Path.Combine(documentsFolder, $"Barcode_{safeProductName}.xlsx");

                // Открываем шаблон (он уже содержит заголовки A,B,C и строку)
                using (var workbook = new XLWorkbook(templatePath))
                {
                    // Only the first worksheet of the template is filled.
                    var worksheet = workbook.Worksheets.First();

                    // Подготавливаем изображение штрих‑кода
                    byte[] barcodeImageBytes;
                    // The PNG bytes are encoded once; each picture below gets its own new
                    // MemoryStream over them, so each read starts at position zero.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        _barcodeBitmap.Save(ms, ImageFormat.Png);
                        barcodeImageBytes = ms.ToArray();
                    }

                    int row = 1; // начинаем с первой строки данных

                    foreach (string col in new[] { "A", "B", "C" })
                    {
                        // row restarts at 1 for every column, so each column covers rows 1 to 18.
                        row = 1;
                        for (int labelNumber = 0; labelNumber < 9; labelNumber++)
                        {
                            // Определяем строки для двух ячеек (объединённых по вертикали)
                            int topRow = row;
                            // labelNumber 0 gives rows 1–2 and labelNumber 8 gives rows 17–18.
                            int bottomRow = row + 1;

                            // Координаты для объединения (ТОЛЬКО эти две ячейки!)
                            string topCell = $"{col}{topRow}";
                            string bottomCell = $"{col}{bottomRow}";

                            // Объединяем ровно два ряда — никаких других соседних ячеек не затрагиваем
                            worksheet.Range($"{topCell}:{bottomCell}").Merge();

                            // Вставляем картинку (привязка к левому верхнему углу объединённого блока)
                            var picture = worksheet.Pictures.Add(
                                new MemoryStream(barcodeImageBytes),
                                XLPictureFormat.Png
                            );
                            // MoveAndSize ties the picture to the cells, so it moves and resizes
                            // with them; MoveTo anchors its top-left corner at the top cell of the
                            // merged pair.
                            picture.Placement = XLPicturePlacement.MoveAndSize;
                            picture.MoveTo(worksheet.Cell(topCell));
                            // The 300×120 bitmap is shown at 180×70, which does not keep its 2.5:1
                            // ratio exactly.
                            picture.Width = 180;
                            picture.Height = 70;

                            // Название товара в верхнюю ячейку объединённого блока
                            var nameCell = worksheet.Cell(topCell);
                            // The text goes into the top cell, which holds the value of the merged
                            // range. Bottom alignment with wrapping puts the name at the lower
                            // edge of the block, below the picture anchored at its top.
                            nameCell.Value = _productName;
                            nameCell.Style.Font.SetFontSize(8)
                                        .Font.SetBold(false)
                                        .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                                        .Alignment.SetVertical(XLAlignmentVerticalValues.Bottom)
                                        .Alignment.SetWrapText(true);

                            // Переходим к следующей паре строк
                            row += 2;
                        }
                    }

                    workbook.SaveAs(outputFilePath);
                    // App.LastBarcodeFilePath is set only after SaveAs has succeeded.
                    App.LastBarcodeFilePath = outputFilePath;

                    // 27 is 3 columns times 9 labels per column.
                    MessageBox.Show($"Готово! 27 этикеток создано.\nСохранено в:\nДокументы\\Barcode_{safeProductName}.xlsx",
                                    "Успех", MessageBoxButton.OK, MessageBoxImage.Information);

                    if (MessageBox.Show("Открыть файл сейчас?", "Вопрос", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // UseShellExecute lets the shell open the .xlsx with its associated
                        // program instead of trying to run the file as an executable.
                        Process.Start(new ProcessStartInfo(outputFilePath) { UseShellExecute = true });
                    }

                    // Closing fires OnClosed, which disposes _barcodeBitmap; nothing after this
                    // point uses it.
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, for example the output file being open elsewhere, is shown as a
                // message and leaves the window open for another try.
                MessageBox.Show($"Ошибка: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The bitmap is disposed when the window closes, not after a print, so a click after a
        /// missing template or an error can print again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _barcodeBitmap?.Dispose();
        }
    }
}
