/*
 * Static helpers for the whole app. They manage the tray icon, run the load, save, exit and
 * restart sequences, apply the saved culture, set the database connection, resolve who paid, and
 * move purchases, incomes and notifications from other threads onto the UI dispatcher. The notify
 * field is shared state: HideWindowToTaskMenu creates it for the main window, and the Exit and
 * Update actions hide and dispose it, so those actions expect it to exist. Image download, a name
 * search of the visual tree and root certificate installation stand on their own.
 */
using Zaldevik.Pages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxOptions = System.Windows.MessageBoxOptions;
using Point = System.Windows.Point;

namespace Zaldevik.Classes
{
    internal class DispatcherControls
	{
		public static string EmptyUsersMessageText = $"Список пользователей пустой.\nДля продолжения необходим как минимум один пользователь.";
		public static System.Windows.Forms.NotifyIcon notify;

		public static void HideWindowToTaskMenu(Window win)
		{
			// Only a MainWindow gets a tray icon. Each call builds a new icon and stores it in
			// notify.
			if (win.GetType() == typeof(MainWindow))
			{
				notify = new System.Windows.Forms.NotifyIcon();
				notify.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
				notify.Text = Assembly.GetExecutingAssembly().GetName().Name;
				notify.Visible = true;
				notify.MouseClick += (sender, args) =>
				{
					// Left click restores the window maximized and brings it to the front; right
					// click opens the ContextMenuNotify resource of the main window.
					if (args.Button == System.Windows.Forms.MouseButtons.Left)
					{
						win.Show();
						win.WindowState = WindowState.Maximized;
						win.Activate();
					}
					if (args.Button == System.Windows.Forms.MouseButtons.Right)
					{
						ContextMenu menu = Application.Current.MainWindow.FindResource("ContextMenuNotify") as ContextMenu;
						menu.IsOpen = true;
					}
				};
			}
		}

        public static async Task ActionsOfApplication(TypeActionApplication type) 
		{
			// Exit and Update both save settings, categories and inventories. Exit then ends the
			// process with code 0, so its break is never reached. Update only removes the tray
			// icon and leaves the restart to the caller.
			switch (type)
			{
				case TypeActionApplication.Exit:
                    notify.Visible = false; 
					notify.Dispose();

					await MySettings.Save();
					await MyCategories.Save();
					await MyInventories.Save();

					Environment.Exit(0);
					break;
				case TypeActionApplication.AllSave:
					await MySettings.Save();
					await MyCategories.Save();
					await MyInventories.Save();
					break;
				case TypeActionApplication.Update:
					await MySettings.Save();
					await MyCategories.Save();
					await MyInventories.Save();

					notify.Visible = false; 
					notify.Dispose();
					break;
				case TypeActionApplication.Load:
					// Settings load before InitializeCultures because it reads CultureLanguage
					// from them; the UAC check runs first of all.
					UAC.CheckUAC();
					MySettings.Load();
					InitializeCultures();
					MyCategories.Load();
					MyInventories.Load();
					break;
			}
		}

		public static async void InitializeCultures()
		{
			System.Globalization.CultureInfo ci = MySettings.Settings.CultureLanguage;
			if (ci == null) return;

			Thread.CurrentThread.CurrentCulture = ci;
			Thread.CurrentThread.CurrentUICulture = ci;

			System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
			System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;

			int attempt = 0;
			try { FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag))); } //Применение языка ко всем элементам ПОСЛЕ перезапуска!
			catch { attempt = 1; }

			if (attempt == 1 && MyDialog.Show($"Изменения региональных языков будут применены после перезапуска, выполнить перезапуск?", MyDialogWindow.TypeMyDialog.YESNO) == MyDialogWindow.TypeAnswerMyDialog.YES)
            {
				// Update saves the data and removes the tray icon before the new instance starts;
				// Kill then ends this process without the normal shutdown path.
				await ActionsOfApplication(TypeActionApplication.Update);
				//Restart
				Process.Start(Application.ResourceAssembly.Location);
				Process.GetCurrentProcess().Kill();
            }
		}

		public static void SetPathToBaseDate(string path)
		{
			MySettings.Settings.PathToDataBase = path;
			DB.Conn = @"Data Source=(LocalDB)\MSSQLLocalDB;AttachDbFilename=" + path + @";Integrated Security=True;Connect Timeout=30";
		}

		/// <summary>
		/// Returns the placeholder user for -1, otherwise the first configured user whose Id equals
		/// whopaid, and null when there are no users or no match.
		/// </summary>
		public static User return_whopaid(long whopaid)
		{
			if (whopaid == -1) //Введён новый платёж пользователем Zaldevik в программе
			{
				return new User() { Id = 0, Color = Colors.OrangeRed, Name = "Неизвестно", Gender = GenderEnum.Female, RelativePhotoPath = "../Images/undefined.png" };
			}
			else if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
			{
				IEnumerable<User> items = MySettings.Settings.Users.Where(x => x.Id == whopaid);
				if (items != null && items.Count() > 0) return items.First();
			}

			return null;
		}

		public static async Task AddPurchaseStreamDispatcher(PurchaseClass purchase)
		{
			// Queues the work on the UI thread. Because the delegate is an async lambda, the
			// awaited operation completes at its first await, before the category prediction and
			// check finish.
			await Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
			{
				// The purchase joins the visible list only when the page shows the current month;
				// the counter rises either way.
				if (PurchasesPage.cc.dateTime.Month == DateTime.Now.Month && PurchasesPage.cc.dateTime.Year == DateTime.Now.Year) PurchasesPage.cc.Purchases.Add(purchase);
				NotificationsUpdater.Notifications.CountNewPurchases++; //Увеличение числа покупок внесённых через ТГ

				foreach (Window win in Application.Current.Windows)
				{
					if (win.GetType() == typeof(MainWindow))
					{
						MainWindow mainWind = (MainWindow)win;
						PurchasesPage purc = mainWind.purchasesPage;
						if (purc == null) break;
						purc.UpdateStatPanel(); //Обновить панель статистики за покупки
						await purc.FillPredictionCategory(purchase.id);
                        await purc.CheckEmptyCategoriesInPurhcases(purchase.id);
                        break;
					}
				}
			}));
		}

		public static async Task AddIncomeStreamDispatcher(InComesClass income)
		{
			await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (IncomesPage.ic.dateTime.Month == DateTime.Now.Month && IncomesPage.ic.dateTime.Year == DateTime.Now.Year) IncomesPage.ic.Incomes.Add(income);
				NotificationsUpdater.Notifications.CountNewIncomes++;
				foreach (Window win in Application.Current.Windows)
				{
					if (win.GetType() == typeof(MainWindow))
					{
						MainWindow mainWind = (MainWindow)win;
						IncomesPage purc = mainWind.incomesPage;
						if (purc == null) break;
						purc.UpdateSummary();
						break;
					}
				}
			}));
		}

		public static async Task ShowNotifyStreamDispatcher(string title, string text, MyNotify.TypeViewBox typeImage, TimeSpan timeout, bool IsLock = false)
		{
			await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				MyNotify.Show(title, text, typeImage, timeout, IsLock);
			}));
		}

		public static async Task<ImageSource> GetImageFromUri(string uri)
		{
			try
			{
				using HttpClient http = new HttpClient();
				byte[] bytes = await http.GetByteArrayAsync(uri);
				Image img = new Image();
				using (MemoryStream ms = new MemoryStream(bytes))
				{
					// OnLoad decodes the whole image while the stream is open, so the source
					// outlives the using block. Any download or decode failure yields null.
					img.Source = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

					return img.Source;
				}
			}
			catch { return null; }
		}

		/// <summary>
		/// Depth-first search from root itself that returns the first FrameworkElement with the
		/// given Name, or null. Later children are searched first, and non-FrameworkElement
		/// children are skipped with their subtrees.
		/// </summary>
		public static FrameworkElement VisualTreeHelper_FindByName(string name, FrameworkElement root)
		{
			Stack<FrameworkElement> tree = new Stack<FrameworkElement>();
			tree.Push(root);

			while (tree.Count > 0)
			{
				FrameworkElement current = tree.Pop();
				if (current.Name == name)
					return current;

				int count = VisualTreeHelper.GetChildrenCount(current);
				for (int i = 0; i < count; ++i)
				{
					DependencyObject child = VisualTreeHelper.GetChild(current, i);

					if (child is FrameworkElement)
						tree.Push((FrameworkElement)child);
				}
			}

			return null;
		}

		public static void AddRootCertificate()
		{
			// Every current-user store except AddressBook is scanned for a certificate whose
			// lowercased serial equals a fixed value. A match in any store stops the method before
			// anything is installed.
			foreach (StoreName name in Enum.GetValues(typeof(StoreName)))
			{
				if (name == StoreName.AddressBook) continue;

				X509Store s = new X509Store(name, StoreLocation.CurrentUser);
				s.Open(OpenFlags.ReadOnly);
				X509Certificate2Enumerator en = s.Certificates.GetEnumerator();
				while (en.MoveNext())
				{
					if (en.Current.SerialNumber.ToLower() == "235fdde03ac8b903b7825d4191205b68aeb462f8") return;
				}
			}

			using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
			{
				store.Open(OpenFlags.ReadWrite);

				X509Certificate2 rootCert = new X509Certificate2();
				rootCert.Import(Properties.Resources.rootCA);

				try
				{
					store.Add(rootCert);
				}
				catch (System.Security.Cryptography.CryptographicException ex)
				{
					if (MyDialog.Show($"Установка корневого сертификата:\n\n{ex.Message}\nПродолжение невозможно, программа будет закрыта.", MyDialogWindow.TypeMyDialog.OK) == MyDialogWindow.TypeAnswerMyDialog.OK) Process.GetCurrentProcess().Kill();
				}
			}
		}
	}
}
