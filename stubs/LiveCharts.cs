// Stand-in for LiveCharts 0.9 (not served here): only the members RenviRio calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LiveCharts.Wpf;

namespace LiveCharts
{
    /// <summary>The series shown by one chart.</summary>
    public class SeriesCollection : ObservableCollection<ColumnSeries>
    {
    }

    /// <summary>The values of one series, whatever their numeric type.</summary>
    public interface IChartValues : IList
    {
    }

    /// <summary>The values of one series.</summary>
    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
        public ChartValues(IEnumerable<T> values) : base(values)
        {
        }
    }

    /// <summary>One value of a series, as handed to a label formatter.</summary>
    public class ChartPoint
    {
        internal ChartPoint(double y)
        {
            Y = y;
        }

        public double Y { get; private set; }
    }
}
