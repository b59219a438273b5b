/*
 * Builds the statistics charts from the page's list_incomes and list_purchases and stores the
 * results on the shared ss object. Income and expense lines are built per user and per month
 * number. The difference chart reuses Incomes_Dictionary and Outgoes_Dictionary, which only the
 * income and expense methods fill, so those two must run before it. The category charts group
 * purchase items by category, skip categories hidden in the visibility lists, and give items
 * without a category an unnamed category object with Id -1. Each method is synchronous and returns
 * a finished task.
 */
using Zaldevik.Classes;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zaldevik.Pages
{
    public partial class StatisticsPage
    {
        /// <summary>
        /// Метод для заполнения графика доходов
        /// </summary>
        /// <returns></returns>
        private Task Fill_Incomes_Chart()
        {
            // Without incomes, the chart is cleared by assigning null.
            if (list_incomes != null && list_incomes.Count() > 0)
            {
                // Points are placed by their month number on X and their value on Y.
                var customModel = Mappers.Xy<Wpf.CartesianChart.CustomTooltipAndLegend.SimpleViewModel>()
                        .X((value, index) => value.month)
                        .Y(value => value.value);

                // Incomes without a payer are dropped, and the rest become User → (month number →
                // summed sum) passed through ToFormatOfCurrency. Grouping uses only dt.Month, so
                // January of two years adds into one key 1. For example, one user's incomes of 100
                // and 50 in March give {3: 150}.
                var incomes_of_users = list_incomes
                    .Where(x => x.getwhopaid != null)
                    .GroupBy(x => x.getwhopaid)
                    .Select(x => new { User = x.Key, List = x.ToList().GroupBy(x2 => x2.dt.Month).Select(x2 => new { Month = x2.Key, Sum = x2.Sum(x3 => x3.sum) }).ToDictionary(t => t.Month, t => t.Sum.ToFormatOfCurrency()) }).ToDictionary(x => x.User, x => x.List);
                
                // Kept for Fill_Difference_Chart, which reads it later.
                this.Incomes_Dictionary = incomes_of_users;

                SeriesCollection series_incomes = new SeriesCollection(customModel);

                // One line per user that has a payer entry in the data.
                foreach (var incomes in incomes_of_users)
                {
                    LineSeries series = GetLinesSeriesChart(incomes.Key, incomes.Value);
                    if (series != null)
                    {
                        series_incomes.Add(series);
                    }
                }
                // A new SeriesCollection object is assigned, so bound charts refresh.
                ss.IncomesSeriesCollection = series_incomes;
            }
            else
            {
                ss.IncomesSeriesCollection = null;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Метод для заполнения графика расходов
        /// </summary>
        /// <returns></returns>
        private Task Fill_Outgoes_Chart()
        {
            // Without purchases, the expense chart is cleared.
            if (list_purchases != null && list_purchases.Count() > 0)
            {
                // Flattens every purchase into (month, user, share) rows from its
                // PartPurchaseOfUsers, then groups by user and month and sums the shares. For
                // example, a May purchase split 300 to one user and 200 to another gives {U1: {5:
                // 300}, U2: {5: 200}}.
                var outgoes_of_users = list_purchases.GroupBy(x => x.dt.Month).
                        SelectMany(x => x.SelectMany(y => y.PartPurchaseOfUsers, (parent, child) => new { Month = parent.dt.Month, Key = child.Key, Value = child.Value })).
                        GroupBy(x => x.Key).
                        ToDictionary(x => x.Key, x2 => x2.GroupBy(x3 => x3.Month).ToDictionary(y3 => y3.Key, y2 => y2.Sum(y => y.Value).ToFormatOfCurrency()));

                var customModel = Mappers.Xy<Wpf.CartesianChart.CustomTooltipAndLegend.SimpleViewModel>()
                        .X((value, index) => value.month)
                        .Y(value => value.value);

                // Read later by Fill_Difference_Chart.
                this.Outgoes_Dictionary = outgoes_of_users;

                SeriesCollection series_outgoes = new SeriesCollection(customModel);

                foreach (var outgoes in outgoes_of_users)
                {
                    LineSeries series = GetLinesSeriesChart(outgoes.Key, outgoes.Value);
                    if (series != null)
                    {
                        series_outgoes.Add(series);
                    }
                }
                ss.OutgoesSeriesCollection = series_outgoes;
            }
            else
            {
                ss.OutgoesSeriesCollection = null;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Метод для заполнения графика разницы доходов и расходов
        /// </summary>
        /// <returns></returns>
        private Task Fill_Difference_Chart()
        {
            // Needs both incomes and purchases, otherwise the chart is cleared. It also relies on
            // the dictionaries left by the two methods above, and draws nothing when either is
            // empty.
            if (list_purchases != null && list_purchases.Count() > 0 && list_incomes != null && list_incomes.Count() > 0)
            {
                var customModel = Mappers.Xy<Wpf.CartesianChart.CustomTooltipAndLegend.SimpleViewModel>()
                        .X((value, index) => value.month)
                        .Y(value => value.value);

                SeriesCollection series = new SeriesCollection(customModel);

                if (Incomes_Dictionary != null && Incomes_Dictionary.Count() > 0 && Outgoes_Dictionary != null && Outgoes_Dictionary.Count() > 0)
                {
                    // User → (month number → difference).
                    var delta_dictionary = new Dictionary<User, Dictionary<int, double>>();

                    // Pairs each income user with the matching expense user by ==. A user found in
                    // only one dictionary gets no column series.
                    foreach (var incomes_user in Incomes_Dictionary)
                    {
                        foreach (var outgoes_user in Outgoes_Dictionary)
                        {
                            if (incomes_user.Key == outgoes_user.Key)
                            {
                                var delta_months = new Dictionary<int, double>();

                                foreach (var income_month in incomes_user.Value)
                                {
                                    foreach (var outgoes_month in outgoes_user.Value)
                                    {
                                        if (income_month.Key == outgoes_month.Key)
                                        {
                                            // A month with both gives incomes minus expenses, so
                                            // 1000 in and 400 out in June gives {6: 600} after
                                            // ToFormatOfCurrency.
                                            delta_months.Add(income_month.Key, Extensions.ToFormatOfCurrency(income_month.Value - outgoes_month.Value));
                                        }
                                    }
                                }
                                //a month with only incomes or only expenses
                                foreach (var income_month in incomes_user.Value.Where(x => !outgoes_user.Value.ContainsKey(x.Key)))
                                {
                                    // Incomes alone keep their sign, and expenses alone become
                                    // negative, so 400 out with no income gives -400. Each month
                                    // lands in exactly one of the three branches, so Add never
                                    // meets a duplicate key.
                                    delta_months.Add(income_month.Key, income_month.Value);
                                }
                                foreach (var outgoes_month in outgoes_user.Value.Where(x => !incomes_user.Value.ContainsKey(x.Key)))
                                {
                                    delta_months.Add(outgoes_month.Key, -outgoes_month.Value);
                                }

                                delta_dictionary.Add(incomes_user.Key, delta_months);
                            }
                        }
                    }

                    foreach (var delta in delta_dictionary)
                    {
                        // One column series per user that has both incomes and expenses.
                        ColumnSeries s = GetColumnSeriesChart(delta.Key, delta.Value);
                        if (s != null)
                        {
                            series.Add(s);
                        }
                    }
                }

                ss.DeltaSeriesCollection = series;
            }
            else
            {
                ss.DeltaSeriesCollection = null;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Возвращает элемент для графика линии
        /// </summary>
        /// <returns></returns>
        private LineSeries GetLinesSeriesChart(User who, Dictionary<int, double> list)
        {
            // Fixed month axis 1 to 12, so months absent from the dictionary still get a point.
            List<int> listMonths = new List<int>();
            for (int i = 1; i <= 12; i++)
            {
                listMonths.Add(i);
            }

            // Each point carries the user, value and month; the mapper reads month and value.
            var values = new ChartValues<Wpf.CartesianChart.CustomTooltipAndLegend.SimpleViewModel>();
            foreach (int month in listMonths)
            {
                // Dictionary keys are unique, so this is either the month's value or 0 when the
                // month is missing.
                double month_sum = list
                    .Where(x => x.Key == month)
                    .Sum(x => x.Value);

                values.Add(new Wpf.CartesianChart.CustomTooltipAndLegend.SimpleViewModel()
                {
                    user = who,
                    value = month_sum,
                    month = month,
                });
            }

            // Users without a colour are drawn in gray. The fill is the same colour at 30 %
            // opacity.
            var brush = new System.Windows.Media.SolidColorBrush(who.Color ?? System.Windows.Media.Colors.Gray);
            brush.Opacity = 0.3;
            LineSeries series = new LineSeries()
            {
                Title = who.Name,
                Values = values,
                Fill = brush,

            };
            // The stroke is a separate brush at full opacity.
            series.Stroke = new System.Windows.Media.SolidColorBrush(who.Color ?? System.Windows.Media.Colors.Gray);

            return series;
        }

        /// <summary>
        /// Возвращает элемент для графика столбцов
        /// </summary>
        /// <returns></returns>
        private ColumnSeries GetColumnSeriesChart(User who, Dictionary<int, double> list)
        {
            // Same 12-month layout as GetLinesSeriesChart, so a missing month gives a zero-height
            // column.
            List<int> listMonths = new List<int>();
            for (int i = 1; i <= 12; i++)
            {
                listMonths.Add(i);
            }


            var values = new ChartValues<Wpf.CartesianChart.CustomTooltipAndLegend.SimpleViewModel>();
            foreach (int month in listMonths)
            {
                double month_sum = list
                    .Where(x => x.Key == month)
                    .Sum(x => x.Value);
                values.Add(new Wpf.CartesianChart.CustomTooltipAndLegend.SimpleViewModel()
                {
                    user = who,
                    value = month_sum,
                    month = month,
                });
            }

            var brush = new System.Windows.Media.SolidColorBrush(who.Color ?? System.Windows.Media.Colors.Gray);
            brush.Opacity = 0.5;
            ColumnSeries series = new ColumnSeries()
            {
                Title = who.Name,
                Values = values,
                Fill = brush,
            };
            series.Stroke = new System.Windows.Media.SolidColorBrush(who.Color ?? System.Windows.Media.Colors.Gray);
            // With SharesPosition false, the column does not share its month slot with other
            // users' columns, so they are drawn over one another.
            series.SharesPosition = false;

            return series;
        }


        /// <summary>
        /// Метод для получения графика по категориям
        /// </summary>
        private Task Fill_OutGo_Categories_Graphic()
        {
            // With no purchases, the method returns without changing ss.
            if (list_purchases != null && list_purchases.Count() > 0)
            {
                // Sums item sums per category over all purchases, orders the largest first and
                // builds a short label. Above 1000 the value is shown in thousands, so 2540 gives
                // 3K, while 800 stays 800.
                var listResultCategories = list_purchases
                    .SelectMany(x => x.items)
                    .GroupBy(x => x.category)
                    .Select(x => new { category = x.Key, sum = Extensions.ToFormatOfCurrency(x.Sum(y => y.sum)) }).
                    OrderByDescending(x => x.sum).
                    Select(x => new Wpf.CartesianChart.CustomTooltipAndLegend.CategoryViewModel()
                    {
                        Category = x.category,
                        ShortValue = x.sum > 1000 ? Math.Round(x.sum / 1000, 0) + "K" : x.sum.ToString(),
                        Value = x.sum,
                    }).
                    ToList();
                
                // Each category becomes its own series with a single point at index 0.
                // SharesPosition true places those columns side by side in that one slot, in the
                // sorted order.
                var customModel = Mappers.Xy<Wpf.CartesianChart.CustomTooltipAndLegend.CategoryViewModel>()
                .X((value, index) => index)
                .Y(value => value.Value);

                // One collection for the whole chart, holding a series per shown category.
                SeriesCollection series = new SeriesCollection(customModel);

                foreach (var item in listResultCategories)
                {
                    // Items without a category get an unnamed MyCategoryClass with Id -1, a fixed
                    // colour and the UndefinedCategory name. Id -1 also selects a different stroke
                    // further down.
                    var cat = item.Category ?? new MyCategoryClass()
                    {
                        Color = ((System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#18191d")).Color,
                        Id = -1,
                        Name = UndefinedCategory,
                    };

                    var cat_key_value = false;
                    // A category is hidden when the visibility list has an entry with that
                    // category as Key and Value false; a category with no entry is shown. The
                    // match uses the item's own category, so the uncategorised group matches an
                    // entry whose Key is null.
                    foreach (var kvp_delta in ss.CategoriesChartCollection)
                    {
                        if (kvp_delta.Key == item.Category && !kvp_delta.Value)
                        {
                            cat_key_value = true;
                            break;
                        }
                    }

                    if (!cat_key_value)
                    {
                        // Two brushes from the same colour: the fill at half opacity and the
                        // stroke at full.
                        System.Windows.Media.Brush brush_fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(cat.Color.ToString());
                        brush_fill.Opacity = 0.5;

                        System.Windows.Media.Brush brush_default = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(cat.Color.ToString());

                        // Labels above the columns use the same thousands shortening as
                        // ShortValue.
                        series.Add(new ColumnSeries()
                        {
                            Title = cat.Name,
                            DataLabels = true,
                            Fill = brush_fill,
                            StrokeThickness = 2,
                            Stroke = cat.Id == -1 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#25dbca") : brush_default,
                            Foreground = System.Windows.Media.Brushes.White,
                            FontSize = 12,
                            SharesPosition = true,
                            LabelsPosition = BarLabelPosition.Top,
                            LabelPoint = point =>
                            point.Y > 1000 ? (Math.Round(point.Y / 1000, 0) +"K") : point.Y.ToString(),
                            Values = new ChartValues<Wpf.CartesianChart.CustomTooltipAndLegend.CategoryViewModel>()
                            {
                                new Wpf.CartesianChart.CustomTooltipAndLegend.CategoryViewModel()
                                {
                                    // The point keeps the resolved category, so the uncategorised
                                    // group shows its UndefinedCategory name.
                                    Category = cat,
                                    Value = item.Value,
                                    ShortValue = item.ShortValue,
                                }
                            }
                        });
                    }
                }
                ss.OutgoesCategoriesSeriesCollection = series;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Метод для получения графика по всем категориям в разрезе месяца
        /// </summary>
        /// <returns></returns>
        private Task Fill_OutGo_EveryMonth_Categories_Graphic()
        {
            if (list_purchases != null && list_purchases.Count() > 0)
            {
                // Here X is each point's month number, not a position, so each category line spans
                // months 1 to 12.
                var customModel = Mappers.Xy<Wpf.CartesianChart.CustomTooltipAndLegend.CategoryMonthViewModel>()
                .X((value, index) => value.month)
                .Y(value => value.Value);

                // Groups items by category and, inside each, by the month number of the item's own
                // dt.
                var categories_by_month = list_purchases.
                    SelectMany(x => x.items).
                    GroupBy(x => x.category).
                    Select(x => new { category = x.Key, list = x.GroupBy(d => d.dt.Month) });

                SeriesCollection series = new SeriesCollection(customModel);

                // Every category line gets a point for each month 1 to 12, zero where it had no
                // items.
                List<int> listMonths = new List<int>();
                for (int i = 1; i <= 12; i++)
                {
                    listMonths.Add(i);
                }

                foreach (var item in categories_by_month)
                {
                    // Same unnamed Id -1 category as in the chart above, for items without one.
                    var cat = item.category ?? new MyCategoryClass()
                    {
                        Color = ((System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#18191d")).Color,
                        Id = -1,
                        Name = UndefinedCategory,
                    };

                    var cat_key_value = false;
                    foreach (var kvp_delta in ss.CategoriesChartCollection)
                    {
                        if (kvp_delta.Key == item.category && !kvp_delta.Value)
                        {
                            cat_key_value = true;
                            break;
                        }
                    }

                    if (!cat_key_value)
                    {
                        ChartValues<Wpf.CartesianChart.CustomTooltipAndLegend.CategoryMonthViewModel> list_valueMonth = new ChartValues<Wpf.CartesianChart.CustomTooltipAndLegend.CategoryMonthViewModel>();
                        foreach (var month in listMonths)
                        {
                            // Sums the category's items in that month, or 0 for a month without
                            // items. For example, items of 120 and 80 in April give 200 at month
                            // 4.
                            double value_one = item.list.
                                Where(x => x.Key == month).
                                Select(x => x.Sum(d => d.sum)).
                                Sum().
                                ToFormatOfCurrency();

                            list_valueMonth.Add(new Wpf.CartesianChart.CustomTooltipAndLegend.CategoryMonthViewModel()
                            {
                                month = month,
                                Category = cat,
                                Value = value_one,
                            });
                        }

                        // The colour string goes through BrushConverter to build a brush of the
                        // category's colour.
                        var brs = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(cat.Color.ToString()); 
                        brs.Opacity = 0.5;
                        // Only the uncategorised line gets a half-opaque fill; other categories
                        // are drawn as lines with a transparent fill.
                        series.Add(new LineSeries()
                        {
                            Title = cat.Name,
                            Values = list_valueMonth,
                            Fill = cat.Id == -1 ? brs : System.Windows.Media.Brushes.Transparent,
                            Stroke = cat.Id == -1 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#25dbca") : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(cat.Color.ToString()),
                        });
                    }
                }
                ss.OutgoesCategoriesEveryMonthSeriesCollection = series;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Метод для получения графика по всем категориям в разрезе пользователя
        /// </summary>
        /// <returns></returns>
        private Task Fill_OutGo_Categories_Graphic_EachUser()
        {
            // Without a user list, the method returns before touching ss.
            if (MySettings.Settings.Users == null)
            {
                return Task.CompletedTask;
            }
            var series_result = new Dictionary<User, SeriesCollection>();
            
            foreach (var user in MySettings.Settings.Users)
            {
                // With no purchases, no entry is added for the user, so the assigned dictionary
                // can be empty.
                if (list_purchases != null && list_purchases.Count() > 0)
                {
                    // Same as the all-users category chart, but each item counts only this user's
                    // share from its PartPurchaseOfUsers. Every item needs an entry for every
                    // listed user, since First throws when none matches. For example, an item of
                    // 500 split 300/200 adds 300 to the first user's category.
                    var listResultCategories = list_purchases
                    .SelectMany(x => x.items)
                    .GroupBy(x => x.category)
                    .Select(x => new { category = x.Key, sum = Extensions.ToFormatOfCurrency(x.Sum(y => y.PartPurchaseOfUsers.First(u => u.Key == user).Value)) }).
                    OrderByDescending(x => x.sum).
                    Select(x => new Wpf.CartesianChart.CustomTooltipAndLegend.CategoryViewModel()
                    {
                        Category = x.category,
                        ShortValue = x.sum > 1000 ? Math.Round(x.sum / 1000, 0) + "K" : x.sum.ToString(),
                        Value = x.sum,
                    }).
                    ToList();

                    // Each per-user collection gets its own mapper and series, so charts of
                    // different users share no objects.
                    var customModel = Mappers.Xy<Wpf.CartesianChart.CustomTooltipAndLegend.CategoryViewModel>()
                    .X((value, index) => index)
                    .Y(value => value.Value);

                    SeriesCollection series = new SeriesCollection(customModel);

                    foreach (var item in listResultCategories)
                    {
                        var cat = item.Category ?? new MyCategoryClass()
                        {
                            Color = ((System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#18191d")).Color,
                            Id = -1,
                            Name = UndefinedCategory,
                        };

                        var cat_key_value = false;
                        // Per-user charts read their own visibility list,
                        // CategoriesChartCollection_EachUser, which applies to all users alike.
                        foreach (var kvp_delta in ss.CategoriesChartCollection_EachUser)
                        {
                            if (kvp_delta.Key == item.Category && !kvp_delta.Value)
                            {
                                cat_key_value = true;
                                break;
                            }
                        }

                        if (!cat_key_value)
                        {
                            System.Windows.Media.Brush brush_fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(cat.Color.ToString());
                            brush_fill.Opacity = 0.5;

                            System.Windows.Media.Brush brush_default = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(cat.Color.ToString());

                            // Columns follow the same look as the all-users chart: half-opaque
                            // fill, a stroke of 2, and labels at the top shortened to thousands.
                            series.Add(new ColumnSeries()
                            {
                                Title = cat.Name,
                                DataLabels = true,
                                Fill = brush_fill,
                                StrokeThickness = 2,
                                Stroke = cat.Id == -1 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#25dbca") : brush_default,
                                Foreground = System.Windows.Media.Brushes.White,
                                FontSize = 12,
                                SharesPosition = true,
                                LabelsPosition = BarLabelPosition.Top,
                                LabelPoint = point =>
                                point.Y > 1000 ? (Math.Round(point.Y / 1000, 0) + "K") : point.Y.ToString(),
                                Values = new ChartValues<Wpf.CartesianChart.CustomTooltipAndLegend.CategoryViewModel>()
                            {
                                new Wpf.CartesianChart.CustomTooltipAndLegend.CategoryViewModel()
                                {
                                    Category = cat,
                                    Value = item.Value,
                                    ShortValue = item.ShortValue,
                                }
                                }
                            });
                        }
                    }

                    // Keyed by the User object from the settings list.
                    series_result.Add(user, series);
                }
            }


            // Assigned even when empty, replacing whatever the previous run left.
            ss.OutgoesCategoriesSeriesCollection_EachUser = series_result;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Метод для получения графика по всем категориям в разрезе месяца в разрезе пользователя
        /// </summary>
        /// <returns></returns>
        private Task Fill_OutGo_EveryMonth_Categories_Graphic_EveryUser()
        {
            if (MySettings.Settings.Users == null)
            {
                return Task.CompletedTask;
            }
            var series_result = new Dictionary<User, SeriesCollection>();
            
            foreach (var user in MySettings.Settings.Users)
            {
                if (list_purchases != null && list_purchases.Count() > 0)
                {
                    var customModel = Mappers.Xy<Wpf.CartesianChart.CustomTooltipAndLegend.CategoryMonthViewModel>()
                    .X((value, index) => value.month)
                    .Y(value => value.Value);

                    // The category and month grouping is rebuilt for each user; only the summed
                    // value below depends on the user.
                    var categories_by_month = list_purchases.
                        SelectMany(x => x.items).
                        GroupBy(x => x.category).
                        Select(x => new { category = x.Key, list = x.GroupBy(d => d.dt.Month) });

                    SeriesCollection series = new SeriesCollection(customModel);

                    List<int> listMonths = new List<int>();
                    for (int i = 1; i <= 12; i++)
                    {
                        listMonths.Add(i);
                    }

                    foreach (var item in categories_by_month)
                    {
                        var cat = item.category ?? new MyCategoryClass()
                        {
                            Color = ((System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#18191d")).Color,
                            Id = -1,
                            Name = UndefinedCategory,
                        };

                        bool cat_key_value = false;
                        foreach (var kvp_delta in ss.CategoriesChartCollection_EachUser)
                        {
                            if (kvp_delta.Key == item.category && !kvp_delta.Value)
                            {
                                cat_key_value = true;
                                break;
                            }
                        }

                        if (!cat_key_value)
                        {
                            ChartValues<Wpf.CartesianChart.CustomTooltipAndLegend.CategoryMonthViewModel> list_valueMonth = new ChartValues<Wpf.CartesianChart.CustomTooltipAndLegend.CategoryMonthViewModel>();
                            foreach (var month in listMonths)
                            {
                                // Sums this user's shares of the category's items in that month,
                                // with the same need for a matching PartPurchaseOfUsers entry on
                                // every item.
                                double value_one = item.list.
                                Where(x => x.Key == month).
                                Select(x => x.Sum(d => d.PartPurchaseOfUsers.First(u => u.Key == user).Value)).
                                Sum().
                                ToFormatOfCurrency();

                                list_valueMonth.Add(new Wpf.CartesianChart.CustomTooltipAndLegend.CategoryMonthViewModel()
                                {
                                    month = month,
                                    Category = cat,
                                    Value = value_one,
                                });
                            }

                            // Uncategorised lines are filled at half opacity; the rest stay as
                            // plain lines.
                            var brs = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(cat.Color.ToString());
                            brs.Opacity = 0.5;
                            series.Add(new LineSeries()
                            {
                                Title = cat.Name,
                                Values = list_valueMonth,
                                Fill = cat.Id == -1 ? brs : System.Windows.Media.Brushes.Transparent,
                                Stroke = cat.Id == -1 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#25dbca") : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(cat.Color.ToString()),
                            });
                        }
                    }
                    series_result.Add(user, series);
                }
            }
            
            // Replaces the whole dictionary, which raises PropertyChanged because it is a new
            // object.
            ss.OutgoesCategoriesEveryMonthSeriesCollection_EachUser = series_result;

            return Task.CompletedTask;
        }
    }
}
