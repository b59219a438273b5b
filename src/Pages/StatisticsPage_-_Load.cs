/*
 * Load refreshes the statistics page in a fixed order. It first checks that at least one user
 * exists and shows the loading image. It then clears the previous values, fills the summary digits
 * and loads this period's purchases and incomes into fields. After that it fills each chart in
 * turn, pausing Chart_TimeOut between steps. Per-user category charts are built only when there
 * are two or more users. The image is hidden after the last step.
 */
using Zaldevik.Classes;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Zaldevik.Pages
{
    public partial class StatisticsPage
    {
        /// <summary>
        /// Общий метод инициализации
        /// </summary>
        /// <returns></returns>
        private async Task Load()
        {
            // The null check comes first, so Count() is never called on a null list; with no users
            // the else branch only shows a dialog and leaves earlier values on screen.
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
            {
                AnimatedLoadedImage.Visibility = Visibility.Visible;

                await Task.Delay(100);

                //очищаем все предыдущие отображения
                ClearValues();

                // This runs before list_purchases and list_incomes are reassigned below, so
                // anything it reads from those fields is what an earlier call left there.
                await Fill_Stat_Digits();

                await Task.Delay(Chart_TimeOut);

                // Both lists are fetched for ss.dateTime with PeriodDate.Год and awaited one after
                // the other, so every fill method from here on sees the same pair of lists.
                list_purchases = await DB.GetPurchases(ss.dateTime, PeriodDate.Год);
                list_incomes = await DB.GetInComes(ss.dateTime, PeriodDate.Год);
                
                await Fill_Incomes_Groupped_Digits();

                await Task.Delay(Chart_TimeOut);

                await Fill_Incomes_Average();

                await Task.Delay(Chart_TimeOut);

                await Fill_Incomes_Chart();

                await Task.Delay(Chart_TimeOut);

                await Fill_Outgoes_Chart();

                await Task.Delay(Chart_TimeOut);

                await Fill_Difference_Chart();

                await Task.Delay(Chart_TimeOut);

                // A new collection with every category checked (Value = true) replaces the old one
                // instead of changing it in place, so earlier unchecked choices are reset before
                // the category graphics are drawn.
                var list = new System.Collections.ObjectModel.ObservableCollection<CategoriesChartClass>();
                foreach (var item in MyCategories.Categories)
                {
                    list.Add(new CategoriesChartClass()
                    {
                        Value = true,
                        Key = item,
                    });
                }
                ss.CategoriesChartCollection = list;

                //все категории
                await Fill_OutGo_Categories_Graphic();

                await Task.Delay(Chart_TimeOut);

                await Fill_OutGo_EveryMonth_Categories_Graphic();

                //По пользователям
                if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 1)
                {
                    // This is a separate collection from the overall one, so checking or
                    // unchecking categories in one does not affect the other.
                    var list_EachUser = new System.Collections.ObjectModel.ObservableCollection<CategoriesChartClass>();
                    foreach (var item in MyCategories.Categories)
                    {
                        list_EachUser.Add(new CategoriesChartClass()
                        {
                            Value = true,
                            Key = item,
                        });
                    }
                    ss.CategoriesChartCollection_EachUser = list_EachUser;

                    await Task.Delay(Chart_TimeOut);

                    await Fill_OutGo_Categories_Graphic_EachUser();

                    await Task.Delay(Chart_TimeOut);

                    await Fill_OutGo_EveryMonth_Categories_Graphic_EveryUser();
                }

                AnimatedLoadedImage.Visibility = Visibility.Collapsed;
            }
            else
            {
                MyDialog.Show(DispatcherControls.EmptyUsersMessageText, MyDialogWindow.TypeMyDialog.OK);
            }
        }
        
        /// <summary>
        /// Метод по очистке значений
        /// </summary>
        private void ClearValues()
        {
            // Each displayed value is set to null so nothing from the previous load stays visible
            // while the new values are filled. The category collections are not reset here,
            // because Load replaces them with new ones.
            ss.IncomesOfUsersDigits = null;
            ss.OutGoesOfUsersDigits = null;
            ss.DeltaOfUsersDigits = null;
            ss.IncomesSeriesCollection = null;
            ss.OutgoesSeriesCollection = null;
            ss.DeltaSeriesCollection = null;
            ss.OutgoesCategoriesEveryMonthSeriesCollection = null;
            ss.OutgoesCategoriesSeriesCollection = null;
            ss.AverageIncomesOfUsers = null;
        }
    }
}
