/*
 * Code-behind for a page that lists the shared MyInventories.Inventories collection, letting the
 * user edit categories, mark items as opened, remove items and filter the list by name. Changes
 * are persisted through MyInventories.Save, either right after an edit or when the page unloads.
 * Searching sets the static IsSearchInventories flag and refreshes the InventoriesSRC view, whose
 * filter compares item names with the search box text. The search and clear buttons and the loader
 * image are toggled around each refresh.
 */
namespace Zaldevik.Pages
{
    using Zaldevik.Classes;
    using System;
    using System.Management;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;

    public partial class InventoriesPage : Page
    {
        private enum ActionWithSearchType { Search, Cancel }
        /// <summary>
        /// Search through inventories.
        /// </summary>
        public static bool IsSearchInventories = false;

        public InventoriesPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Persists the collection whenever the page leaves the tree, so edits without an explicit
        /// save are still written.
        /// </summary>
        private async void Page_Unloaded(object sender, RoutedEventArgs e) => await MyInventories.Save();

#pragma warning disable IDE1006 // Correctly handles event.
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // Dispatches on the button's CommandParameter; any value other than "Remove" or
            // "Search" does nothing.
            switch (button.CommandParameter as string)
            {
                case "Remove":
                    {
                        MyInventoriesClass _inv = button.DataContext as MyInventoriesClass;

                        // The item is removed and saved only after the user answers YES in the
                        // confirmation dialog.
                        if (MyDialog.Show($"Вы действительно хотите удалить позицию \"{_inv.Name}\"?", MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                        {
                            MyInventories.Inventories.Remove(_inv);
                            Save();
                        }
                    }
                    break;
                case "Search":
                    {
                        if (!string.IsNullOrEmpty(SearchContentTextBox.Text))
                            ActionWithSearch(ActionWithSearchType.Search);
                    }
                    break;
            }
        }

        private void CategoriesItemComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            MyCategoryClass _ca = comboBox.SelectedItem as MyCategoryClass;
            MyInventoriesClass _inv = comboBox.DataContext as MyInventoriesClass;

            // A null selection, for example when the selection is cleared, leaves the item's
            // category unchanged.
            if (_ca == null) return;
            _inv.IdCategory = _ca.Id;
        }

        /// <summary>
        /// Unchecking the edit box is the point at which inline edits are saved.
        /// </summary>
        private void IsEditCheckBox_Unchecked(object sender, RoutedEventArgs e) => Save();

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LoadingPageImageGif.Visibility = Visibility.Visible;
            // Keeps the loading image visible for at least 500 ms before the collection is bound
            // as DataContext.
            await Task.Delay(500);
            NotificationsUpdater.Notifications.CountChangedInventories = 0;
            DataContext = MyInventories.Inventories;
            LoadingPageImageGif.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// async void, so callers continue at once while the loader shows for 500 ms and
        /// MyInventories.Save runs.
        /// </summary>
        private async void Save()
        {
            LoadingPageImageGif.Visibility = Visibility.Visible;
            await Task.Delay(500);
            await MyInventories.Save();
            LoadingPageImageGif.Visibility = Visibility.Hidden;
        }

        private void IsOpenedCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = e.Source as CheckBox;
            MyInventoriesClass _inv = checkBox.DataContext as MyInventoriesClass;
            // By the time Click fires the box has already toggled, so this is the state the user
            // is asking for.
            bool isOpened = checkBox.IsChecked.Value;

            if (MyDialog.Show($"{(isOpened ? "Поставить" : "Снять")} отметку о вскрытии для объекта \"{_inv.Name}\"?", MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
            {
                _inv.IsOpened = isOpened;
                checkBox.IsChecked = isOpened;
                Save();
            }
            else
            {
                // On any answer other than YES, both the item and the box go back to the state
                // before the click.
                _inv.IsOpened = !isOpened;
                checkBox.IsChecked = !isOpened;
            }
        }

        private void CancelSearchButton_Click(object sender, RoutedEventArgs e)
        {
            ClearSearchContentButton.Visibility = Visibility.Hidden;
            ActionWithSearch(ActionWithSearchType.Cancel);
        }

        private void SearchContentTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (string.IsNullOrEmpty(((TextBox)sender).Text))
            {
                if (IsSearchInventories)
                {
                    ClearSearchContentButton.Visibility = Visibility.Hidden;
                    SearchingButton.Visibility = Visibility.Visible;
                    ActionWithSearch(ActionWithSearchType.Cancel);
                }
                return;
            }

            // Any edit to a non-empty box hides the clear button and shows the search button again
            // until a new search finishes.
            ClearSearchContentButton.Visibility = Visibility.Hidden;
            SearchingButton.Visibility = Visibility.Visible;

            if (e.Key == Key.Enter && !string.IsNullOrEmpty(SearchContentTextBox.Text))
                ActionWithSearch(ActionWithSearchType.Search);
            if (e.Key == Key.Escape && !string.IsNullOrEmpty(SearchContentTextBox.Text))
                ActionWithSearch(ActionWithSearchType.Cancel);
        }
#pragma warning restore IDE1006 // Correctly handles event.

        private async void ActionWithSearch(ActionWithSearchType type)
        {
            switch (type)
            {
                case ActionWithSearchType.Search:
                    {
                        IsSearchInventories = true;

                        SearchingButton.Visibility = Visibility.Hidden;
                        LoaderSearchingImage.Visibility = Visibility.Visible;

                        ClearSearchContentButton.Visibility = Visibility.Hidden;

                        // Yields for 100 ms while the loader image is visible, before the view is
                        // refreshed.
                        await Task.Delay(100);

                        CollectionViewSource collection = FindResource("InventoriesSRC") as CollectionViewSource;
                        // Refresh re-runs the view's filter against the current search text.
                        collection.View.Refresh();

                        LoaderSearchingImage.Visibility = Visibility.Hidden;
                        ClearSearchContentButton.Visibility = Visibility.Visible;
                    }
                    break;
                case ActionWithSearchType.Cancel:
                    SearchingButton.Visibility = Visibility.Hidden;
                    LoaderSearchingImage.Visibility = Visibility.Visible;

                    ClearSearchContentButton.Visibility = Visibility.Hidden;

                    // The box is emptied before the flag is cleared and the view is refreshed, so
                    // the filter runs against empty text.
                    SearchContentTextBox.Text = null;
                    IsSearchInventories = false;

                    CollectionViewSource collectionViewSource = FindResource("InventoriesSRC") as CollectionViewSource;
                    collectionViewSource.View.Refresh();

                    SearchingButton.Visibility = Visibility.Visible;
                    LoaderSearchingImage.Visibility = Visibility.Hidden;
                    break;
            }
        }

        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            MyInventoriesClass _inv = e.Item as MyInventoriesClass;

            // Items without a name are skipped, leaving e.Accepted at its default of true, so they
            // stay visible whatever the search text.
            if(_inv != null && !string.IsNullOrEmpty(_inv.Name))
            {
                string searchText = SearchContentTextBox.Text;
                // Case-insensitive substring match: with search text "box", an item named
                // "Cardboard BOX" is accepted.
                e.Accepted = _inv != null && _inv.Name.ToLower().Contains(searchText == null ? null : searchText.ToLower());
            }
        }

#pragma warning disable IDE1006 // Correctly handles event.
        public void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var tb = sender as TextBox;
            // Selects all text only when an editable TextBox gains focus while Tab is held down,
            // so focus by mouse click keeps the caret position.
            if (tb is object && !tb.IsReadOnly && e.KeyboardDevice.IsKeyDown(Key.Tab))
            {
                tb.SelectAll();
            }
        }

        private void ItemsControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // Moving the mouse over the list resets the changed-inventories counter, as loading
            // the page does.
            NotificationsUpdater.Notifications.CountChangedInventories = 0;
        }
    }
}
#pragma warning restore IDE1006 // Correctly handles event.
