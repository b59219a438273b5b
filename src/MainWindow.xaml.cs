/*
 * The program's main window. Creating it loads settings, categories and inventories, connects the
 * saved database, makes the tray icon, starts the Telegram bot when it is enabled and shows the
 * window. The menu moves the frame among the pages and shows the counts of new purchases, incomes
 * and changed inventories. Closing the window hides it to the tray; the tray menu ends the program.
 */
using Zaldevik.Classes;
using Zaldevik.Pages;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Zaldevik
{
	public partial class MainWindow : Window
	{
		public PurchasesPage purchasesPage;
		public IncomesPage incomesPage;
		private StatisticsPage statisticsPage;
		private CategoriesPage categoriesPage;
		private InventoriesPage inventoriesPage;
		private HistoryPage historyPage;
		private SettingsPage settingsPage;
		private AboutPage aboutPage;

		public MainWindow()
		{
			// Load runs without awaiting anything, so the task is already finished here; the
			// settings and the culture are in place before any page is made.
			DispatcherControls.ActionsOfApplication(TypeActionApplication.Load).GetAwaiter().GetResult();
			InitializeComponent();

			if (!string.IsNullOrEmpty(MySettings.Settings.PathToDataBase)) DispatcherControls.SetPathToBaseDate(MySettings.Settings.PathToDataBase);
			DispatcherControls.HideWindowToTaskMenu(this);
			if (MySettings.Settings.IsEnabledBotTelegram) TBC.SetStateOfTelegramBot(true);

			MainMenu.DataContext = NotificationsUpdater.Notifications;
			purchasesPage = new PurchasesPage();
			incomesPage = new IncomesPage();
			MainFrame.Navigate(purchasesPage);
			Show();
		}

		/// <summary>
		/// Each menu item's Tag names its page; a page is made on its first visit and kept.
		/// </summary>
		private void PageMenuItem_Click(object sender, RoutedEventArgs e)
		{
			switch ((sender as MenuItem).Tag as string)
			{
				case "Purchases": MainFrame.Navigate(purchasesPage); break;
				case "Incomes": MainFrame.Navigate(incomesPage); break;
				case "Statistics": MainFrame.Navigate(statisticsPage ??= new StatisticsPage()); break;
				case "Categories": MainFrame.Navigate(categoriesPage ??= new CategoriesPage()); break;
				case "Inventories": MainFrame.Navigate(inventoriesPage ??= new InventoriesPage()); break;
				case "History": MainFrame.Navigate(historyPage ??= new HistoryPage()); break;
				case "Settings": MainFrame.Navigate(settingsPage ??= new SettingsPage()); break;
				case "About": MainFrame.Navigate(aboutPage ??= new AboutPage()); break;
			}
		}

		// The menu is the only way among the pages, so the frame keeps no history.
		private void MainFrame_Navigated(object sender, NavigationEventArgs e)
		{
			while (MainFrame.CanGoBack) MainFrame.RemoveBackEntry();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			e.Cancel = true;
			Hide();
		}

		private void ShowWindowMenuItem_Click(object sender, RoutedEventArgs e)
		{
			Show();
			WindowState = WindowState.Maximized;
			Activate();
		}

		private async void ExitMenuItem_Click(object sender, RoutedEventArgs e) => await DispatcherControls.ActionsOfApplication(TypeActionApplication.Exit);
	}
}
