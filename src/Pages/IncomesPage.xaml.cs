/*
 * Shows the incomes of one month, lets the user move between months, add, edit and delete incomes,
 * and totals them overall and per payer. The page state lives in the static IncomesClass instance:
 * the income collection and the month shown. Every month change updates that date and then calls
 * Load, which fetches the month from DB, replaces the collection and rebuilds the totals through
 * UpdateSummary. Add, edit and delete call DB first and change the local objects only when the
 * call succeeds, then refresh the list and the totals. Keyboard handlers raise the Click event of
 * existing buttons, so Enter, Escape, F2 and Ctrl+Enter follow the same paths as mouse clicks.
 */
using Zaldevik.Classes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zaldevik.Pages
{
    /// <summary>
    /// Логика взаимодействия для IncomesPage.xaml
    /// </summary>
    public partial class IncomesPage : Page
    {
        public IncomesPage()
        {
            InitializeComponent();

            // The page binds to the shared static instance, so a newly created page shows whatever
            // month and incomes were last loaded.
            DataContext = ic;
        }
        /// <summary>
        /// Static, so its state outlives any one page instance and every page binds to the same
        /// data.
        /// </summary>
        public static IncomesClass ic = new IncomesClass();
        /// <summary>
        /// Bindable page state. Setting either property raises PropertyChanged only when the value
        /// actually differs.
        /// </summary>
        public class IncomesClass : INotifyPropertyChanged
        {
            

            /// <summary>
            /// Load replaces the whole collection through this setter, which raises the
            /// notification so bindings pick up the new instance. Add and Remove on the collection
            /// notify through ObservableCollection itself.
            /// </summary>
            public ObservableCollection<InComesClass> Incomes
            {
                get { return _Incomes; }
                set
                {
                    if (value != _Incomes)
                    {
                        _Incomes = value;
                        NotifyPropertyChanged();
                    }
                }
            }

            /// <summary>
            /// Public backing field. Assigning it directly skips the PropertyChanged notification,
            /// unlike the property.
            /// </summary>
            public ObservableCollection<InComesClass> _Incomes = new ObservableCollection<InComesClass>();

            /// <summary>
            /// Any date inside the month shown. Load uses it with PeriodDate.Месяц, and the add
            /// path takes its year, month and day for new incomes.
            /// </summary>
            public DateTime dateTime
            {
                get => _dateTime;
                set
                {
                    if (value != _dateTime)
                    {
                        _dateTime = value;
                        NotifyPropertyChanged();
                    }
                }
            }

            private DateTime _dateTime = DateTime.Now;

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the name of the calling property, so setters call this
            /// without arguments.
            /// </summary>
            void NotifyPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            /// <summary>
            /// Set to the Id of an income after its edit is saved to DB.
            /// </summary>
            public int? LastModifiedIncomeId;
        }
        private async void SelectDateButton_Click(object sender, RoutedEventArgs e)
        {
            string cmd = ((Button)sender).CommandParameter as string;
            // Disabled while loading so a second click can't start an overlapping Load.
            ChangeDateMenuGrid.IsEnabled = false;
                switch (cmd)
                {
                    case "previous":
                        // AddMonths keeps the day where it can and otherwise clamps to the month
                        // end, e.g. 31 March 2024 becomes 29 February 2024. That day is later used
                        // by the add path.
                        ic.dateTime = ic.dateTime.AddMonths(-1);
                        break;
                    case "current":
                        ic.dateTime = DateTime.Now;
                        break;
                    case "next":
                        ic.dateTime = ic.dateTime.AddMonths(+1);
                        break;
                }
                // Runs for any command parameter, so an unknown one reloads the same month.
                await Load();
            ChangeDateMenuGrid.IsEnabled = true;
        }
        public async Task Load()
        {
            // Without users there is no payer to attribute incomes to, so no load happens and a
            // dialog is shown instead.
            if ( MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
            {
                AnimatedLoadedImage.Visibility = Visibility.Visible;
                // Awaiting the delay returns control to the dispatcher, so the now visible loading
                // image can render before the database call.
                await Task.Delay(100);
                ic.Incomes = await DB.GetInComes(ic.dateTime, PeriodDate.Месяц);
                // Totals are rebuilt from the new collection, so per-payer figures always match
                // the month shown.
                UpdateSummary();

                AnimatedLoadedImage.Visibility = Visibility.Hidden;
            }
            else MyDialog.Show(DispatcherControls.EmptyUsersMessageText, MyDialogWindow.TypeMyDialog.OK);
        }
        /// <summary>
        /// Fills the per-payer list and the overall total from ic.Incomes. Called after every
        /// change to the collection.
        /// </summary>
        public void UpdateSummary()
        {
            if(ic.Incomes != null && ic.Incomes.Count() > 0)
            {
                // Groups incomes by payer and sums each group, e.g. incomes of 100 and 50 from one
                // user and 30 from another give two pairs: 150 and 30. The query is lazy and is
                // evaluated when the ItemsControl enumerates it.
                var r =ic.Incomes.GroupBy(x => x.getwhopaid)
                        .Select(x => new ObservableKeyValuePair<User, double>(x.Key, x.Sum(y => y.sum).ToFormatOfCurrency()));
                ShortStatItemsControl.ItemsSource = r;

                SummarySumLabel.Content = ic.Incomes.Sum(x => x.sum).ToFormatOfCurrency();
            }
            else
            {
                ShortStatItemsControl.ItemsSource = null;
                // An empty or null collection clears the payer list and shows a plain 0 instead of
                // a formatted amount.
                SummarySumLabel.Content = 0;
            }
        }
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Reloads only when SettingsPage has set the flag. The flag is cleared only after Load
            // finishes.
            if (SettingsPage.NeedToRefreshIncomes)
            {
                await Load();
                SettingsPage.NeedToRefreshIncomes = false;
            }
            // Opening the page counts as having seen the new incomes, so the notification counter
            // is reset.
            NotificationsUpdater.Notifications.CountNewIncomes = 0;
            UpdateSummary();
        }

        private void IncomesListView_GotFocus(object sender, RoutedEventArgs e)
        {
            NotificationsUpdater.Notifications.CountNewIncomes = 0;
        }

        /// <summary>
        /// Inline editor for one row. The button's Tag holds the row's Grid, and the named controls
        /// below are looked up in that grid's template by name.
        /// </summary>
        private async void ChangeIncomeButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            string cmd = btn.CommandParameter as string;
            Grid g = btn.Tag as Grid;

            Button change_btn = g.FindName("ChangeButton") as Button;
            TextBlock dt_textblock = g.FindName("DateTimeTextBlock") as TextBlock;
            DatePicker dt_picker = g.FindName("IncomeDatePicker") as DatePicker;
            TextBox NameTextBox = g.FindName("CommentTextBox") as TextBox;
            TextBlock NameTextBlock = g.FindName("CommentTextBlock") as TextBlock;
            TextBlock IncomeSumTextBlock = g.FindName("IncomeSumTextBlock") as TextBlock;
            TextBox IncomeSumTextBox = g.FindName("IncomeSumTextBox") as TextBox;
            Grid IncomeSumGrid = g.FindName("IncomeSumGrid") as Grid;

            Border IsEditBorder = g.FindName("IsEditBorder") as Border;

            // Change shows the editors and hides the text views, CancelChange reverses that,
            // SuccessChange saves, and DeleteChange removes the income after confirmation.
            switch (cmd)
            {
                case "Change":
                    {
                        IsEditBorder.Visibility = Visibility.Visible;
                        change_btn.Visibility = Visibility.Hidden;
                        dt_textblock.Visibility = Visibility.Hidden;
                        dt_picker.Visibility = Visibility.Visible;
                        NameTextBox.Visibility = Visibility.Visible;
                        NameTextBlock.Visibility = Visibility.Hidden;
                        // The ToolTip keeps the comment as it was before editing, so CancelChange
                        // can restore both the text block and the text box from it.
                        NameTextBlock.ToolTip = NameTextBlock.Text;
                        IncomeSumTextBlock.Visibility = Visibility.Hidden;
                        IncomeSumGrid.Visibility = Visibility.Visible;
                        NameTextBox.Focus();
                        break;
                    }
                case "CancelChange":
                    {
                        IsEditBorder.Visibility = Visibility.Hidden;
                        change_btn.Visibility = Visibility.Visible;
                        dt_textblock.Visibility = Visibility.Visible;
                        dt_picker.Visibility = Visibility.Hidden;
                        NameTextBox.Visibility = Visibility.Hidden;
                        NameTextBlock.Visibility = Visibility.Visible;
                        IncomeSumTextBlock.Visibility = Visibility.Visible;
                        IncomeSumGrid.Visibility = Visibility.Hidden;
                        // Only the comment is restored. The date picker and sum box are hidden
                        // again without resetting their values.
                        NameTextBlock.Text = NameTextBlock.ToolTip.ToString();
                        NameTextBox.Text = NameTextBlock.ToolTip.ToString();
                        break;
                    }
                case "SuccessChange":
                    {
                        InComesClass dc = btn.DataContext as InComesClass;
                        DateTime? dt = dt_picker.SelectedDate;
                        // A null parse result counts as invalid input and the edit is not saved.
                        double? todouble = IncomeSumTextBox.Text.TryParseToCurrency();

                        // With any field invalid nothing happens and the editor stays open.
                        if (todouble != null && dt != null && !string.IsNullOrEmpty(NameTextBox.Text))
                        {
                            double sum = (double)todouble;
                            // The picked date replaces only the day, and the original time of day
                            // is kept, e.g. 5 March picked for an income at 14:07:33 gives 5 March
                            // 14:07:33.
                            dt = dt.Value.Date.AddHours(dc.dt.Hour);
                            dt = dt.Value.AddMinutes(dc.dt.Minute);
                            dt = dt.Value.AddSeconds(dc.dt.Second);

                            // Local values change only after DB reports success. A failed update
                            // leaves the editor open with the typed values.
                            if(await DB.UpdateIncome(dc.Id, NameTextBox.Text, sum, (DateTime)dt))
                            {
                                // The edit border stays visible but turns yellow, marking the row
                                // as edited while the editors are hidden.
                                IsEditBorder.Visibility = Visibility.Visible;
                                IsEditBorder.Background = Brushes.Yellow;
                                change_btn.Visibility = Visibility.Visible;
                                dt_textblock.Visibility = Visibility.Visible;
                                dt_picker.Visibility = Visibility.Hidden;
                                NameTextBox.Visibility = Visibility.Hidden;
                                NameTextBlock.Visibility = Visibility.Visible;
                                IncomeSumTextBlock.Visibility = Visibility.Visible;
                                IncomeSumGrid.Visibility = Visibility.Hidden;
                                NameTextBlock.ToolTip = NameTextBox.Text;
                                NameTextBlock.Text = NameTextBox.Text;
                                dt_textblock.Text = dt.Value.ToString("dd MMMM HH:mm:ss");
                                dc.comment = NameTextBox.Text;
                                dc.sum = sum;
                                dc.dt = (DateTime)dt;
                                // The bound object is changed in place, so the list is refreshed
                                // to redraw rows from its new values.
                                IncomesListView.Items.Refresh();
                                UpdateSummary();
                                ic.LastModifiedIncomeId = dc.Id;
                            };

                        }
                        break;
                    }
                case "DeleteChange":
                    {
                        if (MyDialog.Show("Вы уверены, что хотите удалить начисление?", MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                        {
                            InComesClass dc = btn.DataContext as InComesClass;
                            // The income is removed locally only if DB reports a successful
                            // delete.
                            if (await DB.DeleteIncome(dc.Id))
                            {
                                ic.Incomes.Remove(dc);
                                IncomesListView.Items.Refresh();
                            }
                        }
                        break;
                    }
            }
            if(cmd != "Cancel") UpdateSummary();
        }

        private void IncomesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selecteditems = ((ListView)sender).SelectedItems;
            // The selection summary appears only for two or more selected items. With one item or
            // none it is hidden.
            if (selecteditems != null && selecteditems.Count > 1)
            {
                // Cast assumes every selected item is an InComesClass and would throw otherwise.
                var query = selecteditems.Cast<InComesClass>();
                if (query != null && query.Count() > 1)
                {
                    SelectedItemsSummaryGrid.Visibility = Visibility.Visible;
                    SelectedItemsSummaryLabel.Content = query.Sum(x => x.sum).ToFormatOfCurrency();
                    SelectedItemsCountLabel.Content = query.Count();
                }
                else SelectedItemsSummaryGrid.Visibility = Visibility.Hidden;
            }
            else SelectedItemsSummaryGrid.Visibility = Visibility.Hidden;
        }

        private void IncomesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string cmd = ((MenuItem)sender).CommandParameter as string;
            switch (cmd)
            {
                case "Add":
                    {
                        // When the current month is shown, the date is reset to now, so a new
                        // income gets today's day. For other months it keeps the day held in
                        // ic.dateTime.
                        if(ic.dateTime.Month == DateTime.Now.Month && ic.dateTime.Year == DateTime.Now.Year)
                        {
                            ic.dateTime = DateTime.Now;
                        }
                        AddNewItemGrid.Visibility = Visibility.Visible;
                        CommentNewIncomesTextBox.Focus();
                        break;
                    }
            }
        }

        private void IncomesListView_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The context menu comes from the page resources and is opened on any right button
            // release over the list.
            ContextMenu cm = this.Resources["IncomesContextMenu"] as ContextMenu;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Handles Add and Cancel of the new income panel. The button stays disabled while the
        /// asynchronous add runs and is enabled again on every path.
        /// </summary>
        private async void AddGridButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            btn.IsEnabled = false;

            string cmd = btn.CommandParameter as string;
            object selected_user = UsersIncomesListView.SelectedItem;
            string newcomment = CommentNewIncomesTextBox.Text;
            string newcommentsum = SumNewIncomesTextBox.Text;

            switch (cmd)
            {
                case "Add":
                    {
                        // A missing user, empty comment, empty sum or unparsable sum silently
                        // leaves the panel open with its input.
                        if (selected_user != null)
                        {
                            User who = selected_user as User;
                            if (!string.IsNullOrEmpty(newcomment) && !string.IsNullOrEmpty(newcommentsum))
                            {
                                string comment = newcomment.Trim();
                                double? todouble = newcommentsum.TryParseToCurrency();

                                if (todouble != null)
                                {
                                    double sum = (double)todouble;
                                    DateTime dt_now = DateTime.Now;
                                    // Year, month and day come from the month shown and the time
                                    // of day from the clock. For example, 1 May viewed at 14:07:33
                                    // gives 1 May 14:07:33.
                                    DateTime dt = new DateTime(ic.dateTime.Year, ic.dateTime.Month, ic.dateTime.Day, dt_now.Hour, dt_now.Minute, dt_now.Second);
                                    var income = new InComesClass() { comment = comment, dt = dt, setwhopaid = who.Id, sum = sum };
                                    int? newid = await DB.AddInCome(income);

                                    // A null id or -1 is treated as a failed insert, and then
                                    // nothing is added locally.
                                    if (newid != null && newid != -1)
                                    {
                                        // The id from DB is stored on the object so later edits
                                        // and deletes can address it.
                                        income.Id = (int)newid;
                                        ic.Incomes.Add(income);


                                        ClearValueNewIncomes();
                                        AddNewItemGrid.Visibility = Visibility.Hidden;

                                        // The history entry uses the current clock time, not the
                                        // income date built above.
                                        await DB.AddHistory(who, sum, dt_now, TypeHistory.Приход);
                                        UpdateSummary();
                                        IncomesListView.Items.Refresh();
                                    }
                                }
                            }
                        }
                        break;
                    }
                case "Cancel":
                    {
                        ClearValueNewIncomes();
                        AddNewItemGrid.Visibility = Visibility.Hidden;
                        break;
                    }
            }
            btn.IsEnabled = true;
        }

        /// <summary>
        /// Resets the add panel. With exactly one user that user is preselected, otherwise the
        /// selection is cleared.
        /// </summary>
        private void ClearValueNewIncomes()
        {
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() == 1) UsersIncomesListView.SelectedIndex = 0;
            else UsersIncomesListView.SelectedItem = null;
            CommentNewIncomesTextBox.Text = null;
            SumNewIncomesTextBox.Text = null;
        }

        private void UsersListView_Loaded(object sender, RoutedEventArgs e)
        {
            // Preselects the only user when there is just one, so adding needs no user click.
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() == 1) (sender as ListView).SelectedIndex = 0;
        }

        private async void MonthPickerButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            switch (btn.CommandParameter as string)
            {
                case "ShowPopup":
                    {
                        // The label holds a full DateTime, and only its Year is read by the year
                        // buttons and by SelectMonth.
                        MonthPicker_SelectedYear.Content = ic.dateTime;
                        // The month list is built only once, with the year at first opening.
                        // SelectMonth reads only each item's Month, so that year does not matter.
                        if(MonthPicker_MonthsItemsControl.ItemsSource == null)
                            MonthPicker_MonthsItemsControl.ItemsSource = new List<DateTime>() { new DateTime(ic.dateTime.Year, 1, 1),
                                                                                                new DateTime(ic.dateTime.Year, 2, 1),
                                                                                                new DateTime(ic.dateTime.Year, 3, 1),
                                                                                                new DateTime(ic.dateTime.Year, 4, 1),
                                                                                                new DateTime(ic.dateTime.Year, 5, 1),
                                                                                                new DateTime(ic.dateTime.Year, 6, 1),
                                                                                                new DateTime(ic.dateTime.Year, 7, 1),
                                                                                                new DateTime(ic.dateTime.Year, 8, 1),
                                                                                                new DateTime(ic.dateTime.Year, 9, 1),
                                                                                                new DateTime(ic.dateTime.Year, 10, 1),
                                                                                                new DateTime(ic.dateTime.Year, 11, 1),
                                                                                                new DateTime(ic.dateTime.Year, 12, 1)};
                        MonthPicker.IsOpen = true;
                        break;
                    }
                case "NextYear":
                    {
                        MonthPicker_SelectedYear.Content = ((DateTime)MonthPicker_SelectedYear.Content).AddYears(1);
                        break;
                    }
                case "PreviousYear":
                    {
                        MonthPicker_SelectedYear.Content = ((DateTime)MonthPicker_SelectedYear.Content).AddYears(-1);
                        break;
                    }
                case "SelectMonth":
                    {
                        ChangeDateMenuGrid.IsEnabled = false;
                        DateTime year = (DateTime)MonthPicker_SelectedYear.Content;
                        DateTime month = (DateTime)btn.Content;

                        // The picked year and month are combined with day 1, e.g. year 2023 and
                        // the March item give 1 March 2023.
                        DateTime dt = new DateTime(year.Year, month.Month, 1);
                        ic.dateTime = dt;
                        MonthPicker.IsOpen = false;

                        await Load();

                        ChangeDateMenuGrid.IsEnabled = true;
                        break;
                    }
            }
        }
        /// <summary>
        /// Enter and Escape act only while the row's edit border is visible, raising Click on its
        /// save or cancel button.
        /// </summary>
        private void ChangeIncomeDataGrid_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            Grid g = (Grid)sender;

            if ((g.FindName("IsEditBorder") as Border).Visibility == Visibility.Visible)
            {
                switch (e.Key)
                {
                    case Key.Return:
                        (g.FindName("SuccessButton") as Button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case Key.Escape:
                        (g.FindName("CancelButton") as Button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                }
            }
        }
        /// <summary>
        /// Finds the ChangeButton inside the row's visual tree and raises its Click, which opens
        /// the inline editor.
        /// </summary>
        private void OpenEditPanelOfListViewItem(object sender)
        {
            ListViewItem lvi = (ListViewItem)sender;
            DispatcherControls.VisualTreeHelper_FindByName("ChangeButton", lvi).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        private void ListViewItem_KeyUp(object sender, KeyEventArgs e)
        {
            // F2 opens the editor only when IsGodMode is on in the settings.
            if(e.Key == Key.F2 && MySettings.Settings.IsGodMode)
            {
                OpenEditPanelOfListViewItem(sender);
            }
        }
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Marked handled so the focus event stops here. Existing text is selected so typing
            // replaces it.
            e.Handled = true;
            if (sender is TextBox textBox && !string.IsNullOrEmpty(textBox.Text)) textBox.SelectAll();
        }

        private void AddNewItemGrid_KeyUp(object sender, KeyEventArgs e)
        {
            // The comparison is exact, so only Ctrl+Enter submits the new income, and
            // Ctrl+Shift+Enter does not.
            if(Keyboard.Modifiers == ModifierKeys.Control)
            {
                if(e.Key == Key.Return)
                {
                    AddButtonNewIncomes.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            }
        }
    }
}
