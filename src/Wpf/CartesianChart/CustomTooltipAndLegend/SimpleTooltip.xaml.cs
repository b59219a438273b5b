/*
 * Provides a LiveCharts custom tooltip that shows a user's value for a month. The control is its
 * own DataContext, so its XAML binds to the Data the chart assigns.
 */
using Zaldevik;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using LiveCharts.Wpf;
using LiveCharts;

namespace Wpf.CartesianChart.CustomTooltipAndLegend
{
    /// <summary>
    /// Row data: a user, a month number and that user's value for the month.
    /// </summary>
    public class SimpleViewModel
    {
        public User user { get; set; }
        public int month { get; set; }
        public double value { get; set; }
    }

    /// <summary>
    /// Логика взаимодействия для SimpleTooltip.xaml
    /// </summary>
    public partial class SimpleTooltip : UserControl, IChartTooltip, INotifyPropertyChanged
    {
        public SimpleTooltip()
        {
            InitializeComponent();
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private TooltipData _data;

        /// <summary>
        /// Raises PropertyChanged on every assignment, even of the same instance, so the bound view
        /// refreshes whenever the chart sets it.
        /// </summary>
        public TooltipData Data
        {
            get { return _data; }
            set
            {
                _data = value;
                OnPropertyChanged("Data");
            }
        }

        public TooltipSelectionMode? SelectionMode { get; set; }

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
