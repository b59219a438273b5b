// Stand-in for the LiveCharts.Wpf chart library that draws nothing: the chart, its axes, series and tooltip types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    /// <summary>Keeps what it is given; has no template, so it draws nothing.</summary>
    public class CartesianChart : Control
    {
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register(nameof(Series), typeof(SeriesCollection), typeof(CartesianChart));
        public static readonly DependencyProperty DataTooltipProperty =
            DependencyProperty.Register(nameof(DataTooltip), typeof(UserControl), typeof(CartesianChart));

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        public UserControl DataTooltip
        {
            get { return (UserControl)GetValue(DataTooltipProperty); }
            set { SetValue(DataTooltipProperty, value); }
        }

        public LegendLocation LegendLocation { get; set; }
        /// <summary>
        /// Read-only here, so XAML can only add Axis elements to AxisX and AxisY. In LiveCharts.Wpf
        /// both are settable AxesCollection properties.
        /// </summary>
        public ObservableCollection<Axis> AxisX { get; } = new ObservableCollection<Axis>();
        public ObservableCollection<Axis> AxisY { get; } = new ObservableCollection<Axis>();
    }

    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty LabelFormatterProperty =
            DependencyProperty.Register(nameof(LabelFormatter), typeof(Func<double, string>), typeof(Axis));

        public Func<double, string> LabelFormatter
        {
            get { return (Func<double, string>)GetValue(LabelFormatterProperty); }
            set { SetValue(LabelFormatterProperty, value); }
        }

        public bool ShowLabels { get; set; } = true;
    }

    /// <summary>
    /// The series settings are plain properties here, so a XAML binding on any of them fails to
    /// load. In LiveCharts.Wpf they are dependency properties and can be bound.
    /// </summary>
    public abstract class Series : Control
    {
        public string Title { get; set; }
        public IList Values { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public bool DataLabels { get; set; }
        public Func<ChartPoint, string> LabelPoint { get; set; }
    }

    public class LineSeries : Series
    {
    }

    public class ColumnSeries : Series
    {
        public bool SharesPosition { get; set; }
        public BarLabelPosition LabelsPosition { get; set; }
    }

    public interface IChartTooltip : INotifyPropertyChanged
    {
        TooltipData Data { get; set; }
        TooltipSelectionMode? SelectionMode { get; set; }
    }

    /// <summary>The points a tooltip shows.</summary>
    public class TooltipData
    {
        public List<DataPointViewModel> Points { get; set; }
    }

    public class DataPointViewModel
    {
        public SeriesViewModel Series { get; set; }
        public ChartPoint ChartPoint { get; set; }
    }

    public class SeriesViewModel
    {
        public Brush Stroke { get; set; }
    }
}
