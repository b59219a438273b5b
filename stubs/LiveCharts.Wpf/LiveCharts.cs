// Stand-in for the LiveCharts.Wpf chart library that draws nothing: plain collections and point types.
using System;
using System.Collections.ObjectModel;

namespace LiveCharts
{
    public class SeriesCollection : ObservableCollection<Wpf.Series>
    {
        public SeriesCollection(object configuration)
        {
            Configuration = configuration;
        }

        /// <summary>The mapper that turns each value into chart coordinates.</summary>
        public object Configuration { get; }
    }

    public class ChartValues<T> : ObservableCollection<T>
    {
    }

    public class ChartPoint
    {
        public object Instance { get; set; }
        public double Y { get; set; }
    }

    public enum LegendLocation { Bottom }

    public enum BarLabelPosition { Top }

    /// <summary>No value is used by the program.</summary>
    public enum TooltipSelectionMode { }
}

namespace LiveCharts.Configurations
{
    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>()
        {
            return new CartesianMapper<T>();
        }
    }

    public class CartesianMapper<T>
    {
        public Func<T, int, double> XFn { get; private set; }
        public Func<T, double> YFn { get; private set; }

        public CartesianMapper<T> X(Func<T, int, double> fn)
        {
            XFn = fn;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> fn)
        {
            YFn = fn;
            return this;
        }
    }
}
