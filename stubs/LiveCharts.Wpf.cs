// Stand-in for LiveCharts.Wpf 0.9 (not served here): only the members RenviRio calls.
// The chart draws one plain bar per value, the values' data labels and the first X axis' labels.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    /// <summary>A series drawn as columns.</summary>
    public class ColumnSeries
    {
        /// <summary>
        /// This stub stores Title but never draws it; LiveCharts shows the series title in its
        /// tooltips.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// This stub listens only to the SeriesCollection itself, so adding to or changing Values
        /// later does not redraw it. In LiveCharts, a change to ChartValues updates the chart.
        /// </summary>
        public IChartValues Values { get; set; }
        public bool DataLabels { get; set; }
        public Func<ChartPoint, string> LabelPoint { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public double MaxColumnWidth { get; set; } = 35;
    }

    /// <summary>The axes of one direction of a chart.</summary>
    public class AxesCollection : ObservableCollection<Axis>
    {
    }

    /// <summary>
    /// An axis. It is a FrameworkElement so that bindings on it work; the chart that holds it
    /// hands it its own DataContext.
    /// </summary>
    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty LabelsProperty = DependencyProperty.Register(
            nameof(Labels), typeof(IList<string>), typeof(Axis), new PropertyMetadata(null, OnAxisChanged));

        public static readonly DependencyProperty LabelFormatterProperty = DependencyProperty.Register(
            nameof(LabelFormatter), typeof(Func<double, string>), typeof(Axis), new PropertyMetadata(null, OnAxisChanged));

        internal CartesianChart Owner;

        public IList<string> Labels
        {
            get { return (IList<string>)GetValue(LabelsProperty); }
            set { SetValue(LabelsProperty, value); }
        }

        public Func<double, string> LabelFormatter
        {
            get { return (Func<double, string>)GetValue(LabelFormatterProperty); }
            set { SetValue(LabelFormatterProperty, value); }
        }

        private static void OnAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CartesianChart owner = ((Axis)d).Owner;
            if (owner != null)
                owner.InvalidateVisual();
        }
    }

    /// <summary>A chart with an X and a Y axis.</summary>
    public class CartesianChart : Control
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(SeriesCollection), typeof(CartesianChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSeriesChanged));

        public static readonly DependencyProperty AxisXProperty = DependencyProperty.Register(
            nameof(AxisX), typeof(AxesCollection), typeof(CartesianChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnAxesChanged));

        public static readonly DependencyProperty AxisYProperty = DependencyProperty.Register(
            nameof(AxisY), typeof(AxesCollection), typeof(CartesianChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnAxesChanged));

        public CartesianChart()
        {
            // Each chart gets its own axis collections, so XAML property elements add to them.
            AxisX = new AxesCollection();
            AxisY = new AxesCollection();
        }

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        public AxesCollection AxisX
        {
            get { return (AxesCollection)GetValue(AxisXProperty); }
            set { SetValue(AxisXProperty, value); }
        }

        public AxesCollection AxisY
        {
            get { return (AxesCollection)GetValue(AxisYProperty); }
            set { SetValue(AxisYProperty, value); }
        }

        private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CartesianChart chart = (CartesianChart)d;
            if (e.OldValue != null)
                ((SeriesCollection)e.OldValue).CollectionChanged -= chart.OnContentChanged;
            if (e.NewValue != null)
                ((SeriesCollection)e.NewValue).CollectionChanged += chart.OnContentChanged;
        }

        private static void OnAxesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CartesianChart chart = (CartesianChart)d;
            AxesCollection oldAxes = (AxesCollection)e.OldValue;
            AxesCollection newAxes = (AxesCollection)e.NewValue;
            if (oldAxes != null)
            {
                oldAxes.CollectionChanged -= chart.OnAxesCollectionChanged;
                foreach (Axis axis in oldAxes)
                    chart.Detach(axis);
            }
            if (newAxes != null)
            {
                newAxes.CollectionChanged += chart.OnAxesCollectionChanged;
                foreach (Axis axis in newAxes)
                    chart.Attach(axis);
            }
        }

        private void OnAxesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (Axis axis in e.OldItems)
                    Detach(axis);
            }
            if (e.NewItems != null)
            {
                foreach (Axis axis in e.NewItems)
                    Attach(axis);
            }
            InvalidateVisual();
        }

        private void OnContentChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        private void Attach(Axis axis)
        {
            axis.Owner = this;
            // An axis in a collection has no parent to inherit a DataContext from, so it follows
            // the chart's, which lets bindings such as Labels="{Binding X}" work.
            BindingOperations.SetBinding(axis, FrameworkElement.DataContextProperty,
                new Binding(nameof(DataContext)) { Source = this });
        }

        private void Detach(Axis axis)
        {
            axis.Owner = null;
            BindingOperations.ClearBinding(axis, FrameworkElement.DataContextProperty);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(RenderSize));

            SeriesCollection series = Series;
            if (series == null || series.Count == 0)
                return;

            int count = 0;
            double min = 0;
            double max = 0;
            foreach (ColumnSeries column in series)
            {
                if (column.Values == null)
                    continue;
                count = Math.Max(count, column.Values.Count);
                foreach (object value in column.Values)
                {
                    double y = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    min = Math.Min(min, y);
                    max = Math.Max(max, y);
                }
            }
            if (count == 0)
                return;
            if (max - min <= 0)
                max = min + 1;

            double labelHeight = FontSize * 1.6;
            double plotTop = labelHeight;
            double plotHeight = ActualHeight - 2 * labelHeight;
            if (plotHeight <= 0)
                return;
            double slotWidth = ActualWidth / count;
            double zeroY = plotTop + plotHeight * max / (max - min);
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            for (int s = 0; s < series.Count; s++)
            {
                ColumnSeries column = series[s];
                if (column.Values == null)
                    continue;
                double columnWidth = Math.Min(slotWidth * 0.8 / series.Count, column.MaxColumnWidth);
                // A series without Fill is drawn steel blue here, while LiveCharts gives it the
                // next colour of its default palette.
                Brush fill = column.Fill ?? Brushes.SteelBlue;
                Pen pen = column.Stroke != null && column.StrokeThickness > 0
                    ? new Pen(column.Stroke, column.StrokeThickness)
                    : null;
                for (int i = 0; i < column.Values.Count; i++)
                {
                    double y = Convert.ToDouble(column.Values[i], CultureInfo.InvariantCulture);
                    double valueY = plotTop + plotHeight * (max - y) / (max - min);
                    double left = i * slotWidth + (slotWidth - columnWidth * series.Count) / 2 + s * columnWidth;
                    Rect bar = new Rect(left, Math.Min(valueY, zeroY), columnWidth, Math.Abs(zeroY - valueY));
                    drawingContext.DrawRectangle(fill, pen, bar);

                    if (column.DataLabels)
                    {
                        string text = column.LabelPoint != null
                            ? column.LabelPoint(new ChartPoint(y))
                            : y.ToString(CultureInfo.CurrentCulture);
                        DrawCenteredText(drawingContext, text, left + columnWidth / 2, bar.Top - labelHeight, pixelsPerDip);
                    }
                }
            }

            // Only the first X axis's labels are drawn. AxisY and LabelFormatter trigger a redraw
            // here but draw nothing. LiveCharts draws Y-axis labels formatted by LabelFormatter,
            // along with separators, tooltips and animations.
            if (AxisX != null && AxisX.Count > 0 && AxisX[0].Labels != null)
            {
                IList<string> labels = AxisX[0].Labels;
                for (int i = 0; i < count && i < labels.Count; i++)
                    DrawCenteredText(drawingContext, labels[i], (i + 0.5) * slotWidth, plotTop + plotHeight, pixelsPerDip);
            }
        }

        private void DrawCenteredText(DrawingContext drawingContext, string text, double centerX, double top, double pixelsPerDip)
        {
            if (string.IsNullOrEmpty(text))
                return;
            FormattedText formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize,
                Foreground ?? Brushes.Black, pixelsPerDip);
            drawingContext.DrawText(formatted, new Point(centerX - formatted.Width / 2, top));
        }
    }
}
