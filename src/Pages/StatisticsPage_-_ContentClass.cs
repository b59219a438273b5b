/*
 * Holds the statistics page's chart data in one static ContentClass used for data binding and
 * assigned by the chart-filling methods. Each property pairs a public accessor with a private
 * backing auto-property, and raises PropertyChanged only when a different object is assigned. For
 * dictionaries, series collections and observable collections that comparison is by reference, so
 * adding to or editing the current instance raises nothing. The filling methods build new objects
 * and assign them so the charts redraw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zaldevik.Pages
{
    public partial class StatisticsPage
    {
        /// <summary>
        /// Shared by every StatisticsPage instance. The fill methods write here, and their category
        /// filters read CategoriesChartCollection and CategoriesChartCollection_EachUser from here.
        /// </summary>
        public static ContentClass ss = new ContentClass();

        public class ContentClass : INotifyPropertyChanged
        {
            public DateTime dateTime
            {
                get
                {
                    return _dateTime;
                }
                set
                {
                    // DateTime compares by value, so assigning the same moment again raises
                    // nothing.
                    if (value != _dateTime)
                    {
                        _dateTime = value;
                        NotifyPropertyChanged("dateTime");
                    }
                }
            }
            /// <summary>
            /// Starts at the moment the class is first created, time of day included.
            /// </summary>
            private DateTime _dateTime = DateTime.Now;

            /// <summary>
            /// Per-user totals; starts null until assigned.
            /// </summary>
            public Dictionary<User, double> IncomesOfUsersDigits
            {
                get
                {
                    return _IncomesOfUsersDigits;
                }
                set
                {
                    // Reference comparison: a freshly built dictionary with the same contents
                    // still raises PropertyChanged.
                    if (value != _IncomesOfUsersDigits)
                    {
                        _IncomesOfUsersDigits = value;
                        NotifyPropertyChanged(nameof(IncomesOfUsersDigits));
                    }
                }
            }
            /// <summary>
            /// The backing members are private auto-properties rather than fields, and inside this
            /// class only the public setters assign them.
            /// </summary>
            Dictionary<User, double> _IncomesOfUsersDigits { get; set; }

            public Dictionary<User, double> OutGoesOfUsersDigits
            {
                get
                {
                    return _OutGoOfUsersDigits;
                }
                set
                {
                    if (value != _OutGoOfUsersDigits)
                    {
                        _OutGoOfUsersDigits = value;
                        NotifyPropertyChanged(nameof(OutGoesOfUsersDigits));
                    }
                }
            }
            Dictionary<User, double> _OutGoOfUsersDigits { get; set; }

            /// <summary>
            /// Like the income and expense totals, this is keyed by User and is null until
            /// assigned.
            /// </summary>
            public Dictionary<User, double> DeltaOfUsersDigits
            {
                get
                {
                    return _DeltaOfUsersDigits;
                }
                set
                {
                    if (value != _DeltaOfUsersDigits)
                    {
                        _DeltaOfUsersDigits = value;
                        NotifyPropertyChanged(nameof(DeltaOfUsersDigits));
                    }
                }
            }
            Dictionary<User, double> _DeltaOfUsersDigits { get; set; }

            /// <summary>
            /// Set by Fill_Incomes_Chart, which assigns null when there are no incomes.
            /// </summary>
            public LiveCharts.SeriesCollection IncomesSeriesCollection
            {
                get
                {
                    return _IncomesSeriesCollection;
                }
                set
                {
                    if (value != _IncomesSeriesCollection)
                    {
                        _IncomesSeriesCollection = value;
                        NotifyPropertyChanged(nameof(IncomesSeriesCollection));
                    }
                }
            }
            LiveCharts.SeriesCollection _IncomesSeriesCollection { get; set; }

            /// <summary>
            /// Set by Fill_Outgoes_Chart; null when there are no purchases.
            /// </summary>
            public LiveCharts.SeriesCollection OutgoesSeriesCollection
            {
                get
                {
                    return _OutgoesSeriesCollection;
                }
                set
                {
                    if (value != _OutgoesSeriesCollection)
                    {
                        _OutgoesSeriesCollection = value;
                        NotifyPropertyChanged(nameof(OutgoesSeriesCollection));
                    }
                }
            }
            LiveCharts.SeriesCollection _OutgoesSeriesCollection { get; set; }

            /// <summary>
            /// Set by Fill_Difference_Chart. It is null unless both incomes and purchases exist,
            /// and it is an empty collection when no user has both.
            /// </summary>
            public LiveCharts.SeriesCollection DeltaSeriesCollection
            {
                get
                {
                    return _DeltaSeriesCollection;
                }
                set
                {
                    if (value != _DeltaSeriesCollection)
                    {
                        _DeltaSeriesCollection = value;
                        NotifyPropertyChanged(nameof(DeltaSeriesCollection));
                    }
                }
            }
            LiveCharts.SeriesCollection _DeltaSeriesCollection { get; set; }

            /// <summary>
            /// Set by Fill_OutGo_Categories_Graphic, with one column series per shown category.
            /// </summary>
            public LiveCharts.SeriesCollection OutgoesCategoriesSeriesCollection
            {
                get
                {
                    return _OutgoesCategoriesSeriesCollection;
                }
                set
                {
                    if (value != _OutgoesCategoriesSeriesCollection)
                    {
                        _OutgoesCategoriesSeriesCollection = value;
                        NotifyPropertyChanged(nameof(OutgoesCategoriesSeriesCollection));
                    }
                }
            }
            LiveCharts.SeriesCollection _OutgoesCategoriesSeriesCollection { get; set; }

            /// <summary>
            /// Set by Fill_OutGo_EveryMonth_Categories_Graphic, with one line per shown category
            /// across months 1 to 12.
            /// </summary>
            public LiveCharts.SeriesCollection OutgoesCategoriesEveryMonthSeriesCollection
            {
                get
                {
                    return _OutgoesCategoriesEveryMonthSeriesCollection;
                }
                set
                {
                    if (value != _OutgoesCategoriesEveryMonthSeriesCollection)
                    {
                        _OutgoesCategoriesEveryMonthSeriesCollection = value;
                        NotifyPropertyChanged(nameof(OutgoesCategoriesEveryMonthSeriesCollection));
                    }
                }
            }
            LiveCharts.SeriesCollection _OutgoesCategoriesEveryMonthSeriesCollection { get; set; }

            /// <summary>
            /// Category visibility list read by the two all-users category charts. An entry whose
            /// Value is false hides the category matching its Key. Starts null.
            /// </summary>
            public ObservableCollection<CategoriesChartClass> CategoriesChartCollection
            {
                get
                {
                    return _CategoriesChartCollection;
                }
                set
                {
                    if (value != _CategoriesChartCollection)
                    {
                        _CategoriesChartCollection = value;
                        NotifyPropertyChanged(nameof(CategoriesChartCollection));
                    }
                }
            }
            ObservableCollection<CategoriesChartClass> _CategoriesChartCollection { get; set; }

            /// <summary>
            /// One series collection per user, built by Fill_OutGo_Categories_Graphic_EachUser;
            /// users are absent when there are no purchases.
            /// </summary>
            public Dictionary<User, LiveCharts.SeriesCollection> OutgoesCategoriesSeriesCollection_EachUser
            {
                get
                {
                    return _OutgoesCategoriesSeriesCollection_EachUser;
                }
                set
                {
                    if (value != _OutgoesCategoriesSeriesCollection_EachUser)
                    {
                        _OutgoesCategoriesSeriesCollection_EachUser = value;
                        NotifyPropertyChanged(nameof(OutgoesCategoriesSeriesCollection_EachUser));
                    }
                }
            }
            Dictionary<User, LiveCharts.SeriesCollection> _OutgoesCategoriesSeriesCollection_EachUser { get; set; }

            /// <summary>
            /// Per-user monthly category lines from
            /// Fill_OutGo_EveryMonth_Categories_Graphic_EveryUser.
            /// </summary>
            public Dictionary<User, LiveCharts.SeriesCollection> OutgoesCategoriesEveryMonthSeriesCollection_EachUser
            {
                get
                {
                    return _OutgoesCategoriesEveryMonthSeriesCollection_EachUser;
                }
                set
                {
                    if (value != _OutgoesCategoriesEveryMonthSeriesCollection_EachUser)
                    {
                        _OutgoesCategoriesEveryMonthSeriesCollection_EachUser = value;
                        NotifyPropertyChanged(nameof(OutgoesCategoriesEveryMonthSeriesCollection_EachUser));
                    }
                }
            }
            Dictionary<User, LiveCharts.SeriesCollection> _OutgoesCategoriesEveryMonthSeriesCollection_EachUser { get; set; }

            /// <summary>
            /// Visibility list for the per-user category charts, with the same rule as
            /// CategoriesChartCollection.
            /// </summary>
            public ObservableCollection<CategoriesChartClass> CategoriesChartCollection_EachUser
            {
                get
                {
                    return _CategoriesChartCollection_EachUser;
                }
                set
                {
                    if (value != _CategoriesChartCollection_EachUser)
                    {
                        _CategoriesChartCollection_EachUser = value;
                        NotifyPropertyChanged(nameof(CategoriesChartCollection_EachUser));
                    }
                }
            }
            /// <summary>
            /// Starts as an empty collection, so the per-user charts find nothing hidden until
            /// entries are added.
            /// </summary>
            ObservableCollection<CategoriesChartClass> _CategoriesChartCollection_EachUser { get; set; } = new ObservableCollection<CategoriesChartClass>();

            /// <summary>
            /// Keys are object arrays, which compare by reference, so a lookup needs the very array
            /// instance used as the key, not one with equal elements.
            /// </summary>
            public Dictionary<object[], Dictionary<string, double>> IncomesOfUsersDigitsGroupped
            {
                get
                {
                    return _IncomesOfUsersDigitsGroupped;
                }
                set
                {
                    if (value != _IncomesOfUsersDigitsGroupped)
                    {
                        _IncomesOfUsersDigitsGroupped = value;
                        NotifyPropertyChanged(nameof(IncomesOfUsersDigitsGroupped));
                    }
                }
            }
            Dictionary<object[], Dictionary<string, double>> _IncomesOfUsersDigitsGroupped { get; set; }

            /// <summary>
            /// Starts null until assigned.
            /// </summary>
            public Dictionary<User, double> AverageIncomesOfUsers
            {
                get
                {
                    return _AverageIncomesOfUsers;
                }
                set
                {
                    if (value != _AverageIncomesOfUsers)
                    {
                        _AverageIncomesOfUsers = value;
                        NotifyPropertyChanged(nameof(AverageIncomesOfUsers));
                    }
                }
            }
            Dictionary<User, double> _AverageIncomesOfUsers { get; set; }

            //форматы
            public Func<double, string> LabelFormatter_Y
            {
                get
                {
                    // With no formatter assigned, Y values use the current culture's currency
                    // format with two decimals, so 1234.5 shows two decimal places and the
                    // culture's currency sign.
                    return _LabelFormatter_Y ?? ((value) => value.ToString("C2"));
                }
                set
                {
                    // Assigning the same delegate raises nothing. The getter's fallback is created
                    // anew on each read.
                    if (value != _LabelFormatter_Y)
                    {
                        _LabelFormatter_Y = value;
                        NotifyPropertyChanged(nameof(LabelFormatter_Y));
                    }
                }
            }
            Func<double, string> _LabelFormatter_Y { get; set; }
            public Func<double, string> LabelFormatter_X
            {
                get
                {
                    // With no formatter assigned, X values (the month numbers 1 to 12 set by the
                    // chart mappers) go through ReturnFromIntToMonthName.
                    return _LabelFormatter_X ?? ((value) => value.ReturnFromIntToMonthName());
                }
                set
                {
                    if (value != _LabelFormatter_X)
                    {
                        _LabelFormatter_X = value;
                        // A changed formatter raises PropertyChanged so that bound axes can pick
                        // it up.
                        NotifyPropertyChanged(nameof(LabelFormatter_X));
                    }
                }
            }
            Func<double, string> _LabelFormatter_X { get; set; }

            /// <summary>
            /// Событие
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Метод для обновления данных
            /// </summary>
            /// <param name="propertyName"></param>
            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
