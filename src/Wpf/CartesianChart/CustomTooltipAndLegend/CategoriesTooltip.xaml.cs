/*
 * Provides a closable LiveCharts tooltip that lists category values. The control is its own
 * DataContext, so its XAML binds to Data, and a close button hides the popup that holds it.
 */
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
    /// Row data for one category: the raw Value plus a ShortValue text for display.
    /// </summary>
    public class CategoryViewModel
    {
        public Zaldevik.MyCategoryClass Category { get; set; }
        public double Value { get; set; }
        public string ShortValue { get; set; }
    }

    /// <summary>
    /// Логика взаимодействия для CategoriesTooltip.xaml
    /// </summary>
    public partial class CategoriesTooltip : UserControl, IChartTooltip, INotifyPropertyChanged
    {
        public CategoriesTooltip()
        {
            InitializeComponent();
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private TooltipData _data;

        /// <summary>
        /// Raises PropertyChanged on every assignment, even of the same instance, so the view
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

        /// <summary>
        /// The control must sit directly inside a Popup. For any other parent the as-cast gives
        /// null, and setting IsOpen throws.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            (Parent as Popup).IsOpen = false;
        }
    }
}
