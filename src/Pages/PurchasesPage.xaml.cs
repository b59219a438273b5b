/*
 * Drives a WPF page that lists one month's purchases and their items. From it the user can add,
 * edit, merge and delete purchases and items, set categories, split each item's cost among users
 * and record the resulting settlement. One static ContentClass instance, cc, is the DataContext
 * and holds the month's purchases, the items shown in the items list, draft items for a new
 * purchase, the viewed date and the mode flags; nearly every handler reads or changes it. Load
 * fetches the month, predicts missing categories, flags purchases with uncategorised items and
 * refreshes the statistics panel. Each edit calls a DB method first and changes the in-memory
 * objects only when that call reports success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zaldevik.Classes;
using System.Windows.Media.TextFormatting;

namespace Zaldevik.Pages
{
    /// <summary>
    /// Логика взаимодействия для PurchasesPage.xaml
    /// </summary>
    public partial class PurchasesPage : Page
    {
        /// <summary>
        /// Static, so every PurchasesPage instance and any code that reaches PurchasesPage.cc share
        /// one state object. Other code can read or change the page's data, such as
        /// LastModifiedPurchaseId, without holding the page.
        /// </summary>
        public static ContentClass cc = new ContentClass();
        /// <summary>
        /// A change-notifying holder for the page's bindable state. Each setter raises
        /// PropertyChanged only when the new value differs from the stored one, so assigning the
        /// same collection instance again refreshes nothing. Adding to or removing from a
        /// collection does not pass through these setters; only the collection's own change events
        /// fire then.
        /// </summary>
        public class ContentClass : INotifyPropertyChanged
        {
            /// <summary>
            /// Set to a purchase's id after that purchase is edited successfully in
            /// ChangePurchaseButton_Click. It stays null until the first such edit.
            /// </summary>
            public int? LastModifiedPurchaseId;

            /// <summary>
            /// The purchases of the viewed month. Load replaces the whole collection, while adding,
            /// deleting and merging change it in place.
            /// </summary>
            private ObservableCollection<PurchaseClass> _Purchases = new ObservableCollection<PurchaseClass>(); 
            public ObservableCollection<PurchaseClass> Purchases
            {
                get
                {
                    return _Purchases;
                }
                set
                {
                    // Besides this property's own name, the setter also raises a change for the
                    // name GetStatContext, so any binding on that name re-evaluates whenever the
                    // purchase collection is swapped.
                    if (value != _Purchases)
                    {
                        _Purchases = value;
                        NotifyPropertyChanged();
                        NotifyPropertyChanged("GetStatContext");
                    }
                }
            }
            /// <summary>
            /// The items shown in the items list. They come from the selected purchases, from all
            /// unsettled purchases, or from a search result. ClearValues(true) empties this same
            /// instance instead of replacing it.
            /// </summary>
            private ObservableCollection<ItemClass> _Items = new ObservableCollection<ItemClass>();
            public ObservableCollection<ItemClass> Items
            {
                get
                {
                    return _Items;
                }
                set
                {
                    if (value != _Items)
                    {
                        _Items = value;
                        NotifyPropertyChanged();
                        NotifyPropertyChanged("GetStatContext");
                    }
                }
            }

            /// <summary>
            /// Draft items of the purchase being built in the new-purchase panel. Each has id and
            /// purchaseid set to -1 until the AddPurchase command submits them together.
            /// </summary>
            private ObservableCollection<ItemClass> _NewItems = new ObservableCollection<ItemClass>();
            public ObservableCollection<ItemClass> NewItems
            {
                get
                {
                    return _NewItems;
                }
                set
                {
                    if (value != _NewItems)
                    {
                        _NewItems = value;
                        NotifyPropertyChanged();
                    }
                }
            }

            /// <summary>
            /// Any moment inside the month being viewed. Load passes it with PeriodDate.Месяц, and
            /// the month buttons shift it. AddMonths clamps the day, so stepping back one month
            /// from 31 March gives the last day of February.
            /// </summary>
            private DateTime _dateTime = DateTime.Now;
            public DateTime dateTime
            {
                get
                {
                    return _dateTime;
                }
                set
                {
                    if (value != _dateTime)
                    {
                        _dateTime = value;
                        NotifyPropertyChanged();
                    }
                }
            }

            /// <summary>
            /// True while items are shown through ShowItemsForRead. The category combobox, the user
            /// split list, F2 editing and the item Remove menu entry all check it and do nothing or
            /// hide themselves.
            /// </summary>
            private bool _IsReadOnlyMode;
            public bool IsReadOnlyMode
            {
                get
                {
                    return _IsReadOnlyMode;
                }
                set
                {
                    if (value != _IsReadOnlyMode)
                    {
                        _IsReadOnlyMode = value;
                        NotifyPropertyChanged();
                    }
                }
            }

            /// <summary>
            /// Set to true only after a search fills Items. It is set back to false by the
            /// Selected, Undepended and ShowItemsForRead actions.
            /// </summary>
            private bool _IsSearchMode;
            public bool IsSearchMode
            {
                get
                {
                    return _IsSearchMode;
                }
                set
                {
                    if (value != _IsSearchMode)
                    {
                        _IsSearchMode = value;
                        NotifyPropertyChanged();
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills propertyName with the calling setter's name, so setters call
            /// this without arguments. The null check avoids invoking an event that has no
            /// subscribers.
            /// </summary>
            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }
        /// <summary>
        /// InitializeComponent must run before DataContext is set so the named XAML elements exist
        /// when bindings resolve. No data is loaded here; Page_Loaded does that.
        /// </summary>
        public PurchasesPage()
        {
            InitializeComponent();
            DataContext = cc;
        }
        /// <summary>
        /// Placeholder name given to each item that AddNewItemButton_Click creates, before the user
        /// renames it.
        /// </summary>
        string NameOfNewObject = "<Новый объект>";
        /// <summary>
        /// Id of the synthetic equal-split entry that UsersDependListView_Loaded adds to an item's
        /// split list. Every sum, debt table and purchase split compares against this id to leave
        /// that entry out.
        /// </summary>
        long balanceID = -2;
        /// <summary>
        /// Value written into the equal-split entry once the user has made a choice in that item's
        /// split list. UsersDependListView_SelectionChanged groups these entries by value to tell
        /// whether every shown item has had a choice.
        /// </summary>
        int balanceValueDone = -2;
        /// <summary>
        /// The CommandParameter picks the step: previous month, today, or next month. An unknown
        /// value leaves the date unchanged but still reloads. The date grid is disabled during the
        /// await so a second click cannot start an overlapping load. ClearValues(true) then empties
        /// the items list, because those items belong to the month that was left.
        /// </summary>
        private async void SelectDateButton_Click(object sender, RoutedEventArgs e)
        {
            string name = (sender as Button).CommandParameter as string;
            ChangeDateMenuGrid.IsEnabled = false;
            switch (name)
            {
                case "previous":
                    cc.dateTime = cc.dateTime.AddMonths(-1);
                    break;
                case "current":
                    cc.dateTime = DateTime.Now;
                    break;
                case "next":
                    cc.dateTime = cc.dateTime.AddMonths(1);
                    break;
            }
            await Load();
            ClearValues(true);
            
            ChangeDateMenuGrid.IsEnabled = true;
        }
        /// <summary>
        /// The 100 ms delay yields to the dispatcher so the loading image is drawn before the work
        /// begins. cc.Purchases must be assigned first, because the flagging and prediction steps
        /// both iterate it. The statistics panel is refreshed last so it reflects predicted
        /// categories too.
        /// </summary>
        public async Task Load()
        {
            AnimatedLoadedImage.Visibility = Visibility.Visible;
            await Task.Delay(100);
            cc.Purchases = await DB.GetPurchases(cc.dateTime, PeriodDate.Месяц);
            await CheckEmptyCategoriesInPurhcases();
            await FillPredictionCategory();
            UpdateStatPanel();
            AnimatedLoadedImage.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// A purchaseid of -1 means every purchase in cc.Purchases. Any other value skips purchases
        /// until the matching one, processes it, then stops. Each item whose category gets
        /// predicted is saved with its own awaited DB.SaveCategory call, one after another.
        /// </summary>
        public async Task FillPredictionCategory(int purchaseid = -1)
        {
            foreach (PurchaseClass purchase in cc.Purchases)
            {
                if (purchaseid != -1 && purchase.id != purchaseid) continue;
                foreach(ItemClass item in purchase.items)
                {
                    // && binds tighter than ||, so this reads as: the item is not settled, or the
                    // settings hold exactly one user. Items already settled in a multi-user setup
                    // keep an empty category.
                    if (item.category == null && (item.isdepended == false || MySettings.Settings.Users != null && MySettings.Settings.Users.Count() == 1))
                    {
                        // Predictions come only from MyCategories.DoPredictionGuess on the item
                        // name. A null result leaves the item unchanged and saves nothing.
                        MyCategoryClass cat = MyCategories.DoPredictionGuess(item.name);
                        if (cat != null)
                        {
                            item.category = cat;
                            await DB.SaveCategory(item.id, cat.Id);      
                        }
                    }
                }
                if(purchaseid != -1 && purchase.id == purchaseid)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Sets IsExistEmptyCategories on purchases from their items. With the default -1 the scope
        /// is every purchase whose id is above 0; otherwise it is the one purchase with id
        /// PurchaseId. The work is synchronous, and the completed task only lets callers await it.
        /// </summary>
        public Task CheckEmptyCategoriesInPurhcases(int PurchaseId = -1)
        {
            // Flattens the items of the purchases in scope and keeps those with no category. The
            // next step groups by purchaseid and takes one id per group, which gives the distinct
            // ids of purchases that have at least one uncategorised item.
            var EmptyCategories = cc.Purchases.Where(x => PurchaseId == -1 ? x.id > 0 : x.id == PurchaseId).SelectMany(x => x?.items).Where(x => x?.category == null);
            var EmptyCategoriesId = EmptyCategories?.GroupBy(x => x.purchaseid).Select(x => x.First().purchaseid);

            // When nothing in scope is uncategorised, only the purchase whose id equals PurchaseId
            // has its flag set to false.
            if (EmptyCategoriesId.Count() == 0)
            {
                foreach (PurchaseClass purchase in cc.Purchases)
                {
                    if (purchase.id == PurchaseId)
                    {
                        purchase.IsExistEmptyCategories = false;
                    }
                    else continue;
                }
            }
            else
            {
                // Each purchase id found gets its flag set to true. The inner loop stops at the
                // first purchase with that id.
                foreach (int idpurchase in EmptyCategoriesId)
                {
                    foreach (PurchaseClass purchase in cc.Purchases)
                    {
                        if (purchase.id == idpurchase)
                        {
                            purchase.IsExistEmptyCategories = true;
                            break;
                        }
                        else continue;
                    }
                }
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Edits a purchase row in place. The button's Tag holds the row's Grid, and FindName
        /// resolves the named controls inside that row's template. The CommandParameter picks one
        /// of four modes: open the editor, cancel, save, or delete.
        /// </summary>
        private async void ChangePurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            var BtnStatus = (sender as Button).CommandParameter as string;
            var CellGrid = (sender as Button).Tag as Grid;

            var BtnChange = CellGrid.FindName("ChangeButton") as Button;
            var DateTimeTextBlock = CellGrid.FindName("DateTimeTextBlock") as TextBlock;
            var DateTimeDatePicker = CellGrid.FindName("DateTimeDatePicker") as DatePicker;
            var NameTextBox = CellGrid.FindName("NameTextBox") as TextBox;
            var NameTextBlock = CellGrid.FindName("NameTextBlock") as TextBlock;
            var UserGrid = CellGrid.FindName("UserGrid") as Grid;
            var IsEditBorder = CellGrid.FindName("IsEditBorder") as Border;
            var UsersSelectedWhoPaidListView = CellGrid.FindName("UsersSelectedWhoPaidListView") as ListView;
           
            switch (BtnStatus)
            {
                case "Change":
                    IsEditBorder.Visibility = Visibility.Visible;

                    BtnChange.Visibility = Visibility.Hidden;
                    DateTimeTextBlock.Visibility = Visibility.Hidden;
                    DateTimeDatePicker.Visibility = Visibility.Visible;
                    NameTextBox.Visibility = Visibility.Visible;
                    NameTextBlock.Visibility = Visibility.Hidden;
                    // The tooltip keeps the name as it was before editing. CancelChange reads it
                    // back, so Change must have run before CancelChange.
                    NameTextBlock.ToolTip = NameTextBlock.Text;
                    UserGrid.Visibility = Visibility.Hidden;
                    UsersSelectedWhoPaidListView.Visibility = Visibility.Visible;

                    NameTextBox.Focus();
                    break;

                case "CancelChange":
                    IsEditBorder.Visibility = Visibility.Hidden;

                    BtnChange.Visibility = Visibility.Visible;
                    DateTimeTextBlock.Visibility = Visibility.Visible;
                    DateTimeDatePicker.Visibility = Visibility.Hidden;
                    NameTextBox.Visibility = Visibility.Hidden;
                    NameTextBlock.Visibility = Visibility.Visible;
                    // Restores both the label and the text box from the saved name, so a later
                    // Change starts from the original text rather than the discarded edit.
                    NameTextBlock.Text = NameTextBlock.ToolTip.ToString();
                    NameTextBox.Text = NameTextBlock.ToolTip.ToString();
                    UserGrid.Visibility = Visibility.Visible;
                    UsersSelectedWhoPaidListView.Visibility = Visibility.Hidden;
                    break;

                // Saves the edit. Missing payer, missing date or empty name returns early and
                // leaves the editor open.
                case "SuccessChange":
                    PurchaseClass selected_purchase = (sender as Button).DataContext as PurchaseClass;
                    DateTime? selected_date = DateTimeDatePicker.SelectedDate;
                    var selected_user = UsersSelectedWhoPaidListView.SelectedItem;
                    if (selected_user == null) return;
                    long selected_userID = (selected_user as User).Id;
                    if (selected_date == null || string.IsNullOrEmpty(NameTextBox.Text)) return;
                    // Keeps the purchase's original time of day on the newly picked date. Picking
                    // 5 May for a purchase made on 2 May at 14:32:10 gives 5 May 14:32:10.
                    selected_date = selected_date.Value.Date.AddHours(selected_purchase.dt.Hour).AddMinutes(selected_purchase.dt.Minute).AddSeconds(selected_purchase.dt.Second);
                    // Nothing on screen or in memory changes unless DB.UpdatePurchase returns
                    // true.
                    if (!await DB.UpdatePurchase(selected_purchase.id, selected_date, NameTextBox.Text, selected_userID)) return;

                    // The edit border stays visible and turns yellow, marking the row as modified
                    // after the editor closes.
                    IsEditBorder.Visibility = Visibility.Visible;
                    IsEditBorder.Background = Brushes.Yellow;
                    BtnChange.Visibility = Visibility.Visible;

                    DateTimeTextBlock.Visibility = Visibility.Visible;
                    DateTimeDatePicker.Visibility = Visibility.Hidden;
                    NameTextBox.Visibility = Visibility.Hidden;
                    NameTextBlock.Visibility = Visibility.Visible;
                    NameTextBlock.ToolTip = NameTextBox.Text;
                    NameTextBlock.Text = NameTextBox.Text;

                    selected_purchase.setwhopaid = selected_userID;
                    selected_purchase.name = NameTextBox.Text;
                    selected_purchase.dt = selected_date.Value;
                    // Each item carries its own copy of the purchase name, payer and date, so the
                    // copies are updated here to keep the items list consistent with the edited
                    // purchase.
                    foreach (ItemClass item in selected_purchase.items)
                    {
                        item.purchasename = NameTextBox.Text;
                        item.setwhopaid = selected_userID;
                        item.dt = selected_date.Value;
                    }

                    UserGrid.Visibility = Visibility.Visible;
                    UsersSelectedWhoPaidListView.Visibility = Visibility.Hidden;
                    UpdateStatPanel();

                    PurchasesPage.cc.LastModifiedPurchaseId = selected_purchase.id;
                    break;


                // Deletes the purchase after a yes answer. Its items are removed from the shown
                // list as well, because DB.DeletePurchaseWithItems is called for the purchase and
                // its items together.
                case "DeleteChange":
                    if (MyDialog.Show("Вы уверены, что хотите удалить покупку и всего его товары?", MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                    {
                        var selected = (sender as Button).DataContext as PurchaseClass;
                        if (await DB.DeletePurchaseWithItems(selected.id))
                        {
                            cc.Purchases.Remove(selected);
                            if (cc.Items != null && cc.Items.Count() > 0)
                            {
                                var SelectedItems = cc.Items.Where(x => x.purchaseid == selected.id);
                                if (SelectedItems != null && SelectedItems.Count() > 0)
                                {
                                    // ToList takes a snapshot first. Without it, the lazy Where
                                    // would enumerate cc.Items while Remove changes it, and the
                                    // enumeration would throw InvalidOperationException.
                                    foreach (var item in SelectedItems.ToList())
                                    {
                                        cc.Items.Remove(item);
                                    }
                                }
                            }
                            // Passing false keeps the remaining items shown but drops the
                            // settlement results, which may have included the deleted items.
                            ClearValues(false);
                            UpdateStatPanel();
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Reloads only when SettingsPage.NeedToRefreshPurchases is set. Clearing that flag happens
        /// only on the path that loaded, so with no users configured the page shows the message and
        /// tries again next time it loads. The new-purchases counter is reset on every load of the
        /// page.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (SettingsPage.NeedToRefreshPurchases)
            {
                if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
                {
                    await Load();
                    SettingsPage.NeedToRefreshPurchases = false;
                }
                else
                {
                    MyDialog.Show(DispatcherControls.EmptyUsersMessageText, MyDialogWindow.TypeMyDialog.OK);
                }
            }
            NotificationsUpdater.Notifications.CountNewPurchases = 0;
        }
        /// <summary>
        /// Drops the two settlement result lists so stale debts do not stay on screen. With true it
        /// also empties cc.Items in place; the Items setter does not run, so only collection-change
        /// events fire.
        /// </summary>
        private void ClearValues(bool IsClearItemsList)
        {
            ResultOfDebtItemsControl.ItemsSource = null;
            ResultOneItemsControl.ItemsSource = null;
            if (IsClearItemsList)
            {
                cc.Items.Clear();
            }
        }
        /// <summary>
        /// Gives every item zeroed shares before splitting. Existing share entries, including any
        /// equal-split entry, are set to 0. An item with no shares gets a fresh zero list with one
        /// entry per configured user.
        /// </summary>
        private void ClearValuesOfItemsPartPurchaseOfUsers(ObservableCollection<ItemClass> items)
        {
            foreach (ItemClass item in items)
            {
                if (item.PartPurchaseOfUsers != null)
                {
                    foreach (PartOfPurchaseClass _item in item.PartPurchaseOfUsers)
                    {
                        _item.Value = 0;
                    }
                }
                else item.PartPurchaseOfUsers = FillPartOfPurchaseClass();
            }
        }
        /// <summary>
        /// Runs a purchase-list command from the context menu or a double-click. The wait cursor is
        /// set and then a 200 ms delay lets it appear before the work begins. The cursor is reset
        /// after the switch.
        /// </summary>
        private async void ActionsWithPurchases(string cmd)
        {
            this.Cursor = Cursors.Wait;
            await Task.Delay(200);
            switch (cmd)
            {
                // Shows the items of every selected purchase in read-only mode. Each of the guards
                // stops with an empty list.
                case "ShowItemsForRead":
                    cc.IsReadOnlyMode = true;
                    cc.IsSearchMode = false;
                    ClearValues(true);
                    var selecteditems1 = PurchasesListView.SelectedItems;
                    if (selecteditems1 == null || selecteditems1.Count <= 0) break;
                    var pre_items1 = selecteditems1.Cast<PurchaseClass>();
                    if (pre_items1 == null || pre_items1.Count() <= 0) break;
                    var items1 = new ObservableCollection<ItemClass>(pre_items1.SelectMany(x => x.items));
                    if (items1 == null || items1.Count() <= 0) break;
                    cc.Items = items1;
                    break;

                // Shows the selected purchases' items for editing and splitting. If any selected
                // purchase has a payer whose Id is 0 or below, the action is refused. All selected
                // purchases must also share one isdepended value: selecting one settled and one
                // unsettled purchase gives two groups and only a message.
                case "Selected":
                    cc.IsReadOnlyMode = false;
                    cc.IsSearchMode = false;
                    ClearValues(true);
                    var selecteditems2 = PurchasesListView.SelectedItems;
                    if (selecteditems2 == null || selecteditems2.Count <= 0) break;
                    var pre_items2 = selecteditems2.Cast<PurchaseClass>();
                    if (pre_items2 == null || pre_items2.Count() <= 0) break;
                    if (pre_items2.Where(x => x.getwhopaid != null && x.getwhopaid.Id <= 0).Count() == 0)
                    {
                        var groupstate = pre_items2.GroupBy(x => x.isdepended);
                        if (groupstate.Count() == 1)
                        {
                            var items2 = new ObservableCollection<ItemClass>(pre_items2.SelectMany(x => x.items));
                            if (items2 == null || items2.Count() <= 0) break;
                            // Shares are zeroed only for unsettled purchases. Settled ones keep
                            // their stored split so it can be seen and edited.
                            if (!groupstate.First().Key) ClearValuesOfItemsPartPurchaseOfUsers(items2);
                            cc.Items = items2;
                        }
                        else MyDialog.Show("Возможно отобразить товары либо только расчитанные, либо только не расчитанные.", MyDialogWindow.TypeMyDialog.OK);

                    }
                    else MyDialog.Show("Среди объектов есть те, которые неизвестно кем оплачены, продолжение невозможно.", MyDialogWindow.TypeMyDialog.OK);
                    break;

                // Gathers the items of every unsettled purchase in the month, with their shares
                // zeroed. The action is refused when any purchase has no payer, or a payer whose
                // Id is 0 or below. If no unsettled purchases remain, a message is shown.
                case "Undepended":
                    cc.IsReadOnlyMode = false;
                    cc.IsSearchMode = false;
                    ClearValues(true);
                    var purchases3 = cc.Purchases;
                    if (purchases3 == null || purchases3.Count <= 0) break;
                    var pre_items3 = purchases3.Cast<PurchaseClass>();
                    if (pre_items3 == null || pre_items3.Count() <= 0) break;
                    if (pre_items3.Where(x => x.getwhopaid == null).Count() == 0)
                    {
                        if (pre_items3.Where(x => x.getwhopaid != null && x.getwhopaid.Id <= 0).Count() == 0)
                        {
                            var items3 = new ObservableCollection<ItemClass>(pre_items3.Where(x => x.isdepended == false && x.getwhopaid.Id != -1).SelectMany(x => x.items));
                            if (items3 != null && items3.Count() > 0)
                            {
                                ClearValuesOfItemsPartPurchaseOfUsers(items3);
                                cc.Items = items3;
                            }
                            else MyDialog.Show("В этом месяце нет нерассчитанных объектов.", MyDialogWindow.TypeMyDialog.OK);
                        }
                        else MyDialog.Show("Среди объектов есть те, которые неизвестно кем оплачены, продолжение невозможно.", MyDialogWindow.TypeMyDialog.OK);

                    }
                    else MyDialog.Show("Среди объектов есть те, которые неизвестно кем оплачены, продолжение невозможно.", MyDialogWindow.TypeMyDialog.OK);
                    break;

                case "AddPurchase":
                    // When the viewed month is the current one, the viewed date is moved to the
                    // present moment. In any other month it stays inside that month. Then the
                    // new-purchase panel is shown.
                    if (cc.dateTime.Month == DateTime.Now.Month && cc.dateTime.Year == DateTime.Now.Year) cc.dateTime = DateTime.Now;
                    NewPurchaseGrid.Visibility = Visibility.Visible;
                    break;

                // Deletes the selected purchases after a confirmation that lists each name and its
                // sum in the configured culture's currency format. DB.DeletePurchaseWithItems is
                // awaited per purchase, and only purchases whose call returned true are removed
                // from memory. The others stay listed.
                case "Remove":
                    var selecteditems5 = PurchasesListView.SelectedItems;
                    if (selecteditems5 == null || selecteditems5.Count <= 0) break;

                    var items5 = selecteditems5.Cast<PurchaseClass>();
                    if (items5 == null) break;

                    var logmessage5 = new StringBuilder();
                    foreach (PurchaseClass pc in items5)
                    {
                        logmessage5.AppendLine(String.Format("— {0}, {1}", pc.name, pc.sum.ToString("C2", MySettings.Settings.CultureLanguage)));
                    }
                    if (MyDialog.Show("Вы уверены, что хотите удалить следующие покупки и все их товары:\n" + logmessage5, MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                    {
                        List<PurchaseClass> removed = new List<PurchaseClass>();
                        foreach (PurchaseClass item in items5)
                        {
                            if (await DB.DeletePurchaseWithItems(item.id)) removed.Add(item);
                        }
                        foreach (PurchaseClass item in removed)
                        {
                            cc.Purchases.Remove(item);
                        }
                        // Shown items belonging to removed purchases are matched by id and removed
                        // from the items list.
                        if (cc.Items != null && cc.Items.Count() > 0)
                        {
                            var RemovedItems = removed.SelectMany(x => x.items);
                            if (RemovedItems != null && RemovedItems.Count() > 0)
                            {
                                foreach (ItemClass removeditem in RemovedItems)
                                {
                                    var SelectedItems = cc.Items.Where(x => x.id == removeditem.id);
                                    if (SelectedItems != null && SelectedItems.Count() > 0)
                                    {
                                        cc.Items.Remove(SelectedItems.First());
                                    }
                                }
                            }
                        }
                        ClearValues(false);
                        UpdateStatPanel();
                    }
                    break;

                // Merges two or more selected purchases into the first one selected. They must
                // share one isdepended value and fall into one payer group. The items list is
                // cleared after confirmation, because items are about to move between purchases.
                case "UnionPurchases":
                    var selecteditems6 = PurchasesListView.SelectedItems;
                    if (selecteditems6 != null && selecteditems6.Count > 1)
                    {
                        var items6 = selecteditems6.Cast<PurchaseClass>();
                        if (items6.GroupBy(x => x.isdepended).Count() == 1)
                        {
                            if (items6.GroupBy(x => x.getwhopaid).Count() == 1)
                            {
                                if (MyDialog.Show("Список товаров будет очищен, продолжить?", MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                                {
                                    ClearValues(true);
                                    var ids = items6.Select(x => x.id).ToArray();
                                    if (await DB.UnionPurchases(ids))
                                    {
                                        // The first id in selection order is the purchase that
                                        // remains. The others are folded into it after
                                        // DB.UnionPurchases and DB.UpdatePurchase both return
                                        // true; DB.UpdatePurchase gives the kept purchase the
                                        // first one's date and payer and a merged-purchase name.
                                        var origin_id = ids[0];
                                        var selection = ids.Skip(1);

                                        var purchase_A = cc.Purchases.Where(x => x.id == origin_id).First();

                                        if (await DB.UpdatePurchase(origin_id, items6.First().dt, "<Объедененная покупка>", items6.First().getwhopaid.Id))
                                        {
                                            foreach (var id in selection)
                                            {
                                                var purchase_B = cc.Purchases.Where(x => x.id == id);
                                                if (purchase_B != null && purchase_B.Count() > 0)
                                                {
                                                    var purchase = purchase_B.First();
                                                    foreach (ItemClass i in purchase_B.Select(x => x.items).First())
                                                    {
                                                        // Each moved item is re-pointed to the kept
                                                        // purchase's id, so later lookups by purchaseid find
                                                        // it there.
                                                        i.purchaseid = origin_id;
                                                        purchase_A.items.Add(i);
                                                    }
                                                    cc.Purchases.Remove(purchase);
                                                }
                                            }

                                            ObservableCollection<ItemClass> _items = purchase_A.items;
                                            // The new total is the sum of all item sums. Merging
                                            // purchases of 10, 20 and 5 gives 35, which becomes
                                            // the purchase sum and every item's totalsum.
                                            var sum = _items.Select(x => x.sum).Sum();
                                            foreach (var item in purchase_A.items)
                                            {
                                                item.totalsum = sum;
                                            }
                                            purchase_A.sum = sum;
                                            purchase_A.name = "<Объедененная покупка>";
                                            // The purchase's per-user shares are replaced by what
                                            // DB.UpdatePartSumPurchaseOfUsers returns for the kept
                                            // id. DB.UpdateSumPurchase is then called with the new
                                            // total.
                                            var _part_sum_ifshared = await DB.UpdatePartSumPurchaseOfUsers(origin_id);
                                            purchase_A.PartPurchaseOfUsers = new ObservableCollection<PartOfPurchaseClass>(_part_sum_ifshared);
                                            
                                            await DB.UpdateSumPurchase(origin_id, sum);
                                        }
                                    }
                                }
                            }
                            else MyDialog.Show("Объединить покупки можно только от одного пользователя.", MyDialogWindow.TypeMyDialog.OK);
                        }
                        else MyDialog.Show("Среди объектов имеются и рассчитанные и не рассчитанные, можно объеденять покупки только одного типа.", MyDialogWindow.TypeMyDialog.OK);
                    }
                    else MyDialog.Show("Выбранных покупок должно быть больше или равно 2.", MyDialogWindow.TypeMyDialog.OK);

                    break;
            }
            this.Cursor = null;
        }
        /// <summary>
        /// Passes the menu item's CommandParameter to ActionsWithPurchases, which is async void and
        /// is not awaited here.
        /// </summary>
        private void PurchasesContextMenu_Click(object sender, RoutedEventArgs e)
        {
            string cmd = (sender as MenuItem).CommandParameter as string;
            ActionsWithPurchases(cmd);
        }

        private void PurchasesListView_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            (this.Resources["PurchasesContextMenu"] as ContextMenu).IsOpen = true;
        }

        private void ItemsListView_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            (this.Resources["ItemsContextMenu"] as ContextMenu).IsOpen = true;
        }
        /// <summary>
        /// Handles the items context menu: clear the list, add the selected items to inventory, or
        /// delete the selected items.
        /// </summary>
        private async void ItemsContextMenu_Click(object sender, RoutedEventArgs e)
        {
            string cmd = (sender as MenuItem).CommandParameter as string;
            switch (cmd)
            {
                case "ClearItems":
                    ClearValues(true);
                    break;
                // Adds each selected item to MyInventories unless an entry with the same Id is
                // already there. Items with no category get IdCategory -1. Each addition raises
                // the changed-inventories counter by one. All conflicts are reported in one
                // dialog, and MyInventories.Save is awaited once after the loop, even when every
                // item conflicted.
                case "AddInventory":
                    var addinventorylist = ItemsListView.SelectedItems;
                    if (addinventorylist != null && addinventorylist.Count > 0)
                    {
                        var addinventoryitems = addinventorylist.Cast<ItemClass>();

                        HashSet<ItemClass> conflictitems = new HashSet<ItemClass>();
                        foreach (ItemClass s in addinventoryitems)
                        {
                            if (MyInventories.Inventories.Where(x => x.Id == s.id).Count() == 0)
                            {
                                MyInventories.Inventories.Add(new MyInventoriesClass()
                                {
                                    Id = s.id,
                                    IdCategory = s.category != null ? s.category.Id : -1,
                                    IsExpired = false,
                                    IsOpened = false,
                                    Name = s.name,
                                    PurchaseDate = s.dt,
                                    Sum = s.sum
                                });
                                NotificationsUpdater.Notifications.CountChangedInventories += 1;
                            }
                            else
                            {
                                conflictitems.Add(s);
                            }
                        }

                        if (conflictitems.Count() > 0)
                        {
                            StringBuilder logmessages = new StringBuilder();
                            logmessages.Append("Объекты уже существуют в инвентаре:\n");
                            foreach (ItemClass c in conflictitems)
                            {
                                logmessages.AppendLine(String.Format("— №{0} ({1})", c.id, c.name));
                            }
                            MyDialog.Show(logmessages.ToString(), MyDialogWindow.TypeMyDialog.OK);
                        }
                        await MyInventories.Save();
                    }
                    break;
                // Deletes the selected items after a confirmation that lists each name and sum.
                // Whether the warning at the end appears depends on the isdepended of the first
                // selected item only.
                case "Remove":
                    var removelist = ItemsListView.SelectedItems;
                    if (removelist != null && removelist.Count > 0)
                    {
                        var itemsenu = removelist.Cast<ItemClass>();
                        if (itemsenu != null && itemsenu.Count() > 0)
                        {
                            var itemsdepended = itemsenu.First().isdepended;

                            var log = new StringBuilder();
                            foreach (ItemClass pc in itemsenu)
                            {
                                log.AppendLine(String.Format("— {0}, {1}", pc.name, pc.sum.ToString("C2", MySettings.Settings.CultureLanguage)));
                            }

                            if (MyDialog.Show("Вы уверены, что хотите удалить следущие товары:\n" + log, MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                            {
                                bool IsDelete = false;
                                var deleted = new List<ItemClass>();
                                foreach (ItemClass item in itemsenu)
                                {
                                    // Only items whose DB.DeleteItem call returned true are kept
                                    // in deleted. The rest stay in memory.
                                    if (await DB.DeleteItem(item.id)) deleted.Add(item);
                                }
                                IsDelete = deleted.Count > 0;

                                Dictionary<int, double> removed_items = new Dictionary<int, double>();

                                if (IsDelete)
                                {
                                    bool IsUpdateSumPurchase = false;
                                    foreach (var item in deleted)
                                    {
                                        double sum = 0;
                                        foreach (var s in cc.Purchases)
                                        {
                                            if (s.id == item.purchaseid)
                                            {
                                                // Removes the item from its purchase and recomputes
                                                // that purchase's sum from the remaining items.
                                                // Deleting 6 from items of 4, 6 and 10 gives 14. The
                                                // new sum is stored against the removed item's id
                                                // for updating the shown list.
                                                var remove = s.items.Where(x => x.id == item.id).First();
                                                s.items.Remove(remove);
                                                sum = s.items.Sum(x => x.sum);
                                                removed_items.Add(remove.id, sum);
                                                IsUpdateSumPurchase = await DB.UpdateSumPurchase(s.id, sum);
                                                // The purchase sum and every item's totalsum change
                                                // in memory only when DB.UpdateSumPurchase returned
                                                // true for that purchase.
                                                if (IsUpdateSumPurchase)
                                                {
                                                    foreach (var _item in s.items)
                                                    {
                                                        _item.totalsum = sum;
                                                    }

                                                    s.sum = sum;
                                                }
                                            }
                                        }
                                    }
                                    // IsUpdateSumPurchase holds the result of the most recent sum
                                    // update. When it is true, every recorded item is removed from
                                    // the shown list, and its shown siblings get the new total of
                                    // their purchase.
                                    if (IsUpdateSumPurchase)
                                    {
                                        foreach (KeyValuePair<int, double> _item in removed_items)
                                        {
                                            var RemovedItem = cc.Items.Where(x => x.id == _item.Key).First();
                                            cc.Items.Remove(RemovedItem);
                                            foreach (var __item in cc.Items.Where(x => x.purchaseid == RemovedItem.purchaseid))
                                            {
                                                __item.totalsum = _item.Value;
                                            }
                                        }
                                    }
                                }
                                // Calls the single-user auto-split once per distinct purchase
                                // still shown. That method acts only when exactly one user is
                                // configured.
                                foreach (var item in cc.Items.GroupBy(x => x.purchaseid).Select(x => x.First()))
                                {
                                    DependItemsAfterChangedForSingleUser(item.purchaseid);
                                }
                                UpdateStatPanel();
                                if (!(MySettings.Settings.Users.Count() == 1))
                                {
                                    if (itemsdepended)
                                    {
                                        MyDialog.Show("Поскольку эти товары уже рассчитаны, необходимо перерассчитать все товары для правильного отображения.", MyDialogWindow.TypeMyDialog.OK);
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// When the list is editable and neither the combobox nor its item has a category, it
        /// pre-selects a predicted category. The eligibility test is the same one
        /// FillPredictionCategory uses. The Tag marks that the selection came from a guess. Setting
        /// SelectedItem raises the combobox's SelectionChanged event.
        /// </summary>
        private void CategoriesItemComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (cc.IsReadOnlyMode) return;
            var combobox = (sender as ComboBox);
            var item = combobox.DataContext as ItemClass;
            if (item == null) return;

            if (combobox.SelectedItem == null && item.category == null)
            {
                if (item.isdepended == false || MySettings.Settings.Users != null && MySettings.Settings.Users.Count() == 1)
                {
                    MyCategoryClass cat = MyCategories.DoPredictionGuess(item.name);
                    if (cat != null)
                    {
                        combobox.Tag = "DoPredictionGuess_Found";
                        combobox.SelectedItem = cat;
                    }
                }
            }
        }
        /// <summary>
        /// Edits an item row in place, with the same Change, CancelChange, SuccessChange and
        /// DeleteChange modes as the purchase editor. The price and quantity editors live in
        /// PriceGrid.
        /// </summary>
        private async void ChangeItemButton_Click(object sender, RoutedEventArgs e)
        {
            var BtnStatus = (sender as Button).CommandParameter as string;
            var CellGrid = (sender as Button).Tag as Grid;

            var BtnChange = CellGrid.FindName("ChangeButton") as Button;
            var NameTextBox = CellGrid.FindName("NameTextBox") as TextBox;
            var NameTextBlock = CellGrid.FindName("NameTextBlock") as TextBlock;
            var PriceGrid = CellGrid.FindName("PriceGrid") as Grid;
            var PriceTextBlock = CellGrid.FindName("PriceTextBlock") as TextBlock;
            var IsEditBorder = CellGrid.FindName("IsEditBorder") as Border;
            var PriceGridPriceTextBox = CellGrid.FindName("PriceGridPriceTextBox") as TextBox;
            var PriceGridQuantityTextBox = CellGrid.FindName("PriceGridQuantityTextBox") as TextBox;

            switch (BtnStatus)
            {
                case "Change":
                    IsEditBorder.Visibility = Visibility.Visible;

                    BtnChange.Visibility = Visibility.Hidden;
                    NameTextBox.Visibility = Visibility.Visible;
                    NameTextBlock.Visibility = Visibility.Hidden;
                    NameTextBlock.ToolTip = NameTextBlock.Text;
                    PriceGrid.Visibility = Visibility.Visible;
                    PriceTextBlock.Visibility = Visibility.Hidden;

                    NameTextBox.Focus();
                    break;

                case "CancelChange":
                    IsEditBorder.Visibility = Visibility.Hidden;

                    BtnChange.Visibility = Visibility.Visible;
                    NameTextBox.Visibility = Visibility.Hidden;
                    NameTextBlock.Visibility = Visibility.Visible;
                    NameTextBlock.Text = NameTextBlock.ToolTip.ToString();
                    NameTextBox.Text = NameTextBlock.ToolTip.ToString();
                    PriceGrid.Visibility = Visibility.Hidden;
                    PriceTextBlock.Visibility = Visibility.Visible;
                    break;

                case "SuccessChange":
                    var Item = (sender as Button).DataContext as ItemClass;

                    // True when exactly one user is configured. In that case a changed item is
                    // re-split automatically afterwards, and the warning about settled items is
                    // skipped.
                    bool isdepended_onechangedusers;
                    if (MySettings.Settings.Users.Count() == 1)
                    {
                        isdepended_onechangedusers = true;
                    }
                    else
                    {
                        isdepended_onechangedusers = false;
                    }
                            
                    if (!isdepended_onechangedusers && Item.isdepended)
                    {
                        MyDialog.Show("Покупка этого товара уже рассчитана, после ее изменения, необходимо перерассчитать покупку для правильного отображения.", MyDialogWindow.TypeMyDialog.OK);
                    }


                    // The save goes ahead only if both price and quantity parse with
                    // TryParseToCurrency. The new sum is their product passed through
                    // ToFormatOfCurrency, so price 2.5 and quantity 3 give 7.5 before formatting.
                    // An empty name returns with the editor still open.
                    string price = PriceGridPriceTextBox.Text;
                    string quantity = PriceGridQuantityTextBox.Text;
                    if (!string.IsNullOrEmpty(price) && !string.IsNullOrEmpty(quantity))
                    {
                        var _price = price.TryParseToCurrency();
                        var _quantity = quantity.TryParseToCurrency();

                        if (_price.HasValue && _quantity.HasValue)
                        {
                            double newprice = _price.Value;
                            double newquantity = _quantity.Value;
                            double newsum = (newprice * newquantity).ToFormatOfCurrency();

                            if (string.IsNullOrEmpty(NameTextBox.Text)) return;
                            // In-memory item fields change only after DB.UpdateItem returns true.
                            if (!await DB.UpdateItem(Item.id, NameTextBox.Text.Trim(), newprice, newquantity, newsum)) return;
                            
                            Item.sum = newsum;
                            Item.price = newprice;
                            Item.quantity = newquantity;
                            Item.name = NameTextBox.Text.Trim();

                            // The purchase total comes back from
                            // DB.UpdateSumPurchaseBasedOnAllSumItems_AUTO. A null result stops
                            // here, leaving the editor open and the in-memory total unchanged.
                            double? sum_indb = await DB.UpdateSumPurchaseBasedOnAllSumItems_AUTO(Item.purchaseid);
                            if (sum_indb == null) return;
                            double sum = sum_indb.Value;

                            foreach (var item in cc.Purchases)
                            {
                                if (item.id == Item.purchaseid)
                                {
                                    item.sum = sum;
                                    foreach (var _item in item.items)
                                    {
                                        _item.totalsum = sum; 
                                    }
                                }
                            }
                            {
                                IsEditBorder.Visibility = Visibility.Visible;
                                IsEditBorder.Background = Brushes.Yellow;
                                BtnChange.Visibility = Visibility.Visible;


                                NameTextBox.Visibility = Visibility.Hidden;
                                NameTextBlock.Visibility = Visibility.Visible;
                                NameTextBlock.ToolTip = NameTextBox.Text;
                                NameTextBlock.Text = NameTextBox.Text;

                                PriceGrid.Visibility = Visibility.Hidden;
                                PriceTextBlock.Visibility = Visibility.Visible;

                                // With a single user the purchase is re-split to that user
                                // straight away. With several users only the earlier warning
                                // covers the changed split.
                                if (isdepended_onechangedusers) DependItemsAfterChangedForSingleUser(Item.purchaseid);
                                UpdateStatPanel();
                            }
                        }

                    }
                    break;


                // Deletes one item after confirmation. Once DB.DeleteItem returns true, the item
                // is taken out of its purchase in every case. Sums are updated only when the
                // recomputed total is not null, and only then does the item leave the shown list.
                // FirstOrDefault yields null if the item is already gone, and Remove(null) then
                // just returns false.
                case "DeleteChange":
                    if (MyDialog.Show("Вы уверены, что хотите удалить позицию?", MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                    {
                        var selected = (sender as Button).DataContext as ItemClass;
                        if (await DB.DeleteItem(selected.id))
                        {
                            double? sum_indb = await DB.UpdateSumPurchaseBasedOnAllSumItems_AUTO(selected.purchaseid);
                            double sum = sum_indb ?? 0;
                            bool sum_updated = sum_indb != null;
                            foreach (var item in cc.Purchases)
                            {
                                if (item.id == selected.purchaseid)
                                {
                                    item.items.Remove(item.items.FirstOrDefault(x => x.id == selected.id));
                                    if (sum_updated) 
                                    {
                                        foreach (var subitem in item.items)
                                        {
                                            subitem.totalsum = sum;
                                        }
                                        item.sum = sum;
                                    }
                                    
                                }
                            }
                            if (sum_updated)
                            {
                                cc.Items.Remove(selected);
                                foreach (var item in cc.Items.Where(x => x.purchaseid == selected.purchaseid))
                                {
                                    item.totalsum = sum;
                                }

                                DependItemsAfterChangedForSingleUser(selected.purchaseid);
                                UpdateStatPanel();
                            }
                            
                        }
                        
                    }
                    break;
            }
        }

        /// <summary>
        /// Updates a live preview of the sum while price or quantity is typed. If either value
        /// fails to parse, the previous sum text stays as it was.
        /// </summary>
        private void PriceTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            var CellGrid = (sender as TextBox).Tag as Grid;

            var PriceGridSumTextBlock = CellGrid.FindName("PriceGridSumTextBlock") as TextBlock;
            var PriceGridPriceTextBox = CellGrid.FindName("PriceGridPriceTextBox") as TextBox;
            var PriceGridQuantityTextBox = CellGrid.FindName("PriceGridQuantityTextBox") as TextBox;

            var price = PriceGridPriceTextBox.Text.TryParseToCurrency();
            if (price.HasValue)
            {
                double curprice = price.Value;

                var quantity = PriceGridQuantityTextBox.Text.TryParseToCurrency();
                if (quantity.HasValue)
                {
                    double curquantity = quantity.Value;

                    double sum = (curprice * curquantity).ToFormatOfCurrency();
                    PriceGridSumTextBlock.Text = sum.ToString("C2", MySettings.Settings.CultureLanguage);
                }

            }
        }
        /// <summary>
        /// Adds a placeholder item to a purchase from its group header in the items list. The
        /// DataContext is the CollectionViewGroup, and the purchase id is read from the group's
        /// first item, so the group must not be empty.
        /// </summary>
        private async void AddNewItemButton_Click(object sender, RoutedEventArgs e)
        {
            int idpurchase = ((sender as Button).DataContext as CollectionViewGroup).Items.Cast<ItemClass>().First().purchaseid;
            foreach (var s in cc.Purchases)
            {
                if (s.id == idpurchase)
                {
                    if(s.getwhopaid == null) s.setwhopaid = -1;

                    // The new item copies the purchase's date, payer, name and isdepended value,
                    // and gets a fresh zeroed share list from FillPartOfPurchaseClass.
                    ItemClass new_item = new ItemClass()
                    {
                        dt = s.dt,
                        setwhopaid = s.getwhopaid.Id,
                        id = -1,
                        isdepended = s.isdepended,
                        name = NameOfNewObject,
                        purchaseid = s.id,
                        purchasename = s.name,
                        purchase = s,
                        PartPurchaseOfUsers = FillPartOfPurchaseClass()
                    };

                    int added_item_id = await DB.AddItem(s.id, new_item);
                    // DB.AddItem returning -1 adds nothing. On any other value that id replaces
                    // the placeholder -1. The purchase is flagged as having uncategorised items,
                    // since the new item has no category.
                    if (added_item_id != -1)
                    {
                        new_item.id = added_item_id;
                        new_item.purchase.IsExistEmptyCategories = true;
                        s.items.Add(new_item);
                        cc.Items.Add(new_item);
                    }
                }
            }
        }

        /// <summary>
        /// While the dropdown is closed the wheel event is marked handled, so scrolling over a
        /// combobox does not change an item's category.
        /// </summary>
        private void CategoriesItemComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled =  !(sender as ComboBox).IsDropDownOpen;
        }
        /// <summary>
        /// Prepares an item's split list when it loads, except in read-only mode. A list with no
        /// source gets one zero entry per user. When more than one user is configured, the
        /// equal-split entry is appended once, detected by its balanceID id.
        /// </summary>
        private void UsersDependListView_Loaded(object sender, RoutedEventArgs e)
        {
            if (cc.IsReadOnlyMode) return;
            ListView _UsersDependListView = (sender as ListView);
            if (_UsersDependListView.ItemsSource == null)
            {
                _UsersDependListView.ItemsSource = FillPartOfPurchaseClass();
            }
            var target = _UsersDependListView.ItemsSource as ObservableCollection<PartOfPurchaseClass>;
            if (target.Where(x => x.Key.Id == balanceID).Count() == 0 && MySettings.Settings.Users.Count > 1)
            {
                target.Add(new PartOfPurchaseClass()
                {
                    Key = new User()
                    {
                        Id = balanceID,
                        Name = "Поровну",
                        RelativePhotoPath = "../Images/balance.png"
                    },
                    Value = 0
                });
            }
        }
        /// <summary>
        /// Builds a new collection with one zero share per configured user, in settings order. Each
        /// call returns separate entries, so no two items share share objects.
        /// </summary>
        private ObservableCollection<PartOfPurchaseClass> FillPartOfPurchaseClass()
        {
            var _target = new ObservableCollection<PartOfPurchaseClass>();
            foreach (User user in MySettings.Settings.Users)
            {
                _target.Add(new PartOfPurchaseClass()
                {
                    Key = user,
                    Value = 0
                });
            }
            return _target;
        }
        /// <summary>
        /// Recalculates an item's split when a user or the equal-split entry is chosen, then
        /// rebuilds the settlement summary once every shown item has had a choice.
        /// </summary>
        private void UsersDependListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView listview = (sender as ListView);
            ItemClass car_item = listview.DataContext as ItemClass;
            if (car_item == null) return;
            double sum = car_item.sum;
            var target = listview.ItemsSource as ObservableCollection<PartOfPurchaseClass>;

            var data = listview.SelectedItem as PartOfPurchaseClass;
            // For an equal split the item sum is divided among the real users; the list count
            // includes the equal-split entry, which is why one is subtracted. Sum 90 with three
            // users plus that entry gives 90 / 3 = 30 each.
            if (data.Key.Id == balanceID)
            {
                foreach (var item in target)
                {
                    if (item.Key.Id != balanceID)
                    {
                        item.Value = (sum / (target.Count() - 1)).ToFormatOfCurrency();
                    }
                    else
                    {
                        item.Value = balanceValueDone;
                    }
                }
            }
            else
            {
                // Choosing one user puts the whole item sum on that user and sets every other user
                // to 0. In both branches the equal-split entry gets balanceValueDone, which marks
                // the item as handled.
                foreach (var item in target)
                {
                    if (item.Key.Id != balanceID)
                    {
                        if (item.Key == data.Key)
                        {
                            item.Value = sum.ToFormatOfCurrency();
                        }
                        else
                        {
                            item.Value = 0;
                        }
                    }
                    else
                    {
                        item.Value = balanceValueDone;
                    }
                }
            }
            // Groups the equal-split entries of all shown items by value, ascending. One group
            // means they all hold the same value. Two groups, such as 0 and -2, mean some items
            // are still untouched.
            var savedvalues = cc.Items.SelectMany(x => x.PartPurchaseOfUsers).GroupBy(x => x.Key).Where(x => x.Key.Id == balanceID)
                .SelectMany(x => x).GroupBy(x => x.Value).OrderBy(x => x.Key);
            if (savedvalues.Count() == 1)
            {
                // For each payer, sums what every other user owes across that payer's items. The
                // equal-split entry and the payer's own share are left out, and debtors are sorted
                // largest first. If A paid a 90 item split equally with B, A's group lists B with
                // 45.
                var savedvalues_WhoPaid = cc.Items.GroupBy(x => x.getwhopaid).Select(x => new
                {
                    WhoPaid = x.Key,
                    Parts = x.SelectMany(y => y.PartPurchaseOfUsers).GroupBy(y => y.Key).Select(g => new { User = g.Key, Sum = g.Sum(y => y.Value)}).Where(g => g.User.Id != balanceID && x.Key != g.User).OrderByDescending(g => g.Sum).ToList()
                });

                ResultOfDebtItemsControl.ItemsSource = savedvalues_WhoPaid;
                // summarypart flattens this into one entry per nonzero debt: Key owes WhoPaid the
                // amount in Value.
                List<PartOfPurchaseClass> summarypart = new List<PartOfPurchaseClass>();
                List<PartOfPurchaseClass> unionpart = new List<PartOfPurchaseClass>();
                foreach(var user in savedvalues_WhoPaid)
                {
                    foreach (var person in user.Parts)
                    {
                        if (person.Sum != 0)
                            summarypart.Add(new PartOfPurchaseClass { WhoPaid = user.WhoPaid, Key = person.User, Value = person.Sum });
                    }
                }
                //pre{A: B}{B: A} -> {B: A}
                foreach (PartOfPurchaseClass pre in summarypart)
                {
                    // Nets out debts in both directions between the same two users. The reverse
                    // amount is subtracted, and if the result is negative the direction is flipped
                    // and the absolute value kept. B owes A 45 and A owes B 20 gives B owes A 25,
                    // whichever entry is met first. The Exists check stops the same pair from
                    // being added again when its reverse entry comes up.
                    IEnumerable<PartOfPurchaseClass> replacable = summarypart.Where(x => x.Key == pre.WhoPaid && x.WhoPaid == pre.Key);
                    if (replacable != null && replacable.Count() > 0 && !unionpart.Exists(x => x.Key == pre.Key && x.WhoPaid == pre.WhoPaid || x.WhoPaid == pre.Key && x.Key == pre.WhoPaid))
                    {
                        foreach (PartOfPurchaseClass replace in replacable)
                        {
                            pre.Value = pre.Value - replace.Value;
                            if (pre.Value < 0)
                            {
                                var temp_user = new { User = pre.WhoPaid, WhoPaid = pre.Key };
                                pre.WhoPaid = temp_user.WhoPaid;
                                pre.Key = temp_user.User;
                                pre.Value = Math.Abs(pre.Value);
                            }
                            unionpart.Add(new PartOfPurchaseClass { WhoPaid = pre.WhoPaid, Key = pre.Key, Value = pre.Value });
                        }
                    }
                    else if (!unionpart.Exists(x => x.Key == pre.Key && x.WhoPaid == pre.WhoPaid || x.WhoPaid == pre.Key && x.Key == pre.WhoPaid))
                    {
                        unionpart.Add(new PartOfPurchaseClass { WhoPaid = pre.WhoPaid, Key = pre.Key, Value = pre.Value });
                    }
                }
                // Drops pairs that cancel exactly. A 30 debt each way nets to 0 and is not shown.
                ResultOneItemsControl.ItemsSource = unionpart?.Where(x => x.Value != 0);
                Console.WriteLine("Items has been pre_depended.");
            }
            else if (savedvalues.Count() > 0)
            {
                // With items still unchosen, this logs how many equal-split entries hold the
                // lowest value against the number of shown items. Three of five chosen prints 3/5.
                Console.WriteLine("{0}/{1}", savedvalues.ElementAt(0).Count(), cc.Items.Count());
            }
        }

        /// <summary>
        /// Auto-splits a purchase when exactly one user is configured; otherwise it does nothing.
        /// Every share of each shown item of the purchase gets that user as payer and debtor with
        /// the full item sum, and is sent to DB.DependItems. The method is async void, so callers
        /// continue before it finishes.
        /// </summary>
        private async void DependItemsAfterChangedForSingleUser(int purchaseid)
        {
            bool issuccess = false;
            IEnumerable<ItemClass> items = cc.Items.Where(x => x.purchaseid == purchaseid);
            var user = MySettings.Settings.Users;
            if (items != null && items.Count() > 0 && user != null && user.Count() == 1)
            {
                User firstuser = user.First();

                foreach (ItemClass item in items)
                {
                    foreach (PartOfPurchaseClass part in item.PartPurchaseOfUsers)
                    {
                        part.WhoPaid = firstuser;
                        part.Key = firstuser;
                        part.Value = item.sum;
                    }
                    if (await DB.DependItems(item.id, item.PartPurchaseOfUsers))
                    {
                        issuccess = true;
                        item.isdepended = true;
                    }
                }
                // If at least one item was accepted, one purchase-level share is built whose value
                // is the sum of the shown items. After DB.DependPurchase returns true, the
                // purchase is marked settled in memory.
                if (issuccess)
                {
                    var purchases = cc.Purchases.Where(x => x.id == purchaseid);
                    if (purchases != null && purchases.Count() > 0)
                    {
                        var purchase = purchases.First();
                        double sum = items.Sum(x => x.sum);
                        ObservableCollection<PartOfPurchaseClass> part = new ObservableCollection<PartOfPurchaseClass>
                        {
                            new PartOfPurchaseClass()
                            {
                                Key = firstuser,
                                WhoPaid = firstuser,
                                Value = sum
                            }
                        };
                        if (await DB.DependPurchase(purchaseid, part))
                        {
                            foreach (PurchaseClass purchase_item in cc.Purchases)
                            {
                                if (purchase_item.id == purchaseid)
                                {
                                    purchase_item.PartPurchaseOfUsers = part;
                                    purchase_item.isdepended = true;
                                }
                            }
                            ClearValues(false);
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Settles the shown items with their current splits after confirmation. The button is
        /// disabled and recoloured while this runs, and both are restored at the end whatever the
        /// answer.
        /// </summary>
        private async void DependPurchasesButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            var res = MyDialog.Show("Текущий список покупок будет рассчитан,\nпродолжить?", MyDialogWindow.TypeMyDialog.YESNO);
            btn.IsEnabled = false;
            var btndepndforegorund = btn.Foreground;
            btn.Foreground = (Application.Current.FindResource("Foreground.Pressed") as SolidColorBrush);
            if (res == MyDialogWindow.TypeAnswerMyDialog.YES)
            {
                bool issuccess = false;
                // DB.DependItems is called once per shown item. A single success is enough to go
                // on to the purchase-level step.
                foreach (var item in cc.Items)
                {
                    if (await DB.DependItems(item.id, item.PartPurchaseOfUsers))
                    {
                        issuccess = true;
                        item.isdepended = true;
                    }
                }
                if (issuccess)
                {
                    // Builds one row per purchase among the shown items, holding each user's
                    // summed share without the equal-split entry. The payer is taken from the
                    // purchase's first shown item. A 90 purchase paid by A and split equally gives
                    // A 45 and B 45, both with payer A.
                    var table = cc.Items.GroupBy(x => x.purchaseid).Select(x => new
                    {
                        id = x.Key,
                        Parts = x.SelectMany(y => y.PartPurchaseOfUsers).Where(y => y.Key.Id != balanceID).GroupBy(y => y.Key).Select(y => new
                        {
                            whopaid = x.First().getwhopaid,
                            who = y.Key,
                            sum = y.Sum(f => f.Value)
                        })
                    });

                    Dictionary<int, ObservableCollection<PartOfPurchaseClass>> listsumpart = new Dictionary<int, ObservableCollection<PartOfPurchaseClass>>();
                    foreach (var item in table)
                    {
                        ObservableCollection<PartOfPurchaseClass> _part = new ObservableCollection<PartOfPurchaseClass>();
                        foreach (var s in item.Parts)
                        {
                            _part.Add(new PartOfPurchaseClass() { Key = s.who, Value = s.sum, WhoPaid = s.whopaid });
                        }
                        listsumpart.Add(item.id, _part);
                    }

                    bool IsAssignDependsPurchaseOfUsers = false;
                    foreach (var item in listsumpart)
                    {
                        // The flag keeps only the result of the last DB.DependPurchase call, and
                        // it decides whether memory and history are updated.
                        IsAssignDependsPurchaseOfUsers = await DB.DependPurchase(item.Key, item.Value);
                    }


                    if (IsAssignDependsPurchaseOfUsers)
                    {
                        foreach (var item in cc.Purchases)
                        {
                            foreach (var _item in listsumpart)
                            {
                                if (item.id == _item.Key)
                                {
                                    item.PartPurchaseOfUsers = _item.Value;
                                    item.isdepended = true;
                                }
                            }
                        }
                        // Reads the netted debts from the settlement list filled by
                        // UsersDependListView_SelectionChanged, so that list must already be
                        // populated. Each debt is recorded twice with one shared timestamp: as an
                        // expense for the debtor and as a transfer for the payer.
                        var itemscol = ResultOneItemsControl.ItemsSource.Cast<PartOfPurchaseClass>();
                        DateTime history_dt = DateTime.Now;
                        foreach (PartOfPurchaseClass piece in itemscol)
                        {
                            await DB.AddHistory(piece.Key, piece.Value, history_dt, TypeHistory.Расход);
                            await DB.AddHistory(piece.WhoPaid, piece.Value, history_dt, TypeHistory.Перечисление);
                        }
                        ClearValues(false);
                        UpdateStatPanel();
                    }
                }
            }
            btn.Foreground = btndepndforegorund;
            btn.IsEnabled = true;
        }

        /// <summary>
        /// Sets each context menu entry's state as it loads. The Tag names the list, Items or
        /// Purchases, and the CommandParameter names the action. Every entry starts enabled and is
        /// disabled when its list is empty.
        /// </summary>
        private void MenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            if (cc.Purchases == null) return;

            MenuItem item = (sender as MenuItem);
            string cmd = item.CommandParameter as string;
            string current_dataview = item.Tag as string;
            item.IsEnabled = true;
            if (current_dataview == "Items")
            {
                if (cc.Items.Count() == 0) item.IsEnabled = false;
                if (cmd == "AddInventory")
                {
                    if (ItemsListView.SelectedItems.Count == 0)
                    {
                        item.IsEnabled = false;
                    }
                    else
                    {
                        item.IsEnabled = true;
                    }
                    ChangeContextMenuHeaderCountSelectedItems_Items(item);
                    return;
                }
                if (cmd == "Remove")
                {
                    // The item Remove entry is hidden with no selection or in read-only mode.
                    // Outside god mode it is also hidden when every shown item is settled and more
                    // than one user is configured.
                    if (ItemsListView.SelectedItems.Count == 0 || cc.IsReadOnlyMode)
                    {
                        item.Visibility = Visibility.Hidden;
                    }
                    else if (cc.Items.Count() > 0 && !MySettings.Settings.IsGodMode)
                    {
                        if (cc.Items.GroupBy(x => x.isdepended).Count() == 1 && cc.Items.First().isdepended && MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 1)
                        {
                            item.Visibility = Visibility.Hidden;
                        }
                        else item.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        item.Visibility = Visibility.Visible;
                    }
                    ChangeContextMenuHeaderCountSelectedItems_Items(item);
                    return;
                }
            }
            else if (current_dataview == "Purchases")
            {
                if (cc.Purchases.Count() == 0) item.IsEnabled = false;
                if (cmd == "AddPurchase")
                {
                    item.IsEnabled = true;
                    return;
                }
                else if (cmd == "ShowItemsForRead")
                {
                    ChangeContextMenuHeaderCountSelectedItems_Purchases(item, false, false);
                    return;
                }
                else if (cmd == "UnionPurchases")
                {
                    ChangeContextMenuHeaderCountSelectedItems_Purchases(item, true, false);
                    return;
                }
                else if (cmd == "Remove")
                {
                    ChangeContextMenuHeaderCountSelectedItems_Purchases(item, false, true);
                    return;
                }
                else if (cmd == "Undepended")
                {
                    // Undepended is offered only with several users. It is changed to Visible only
                    // from Collapsed, so an entry hidden earlier stays hidden.
                    if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 1)
                    {
                        if (item.Visibility == Visibility.Collapsed) item.Visibility = Visibility.Visible;
                    }
                    else item.Visibility = Visibility.Hidden;
                }
                else if (cmd == "Selected")
                {
                    ChangeContextMenuHeaderCountSelectedItems_Purchases(item, false, false);
                }
            }
        }

        /// <summary>
        /// Shows the selection count in the entry's header and disables the entry when too few
        /// purchases are selected. Merging needs more than one, the other actions at least one: one
        /// selected purchase with IsUnion clears the header and disables the entry. A merge entry
        /// is also disabled when the selection mixes settled and unsettled purchases.
        /// </summary>
        private void ChangeContextMenuHeaderCountSelectedItems_Purchases(MenuItem menuitem, bool IsUnion, bool IsRemove)
        {
            if (PurchasesListView.ItemsSource != null)
            {
                var selecteditems = PurchasesListView.SelectedItems;
                int ifupunion = 0;
                if (IsUnion) ifupunion = 1;

                if (IsRemove)
                {
                    // With several users, Remove is visible only in god mode. With one user it is
                    // visible.
                    if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 1)
                    {
                        if (!MySettings.Settings.IsGodMode)
                        {
                            menuitem.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            menuitem.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        menuitem.Visibility = Visibility.Visible;
                    }
                }

                if (selecteditems != null && selecteditems.Count > ifupunion)
                {
                    var countselecteditems = selecteditems.Count;
                    menuitem.Header = String.Format("({0})", countselecteditems);
                    if (IsUnion)
                    {
                        var selectgroupitems = selecteditems.Cast<PurchaseClass>();
                        if (selectgroupitems.GroupBy(x => x.isdepended).Count() > 1)
                        {
                            menuitem.IsEnabled = false;
                        }
                    }
                }
                else
                {
                    menuitem.Header = "";
                    menuitem.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Puts the number of selected items into the entry's header. SelectedItems of a ListView
        /// is normally not null, so the else branch is a fallback.
        /// </summary>
        private void ChangeContextMenuHeaderCountSelectedItems_Items(MenuItem menuitem)
        {
            if (ItemsListView.ItemsSource != null)
            {
                var selecteditems = ItemsListView.SelectedItems;
                if (selecteditems != null)
                {
                    var countselecteditems = selecteditems.Count;
                    menuitem.Header = String.Format("({0})", countselecteditems);
                }
                else
                {
                    menuitem.Header = "";
                    menuitem.IsEnabled = false;
                }
            }
        }
        /// <summary>
        /// Focusing the purchases list counts as having seen new purchases.
        /// </summary>
        private void PurchasesListView_GotFocus(object sender, RoutedEventArgs e)
        {
            NotificationsUpdater.Notifications.CountNewPurchases = 0;
        }
        /// <summary>
        /// Shows the total and count of the selected purchases only when at least two are selected.
        /// The total is passed through ToFormatOfCurrency.
        /// </summary>
        private void PurchasesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selecteditems = (sender as ListView).SelectedItems;
            if (selecteditems != null && selecteditems.Count > 1)
            {
                var purchases = selecteditems.Cast<PurchaseClass>();
                if (purchases != null && purchases.Count() > 1)
                {
                    SelectedItemsSummaryGrid.Visibility = Visibility.Visible;
                    SelectedItemsSummaryLabel.Content = purchases.Sum(x => x.sum).ToFormatOfCurrency();
                    SelectedItemsCountLabel.Content = purchases.Count();
                }
                else
                {
                    SelectedItemsSummaryGrid.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                SelectedItemsSummaryGrid.Visibility = Visibility.Hidden;
            }
        }

        private void PeriodComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            PeriodOfSearchingComboBox.ItemsSource = Enum.GetValues(typeof(PeriodDate));
        }

        /// <summary>
        /// The button is disabled during the handler so a second click cannot start overlapping
        /// work. The CommandParameter picks search, clear text, open the extra options, or list
        /// uncategorised items.
        /// </summary>
        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            var _btn = (sender as Button);
            _btn.IsEnabled = false;
            string _btncmd = _btn.CommandParameter as string;
            switch (_btncmd)
            {
                case "Search":
                    ClearValues(true);
                    string searchtext = SearchContentTextBox.Text;
                    // The period cast needs the period combobox to have a selection, and the
                    // category cast needs any selection to be a MyCategoryClass.
                    PeriodDate period = (PeriodDate)PeriodOfSearchingComboBox.SelectedItem;
                    bool? isseacrhingincategory = SearchInCategoryCheckBox.IsChecked;
                    MyCategoryClass chosencategory = (MyCategoryClass)CategoriesItemComboBox.SelectedItem;
                    ObservableCollection<ItemClass> SearchedContent = null;

                    // With text: an unchecked box searches text only, while a checked or
                    // indeterminate box searches text within the chosen category. Without text,
                    // only a checked box with a category searches by category. Any other
                    // combination leaves SearchedContent null and clears the list.
                    if (!string.IsNullOrEmpty(searchtext))
                    {
                        if (isseacrhingincategory == false)
                        {
                            SearchedContent = await DB.SearchItems(cc.dateTime, period, TypeSearching.OnlyText, searchtext);
                        }
                        else if (chosencategory != null)
                        {
                            SearchedContent = await DB.SearchItems(cc.dateTime, period, TypeSearching.CategoriesAndText, searchtext, chosencategory);
                        }
                    }
                    else
                    {
                        if (isseacrhingincategory == true)
                        {
                            if (chosencategory != null)
                            {
                                SearchedContent = await DB.SearchItems(cc.dateTime, period, TypeSearching.OnlyCategories, null, chosencategory);
                            }
                        }
                    }
                    if (SearchedContent != null)
                    {
                        cc.Items = SearchedContent;
                        cc.IsSearchMode = true;
                    }
                    else
                    {
                        ClearValues(true);
                    }
                    break;

                case "Clear":
                    SearchContentTextBox.Text = null;
                    ClearSearchContentButton.Visibility = Visibility.Hidden;
                    break;

                case "ShowPopup":
                    AdditionalSearchPanelPopup.IsOpen = true;
                    break;

                case "WithoutCategoriesPopup":
                    ObservableCollection<ItemClass> SearchedContent_ = null;
                    // Searches a one-year period for items whose category Id is -1, the same value
                    // AddInventory stores for an uncategorised item.
                    SearchedContent_ = await DB.SearchItems(cc.dateTime, PeriodDate.Год, TypeSearching.OnlyCategories, null, new MyCategoryClass() { Id = -1 });

                    if (SearchedContent_ != null)
                    {
                        cc.Items = SearchedContent_;
                        cc.IsSearchMode = true;
                    }
                    AdditionalSearchPanelPopup.IsOpen = false;
                    break;
            }
            _btn.IsEnabled = true;
        }

        /// <summary>
        /// During KeyDown the text does not yet include the key just typed. PreviewKeyUp repeats
        /// the check after the text has changed.
        /// </summary>
        private void SearchContentTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (string.IsNullOrEmpty((sender as TextBox).Text))
            {
                ClearSearchContentButton.Visibility = Visibility.Hidden;
            }
            else
            {
                ClearSearchContentButton.Visibility = Visibility.Visible;
            }
        }
        private void SearchContentTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (string.IsNullOrEmpty((sender as TextBox).Text))
            {
                ClearSearchContentButton.Visibility = Visibility.Hidden;
            }
            else
            {
                ClearSearchContentButton.Visibility = Visibility.Visible;
            }
            // Enter in the search box acts like clicking the search button.
            if (e.Key == Key.Return)
            {
                SearchingButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }
        /// <summary>
        /// Resets the new-purchase panel. With a single user that user is preselected and the payer
        /// list is hidden; otherwise the payer must be chosen again.
        /// </summary>
        private void ClearValuesOfNewPurchase()
        {
            NewItemOfNewPurchase_Price_TexBox.Clear();
            NewItemOfNewPurchase_Quantity_TexBox.Clear();
            NewItemOfNewPurchase_Name_TexBox.Clear();

            NewPurchase_NameTextBox.Text = "";
            NewPurchase_NameTextBox.IsEnabled = true;
            NewPurchase_DatePicker.Visibility = Visibility.Visible;
            NewPurchase_TextBlock.Visibility = Visibility.Hidden;

            SumOf_NewItemsCollectionOfNewPurchase_Label.Content = 0;
            cc.NewItems.Clear();

            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() == 1)
            {
                UsersSelectedWhoPaidListViewOfNewPurchase.SelectedIndex = 0;
                SelectedUserGridOfNewPurchase.Visibility = Visibility.Visible;
                UsersSelectedWhoPaidListViewOfNewPurchase.Visibility = Visibility.Hidden;
            }
            else
            {
                UsersSelectedWhoPaidListViewOfNewPurchase.SelectedItem = null;
                SelectedUserGridOfNewPurchase.Visibility = Visibility.Hidden;
                UsersSelectedWhoPaidListViewOfNewPurchase.Visibility = Visibility.Visible;
                UsersSelectedWhoPaidListViewOfNewPurchase.IsEnabled = true;
            }
        }
        /// <summary>
        /// The array order is the binding contract for the panel: count of settled purchases, count
        /// of all purchases, sum of settled purchases, sum of all purchases. Ten purchases with
        /// four settled give 4, 10, then the two sums.
        /// </summary>
        public void UpdateStatPanel()
        {
            if (cc.Purchases == null) return;
            var undepended = cc.Purchases.Where(x => x.isdepended);
            int count_undepended = undepended.Count();
            int count_all = cc.Purchases.Count();
            double sum_allpurchasesmonth = cc.Purchases.Select(x => x.sum).Sum();
            double sum_depended = undepended.Select(x => x.sum).Sum();
            var values = new double?[] { count_undepended, count_all, sum_depended, sum_allpurchasesmonth };
            MiniStatPanelGrid.DataContext = values;
        }
        /// <summary>
        /// Shows a notice for two seconds. Callers do not await it.
        /// </summary>
        private async void ShowNotfiyTextBlockOfNewPurchaseGridControl(string text)
        {
            NotifyTextBlock.Text = text;
            NotifyTextBlock.Visibility = Visibility.Visible;
            await Task.Delay(2000);
            NotifyTextBlock.Visibility = Visibility.Hidden;
            NotifyTextBlock.Text = null;
        }
        /// <summary>
        /// Runs the new-purchase panel's commands: cancel, add a draft item, remove a draft item,
        /// or submit the purchase.
        /// </summary>
        private async void AddNewPurchase_Control_Button_Click(object sender, RoutedEventArgs e)
        {
            Button btntag = (sender as Button);
            string parameter = btntag.CommandParameter as string;
            switch (parameter)
            {
                case "Cancel":
                    ClearValuesOfNewPurchase();
                    NewPurchaseGrid.Visibility = Visibility.Hidden;
                    break;

                case "AddItem":
                    DateTime dtnow = DateTime.Now;
                    // SelectedDate.Value needs a picked date. The current time of day is attached
                    // to it, so draft items keep the order in which they were entered.
                    DateTime selected_date = NewPurchase_DatePicker.SelectedDate.Value;
                    var dt = new DateTime(selected_date.Year, selected_date.Month, selected_date.Day, dtnow.Hour, dtnow.Minute, dtnow.Second);

                    var selected = UsersSelectedWhoPaidListViewOfNewPurchase.SelectedItem;
                    if (selected != null)
                    {
                        User selected_user = selected as User;

                        string itemname = NewItemOfNewPurchase_Name_TexBox.Text;
                        string itemquantity = NewItemOfNewPurchase_Quantity_TexBox.Text;
                        string itemprice = NewItemOfNewPurchase_Price_TexBox.Text;
                        string name = NewPurchase_NameTextBox.Text;
                        // Checks run in a fixed order, and each failure shows its own notice:
                        // payer chosen, all four fields filled, quantity parses, then price
                        // parses.
                        if (!string.IsNullOrEmpty(itemname) && !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(itemprice) && !string.IsNullOrEmpty(itemquantity))
                        {
                            var _quantity = itemquantity.TryParseToCurrency();
                            if (_quantity.HasValue)
                            {
                                double quantity = _quantity.Value;

                                var tryparse_price = itemprice.TryParseToCurrency();
                                if (tryparse_price.HasValue)
                                {
                                    double price = tryparse_price.Value;
                                    cc.NewItems.Add(new ItemClass()
                                    {
                                        dt = dt,
                                        setwhopaid = selected_user.Id,
                                        id = -1,
                                        isdepended = false,
                                        name = itemname,
                                        purchaseid = -1,
                                        purchasename = name,
                                        price = price,
                                        quantity = quantity,
                                        sum = (price * quantity).ToFormatOfCurrency(),
                                        totalsum = 0
                                    });

                                    // After the first draft item, the purchase name, date and
                                    // payer are locked, so every draft item shares them. Removing
                                    // the last draft item unlocks them again.
                                    NewPurchase_NameTextBox.IsEnabled = false;
                                    NewPurchase_DatePicker.Visibility = Visibility.Hidden;
                                    NewPurchase_TextBlock.Visibility = Visibility.Visible;
                                    SelectedUserGridOfNewPurchase.Visibility = Visibility.Visible;

                                    UsersSelectedWhoPaidListViewOfNewPurchase.Visibility = Visibility.Hidden;
                                    UsersSelectedWhoPaidListViewOfNewPurchase.IsEnabled = false;

                                    NewItemOfNewPurchase_Name_TexBox.Clear();
                                    NewItemOfNewPurchase_Quantity_TexBox.Clear();
                                    NewItemOfNewPurchase_Price_TexBox.Clear();

                                    SumOf_NewItemsCollectionOfNewPurchase_Label.Content = cc.NewItems.Sum(x => x.sum);

                                    NewItemOfNewPurchase_Name_TexBox.Focus();
                                }
                                else ShowNotfiyTextBlockOfNewPurchaseGridControl("Сумма должна быть целым/рациональным числом");
                            }
                            else ShowNotfiyTextBlockOfNewPurchaseGridControl("Количество должно быть целым/рациональным числом");
                        }
                        else ShowNotfiyTextBlockOfNewPurchaseGridControl("Некоторые поля не заполнены");
                    }
                    else ShowNotfiyTextBlockOfNewPurchaseGridControl("Выберите пользователя");
                    break;
                case "RemoveItem":
                    var selecteditem = btntag.DataContext as ItemClass;
                    cc.NewItems.Remove(selecteditem);

                    SumOf_NewItemsCollectionOfNewPurchase_Label.Content = cc.NewItems.Sum(x => x.sum);
                    if (cc.NewItems.Count() == 0)
                    {
                        NewPurchase_NameTextBox.IsEnabled = true;
                        NewPurchase_DatePicker.Visibility = Visibility.Visible;
                        NewPurchase_TextBlock.Visibility = Visibility.Hidden;

                        SelectedUserGridOfNewPurchase.Visibility = Visibility.Hidden;

                        UsersSelectedWhoPaidListViewOfNewPurchase.Visibility = Visibility.Visible;
                        UsersSelectedWhoPaidListViewOfNewPurchase.IsEnabled = true;
                    }
                    break;

                case "AddPurchase":
                    // Submits the drafts as one purchase. Each draft's totalsum becomes the
                    // formatted sum of all drafts, and the purchase starts flagged as having
                    // uncategorised items.
                    if (cc.NewItems.Count() > 0)
                    {
                        ItemClass first = cc.NewItems.First();
                        double sum = cc.NewItems.Sum(x => x.sum).ToFormatOfCurrency();
                        foreach (var item in cc.NewItems)
                        {
                            item.totalsum = sum;
                        }

                        PurchaseClass new_purchase = new PurchaseClass()
                        {
                            dt = first.dt,
                            setwhopaid = first.id,
                            id = -1,
                            isdepended = false,
                            items = new ObservableCollection<ItemClass>(cc.NewItems.ToList()),
                            name = first.purchasename,
                            sum = sum,
                            IsExistEmptyCategories = true
                        };

                        // Only a Success result adds the returned purchase. Category prediction
                        // and flagging then run for that purchase id alone before the panel is
                        // reset.
                        var result = await DB.AddPurchase(first.getwhopaid, new_purchase);
                        if (result.Key == CallbackPurchasesAdding.Success)
                        {
                            cc.Purchases.Add(result.Value);
                            await FillPredictionCategory(result.Value.id);
                            await CheckEmptyCategoriesInPurhcases(result.Value.id);
                            ClearValuesOfNewPurchase();
                            NewPurchaseGrid.Visibility = Visibility.Hidden;
                            UpdateStatPanel();
                        }
                    }
                    else ShowNotfiyTextBlockOfNewPurchaseGridControl("Список товаров пуст");
                    break;
            }
        }
        /// <summary>
        /// Enter adds the draft item and Ctrl+Enter submits the purchase. Modifiers must equal
        /// Control exactly, so Ctrl+Shift+Enter counts as plain Enter.
        /// </summary>
        private void ItemsOfPurchaseInfoGrid_KeyUp(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control && e.Key == Key.Return)
            {
                AddItemOfNewPurchaseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                NewItemOfNewPurchase_Name_TexBox.Focus();
            } 
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Return)
            {
                AddNewPurchaseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }
        /// <summary>
        /// With one user, that user is selected as soon as the list loads.
        /// </summary>
        private void UsersListView_Loaded(object sender, RoutedEventArgs e)
        {
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() == 1)
            {
                (sender as ListView).SelectedIndex = 0;
            }
        }
        /// <summary>
        /// The popup label holds a DateTime whose year is the one being browsed. The twelve month
        /// entries are built once, from the year at first opening. Only their month is read later,
        /// so their year does not matter.
        /// </summary>
        private async void MonthPickerButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (sender as Button);
            string cmd = btn.CommandParameter as string;

            switch (cmd)
            {
                case "ShowPopup":
                    MonthPicker_SelectedYear.Content = cc.dateTime;
                    if (MonthPicker_MonthsItemsControl.ItemsSource == null)
                    {
                        List<DateTime> list = new List<DateTime> { new DateTime((cc.dateTime).Year, 1, 1) , new DateTime((cc.dateTime).Year, 2, 1),
                            new DateTime((cc.dateTime).Year, 3, 1), new DateTime((cc.dateTime).Year, 4, 1),
                            new DateTime((cc.dateTime).Year, 5, 1), new DateTime((cc.dateTime).Year, 6, 1),
                            new DateTime((cc.dateTime).Year, 7, 1), new DateTime((cc.dateTime).Year, 8, 1),
                            new DateTime((cc.dateTime).Year, 9, 1), new DateTime((cc.dateTime).Year, 10, 1),
                            new DateTime((cc.dateTime).Year, 11, 1), new DateTime((cc.dateTime).Year, 12, 1) };
                        MonthPicker_MonthsItemsControl.ItemsSource = list;
                    }
                    MonthPicker.IsOpen = true;
                    break;
                case "NextYear":
                    DateTime next = (DateTime)MonthPicker_SelectedYear.Content;
                    MonthPicker_SelectedYear.Content = next.AddYears(1);
                    break;
                case "PreviousYear":
                    DateTime prev = (DateTime)MonthPicker_SelectedYear.Content;
                    MonthPicker_SelectedYear.Content = prev.AddYears(-1);
                    break;
                case "SelectMonth":
                    ChangeDateMenuGrid.IsEnabled = false;
                    DateTime wt_year = (DateTime)MonthPicker_SelectedYear.Content;
                    DateTime wt_month = (DateTime)btn.Content;
                    // The viewed date becomes the first day of the picked month in the browsed
                    // year. The page then reloads and clears the items list, as the month buttons
                    // do.
                    DateTime new_dt = new DateTime(wt_year.Year, wt_month.Month, 1);
                    cc.dateTime = new_dt;
                    MonthPicker.IsOpen = false;
                    await Load();
                    ClearValues(true);

                    ChangeDateMenuGrid.IsEnabled = true;
                    break;
            }
        }
        /// <summary>
        /// Saves the chosen category for the item and then re-flags only that item's purchase. A
        /// cleared selection, with null category, is ignored. If DB.SaveCategory returns false, a
        /// message is shown and the flag is left as it was.
        /// </summary>
        private async void CategoriesItemComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
            {
                var combobox = (sender as ComboBox);
                var item = combobox.DataContext as ItemClass;
                MyCategoryClass category = combobox.SelectedItem as MyCategoryClass;
                if (category == null) return;
                if (!await DB.SaveCategory(item.id, category.Id))
                {
                    MyDialog.Show("Не удалось сохранить категорию этой покупки, попробуйте еще раз.", MyDialogWindow.TypeMyDialog.OK);
                    return;
                }
                await CheckEmptyCategoriesInPurhcases(item.purchaseid);
            }
        }

        /// <summary>
        /// Keyboard shortcuts for an open row editor: Enter saves and Escape cancels. Both act only
        /// while the row's edit border is visible.
        /// </summary>
        private void ChangePurchaseDataGrid_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            Grid cellgrid = (sender as Grid);
            if ((cellgrid.FindName("IsEditBorder") as Border).Visibility != Visibility.Visible)
            {
                return;
            }
            switch (e.Key)
            {
                case Key.Return:
                    (cellgrid.FindName("SuccessButton") as Button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    break;
                case Key.Escape:
                    (cellgrid.FindName("CancelButton") as Button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    break;
            }
        }
        /// <summary>
        /// A setting decides whether double-clicking a purchase opens its items for editing or
        /// read-only.
        /// </summary>
        private void PurchasesListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            string _act = "";
            if (MySettings.Settings.DoubleClickOnItemIsEditMode)
                _act = "Selected";
            else _act = "ShowItemsForRead";
            ActionsWithPurchases(_act);
        }
        /// <summary>
        /// Finds the row's ChangeButton in its visual tree and raises its Click event, opening the
        /// same inline editor a mouse click would.
        /// </summary>
        private void OpenEditPanelOfListViewItem(ListViewItem obj)
        {
            Button _editbtn = (Button)DispatcherControls.VisualTreeHelper_FindByName("ChangeButton", obj);
            _editbtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        private void ListViewItem_Purchase_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                var obj = sender as ListViewItem;
                var purchase = obj.DataContext as PurchaseClass;

                // F2 opens the purchase editor only for unsettled purchases, unless god mode is
                // on.
                if (MySettings.Settings.IsGodMode || purchase.isdepended == false)
                    OpenEditPanelOfListViewItem(obj);
            }
        }
        private void ListViewItem_Item_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                var obj = sender as ListViewItem;
                var item = obj.DataContext as ItemClass;

                if (cc.IsReadOnlyMode == false)
                {
                    // F2 opens the item editor outside read-only mode, only for unsettled items or
                    // when a single user is configured.
                    if (item.isdepended == false || MySettings.Settings.Users != null && MySettings.Settings.Users.Count() == 1)
                        OpenEditPanelOfListViewItem(obj);
                }
            }
        }
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null && !String.IsNullOrEmpty(textBox.Text))
            {
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// A caret at index 0 marks the click that first captured the mouse into the box. Marking
        /// that click handled keeps the caret from being placed, so the selection made by SelectAll
        /// remains.
        /// </summary>
        private void TextBox_GotMouseCapture(object sender, MouseEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null && !String.IsNullOrEmpty(textBox.Text) && textBox.CaretIndex == 0)
            {
                // Select the text.
                textBox.SelectAll();

                // Cancel the initial mouse down event.
                e.Handled = true;
            }
        }
    }
}
