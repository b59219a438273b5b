/*
 * Edits the categories held in MyCategories.Categories: adding and removing categories, adding and
 * removing keywords in each category's PredictionGuessWords, and picking an icon for a category
 * from a popup. Every add or remove click ends in Save, which shows the loading image, waits half
 * a second and awaits MyCategories.Save, and unloading the page saves as well. The icon list is
 * static and filled only while it is empty, from resources named "Icon_1" upward, so later pages
 * reuse it. ChoosedObjectOfIcon carries the category from the click that opens the popup to the
 * click that picks an icon.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zaldevik.Pages
{
    public partial class CategoriesPage : Page
    {
        /// <summary>
        /// Static, so it is shared by every page instance; each entry pairs an icon number with its
        /// Viewbox resource.
        /// </summary>
        public static ObservableCollection<KeyValuePair<int, Viewbox>> CollectionOfIcons = new ObservableCollection<KeyValuePair<int, Viewbox>>();
        /// <summary>
        /// Null until the icon popup is first opened; SelectIconOfCategoryButton_Click returns
        /// early while it is null.
        /// </summary>
        private MyCategoryClass ChoosedObjectOfIcon;
        public CategoriesPage()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Save is called without being awaited.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e) { MyCategories.Save(); }
        private void ChangeCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            Button thiz = sender as Button;
            string btnCommand = thiz.CommandParameter as string;
            switch (btnCommand)
            {
                case "Add":
                    string newCategoryName = NewCategoryNameTextBox.Text;
                    if (!string.IsNullOrEmpty(newCategoryName))
                    {
                        string name = newCategoryName.Trim();
                        // Names are compared with case-sensitive string equality, so "Food" and
                        // "food" count as different categories.
                        if (MyCategories.Categories.Where(x => x.Name == name).Count() > 0)
                        {
                            MyDialog.Show("Категория с таким именем уже существует.", MyDialogWindow.TypeMyDialog.OK);
                        }
                        else
                        {
                            MyCategories.AddItem(NewCategoryNameTextBox.Text);
                        }
                        // The box is cleared whether the category was added or refused as a
                        // duplicate.
                        NewCategoryNameTextBox.Text = null;
                    }
                    break;
                case "Remove":
                    // The category to remove is the button's DataContext.
                    if (MyDialog.Show(string.Format("Вы уверены, что хотите удалить категорию \"{0}\"?", (thiz.DataContext as MyCategoryClass).Name), MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                    {
                        MyCategories.Categories.Remove(thiz.DataContext as MyCategoryClass);
                    }
                    break;
            }
            // Runs after every click, even when the dialog was declined or nothing changed.
            Save();
        }
        private void ChangePredictionButton_Click(object sender, RoutedEventArgs e)
        {
            Button thiz = sender as Button;
            string btnCommand = thiz.CommandParameter as string;
            switch (btnCommand)
            {
                case "Add":
                    string newPrediction = NewPredictionNameTextBox.Text;
                    var selectedCategory = thiz.DataContext as MyCategoryClass;
                    if (selectedCategory != null && !string.IsNullOrEmpty(newPrediction))
                    {
                        string predictNameTrim = newPrediction.Trim();
                        // Input with commas becomes several keywords; for example "tea,
                        // coffee,,tea" adds "tea" and "coffee" once each, empty pieces and
                        // keywords already present are skipped without a message, and the box is
                        // cleared.
                        if (predictNameTrim.Where(x => x == ',').Count() > 0)
                        {
                            foreach (string k in predictNameTrim.Split(','))
                            {
                                string kTrim = k.Trim();
                                if (!string.IsNullOrEmpty(kTrim) && !selectedCategory.PredictionGuessWords.Contains(kTrim))
                                {
                                    selectedCategory.PredictionGuessWords.Add(kTrim);
                                }
                            }
                            NewPredictionNameTextBox.Text = null;
                        }
                        else
                        {
                            // A single keyword that already exists brings up a dialog and stays in
                            // the box, while a new one is added and the box cleared.
                            if (!selectedCategory.PredictionGuessWords.Contains(predictNameTrim))
                            {
                                selectedCategory.PredictionGuessWords.Add(predictNameTrim);
                                NewPredictionNameTextBox.Text = null;
                            }
                            else
                            {
                                MyDialog.Show("Ключевое слово с таким именем уже существует.", MyDialogWindow.TypeMyDialog.OK);
                            }
                        }
                    }
                    break;
                case "Remove":
                    // The keyword comes from the button's DataContext and its owning category from
                    // the button's Tag.
                    var keyword = thiz.DataContext as string;
                    var category = thiz.Tag as MyCategoryClass;
                    if (MyDialog.Show(string.Format("Вы уверены, что хотите удалить ключевое слово \"{0}\"?", keyword), MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                    {
                        category.PredictionGuessWords.Remove(keyword);
                    }
                    break;
            }
            Save();
        }
        private void NewPredictionNameTextBox_KeyUp(object sender, KeyEventArgs e) 
        { 
            if (e.Key == Key.Return) 
            { 
                // Enter raises Click on the matching add button, so keyboard input runs the same
                // handler as a mouse click.
                AddNewPredictionButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); 
            } 
        }
        private void NewCategoryNameTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                AddCategoryButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LoadingPageImageGif.Visibility = Visibility.Visible;
            // The delay keeps the loading image visible for half a second before the list is
            // bound.
            await Task.Delay(500);
            this.DataContext = MyCategories.Categories;
            LoadingPageImageGif.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// async void, so callers go on at once while the loading image stays up until the save
        /// finishes.
        /// </summary>
        private async void Save()
        {
            LoadingPageImageGif.Visibility = Visibility.Visible;
            await Task.Delay(500);
            await MyCategories.Save();
            LoadingPageImageGif.Visibility = Visibility.Collapsed;
        }
        private void IsEditCategoriesListViewCheckBox_Unchecked(object sender, RoutedEventArgs e) { Save(); }
        private async void LoadCollectionOfIcons()
        {
            if (CollectionOfIcons.Count() == 0)
            {
                // The icon count is the key count of the first merged dictionary whose source path
                // contains "CategoriesCanvases", and icons are then looked up as "Icon_1" to
                // "Icon_N"; First throws if no such dictionary exists.
                int countcanvases = Application.Current.Resources.MergedDictionaries.Where(x => x.Source.OriginalString.Contains("CategoriesCanvases")).First().Keys.Count;
                for (int i = 1; i <= countcanvases; i++)
                {
                    var icon = Application.Current.FindResource("Icon_" + i) as Viewbox;
                    CollectionOfIcons.Add(new KeyValuePair<int, Viewbox>(i, icon));
                    // Awaiting between additions lets the popup render and show icons as they
                    // arrive.
                    await Task.Delay(1);
                }
            }
        }
        private void ShowPopupIconsButton_Click(object sender, RoutedEventArgs e)
        {
            var thiz = sender as Button;
            ChoosedObjectOfIcon = thiz.CommandParameter as MyCategoryClass;
            // The category arrives in the button's CommandParameter, and its name is shown in the
            // popup.
            SelectedCategoryRunIcon.Text = ChoosedObjectOfIcon.Name;
            SelectionIconPopup.IsOpen = true;
            // Not awaited, so the popup opens at once while the icons fill in.
            LoadCollectionOfIcons();
        }
        private void SelectIconOfCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            if(ChoosedObjectOfIcon == null) return;
            var thiz = sender as Button;
            // int.Parse throws if the parameter's text is not a whole number.
            int command = int.Parse(thiz.CommandParameter.ToString());
            ChoosedObjectOfIcon.NumberOfIcon = command;
            SelectionIconPopup.IsOpen = false;
        }
    }
}
