/*
 * Code-behind for the settings page, where every control reads from and writes to the shared
 * MySettings.Settings object, which is also the DataContext for all bindings. User add, delete and
 * ID changes go to DB.ChangeUserID first, and the local user list and the saved settings change
 * only when that call reports success. Edits to a row's name, colour, gender, photo, quick
 * commands and password change the settings only in memory and are written by the save in
 * Page_Unloaded. Health checks and income correction await DB or DebugHealth calls, keep their
 * buttons disabled while they run, and set the static refresh flags afterward. Income correction
 * works out a member's balance for the current year as incomes minus purchases, compares it with
 * the cash and bank amounts typed in, and stores the difference as a new income.
 */
namespace Zaldevik.Pages
{
    using Zaldevik.Classes;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;

    public partial class SettingsPage : Page
    {
        #region Variables

        /// <summary>
        /// Static, so the flags belong to the type rather than to a page instance, and both start
        /// true. This page sets them to true after any step that can change users, incomes or
        /// purchase data.
        /// </summary>
        public static bool NeedToRefreshPurchases = true, NeedToRefreshIncomes = true;

        #endregion

        #region Events

        public SettingsPage()
        {
            InitializeComponent();
            // The bindings to Users, IsEnabledBotTelegram and FastAnswersCollection in the markup
            // resolve against this object.
            this.DataContext = MySettings.Settings;
        }

        /// <summary>
        /// A single handler serves every user button, and the button's CommandParameter picks the
        /// case. For the ID edit buttons, Tag is bound to the row's outer Grid, two Grid levels up,
        /// so FindName can reach the other named controls of the same row.
        /// </summary>
        private async void ChangeUserButton_Click(object sender, RoutedEventArgs e)
        {
            var senderButton = (Button)sender;
            var str = senderButton.CommandParameter as string;
            switch (str)
            {
                case "Add":
                    {
                        // Creates the list on first use so the duplicate check and the Add call
                        // below have a collection to work on.
                        if (MySettings.Settings.Users == null)
                            MySettings.Settings.Users = new System.Collections.ObjectModel.ObservableCollection<User>();
                        var userTelegramText = UserIdTelegramTextBox.Text;
                        // Empty input is ignored without a message, while text that does not parse
                        // as Int64 brings up an error dialog.
                        if (!String.IsNullOrEmpty(userTelegramText))
                        {
                            if (Int64.TryParse(userTelegramText, out Int64 result))
                            {
                                // Rejects an Id that is already in the list before the database is
                                // touched, so DB.ChangeUserID never runs with a duplicate Id.
                                if (MySettings.Settings.Users.Where(x => x.Id == result).Count() == 0)
                                {
                                    // The user is added to the list only after the database call
                                    // succeeds, so a failed call leaves both the list and the
                                    // saved settings unchanged.
                                    if (await DB.ChangeUserID(result, 0, TypeChangeColumn.ADD))
                                    {
                                        // New members start with fixed defaults (white, female, a
                                        // placeholder name), which can then be edited in the row.
                                        MySettings.Settings.Users.Add(new User()
                                        {
                                            Id = result,
                                            Color = System.Windows.Media.Colors.White,
                                            Gender = GenderEnum.Female,
                                            Name = "<Без имени>"
                                        });
                                        UserIdTelegramTextBox.Text = null;
                                        await MySettings.Save();

                                        NeedToRefreshPurchases = NeedToRefreshIncomes = true;
                                    }
                                }
                                else
                                    MyDialog.Show($"ID пользователя не уникально.", MyDialogWindow.TypeMyDialog.OK);
                            }
                            else
                                MyDialog.Show($"ID пользователя должно содержать только натуральные целые числа.", MyDialogWindow.TypeMyDialog.OK);
                        }
                        break;
                    }
                case "Del":
                    {
                        var dc_user = senderButton.DataContext as User;
                        // Nothing happens unless the user answers YES.
                        if (MyDialog.Show($"Пользователь \"{dc_user.Name} [{dc_user.Id}]\" будет удален, продолжить?", MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                        {
                            // The user is removed from the list and the settings are saved only
                            // when the DROP succeeds.
                            if (await DB.ChangeUserID(dc_user.Id, 0, TypeChangeColumn.DROP))
                            {
                                MySettings.Settings.Users.Remove(dc_user);
                                await MySettings.Save();

                                NeedToRefreshPurchases = NeedToRefreshIncomes = true;
                            }
                        }
                        break;
                    }
                // Enters edit mode: hides the pencil button, shows confirm and cancel, and unlocks
                // the Id box, which is disabled in the template.
                case "ChangeIDAllow":
                    {
                        var patent = senderButton.Tag as Grid;
                        if (patent != null)
                        {
                            var success_btn = patent.FindName("SuccessChangeIDButton") as Button;
                            var cancel_btn = patent.FindName("CancelChangeIDButton") as Button;
                            var change_btn = patent.FindName("ChangeIDButton") as Button;
                            var id_textbox = patent.FindName("IDUserTextBox") as TextBox;
                            change_btn.Visibility = Visibility.Hidden;
                            success_btn.Visibility = Visibility.Visible;
                            cancel_btn.Visibility = Visibility.Visible;
                            id_textbox.IsEnabled = true;
                        }
                        break;
                    }
                case "CancelChangeID":
                    {
                        var patent = senderButton.Tag as Grid;
                        if (patent != null)
                        {
                            var success_btn = patent.FindName("SuccessChangeIDButton") as Button;
                            var cancel_btn = patent.FindName("CancelChangeIDButton") as Button;
                            var change_btn = patent.FindName("ChangeIDButton") as Button;
                            var id_textbox = patent.FindName("IDUserTextBox") as TextBox;
                            change_btn.Visibility = Visibility.Visible;
                            success_btn.Visibility = Visibility.Hidden;
                            cancel_btn.Visibility = Visibility.Hidden;
                            id_textbox.IsEnabled = false;
                            // ToolTip is bound OneTime to the Id, so it still holds the last
                            // accepted value and is used here to undo whatever was typed.
                            if (id_textbox.ToolTip != null)
                                id_textbox.Text = id_textbox.ToolTip.ToString();
                        }
                        break;
                    }
                case "SuccessChangeID":
                    {
                        var patent = senderButton.Tag as Grid;
                        var dc_user = senderButton.DataContext as User;
                        if (patent != null)
                        {
                            var success_btn = patent.FindName("SuccessChangeIDButton") as Button;
                            var cancel_btn = patent.FindName("CancelChangeIDButton") as Button;
                            var change_btn = patent.FindName("ChangeIDButton") as Button;
                            var id_textbox = patent.FindName("IDUserTextBox") as TextBox;
                            var id_text = id_textbox.Text;
                            // If the text is empty, fails to parse, or the RENAME fails, the row
                            // stays in edit mode with the typed text still in place.
                            if (!String.IsNullOrEmpty(id_text))
                            {
                                if (Int64.TryParse(id_text, out Int64 result))
                                {
                                    // Renames from the current Id to the typed one. The local Id
                                    // is updated only after the database accepts the change.
                                    if (await DB.ChangeUserID(dc_user.Id, result, TypeChangeColumn.RENAME))
                                    {
                                        change_btn.Visibility = Visibility.Visible;
                                        success_btn.Visibility = Visibility.Hidden;
                                        cancel_btn.Visibility = Visibility.Hidden;
                                        id_textbox.IsEnabled = false;
                                        dc_user.Id = result;
                                        // Moves the ToolTip to the new Id so that a later cancel
                                        // restores the new value instead of the first one.
                                        id_textbox.ToolTip = id_textbox.Text;

                                        await MySettings.Save();
                                    }
                                }
                            }
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// CommandParameter holds the enum member name ("Male" or "Female"), which Enum.Parse maps
        /// onto GenderEnum. The change is kept in memory until the page unloads.
        /// </summary>
        private void GenderRadioButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (RadioButton)sender;
            var dc_user = button.DataContext as User;
            var str = button.CommandParameter.ToString();
            dc_user.Gender = (GenderEnum)Enum.Parse(typeof(GenderEnum), str);
        }
        /// <summary>
        /// The picker's SelectedColor binding is OneWay, so this handler is the only way a picked
        /// colour gets back to the user object.
        /// </summary>
        private void ColorPicker_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color?> e)
        {
            var colorpicker = (Xceed.Wpf.Toolkit.ColorPicker)sender;
            var dc_user = colorpicker.DataContext as User;
            dc_user.Color = colorpicker.SelectedColor;
        }
        /// <summary>
        /// Copies the chosen image into a Users folder next to the executable and stores a path
        /// relative to that folder, so the member keeps the photo even if the source file is moved.
        /// </summary>
        private void ChangePhotoUserButton_Click(object sender, RoutedEventArgs e)
        {
            var openfiledialog = new OpenFileDialog()
            {
                Filter = $"Image file (*.png;*.jpg)|*.png;*.jpg"
            };
            if (openfiledialog.ShowDialog() == true)
            {
                try
                {
                    var btn = (Button)sender;
                    var dc_user = btn.DataContext as User;
                    var selected_file = openfiledialog.FileName;
                    var pathfolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Users";
                    if (!Directory.Exists(pathfolder))
                        Directory.CreateDirectory(pathfolder);
                    var userid = dc_user.Id;
                    var image_extension = Path.GetExtension(selected_file);
                    // Finds a free file name by adding a counter. For Id 123 with a .png file, if
                    // 123.png and 123_1.png already exist, the loop ends on 123_2.png and c ends
                    // at 3.
                    int c = 1;
                    var name = pathfolder + "\\" + userid.ToString() + image_extension;
                    while (File.Exists(name))
                    {
                        name = pathfolder + "\\" + userid.ToString() + "_" + c.ToString() + image_extension;
                        c++;
                    }

                    // Copies the bytes instead of moving the file, so the original image stays
                    // where it is.
                    var data = File.ReadAllBytes(selected_file);
                    File.WriteAllBytes(name, data);

                    dc_user.RelativePhotoPath = "\\Users\\" + Path.GetFileName(name);
                }
                catch (Exception exception)
                {
                    // Any I/O error is shown to the user, and the photo path is left as it was.
                    MyDialog.Show(exception.Message, MyDialogWindow.TypeMyDialog.OK);
                }
            }
        }

        /// <summary>
        /// This save persists the changes that are kept only in memory elsewhere on the page:
        /// names, colours, genders, photos, quick commands and the irkkt password.
        /// </summary>
        private async void Page_Unloaded(object sender, RoutedEventArgs e) => await MySettings.Save();
        private void SetPathToBaseDataButton_Click(object sender, RoutedEventArgs e)
        {
            var openfiledialog = new OpenFileDialog()
            {
                Filter = $"DataBase file (*.mdf)|*.mdf;"
            };
            if (openfiledialog.ShowDialog() == true)
            {
                DispatcherControls.SetPathToBaseDate(openfiledialog.FileName);
                NeedToRefreshPurchases = NeedToRefreshIncomes = true;
            }
        }

        /// <summary>
        /// Wired to both Checked and Unchecked. It passes the setting's current value, not the
        /// event type, to TBC.
        /// </summary>
        private void IsEnabledBotTelegramCheckBox_Checked(object sender, RoutedEventArgs e) => TBC.SetStateOfTelegramBot(MySettings.Settings.IsEnabledBotTelegram);

        private void FastAnswerChangeButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var str = button.CommandParameter as string;
            switch (str)
            {
                case "Add":
                    // Stops at 8 quick commands before reading the text box, so a ninth entry is
                    // rejected even when its text is valid.
                    if (MySettings.Settings.FastAnswersCollection.Count >= 8)
                    {
                        MyDialog.Show("Максимальное количество комманд - 8", MyDialogWindow.TypeMyDialog.OK);
                        return;
                    }
                    var txt = NewCommandFastAnswerTextBox.Text;
                    if (!String.IsNullOrEmpty(txt))
                    {
                        FastAnswers.Add(txt);
                        NewCommandFastAnswerTextBox.Text = null;
                    }
                    break;
                // The row's DataContext is the command item itself, so it can be removed directly
                // after the user confirms.
                case "Del":
                    var dc_command = button.DataContext as FastAnswers.FastAnswersClass;
                    if (MyDialog.Show(
                        $"Удалить быструю команду:\n{dc_command.command}\n{dc_command.description}?",
                        MyDialogWindow.TypeMyDialog.YESNO) ==
                        MyDialogWindow.TypeAnswerMyDialog.YES)
                    {
                        MySettings.Settings.FastAnswersCollection.Remove(dc_command);
                    }
                    break;
            }
        }

        /// <summary>
        /// The checkbox is not bound. Its state is read from AutorunControls when it loads, and
        /// every click writes it back.
        /// </summary>
        private void AutorunCheckBox_Loaded(object sender, RoutedEventArgs e) => ((CheckBox)sender).IsChecked = AutorunControls.State;
        private void AutorunCheckBox_Click(object sender, RoutedEventArgs e) => AutorunControls.State = ((CheckBox)sender).IsChecked;

        /// <summary>
        /// Disables the clicked button until its check finishes, which blocks a second run of the
        /// same check while one is awaiting.
        /// </summary>
        private async void CheckHealthButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = ((Button)sender);
            btn.IsEnabled = false;
            switch (btn.CommandParameter as string)
            {
                case "CheckSumPurchasesAndItems":
                    await DebugHealth.CheckAndReturnHealthStatus_StageOne();
                    break;
                case "CheckUndefindedCategories":
                    await DebugHealth.CheckUndefindedCategories();
                    break;
                case "CheckItemWithoutPurchase":
                    await DebugHealth.CheckItemWithoutPurchase();
                    break;
                case "CheckPurchasesWithoutItems":
                    await DebugHealth.CheckPurchasesWithoutItems();
                    break;
                case "FillUnusedColumnsUsers":
                    await DB.FillUnusedColumnsUsers();
                    break;
                // Runs every check one after another in this order, and disables the whole panel
                // so no single check can start at the same time.
                case "All":
                    if (MyDialog.Show(
                        $"Будут запущены все вышеперечисленные проверки, продолжить?",
                        MyDialogWindow.TypeMyDialog.YESNO) ==
                        MyDialogWindow.TypeAnswerMyDialog.YES)
                    {
                        CheckPanel.IsEnabled = false;
                        await DebugHealth.CheckAndReturnHealthStatus_StageOne();
                        await DebugHealth.CheckUndefindedCategories();
                        await DebugHealth.CheckItemWithoutPurchase();
                        await DebugHealth.CheckPurchasesWithoutItems();
                        await DB.FillUnusedColumnsUsers();
                        CheckPanel.IsEnabled = true;
                    }
                    break;
            }
            // Set after every case, including when "All" is declined, so other views are flagged
            // for refresh after any click here.
            NeedToRefreshPurchases = NeedToRefreshIncomes = true;
            btn.IsEnabled = true;
        }

        /// <summary>
        /// The NavigateUri is never followed. Marking the event as handled stops navigation, and
        /// the health log is opened instead.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            if (((System.Windows.Documents.Hyperlink)sender).CommandParameter as string == "Journal")
                Logger.Open(Logger.TypeLogs.HEALTH);
            e.Handled = true;
        }

        private void irkkt_PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var pass = ((PasswordBox)sender).Password;
            // Ignores an empty password, so clearing the box never erases the stored one.
            if (!String.IsNullOrEmpty(pass))
                MySettings.Settings.KeysAndSessions.irkkt_password = pass;
        }
        /// <summary>
        /// Filling the box here raises PasswordChanged, which writes the same value back into the
        /// settings.
        /// </summary>
        private void irkkt_PasswordBox_Loaded(object sender, RoutedEventArgs e) => ((PasswordBox)sender).Password = MySettings.Settings.KeysAndSessions.irkkt_password;

        /// <summary>
        /// The bank amount is required. Cash is optional and counts as 0 when it does not parse.
        /// The user must be picked in the combo box, the year's incomes must include at least one
        /// entry for them, and the purchase sum must not be the -1 marker, or the method does
        /// nothing.
        /// </summary>
        private async void CorrectIncomeButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            button.IsEnabled = false;
            var text_cash = CashMoneyTextBox.Text;
            var text_bank = BankMoneyTextBox.Text;
            if (!String.IsNullOrEmpty(text_bank))
            {
                var cash = text_cash.TryParseToCurrency();
                var bank = text_bank.TryParseToCurrency();
                if (bank != null)
                {
                    var income_bank = bank.Value;
                    var income_cash = 0d;
                    if (cash != null)
                        income_cash = cash.Value;
                    var obj = UserCorrectComboBox.SelectedItem;
                    if (obj != null)
                    {
                        var user = obj as User;
                        var incomes = await DB.GetInComes(DateTime.Now, PeriodDate.Год);
                        if (incomes != null)
                        {
                            // Matches on the object returned by getwhopaid against the selected
                            // User item.
                            var data = incomes.Where(x => x.getwhopaid == user);
                            if (data != null && data.Count() > 0)
                            {
                                double income_in_program = data.Sum(x => x.sum);
                                double income_in_real = income_cash + income_bank;
                                double summpurchases = await DB.GetSumPurchasesYearOfUser(DateTime.Now, user.Id);
                                if (summpurchases != -1)
                                {
                                    // The difference is real money minus the balance in the
                                    // program. Example: incomes of 50000 and purchases of 30000
                                    // give a balance of 20000. Bank 15000 plus cash 3000 gives
                                    // 18000, so diff = 18000 − 20000 = −2000, and the correction
                                    // income is −2000.
                                    var diff = income_in_real - (income_in_program - summpurchases);
                                    if (diff == 0d)
                                    {
                                        MyDialog.Show($"Для пользователя \"{user.Name}\", корректировка не требуется, все в порядке.", MyDialogWindow.TypeMyDialog.OK);
                                    }
                                    else
                                    {
                                        // Positive differences get an explicit "+ " in front.
                                        // Negative ones already carry their sign from the C2
                                        // format.
                                        if (MyDialog.Show($"Для пользователя \"{user.Name}\", имеется разница\nв {(diff > 0d ? ("+ " + diff.ToString("C2")) : (diff.ToString("C2")))}, выполнить корректировку?", MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
                                        {
                                            var dt = DateTime.Now;
                                            // The correction is dated the last second of today, so
                                            // it comes after every other entry of the same day.
                                            var dtcor = new DateTime(dt.Year, dt.Month, dt.Day, 23, 59, 59);
                                            var income_object = new InComesClass()
                                            {
                                                dt = dtcor,
                                                comment = "Корректировка",
                                                Id = 0,
                                                setwhopaid = user.Id,
                                                sum = diff
                                            };
                                            var added = await DB.AddInCome(income_object);
                                            // Only an id that is present and not −1 counts as
                                            // success. The id is then put on the object before it
                                            // is sent on, and a history entry is added.
                                            if (added != null && added != -1)
                                            {
                                                income_object.Id = added.Value;
                                                await DispatcherControls.AddIncomeStreamDispatcher(income_object);
                                                await DB.AddHistory(user, diff, dtcor, TypeHistory.Корректировка);
                                                CashMoneyTextBox.Text = null;
                                                BankMoneyTextBox.Text = null;
                                                CurrentMoneyTextBox.Text = null;
                                                NeedToRefreshIncomes = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            button.IsEnabled = true;

        }

        /// <summary>
        /// Shows the program balance for the selected user: this year's income sum minus this
        /// year's purchases. The box stays blank when there are no incomes or the purchase sum is
        /// −1. The combo box is disabled while the data loads so a second selection cannot start
        /// overlapping queries.
        /// </summary>
        private async void UserCorrectComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combobox = (ComboBox)sender;
            combobox.IsDropDownOpen = false;
            combobox.IsEnabled = false;
            CurrentMoneyTextBox.Text = null;
            var obj = combobox.SelectedItem;
            if (obj != null)
            {
                var user = obj as User;
                var incomes = await DB.GetInComes(DateTime.Now, PeriodDate.Год);
                if (incomes != null)
                {
                    var data = incomes.Where(x => x.getwhopaid == user);
                    if (data != null && data.Count() > 0)
                    {
                        var iou = (data.Sum(x => x.sum)).ToFormatOfCurrency();
                        var summpurchases = await DB.GetSumPurchasesYearOfUser(DateTime.Now, user.Id);
                        if (summpurchases != -1)
                        {
                            var summ = (iou - summpurchases).ToFormatOfCurrency();
                            CurrentMoneyTextBox.Text = summ.ToString("C2");
                        }
                    }
                }
            }
            // Clears the typed amounts whenever the user changes, so amounts entered for one
            // member are never corrected against another.
            CashMoneyTextBox.Text = null;
            BankMoneyTextBox.Text = null;
            combobox.IsEnabled = true;
        }
        /// <summary>
        /// The combo box chooses a language culture. Its items are KeyValuePair entries that
        /// display Key.NativeName. The culture is re-initialised only when the IETF tag actually
        /// changes.
        /// </summary>
        private void CurrencyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combobox = (ComboBox)sender;
            var item = (KeyValuePair<CultureInfo, int>)combobox.SelectedItem;
            if (item.Key.IetfLanguageTag != MySettings.Settings.CultureLanguage.IetfLanguageTag)
            {
                MySettings.Settings.CultureLanguage = item.Key;

                DispatcherControls.InitializeCultures();
            }
        }
        /// <summary>
        /// Fills the combo box with a fixed, ranked set of neutral cultures and preselects the one
        /// saved in the settings.
        /// </summary>
        private void CurrencyComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            var combobox = (ComboBox)sender;
            var allCultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
            Dictionary<CultureInfo, int> cultureDictionary = new Dictionary<CultureInfo, int>();
            foreach (CultureInfo c in allCultures)
            {
                // A rank of 0 leaves a culture out of the list. OrderBy then sorts the list by
                // rank, with "ru" first. "ko" and "uz" share rank 7.
                var rank = 0;
                switch (c.IetfLanguageTag)
                {
                    case "ru":
                        rank = 1;
                        break;
                    case "en":
                        rank = 2;
                        break;
                    case "de":
                        rank = 3;
                        break;
                    case "ja":
                        rank = 4;
                        break;
                    case "et":
                        rank = 5;
                        break;
                    case "uk":
                        rank = 6;
                        break;
                    case "ko":
                        rank = 7;
                        break;
                    case "uz":
                        rank = 7;
                        break;
                    default:
                        rank = 0;
                        break;
                }
                if (rank > 0)
                    cultureDictionary.Add(c, rank);
            }
            // The items are the dictionary's KeyValuePair entries, so the same pair instances can
            // be matched and assigned as SelectedItem below.
            combobox.ItemsSource = cultureDictionary.OrderBy(x => x.Value);
            if (MySettings.Settings.CultureLanguage != null)
            {
                foreach (var item in cultureDictionary)
                {
                    Console.WriteLine($"{item.Key.IetfLanguageTag}=?{MySettings.Settings.CultureLanguage.IetfLanguageTag}");
                    if (item.Key.IetfLanguageTag == MySettings.Settings.CultureLanguage.IetfLanguageTag)
                    {
                        // Setting SelectedItem raises SelectionChanged. Because the tag equals the
                        // saved one, that handler does not re-initialise cultures during loading.
                        combobox.SelectedItem = item;
                        return;
                    }
                }
            }
        }
        #endregion
    }
}
