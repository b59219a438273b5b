/*
 * Provides a LiveCharts custom tooltip for category values by month. The control is its own
 * DataContext, so its XAML binds to the Data the chart assigns.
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
    /// Row data that pairs a category with its value for one month number.
    /// </summary>
    public class CategoryMonthViewModel
    {
        public MyCategoryClass Category { get; set; }
        public double Value { get; set; }
        public int month { get; set; }
    }

    /// <summary>
    /// Логика взаимодействия для CategoriesMonthTooltip.xaml
    /// </summary>
    public partial class CategoriesMonthTooltip : UserControl, IChartTooltip, INotifyPropertyChanged
    {
        public CategoriesMonthTooltip()
        {
            InitializeComponent();
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private TooltipData _data;

        /// <summary>
        /// Raises PropertyChanged on every assignment, even of the same instance, so the view
        /// refreshes each time the chart sets it.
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

        /// <summary>
        /// A plain auto-property: changing it raises no notification.
        /// </summary>
        public TooltipSelectionMode? SelectionMode { get; set; }

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
