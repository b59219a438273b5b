/*
 * Holds state shared by the page's partial-class parts: loaded income and purchase lists, a chart
 * delay in milliseconds, reload-throttle values, a placeholder category label and per-user
 * dictionaries keyed by an integer. The constructor loads the XAML, then binds to ss.
 */
using Zaldevik.Classes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Zaldevik.Pages
{
    public partial class StatisticsPage : Page
    {
        private ObservableCollection<PurchaseClass> list_purchases;
        private ObservableCollection<InComesClass> list_incomes;
        private int Chart_TimeOut = 300;
        /// <summary>
        /// Null until the first completed load, which makes Page_Loaded load unconditionally.
        /// </summary>
        private DateTime? last_respawn = null;
        private int respawn_min = 5;
        private string UndefinedCategory = "<Не определено>";
        private Dictionary<User, Dictionary<int, double>> Incomes_Dictionary;
        private Dictionary<User, Dictionary<int, double>> Outgoes_Dictionary;

        public StatisticsPage()
        {
            InitializeComponent();

            DataContext = ss;
        }
    }
}
