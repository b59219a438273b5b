/*
 * Handles the page's user actions. Loading the page or switching the year calls Load, and page
 * loads are throttled to once per respawn_min minutes. The category popups are opened,
 * bulk-toggled and applied through buttons whose CommandParameter selects either the shared chart
 * set ("All") or the per-user set ("EachUser"). Applying a selection redraws the category totals
 * chart, waits Chart_TimeOut milliseconds, then redraws the monthly category chart before closing
 * the popup.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Zaldevik.Pages
{
    public partial class StatisticsPage
    {
        /// <summary>
        /// Кнопка для смены года
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void SelectYearButton_Click(object sender, RoutedEventArgs e)
        {
            string command = (sender as System.Windows.Controls.Button).CommandParameter as string;
            // The year menu stays disabled until Load finishes, so further clicks cannot start
            // another reload while one is running.
            ChangeDateMenuGrid.IsEnabled = false;
            switch (command)
            {
                // An unrecognised parameter leaves the date unchanged but still reloads.
                case "previous": ss.dateTime = ss.dateTime.AddYears(-1); break;
                // Jumps to the present moment, not just to the current year within the stored
                // date.
                case "current": ss.dateTime = DateTime.Now; break;
                case "next": ss.dateTime = ss.dateTime.AddYears(1); break;
            }

            await Load();
            ChangeDateMenuGrid.IsEnabled = true;
        }

        /// <summary>
        /// Событие после загрузки страницы
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Loads on first display or when more than respawn_min (5) minutes have passed;
            // returning after 3 minutes reuses the earlier data.
            if (last_respawn == null || (last_respawn != null && (DateTime.Now - last_respawn.Value).TotalMinutes > respawn_min))
            {
                await Task.Delay(400);

                await Load();

                // Stamped only after Load completes, so the interval counts from the end of the
                // last load.
                last_respawn = DateTime.Now;
            }
        }

        /// <summary>
        /// Кнопка для открытия Popup с выбором категорий
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShowPopupSelectionCategoriesButton_Click(object sender, RoutedEventArgs e)
        {
            // CommandParameter must be non-null here because ToString is called on it; values
            // other than the two cases open nothing.
            string command = (sender as System.Windows.Controls.Button).CommandParameter.ToString();
            switch (command)
            {
                case "All":
                    this.SelectionCategoriesPopup.IsOpen = true;
                    break;
                case "EachUser":
                    this.SelectionCategoriesPopup_EachUser.IsOpen = true;
                    break;
            }
        }

        /// <summary>
        /// Кнопка для выбора всех категорий
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectAllCategoriesListViewButton_Click(object sender, RoutedEventArgs e)
        {
            string command = (sender as System.Windows.Controls.Button).CommandParameter.ToString();
            switch (command)
            {
                case "All":
                    // Each item whose Value flips raises PropertyChanged, which lets bound check
                    // boxes update; items already true stay silent.
                    foreach (var item in ss.CategoriesChartCollection)
                    {
                        item.Value = true;
                    }
                    break;
                case "EachUser":
                    foreach (var item in ss.CategoriesChartCollection_EachUser)
                    {
                        item.Value = true;
                    }
                    break;
            }
        }


        /// <summary>
        /// Кнопка для отмены выбора всех категорий
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UnSelectAllCategoriesListViewButton_Click(object sender, RoutedEventArgs e)
        {
            string command = (sender as System.Windows.Controls.Button).CommandParameter.ToString();
            switch (command)
            {
                case "All":
                    foreach (var item in ss.CategoriesChartCollection)
                    {
                        item.Value = false;
                    }
                    break;
                case "EachUser":
                    foreach (var item in ss.CategoriesChartCollection_EachUser)
                    {
                        item.Value = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Кнопка для принятия выбора категорий
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void AcceptCategoriesListViewButton_Click(object sender, RoutedEventArgs e)
        {
            string command = (sender as System.Windows.Controls.Button).CommandParameter.ToString();
            switch (command)
            {
                case "All":
                    //все категории
                    await Fill_OutGo_Categories_Graphic();

                    // The monthly chart is drawn only after the totals chart and this pause, in
                    // that order.
                    await Task.Delay(Chart_TimeOut);

                    await Fill_OutGo_EveryMonth_Categories_Graphic();

                    // The popup closes only after both charts are rebuilt.
                    this.SelectionCategoriesPopup.IsOpen = false;
                    break;
                case "EachUser":
                    await Fill_OutGo_Categories_Graphic_EachUser();

                    await Task.Delay(Chart_TimeOut);

                    await Fill_OutGo_EveryMonth_Categories_Graphic_EveryUser();

                    this.SelectionCategoriesPopup_EachUser.IsOpen = false;
                    break;
            }
        }
    }
}
